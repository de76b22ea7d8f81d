// Stand-in for the game's scene and main loop: builds the stock prefabs that the mod asks for, the ground, the
// managers and screens, spawns the players of the peers, and runs the world tick by tick.
using System.Linq;
using UnityEngine;

public static class World
{
    public const long FirstSession = 1;
    private static Transform prefabs;

    /// Replaces the scene with a new world, with the first peer's player spawned and acting.
    public static void Create()
    {
        GameObject.Unload();
        Time.time = 0f;
        ZInput.s_held.Clear();
        new ZDOMan();
        new ZNet();
        GameObject holder = new("Prefabs");
        holder.SetActive(false);
        prefabs = holder.transform;

        GameObject hatchling = Creature<Humanoid>("Hatchling", 0.5f, 1f);
        Humanoid drake = hatchling.GetComponent<Humanoid>();
        (drake.m_name, drake.m_faction, drake.m_flying) = ("Drake", Character.Faction.Monsters, true);
        hatchling.AddComponent<ZSyncAnimation>();
        hatchling.AddComponent<MonsterAI>();
        hatchling.AddComponent<Tameable>();
        hatchling.AddComponent<Procreation>();
        GameObject body = Child(hatchling, "Body", Vector3.zero);
        body.AddComponent<SkinnedMeshRenderer>();
        body.AddComponent<Animator>();
        Child(body, "Spine1", new Vector3(0f, 0.8f, 0f));

        GameObject player = Creature<Player>("Player", 0.4f, 1.8f);
        player.GetComponent<Player>().m_eye = Child(player, "Eye", new Vector3(0f, 1.6f, 0f)).transform;
        player.AddComponent<PlayerController>().enabled = false;

        GameObject mesh = Child(Item("SaddleAsksvin", "Saddle").gameObject, "Mesh", Vector3.zero);
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        mesh.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material() };
        ItemDrop.ItemData.SharedData arrow = Item("ArrowNeedle", "Needle arrow").m_itemData.m_shared;
        (arrow.m_damages.m_pierce, arrow.m_attackForce) = (60f, 10f);
        foreach (string name in new[] { "Needle", "Feathers", "Ooze", "LeatherScraps", "FineWood", "Silver" }) Item(name, name);
        Child(holder, "piece_workbench", Vector3.zero).AddComponent<CraftingStation>();

        GameObject ground = new("Ground") { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);

        GameObject[] stock = prefabs.children.Select(t => t.gameObject).ToArray();
        ObjectDB db = Manager<ObjectDB>("ObjectDB");
        ZNetScene scene = Manager<ZNetScene>("ZNetScene");
        db.m_items.AddRange(stock.Where(p => p.GetComponent<ItemDrop>()));
        scene.m_prefabs.AddRange(stock);
        db.gameObject.SetActive(true);
        scene.gameObject.SetActive(true);

        GameObject screens = new("Screens");
        screens.AddComponent<Hud>();
        screens.AddComponent<EnemyHud>();
        screens.AddComponent<GameCamera>();
        screens.AddComponent<TextInput>();
        Act(FirstSession);
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = position;
        return child;
    }

    private static GameObject Creature<T>(string name, float radius, float height) where T : Character, new()
    {
        GameObject creature = Child(prefabs.gameObject, name, Vector3.zero);
        creature.layer = LayerMask.NameToLayer("character");
        creature.AddComponent<ZNetView>();
        creature.AddComponent<T>();
        creature.AddComponent<Rigidbody>().useGravity = false;
        CapsuleCollider capsule = creature.AddComponent<CapsuleCollider>();
        (capsule.center, capsule.radius, capsule.height) = (new Vector3(0f, height / 2f, 0f), radius, height);
        creature.AddComponent<ZSyncTransform>();
        return creature;
    }

    private static ItemDrop Item(string name, string title)
    {
        ItemDrop item = Child(prefabs.gameObject, name, Vector3.zero).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = title;
        return item;
    }

    /// Made inactive, so that its Awake runs once its prefab lists are filled.
    private static T Manager<T>(string name) where T : MonoBehaviour, new()
    {
        GameObject manager = new(name);
        manager.SetActive(false);
        return manager.AddComponent<T>();
    }

    /// Acts as the given peer from now on, spawning its player on first use.
    public static Player Act(long session)
    {
        ZDOMan.instance.m_sessionID = session;
        if (!ZNet.instance.m_players.TryGetValue(session, out Player player))
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Player");
            player = Object.Instantiate(prefab, new Vector3((session - 1) * 1.5f, 0f, 0f), Quaternion.identity).GetComponent<Player>();
            ZNet.instance.m_players[session] = player;
        }
        foreach (Player each in ZNet.instance.m_players.Values) each.GetComponent<PlayerController>().enabled = each == player;
        return Player.m_localPlayer = player;
    }

    /// The acting peer quits: its player is destroyed, what it owned passes to the first peer, which acts again.
    public static void Leave()
    {
        long session = ZDOMan.instance.m_sessionID;
        Object.Destroy(ZNet.instance.m_players[session].gameObject);
        ZNet.instance.m_players.Remove(session);
        foreach (ZDO zdo in ZDOMan.instance.GetAll().Where(z => z.GetOwner() == session)) zdo.SetOwner(FirstSession);
        Act(FirstSession);
    }

    /// Runs the world at 50 ticks a second.
    public static void Run(float seconds)
    {
        for (int i = 0; i < System.Math.Round(seconds / Time.fixedDeltaTime); i++) Tick();
    }

    /// Advances the time, then sends FixedUpdate, runs the physics step, and sends Update and LateUpdate, each
    /// component run as the peer that owns its object.
    public static void Tick()
    {
        Time.time += Time.fixedDeltaTime;
        ZNet.instance.time += Time.fixedDeltaTime;
        Send("FixedUpdate");
        Physics.Simulate(Time.fixedDeltaTime);
        Send("Update");
        Send("LateUpdate");
    }

    private static void Send(string message)
    {
        foreach (GameObject go in GameObject.all.ToArray())
        foreach (Component c in go.components.ToArray())
        {
            if (!c || !go.activeInHierarchy || c is Behaviour { enabled: false } || c.Handler(message) == null) continue;
            ZNetView view = c.GetComponentInParent<ZNetView>();
            ZNet.instance.RunAs(view && view.IsValid() ? view.GetZDO().GetOwner() : ZDOMan.instance.m_sessionID, () => c.Send(message));
        }
    }
}
