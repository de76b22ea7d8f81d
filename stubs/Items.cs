// Stand-in for the game's items: item prefabs and their shared data, hit data, projectiles, the item database with
// its recipes, and crafting stations.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public sealed class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icon;

        [Serializable]
        public sealed class SharedData
        {
            public string m_name = "", m_description = "";
            public int m_maxQuality = 1;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_attackForce;
            public StatusEffect m_attackStatusEffect;
            public Sprite m_icon = new();
        }
    }
}

public sealed class StatusEffect : ScriptableObject { }

public sealed class HitData
{
    public DamageTypes m_damage;
    public float m_pushForce, m_healthReturn, m_eitrAdd;
    public int m_statusEffectHash;

    [Serializable]
    public struct DamageTypes
    {
        public float m_pierce;
        /// <summary>
        /// Only pierce counts here; the game's DamageTypes has many kinds, such as blunt, slash and
        /// fire, and GetTotalDamage adds them.
        /// </summary>
        public readonly float GetTotalDamage() => m_pierce;
    }
}

public sealed class Projectile : MonoBehaviour
{
    private HitData m_hitData;

    /// <summary>
    /// Setup keeps only the hit data and ignores owner, velocity and items, so nothing moves; the
    /// game's projectile flies with the given velocity and hits what it meets.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) =>
        m_hitData = hitData;

    /// A hit on a character damages it with the kept hit data.
    public void OnHit(Collider collider)
    {
        Character character = collider.GetComponentInParent<Character>();
        if (character) character.Damage(m_hitData);
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.GetValueOrDefault(name.GetStableHashCode());
}

public sealed class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public sealed class Piece : MonoBehaviour
{
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel;
    }
}

public sealed class CraftingStation : MonoBehaviour { }
