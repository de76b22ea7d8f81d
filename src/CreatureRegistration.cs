/*
 * At scene start, clones the Hatchling prefab under a hidden, persistent root and turns the clone
 * into a player-faction flyer with its AI off and a borrowed saddle mesh. It then adds the mount
 * and flight components and registers the clone in both the scene's prefab list and its name-hash
 * dictionary, so network objects can spawn it by name. Item registration runs last and reuses the
 * same root and dictionary.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RideableDrakes;

/// Builds the rideable drake prefab from Hatchling at runtime: Tameable and Procreation are stripped,
/// so the vanilla taming prompts never appear.
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class CreatureRegistration
{
    internal const string PrefabName = "TamedDrake";
    internal static GameObject Root;

    private static void Postfix(ZNetScene __instance, Dictionary<int, GameObject> ___m_namedPrefabs)
    {
        GameObject source = __instance.GetPrefab("Hatchling");
        if (!source) { Plugin.Log.LogError("Hatchling prefab missing; TamedDrake could not be registered."); return; }

        // Destroys the root left by an earlier Awake so its clones don't pile up.
        if (Root) Object.Destroy(Root);
        Root = new GameObject("RideableDrakes_Prefabs");
        // Children of an inactive root stay inactive in the hierarchy, so the clone acts as a
        // dormant template and its components don't start running.
        Root.SetActive(false);
        Object.DontDestroyOnLoad(Root);

        GameObject drake = Object.Instantiate(source, Root.transform, false);
        drake.name = PrefabName;
        // Multiplies the source scale, so a Hatchling scale of 1 with a Scale setting of 2.5 gives
        // 2.5.
        drake.transform.localScale = source.transform.localScale * Plugin.Scale.Value;

        Character character = drake.GetComponent<Character>();
        character.m_name = "Tamed Drake";
        character.m_faction = Character.Faction.Players;
        character.m_flying = true;
        character.m_disableWhileSleeping = false;
        foreach (BaseAI ai in drake.GetComponents<BaseAI>()) ai.enabled = false;
        // DestroyImmediate removes the components at once, before the template is registered in
        // this same call; Destroy would only remove them at the end of the frame.
        foreach (Tameable tameable in drake.GetComponents<Tameable>()) Object.DestroyImmediate(tameable);
        foreach (Procreation procreation in drake.GetComponents<Procreation>()) Object.DestroyImmediate(procreation);

        Rigidbody body = drake.GetComponent<Rigidbody>();
        body.useGravity = false;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

        ZSyncTransform sync = drake.GetComponent<ZSyncTransform>();
        sync.m_syncPosition = true;
        sync.m_syncRotation = true;
        sync.m_syncScale = true;
        sync.m_syncBodyVelocity = true;

        AttachSaddle(drake, __instance.GetPrefab("SaddleAsksvin"));
        drake.AddComponent<DrakeMount>();
        drake.AddComponent<FlightController>();

        drake.SetActive(true);
        __instance.m_prefabs.Add(drake);
        // Keyed by the stable hash of the name; Dictionary.Add throws if that key is already
        // present.
        ___m_namedPrefabs.Add(PrefabName.GetStableHashCode(), drake);

        ItemRegistration.Register(__instance, Root.transform, ___m_namedPrefabs);
    }

    /// <summary>
    /// Expects saddleItem to have a child MeshFilter whose GameObject also carries a MeshRenderer;
    /// the mesh and materials are shared, not copied.
    /// </summary>
    internal static void AttachSaddle(GameObject drake, GameObject saddleItem)
    {
        MeshFilter item = saddleItem.GetComponentInChildren<MeshFilter>(true);
        GameObject saddle = new GameObject("DrakeSaddle");
        saddle.layer = drake.GetComponentInChildren<SkinnedMeshRenderer>(true).gameObject.layer;
        saddle.AddComponent<MeshFilter>().sharedMesh = item.sharedMesh;
        saddle.AddComponent<MeshRenderer>().sharedMaterials = item.GetComponent<MeshRenderer>().sharedMaterials;

        // Poses the saddle relative to the drake root first, then reparents it to the Spine1 bone
        // while keeping its world pose, so it follows the spine's animation.
        saddle.transform.SetParent(drake.transform, false);
        saddle.transform.localPosition = new Vector3(0f, 1.4f, 0.05f);
        saddle.transform.localRotation = Quaternion.Euler(-70f, 0f, 0f);
        saddle.transform.localScale = Vector3.one * 0.6f;
        saddle.transform.SetParent(Utils.FindChild(drake.transform, "Spine1"), true);
        // Keeps the bone animating, and so the saddle and seat moving, even when the renderer is
        // culled.
        drake.GetComponentInChildren<Animator>(true).cullingMode = AnimatorCullingMode.AlwaysAnimate;

        // DrakeMount looks this child up by the name "DrakeSeat".
        Transform seat = new GameObject("DrakeSeat").transform;
        seat.SetParent(saddle.transform, false);
        seat.localPosition = new Vector3(0f, 0.3f, -0.05f);
    }
}
