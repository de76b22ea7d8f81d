// Stand-in for the game's characters: creatures with health and motion, the player with its inventory, skills,
// attachment and controls, the AI parts the mod switches off, and the interfaces the game calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public interface IDoodadController
{
    void OnUseStop(Player player);
}

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, Monsters }

    public string m_name = "";
    public Faction m_faction;
    public bool m_flying, m_disableWhileSleeping = true;
    public float m_health = 100f;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    private float health;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        health = m_health;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    private void FixedUpdate()
    {
        if (m_nview.IsOwner() && !IsDead()) UpdateMotion(Time.fixedDeltaTime);
    }

    /// A creature's own motion; flying creatures hold their place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion(float dt) { }

    public bool IsDead() => health <= 0f;
    public float GetHealth() => health;
    public float GetHealthPercentage() => health / m_health;
    public Vector3 GetCenterPoint() => GetComponent<Collider>().bounds.center;
    public ZSyncAnimation GetZAnim() => GetComponent<ZSyncAnimation>();
    public bool IsTamed() => m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed");
    public void SetTamed(bool tamed) => m_nview.GetZDO().Set("tamed", tamed);

    public string GetHoverName()
    {
        string name = m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_overrideHoverName) : "";
        return name.Length > 0 ? name : Localization.instance.Localize(m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();

    public void Damage(HitData hit) => m_nview.InvokeRPC("RPC_Damage", hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        health -= hit.m_damage.GetTotalDamage();
        if (IsDead()) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath() => Destroy(gameObject);
}

public class Attack
{
    public bool m_stopped;
    public void Stop() => m_stopped = true;
}

public class Humanoid : Character
{
#pragma warning disable CS0169 // The mod reads and clears it by reflection.
    private Attack m_currentAttack;
#pragma warning restore CS0169
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public Transform m_eye;
    public float m_lookYaw, m_lookPitch;
    public string m_lastMessage = "";
    private Inventory m_inventory;
    private Skills m_skills;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private IDoodadController m_doodadController;

    private void LateUpdate()
    {
        UpdateEyeRotation();
        if (m_attachPoint) transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        else transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
    }

    private void UpdateEyeRotation() => m_eye.rotation = Quaternion.Euler(m_lookPitch, m_lookYaw, 0f);

    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Inventory GetInventory() => m_inventory ??= new Inventory();
    public Skills GetSkills() => m_skills ??= new Skills();
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => GetSkills().RaiseSkill(skill, value);
    /// <summary>
    /// Only records the text in m_lastMessage; the game shows it on screen.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => m_lastMessage = msg;

    /// Takes the recipe's resources from the inventory and adds its item.
    public bool Craft(Recipe recipe)
    {
        Inventory inventory = GetInventory();
        if (recipe.m_resources.Any(r => inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)) return false;
        foreach (Piece.Requirement r in recipe.m_resources)
            inventory.RemoveItem(inventory.GetItem(r.m_resItem.m_itemData.m_shared.m_name), r.m_amount);
        inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
        return true;
    }

    public bool IsAttached() => m_attachPoint;
    public Transform GetAttachPoint() => m_attachPoint;

    /// While attached the player follows the attach point, with its own collider off.
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos)
    {
        // Of the arguments only attachPoint and detachOffset are used; the game also uses the
        // others, such as the attach animation and camera position.
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        GetComponent<Collider>().enabled = false;
        m_body.linearVelocity = Vector3.zero;
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!m_attachPoint) return;
        transform.position = m_attachPoint.position + m_attachPoint.rotation * m_detachOffset;
        m_attachPoint = null;
        GetComponent<Collider>().enabled = true;
    }

    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;
    public IDoodadController GetDoodadController() => m_doodadController;

    public void StopDoodadControl()
    {
        m_doodadController?.OnUseStop(this);
        m_doodadController = null;
    }

    /// Walks an unattached player along movedir, turned by its look yaw.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Only movedir and run act here, at fixed speeds of 7 or 4; the game's version also
        // handles attacks, blocking, jumping, crouching and dodging.
        if (!IsAttached()) m_body.linearVelocity = Quaternion.Euler(0f, m_lookYaw, 0f) * movedir * (run ? 7f : 4f);
    }
}

/// Turns the held buttons into the player's controls each tick; enabled on the acting peer's player only.
public sealed class PlayerController : MonoBehaviour
{
    private void FixedUpdate()
    {
        bool take = TakeInput(false) && !InInventoryEtc();
        Vector3 move = take ? new Vector3(Axis("Right", "Left"), 0f, Axis("Forward", "Backward")) : Vector3.zero;
        GetComponent<Player>().SetControls(move, false, false, false, false, false, false,
            take && ZInput.GetButton("Jump"), take && ZInput.GetButton("Crouch"), take && ZInput.GetButton("Run"), false, false);
    }

    private static float Axis(string positive, string negative) => (ZInput.GetButton(positive) ? 1f : 0f) - (ZInput.GetButton(negative) ? 1f : 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput(bool look) => !TextInput.IsVisible();

    /// <summary>
    /// Always false here, while the game's version is true when a menu such as the inventory is
    /// open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InInventoryEtc() => false;
}

public class BaseAI : MonoBehaviour { }

public sealed class MonsterAI : BaseAI
{
    /// The stand-in AI moves nothing by itself, so there is nothing to stop.
    public void StopMoving() { }
}

public sealed class Tameable : MonoBehaviour { }
public sealed class Procreation : MonoBehaviour { }

public sealed class Skills
{
    public enum SkillType { Ride }
    private readonly Dictionary<SkillType, float> levels = new();

    public float GetSkillFactor(SkillType skill) => levels.GetValueOrDefault(skill) / 100f;
    public void RaiseSkill(SkillType skill, float value) => levels[skill] = Mathf.Min(100f, levels.GetValueOrDefault(skill) + value);
}

public sealed class Inventory
{
    public readonly List<ItemDrop.ItemData> m_items = new();

    /// Stacks onto an item of the same name, else adds a copy of the prefab's item.
    public void AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
        ItemDrop.ItemData have = GetItem(item.m_shared.m_name);
        if (have == null)
        {
            m_items.Add(have = item.Clone());
            have.m_stack = 0;
            have.m_dropPrefab = prefab;
        }
        // Stacks without limit and never runs out of room, unlike the game's inventory, which has
        // a grid and a maximum stack size.
        have.m_stack += amount;
    }

    public ItemDrop.ItemData GetItem(string name) => m_items.Find(i => i.m_shared.m_name == name);
    public int CountItems(string name) => GetItem(name)?.m_stack ?? 0;

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_items.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) m_items.Remove(item);
        return true;
    }
}
