/*
 * Plays the mod from the console: Main loads the plug-in as the loader would, has World.Create
 * build the scene, and passes each input line to Do, printing one reply per line until
 * Console.ReadLine returns null. Do splits a line into an action and its words, and looks up the
 * named inventory item and the nearest creature before dispatching. It turns away actions that
 * need either one when it is missing. Status and Inventory render the state as text, always
 * through the current local player.
 */
using System;
using System.Globalization;
using System.Linq;
using RideableDrakes;
using UnityEngine;
using Object = UnityEngine.Object;

/// Does the host's part: loads the mod as the plug-in loader does, creates the stand-in world, and plays it from typed
/// actions, one a line, printing what the player would see.
public static class Host
{
    public static void Main()
    {
        // Plugin.Awake binds the settings and applies the Harmony patches, so loading first puts
        // them in place before World.Create builds the scene.
        Load();
        World.Create();
        for (string line; (line = Console.ReadLine()) != null;) Console.WriteLine(Do(line));
    }

    /// A GameObject given the Plugin component, kept across worlds, as the loader does.
    public static void Load()
    {
        GameObject loader = new("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Plugin>();
    }

    /// The creature nearest the player; the peers' players don't count.
    public static Character Drake => Object.FindObjectsOfType<Character>().Where(c => !(c is Player p && ZNet.instance.m_players.ContainsValue(p)))
        .OrderBy(c => Vector3.Distance(c.transform.position, Player.transform.position)).FirstOrDefault();

    /// <summary>
    /// Read anew on each use rather than kept, because the local player changes when another peer
    /// acts.
    /// </summary>
    private static Player Player => Player.m_localPlayer;

    public static string Do(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // rest is the trimmed line after the action word, so "type My drake" enters "My drake"
        // with its inner space kept; an empty line gives empty strings and the unknown-action
        // reply.
        string action = words.FirstOrDefault() ?? "", what = words.ElementAtOrDefault(1) ?? "", rest = line.Trim()[action.Length..].Trim();
        // Parses word i with the invariant culture, so the decimal sign is "."; a missing word
        // gives the fallback, and a word that is not a number throws FormatException.
        float Number(int i, float fallback) => i < words.Length ? float.Parse(words[i], CultureInfo.InvariantCulture) : fallback;
        Inventory inventory = Player.GetInventory();
        // Matched on the drop prefab's object name, the same name give uses, not on
        // m_shared.m_name; null when nothing of that name is held.
        ItemDrop.ItemData item = inventory.m_items.FirstOrDefault(i => i.m_dropPrefab.name == what);
        Character drake = Drake;
        // Both checks come before the switch, so the cases that need an item or a drake use them
        // without testing again.
        bool needsDrake = action is "shoot" or "use" or "alt" or "useitem", needsItem = action is "shoot" or "useitem";
        if (needsItem && item == null) return $"no {what} in the inventory";
        if (needsDrake && !drake) return "no drake";
        Interactable target = needsDrake ? drake.GetComponent<Interactable>() : null;
        switch (action)
        {
            case "spawn":
                GameObject prefab = ZNetScene.instance.GetPrefab(what);
                if (!prefab) return $"no prefab {what}";
                // Default point: 4 m ahead along the look yaw, 3 m higher for a creature; at the
                // origin with yaw 90 that is (4, 0, 0), or (4, 3, 0) for a creature.
                Vector3 ahead = Player.transform.position + Quaternion.Euler(0f, Player.m_lookYaw, 0f) * Vector3.forward * 4f
                    + (prefab.GetComponent<Character>() ? Vector3.up * 3f : Vector3.zero);
                // Words 2 to 4 override x, y and z one by one, so "spawn Hatchling 10" keeps the
                // default y and z.
                Vector3 at = new(Number(2, ahead.x), Number(3, ahead.y), Number(4, ahead.z));
                Object.Instantiate(prefab, at, Quaternion.identity);
                return $"spawned {what} at {at}";
            case "give":
                GameObject given = ObjectDB.instance.GetItemPrefab(what);
                if (!given) return $"no item {what}";
                inventory.AddItem(given, (int)Number(2, 1f));
                return Inventory(inventory);
            case "craft":
                Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item.name == what);
                if (!recipe) return $"no recipe for {what}";
                return Player.Craft(recipe) ? Inventory(inventory) : $"missing resources for {what}";
            case "shoot":
                // If this was the last piece, the item leaves the inventory, but the reference
                // still supplies the hit's damage and the reply's name.
                inventory.RemoveItem(item, 1);
                HitData hit = new() { m_damage = item.m_shared.m_damages, m_pushForce = item.m_shared.m_attackForce };
                Projectile projectile = new GameObject(what + "_projectile").AddComponent<Projectile>();
                // OnHit is called on the drake's collider straight after Setup, so the hit lands
                // at once rather than after travelling at the 40 m/s velocity.
                projectile.Setup(Player, (drake.GetCenterPoint() - Player.m_eye.position).normalized * 40f, 10f, hit, null, item);
                projectile.OnHit(drake.GetComponent<Collider>());
                Object.Destroy(projectile.gameObject);
                return $"{item.m_shared.m_name} hits {drake.GetHoverName()} for {hit.m_damage.GetTotalDamage()} damage";
            case "use":
            case "alt":
                // hold is always false and alt is true only for alt; an interaction that opens the
                // text dialog is reported with its localized topic.
                bool done = target.Interact(Player, false, action == "alt");
                return !done ? "nothing happens" : TextInput.IsVisible() ? $"text dialog: {Localization.instance.Localize(TextInput.instance.m_topic)}" : "done";
            case "useitem":
                return target.UseItem(Player, item) ? "done" : "nothing happens";
            case "type":
                if (!TextInput.IsVisible()) return "no text dialog open";
                TextInput.instance.OnEnter(rest);
                return "entered " + rest;
            case "hold":
                // Buttons stay held across later actions until release clears them all;
                // PlayerController reads them through ZInput.GetButton each tick.
                ZInput.s_held.UnionWith(words.Skip(1));
                return "holding " + string.Join(' ', ZInput.s_held);
            case "release":
                ZInput.s_held.Clear();
                return "released";
            case "look":
                (Player.m_lookYaw, Player.m_lookPitch) = (Number(1, 0f), Number(2, 0f));
                return $"looking at yaw {Player.m_lookYaw}, pitch {Player.m_lookPitch}";
            case "wait":
                World.Run(Number(1, 1f));
                return $"time {Time.time:F2}";
            case "peer":
                World.Act((long)Number(1, 1f));
                return $"acting as peer {ZDOMan.instance.m_sessionID}";
            case "leave":
                if (ZDOMan.instance.m_sessionID == World.FirstSession) return "the first peer can't leave";
                World.Leave();
                return "left; acting as peer 1";
            case "status":
                return Status(drake);
            default:
                return $"unknown action {action}";
        }
    }

    private static string Inventory(Inventory inventory) =>
        "inventory: " + string.Join(", ", inventory.m_items.Select(i => $"{i.m_shared.m_name} x{i.m_stack}"));

    private static string Status(Character drake)
    {
        Hud hud = Hud.instance;
        string text = $"player at {Player.transform.position}, {(Player.IsAttached() ? "riding" : "on foot")}\n";
        if (drake)
        {
            Rigidbody body = drake.GetComponent<Rigidbody>();
            DrakeMount mount = drake.GetComponent<DrakeMount>();
            // Rich-text tags are removed and line breaks become " | " so the hover text stays on
            // one line; stamina appears only for creatures with a DrakeMount.
            text += $"drake: {drake.GetComponent<Hoverable>().GetHoverText().RemoveRichTextTags().Replace("\n", " | ")}\n" +
                    $"  at {drake.transform.position}, velocity {body.linearVelocity}, health {drake.GetHealth():F0}" +
                    (mount ? $", stamina {mount.GetStamina():F1}" : "") +
                    $", enemy health bar {(EnemyHud.instance.m_shown.Contains(drake) ? "shown" : "hidden")}\n";
        }
        else text += "no drake\n";
        if (hud.m_mountPanel.activeSelf) text += $"mount panel: {hud.m_mountNameText.text}, health {hud.m_mountHealthText.text}, stamina {hud.m_mountStaminaText.text}\n";
        return text + $"camera at {GameCamera.instance.transform.position}\n" +
               $"message: {Localization.instance.Localize(Player.m_lastMessage)}\n" + Inventory(Player.GetInventory());
    }
}
