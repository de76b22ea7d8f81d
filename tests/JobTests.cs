/*
 * Exercises the mod through the whole game loop: the static constructor writes a config file and
 * calls Host.Load once, the constructor rebuilds the world before every test, and each test drives
 * it with text actions through Host.Do and checks the joined replies and the objects they leave
 * behind. The player, the drake and the loaded plugin are static and shared, which is why the
 * assembly turns off parallel test runs.
 */
using System.IO;
using System.Linq;
using RideableDrakes;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// The plugin is loaded once for the run, as the loader loads it; each test gets a fresh world, driven by the
/// example's actions.
public abstract class WorldTest
{
    protected const string ConfigPath = "BepInEx/config/rideabledrakes.cfg";

    static WorldTest()
    {
        // The settings test's edit, made in the config file before the plugin loads.
        Directory.CreateDirectory("BepInEx/config");
        // Only MaxStamina is written here, yet the settings test also expects HoverHeight = 1.5 in
        // the file, so loading must write back the settings that are missing.
        File.WriteAllText(ConfigPath, "[Stamina]\nMaxStamina = 200\n");
        Host.Load();
    }

    /// <summary>
    /// xUnit makes a new instance of the class for each test, so this runs before every test and no
    /// drake or wall carries over.
    /// </summary>
    protected WorldTest() => World.Create();

    /// <summary>
    /// Each action's reply goes on its own line, in order, so Do("a", "b") gives the reply to a, a
    /// newline, then the reply to b.
    /// </summary>
    protected static string Do(params string[] actions) => string.Join("\n", actions.Select(Host.Do));
    /// <summary>
    /// Read again on every use, so it always follows the drake Host currently tracks, including one
    /// replaced by taming.
    /// </summary>
    protected static Character Drake => Host.Drake;
    protected static Player Me => Player.m_localPlayer;
    protected static Rigidbody Body => Drake.GetComponent<Rigidbody>();

    /// A tamed drake, landed, with the player riding it.
    protected static DrakeMount Ride()
    {
        // The wait of 0.02 matches the stubs' fixedDeltaTime, which gives the mount one physics
        // step to seat the rider.
        Do("spawn TamedDrake 0 0 4", "use", "wait 0.02");
        Assert.True(Me.IsAttached());
        return Drake.GetComponent<DrakeMount>();
    }

    protected static GameObject Wall(Vector3 at, Vector3 size)
    {
        GameObject wall = new("Wall");
        wall.transform.position = at;
        // The collider's center is zero and the layer stays 0 ("Default"), so the box is centered
        // on at and is found by casts whose mask includes layer 0.
        wall.AddComponent<BoxCollider>().size = size;
        return wall;
    }
}

public class JobTests : WorldTest
{
    [Fact]
    public void SettingsAreReadFromTheFileAndWrittenBack()
    {
        string file = File.ReadAllText(ConfigPath);
        Assert.Contains("MaxStamina = 200", file);
        Assert.Contains("HoverHeight = 1.5", file);
        // 200.0 can only come from the edited file, so this shows the file is read before the
        // drake is built.
        Assert.Contains("stamina 200.0", Do("spawn TamedDrake", "status"));
    }

    [Fact]
    public void TamedDrakeIsBuiltFromHatchling()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("TamedDrake");
        Character drake = prefab.GetComponent<Character>();
        Assert.Equal(2f, prefab.transform.localScale.x);
        Assert.Equal(("Tamed Drake", Character.Faction.Players, true), (drake.m_name, drake.m_faction, drake.m_flying));
        Assert.False(prefab.GetComponent<MonsterAI>().enabled);
        // The cast to object lets the two component types share ??, so the assert passes only when
        // both are absent.
        Assert.Null(prefab.GetComponent<Tameable>() ?? (object)prefab.GetComponent<Procreation>());
        Assert.Equal("DrakeSaddle", Utils.FindChild(prefab.transform, "DrakeSeat").parent.name);
        Assert.Equal("Spine1", Utils.FindChild(prefab.transform, "DrakeSaddle").parent.name);
        Assert.NotNull(prefab.GetComponent<FlightController>());
        Do("spawn TamedDrake");
        Assert.NotNull(Drake.GetComponent<DrakeMount>());
    }

    [Fact]
    public void ItemsAndRecipesAreRegisteredAndCraftable()
    {
        ItemDrop.ItemData dart = ObjectDB.instance.GetItemPrefab("TranquilizerDart").GetComponent<ItemDrop>().m_itemData;
        Assert.Equal(("Tranquilizer Dart", 0f), (dart.m_shared.m_name, dart.m_shared.m_damages.GetTotalDamage()));
        Assert.Equal("Needle arrow", ObjectDB.instance.GetItemPrefab("ArrowNeedle").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        // Four needles, two feathers and two ooze make one batch of twenty darts.
        Assert.Contains("Tranquilizer Dart x20", Do("give Needle 4", "give Feathers 2", "give Ooze 2", "craft TranquilizerDart"));
        // Nine silver is not enough; the single extra silver given next lets the craft succeed,
        // and the listed inventory shows every other resource used up.
        Assert.EndsWith("missing resources for DrakeSaddle", Do("give LeatherScraps 20", "give FineWood 15", "give Silver 9", "craft DrakeSaddle"));
        Assert.EndsWith("inventory: Tranquilizer Dart x20, Drake Saddle x1", Do("give Silver", "craft DrakeSaddle"));

        // The mod's own items are left out, so any recipes found below come from the mod's hooks
        // on Awake and CopyOtherDB.
        GameObject[] stock = ObjectDB.instance.m_items.Where(i => i.name is not ("TranquilizerDart" or "DrakeSaddle")).ToArray();
        GameObject awoken = new("Awoken");
        // Inactive, so AddComponent does not send Awake and the items can be added first;
        // SetActive(true) then sends Awake with them in place.
        awoken.SetActive(false);
        awoken.AddComponent<ObjectDB>().m_items.AddRange(stock);
        awoken.SetActive(true);
        ObjectDB copy = new GameObject("Copy").AddComponent<ObjectDB>(), other = new GameObject("Other").AddComponent<ObjectDB>();
        other.m_items.AddRange(stock);
        copy.CopyOtherDB(other);
        foreach (ObjectDB db in new[] { awoken.GetComponent<ObjectDB>(), copy })
            Assert.Equal(new[] { "Recipe_TranquilizerDart", "Recipe_DrakeSaddle" }, db.m_recipes.Select(r => r.name));
    }

    [Fact]
    public void DartSedatesAWildDrake()
    {
        Assert.Contains("for 0 damage", Do("spawn Hatchling", "give TranquilizerDart", "shoot TranquilizerDart"));
        // A dart leaves the drake on the Players faction with its AI off and gravity off, and its
        // health untouched at 100.
        Assert.Equal((Character.Faction.Players, false, false), (Drake.m_faction, Drake.GetComponent<MonsterAI>().enabled, Body.useGravity));
        Assert.Equal(100f, Drake.GetHealth());
    }

    [Fact]
    public void SedatedDrakeSinksAndStaysGrounded()
    {
        Do("spawn Hatchling", "give TranquilizerDart", "shoot TranquilizerDart", "wait 0.5");
        Assert.True(Body.linearVelocity.y < 0f);
        Do("wait 2");
        Vector3 landed = Drake.transform.position;
        Do("wait 2");
        Assert.InRange(landed.y, -0.05f, 0.08f);
        // Exact equality works because the stub physics skips bodies whose position is fully
        // frozen, as the next assert requires.
        Assert.Equal(landed, Drake.transform.position);
        Assert.Equal(RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotation, Body.constraints);
    }

    [Fact]
    public void HoverTextFollowsTheSedation()
    {
        Assert.Contains("descending", Do("spawn Hatchling", "give TranquilizerDart", "shoot TranquilizerDart", "status"));
        Assert.Contains("requires Drake Saddle", Do("wait 3", "status"));
        Assert.Contains("[E] Attach Drake Saddle", Do("give DrakeSaddle", "status"));
    }

    [Fact]
    public void SaddlingASedatedDrakeTamesIt()
    {
        Assert.Contains("nothing happens", Do("spawn Hatchling", "give TranquilizerDart", "shoot TranquilizerDart", "wait 3", "use"));
        Do("give DrakeSaddle 2");
        // Two saddles are given and one is used, so one stays in the inventory.
        Assert.Equal("done", Do("useitem DrakeSaddle"));
        Do("wait 0.1");
        Assert.Equal(1, Me.GetInventory().CountItems("Drake Saddle"));
        Assert.True(Drake.GetComponent<DrakeMount>() && Drake.GetComponent<FlightController>());
        Assert.Equal(("Tamed Drake", 2f), (Drake.m_name, Drake.transform.localScale.x));
        Assert.Equal("Spine1", Utils.FindChild(Drake.transform, "DrakeSaddle").parent.name);
        Assert.Contains("Mount", Do("wait 11", "status"));
    }

    [Fact]
    public void MountAndDismount()
    {
        Assert.Contains("E] Mount | [Alt + E] Rename", Do("spawn TamedDrake", "wait 1", "status"));
        DrakeMount mount = Ride();
        Assert.Equal(Utils.FindChild(Drake.transform, "DrakeSeat"), Me.GetAttachPoint());
        Assert.Equal(mount, Me.GetDoodadController());
        Do("use");
        Assert.False(Me.IsAttached());
        // After dismounting, the rider's up vector points straight up, to three decimal places.
        Assert.Equal(1f, (Me.transform.rotation * Vector3.up).y, 3);
        Assert.Contains("Mount", Do("peer 2", "status"));
    }

    [Fact]
    public void RenameThroughTheTextDialog()
    {
        Assert.Contains("text dialog: Rename", Do("spawn TamedDrake", "wait 1", "alt"));
        Do("type Stormwing");
        Assert.Equal("Stormwing", Drake.GetHoverName());
    }

    [Fact]
    public void RiderFliesTheDrake()
    {
        Ride();
        Do("hold Forward", "wait 0.5");
        // Holding Forward for half a second reaches 5 m/s along z, give or take 0.2.
        Assert.Equal(5f, Body.linearVelocity.z, 0.2f);
        Do("hold Jump", "wait 1.5", "release", "hold Left", "wait 1");
        // Eulerangles wrap into 0 to 360, so a quarter turn to the left reads as 270; the
        // near-zero speed shows the turn happens in place.
        Assert.Equal(270f, Drake.transform.eulerAngles.y, 1f);
        Assert.Equal(0f, Body.linearVelocity.magnitude, 0.1f);
        Do("release", "hold Crouch", "wait 4", "release", "hold Jump", "wait 0.1", "release", "wait 2");
        // The collider's lowest point settles at 1.5, the HoverHeight the settings test finds in
        // the file.
        Assert.Equal(1.5f, Drake.GetComponent<Collider>().bounds.min.y, 0.1f);
        // After the left turn the drake faces along -x, so the 1 m thick, 1000 m long wall stands
        // 8 m ahead.
        float wall = Drake.transform.position.x - 8f;
        Wall(new Vector3(wall, 5f, 0f), new Vector3(1f, 10f, 1000f));
        Do("hold Forward Run", "wait 3");
        // The stub physics has no collision response, so staying short of the wall is up to the
        // mod itself.
        Assert.True(Drake.GetComponent<Collider>().bounds.min.x > wall);
    }

    [Fact]
    public void FlightSpendsStaminaAndRaisesRideSkill()
    {
        DrakeMount mount = Ride();
        Do("hold Jump", "wait 1");
        // One second of climbing takes about 10 of the 200 stamina.
        Assert.Equal(190f, mount.GetStamina(), 0.5f);
        Do("release", "hold Crouch", "wait 3", "release", "wait 0.9");
        float landed = mount.GetStamina();
        Do("wait 1");
        // Once landed, a second of rest gives back more than 5 stamina.
        Assert.True(mount.GetStamina() > landed + 5f);
        Do("hold Forward Run Jump", "wait 1.1");
        Assert.True(Me.GetSkills().GetSkillFactor(Skills.SkillType.Ride) > 0f);
    }

    [Fact]
    public void IdleRiderLosesTheClaim()
    {
        Ride();
        Player first = Me;
        // Another peer is active and the first rider stays idle for 5.5 seconds, after which the
        // first rider is no longer attached and the new player can mount.
        Do("peer 2", "wait 5.5");
        Assert.False(first.IsAttached());
        Assert.Contains("riding", Do("use", "wait 0.02", "status"));
    }

    [Fact]
    public void MountPanelShowsTheRiddenDrake()
    {
        Ride();
        string status = Do("wait 0.02", "status");
        Assert.Contains("mount panel: Tamed Drake, health 100, stamina 200", status);
        Assert.Contains("enemy health bar hidden", status);
        Assert.Equal(ZNetScene.instance.GetPrefab("DrakeSaddle").GetComponent<ItemDrop>().m_itemData.GetIcon(), Hud.instance.m_mountIcon.overrideSprite);
    }

    [Fact]
    public void CameraOrbitsTheDrakeAndKeepsOutOfWalls()
    {
        Ride();
        Do("look 30 0", "wait 0.02");
        // The anchor is a point 2.1 up and 0.6 forward in the drake's own space, raised by 1 m.
        Vector3 anchor = Drake.transform.TransformPoint(new Vector3(0f, 2.1f, 0.6f)) + Vector3.up;
        Vector3 camera = GameCamera.instance.transform.position;
        // After looking 30 degrees to the side, the camera sits 4 m back along that yaw and 0.3
        // above the anchor, to two decimal places.
        Assert.Equal(0f, Vector3.Distance(camera, anchor + new Vector3(0f, 0.3f, 0f) - Quaternion.Euler(0f, 30f, 0f) * Vector3.forward * 4f), 2);
        // The camera starts about 4 m from the anchor, so a small box at the midpoint, about 2 m
        // out, should pull it in under 2.5.
        Wall((anchor + camera) / 2f, new Vector3(0.2f, 0.2f, 0.2f));
        Do("wait 0.02");
        Assert.True(Vector3.Distance(GameCamera.instance.transform.position, anchor) < 2.5f);
    }

    [Fact]
    public void DeadMountDropsOneSaddle()
    {
        Do("spawn TamedDrake", "give ArrowNeedle 2", "shoot ArrowNeedle", "shoot ArrowNeedle");
        // Two needle arrows kill the tamed drake, and exactly one item drop remains: the saddle,
        // named with the stubs' "(Clone)" suffix.
        Assert.Equal(new[] { "DrakeSaddle(Clone)" }, Object.FindObjectsOfType<ItemDrop>().Select(i => i.name));
        // The status reply spans several lines, and its second line reports that no drake is left.
        Assert.Equal("no drake", Do("status").Split('\n')[1]);
    }
}
