/*
 * Harmony prefixes on GameCamera re-aim the third-person camera while the local player is attached
 * to a drake. Mount returns null otherwise, and each patch then lets the normal camera code run.
 * Each patch refreshes the eye rotation, moves the orbit point and collision ray start to a point
 * above the drake, or drops the tilt step.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RideableDrakes;

/// Third-person over a flying drake: orbit the mount instead of the player, look along the player's aim,
/// and keep the normal collider against walls.
internal static class RiderCamera
{
    /// <summary>
    /// Non-null only while the living, attached local player is controlling a DrakeMount.
    /// </summary>
    internal static DrakeMount Mount
    {
        get
        {
            if (!Player.m_localPlayer || !Player.m_localPlayer.IsAttached() || Player.m_localPlayer.IsDead()) return null;
            return Player.m_localPlayer.GetDoodadController() as DrakeMount;
        }
    }

    /// <summary>
    /// Sits 2.1 up and 0.6 forward in the drake's local space, then one world unit higher.
    /// </summary>
    internal static Vector3 Anchor(DrakeMount mount) =>
        mount.transform.TransformPoint(new Vector3(0f, 2.1f, 0.6f)) + Vector3.up;
}

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
internal static class RiderCameraLookPatch
{
    /// <summary>
    /// Bound once to Player's non-public UpdateEyeRotation.
    /// </summary>
    private static readonly Action<Player> RefreshLook = AccessTools.MethodDelegate<Action<Player>>(
        AccessTools.Method(typeof(Player), "UpdateEyeRotation"));

    private static void Prefix()
    {
        // Updates the eye before the camera position is computed, so this frame uses the current
        // aim.
        if (RiderCamera.Mount) RefreshLook(Player.m_localPlayer);
    }
}

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetOffsetedEyePos))]
internal static class RiderCameraPositionPatch
{
    private static readonly Func<GameCamera, Player, Vector3> CameraOffset = AccessTools.MethodDelegate<Func<GameCamera, Player, Vector3>>(
        AccessTools.Method(typeof(GameCamera), "GetCameraOffset"));

    private static bool Prefix(GameCamera __instance, ref Vector3 __result)
    {
        DrakeMount mount = RiderCamera.Mount;
        if (!mount) return true;
        // Replaces the vanilla eye position with the anchor plus the normal camera offset,
        // skipping the original.
        __result = RiderCamera.Anchor(mount) + CameraOffset(__instance, Player.m_localPlayer);
        return false;
    }
}

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.CollideRay2))]
internal static class RiderCameraCollisionPatch
{
    private static void Prefix(ref Vector3 eyePos)
    {
        DrakeMount mount = RiderCamera.Mount;
        // Starts the wall-collision ray from the anchor, so obstacles between the drake and the
        // camera pull it in.
        if (mount) eyePos = RiderCamera.Anchor(mount);
    }
}

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.ApplyCameraTilt))]
internal static class RiderCameraTiltPatch
{
    private static bool Prefix(Player player, ref Quaternion rot)
    {
        if (!RiderCamera.Mount) return true;
        // Looks straight along the eye's forward with world up, skipping the vanilla tilt.
        rot = Quaternion.LookRotation(player.m_eye.forward, Vector3.up);
        return false;
    }
}
