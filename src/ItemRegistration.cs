/*
 * Makes the dart and saddle items by cloning existing prefabs and registers them with the scene
 * and a prefab table. It adds workbench recipes to ObjectDB, and does so again after ObjectDB
 * Awake and CopyOtherDB. Dart projectiles carry a marker instead of damage. The damage RPC catches
 * that marker and sedates a drake instead of hurting it. The mount HUD shows the ridden drake's
 * health and the mount's stamina.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RideableDrakes
{
    // The new items are runtime copies of existing Valheim items.
    internal static class ItemRegistration
    {
        internal const string Dart = "TranquilizerDart", Saddle = "DrakeSaddle";

        /// <summary>
        /// A second call with the same dictionary throws, because Dictionary.Add rejects a
        /// duplicate key.
        /// </summary>
        internal static void Register(ZNetScene scene, Transform root, Dictionary<int, GameObject> prefabs)
        {
            Add(scene, root, prefabs, "ArrowNeedle", Dart, "Tranquilizer Dart", "Ooze beneath a needle's point stills even the fury of the mountain winds.");
            Add(scene, root, prefabs, "SaddleAsksvin", Saddle, "Drake Saddle", "Silver bindings and supple leather, for those who would bridle the mountain wind.");
            Populate(ObjectDB.instance);
        }

        private static void Add(ZNetScene scene, Transform root, Dictionary<int, GameObject> prefabs,
            string source, string name, string title, string description)
        {
            GameObject prefab = UnityEngine.Object.Instantiate(scene.GetPrefab(source), root, false);
            prefab.name = name;
            ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
            // m_dropPrefab points at the clone, so dropped stacks respawn it and the name checks
            // on darts and saddles match it.
            data.m_dropPrefab = prefab;
            data.m_shared.m_name = title;
            data.m_shared.m_description = description;
            data.m_shared.m_maxQuality = 1;
            // The dart keeps its visuals but loses all damage, per-level damage, force and status
            // effect.
            if (name == Dart)
            {
                data.m_shared.m_damages = default(HitData.DamageTypes);
                data.m_shared.m_damagesPerLevel = default(HitData.DamageTypes);
                data.m_shared.m_attackForce = 0F;
                data.m_shared.m_attackStatusEffect = null;
            }
            prefab.SetActive(true);
            // Registered with the scene so the copy can be spawned by name hash.
            scene.m_prefabs.Add(prefab);
            prefabs.Add(name.GetStableHashCode(), prefab);
        }

        internal static void Populate(ObjectDB db)
        {
            // Does nothing until the scene exists and ObjectDB holds the base Needle item, so it
            // can be called from any of its hooks.
            if (!db || !ZNetScene.instance || !db.GetItemPrefab("Needle")) return;
            AddRecipe(db, Dart, 20, new[] { "Needle", "Feathers", "Ooze" }, new[] { 4, 2, 2 });
            AddRecipe(db, Saddle, 1, new[] { "LeatherScraps", "FineWood", "Silver" }, new[] { 20, 15, 10 });
            // UpdateRegisters is invoked through reflection so that item lookups include the added
            // prefabs.
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")
                .Invoke(db, null);
        }

        private static void AddRecipe(ObjectDB db, string name, int amount, string[] resources, int[] counts)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (!prefab) return;
            // Removes null entries and stale copies that share the name, so repeated runs leave
            // exactly one entry for the current clone.
            db.m_items.RemoveAll(p => !p || p.name == name && p != prefab);
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
            // An existing recipe is pointed at the current prefab instead of being added twice.
            Recipe recipe = db.m_recipes.FirstOrDefault(r => r && r.name == "Recipe_" + name);
            if (recipe) { recipe.m_item = prefab.GetComponent<ItemDrop>(); return; }
            recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = prefab.GetComponent<ItemDrop>();
            recipe.m_amount = amount;
            recipe.m_craftingStation = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
            // Resources and counts are paired by index. For example, the dart recipe costs 4
            // Needle, 2 Feathers and 2 Ooze and makes 20 darts.
            recipe.m_resources = resources.Select((r, i) => new Piece.Requirement
            {
                m_resItem = db.GetItemPrefab(r).GetComponent<ItemDrop>(), m_amount = counts[i], m_amountPerLevel = 0
            }).ToArray();
            db.m_recipes.Add(recipe);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")] internal static class ItemDatabaseAwake
    { private static void Postfix(ObjectDB __instance) { ItemRegistration.Populate(__instance); } }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")] internal static class ItemDatabaseCopy
    { private static void Postfix(ObjectDB __instance) { ItemRegistration.Populate(__instance); } }

    // Darts deal no damage or force; their hits only carry the tranquilizer marker.
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class DartProjectile
    {
        /// <summary>
        /// This hash is stored in m_statusEffectHash only as a flag, and DartImpact checks for it.
        /// </summary>
        internal static readonly int Marker = "RD_Tranquilizer".GetStableHashCode();
        private static void Prefix(HitData hitData, ItemDrop.ItemData ammo)
        {
            // Only dart ammunition is changed. Every other projectile is left alone.
            if (ammo?.m_dropPrefab?.name != ItemRegistration.Dart || hitData == null) return;
            hitData.m_damage = default(HitData.DamageTypes);
            hitData.m_pushForce = 0F;
            hitData.m_statusEffectHash = Marker;
            hitData.m_healthReturn = hitData.m_eitrAdd = 0F;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class DartImpact
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            // Marked hits skip all damage handling. Characters with DrakeTaming are sedated, and
            // anything else takes no effect.
            if (hit.m_statusEffectHash != DartProjectile.Marker) return true;
            DrakeTaming taming = __instance.GetComponent<DrakeTaming>();
            if (taming) taming.Tranquilize();
            return false;
        }
    }

    // The mount panel shows the ridden drake's health and the mount's stamina.
    [HarmonyPatch(typeof(Hud), "UpdateMount")]
    internal static class DrakeMountHudPatch
    {
        private static bool Prefix(Hud __instance, Player player)
        {
            // Falls back to the stock panel unless the player is riding a valid drake.
            if (!(player.GetDoodadController() is DrakeMount mount) || !mount.IsValid()) return true;
            Character drake = (Character)mount.GetControlledComponent();
            __instance.m_mountPanel.SetActive(true);
            __instance.m_mountIcon.overrideSprite = ZNetScene.instance.GetPrefab(ItemRegistration.Saddle)
                .GetComponent<ItemDrop>().m_itemData.GetIcon();
            __instance.m_mountHealthBarSlow.SetValue(drake.GetHealthPercentage());
            __instance.m_mountHealthBarFast.SetValue(drake.GetHealthPercentage());
            __instance.m_mountHealthText.text = Mathf.CeilToInt(drake.GetHealth()).ToString();
            // Stamina is shown as a fraction of the mount's maximum.
            __instance.m_mountStaminaBar.SetValue(mount.GetStamina() / mount.GetMaxStamina());
            __instance.m_mountStaminaText.text = Mathf.CeilToInt(mount.GetStamina()).ToString();
            __instance.m_mountNameText.text = Localization.instance.Localize(drake.GetHoverName());
            return false;
        }
    }
}
