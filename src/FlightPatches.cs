/*
 * Harmony hooks that send game systems to the drake code. They level a player who has just
 * dismounted and hide the enemy bar over the drake being ridden. They replace
 * Character.UpdateMotion with DrakeTaming.Step while sedated or FlightController.Step once tamed.
 * They give hover text from the sedation state or the mount. They also turn the local rider's
 * controls into drake input and then clear them.
 */
using HarmonyLib;
using UnityEngine;

namespace RideableDrakes
{
    [HarmonyPatch(typeof(Player), "AttachStop")]
    internal static class DrakeDismountRotation
    {
        // After leaving a drake the player is levelled to its yaw and its spin is stopped.
        private static void Prefix(Player __instance, out bool __state)
        {
            // Recorded before the detach runs, so the postfix acts only for players who are
            // leaving a drake.
            __state = __instance.GetDoodadController() is DrakeMount
                || (__instance.GetAttachPoint() && __instance.GetAttachPoint().GetComponentInParent<DrakeMount>());
        }
        private static void Postfix(Player __instance, bool __state)
        {
            // Nothing is done if the player is still attached.
            if (!__state || __instance.IsAttached()) return;
            // Only the yaw is kept, so pitch and roll left over from flight are removed.
            Quaternion rotation = Quaternion.Euler(0F, __instance.transform.eulerAngles.y, 0F);
            __instance.transform.rotation = rotation;
            Rigidbody body = __instance.GetComponent<Rigidbody>();
            body.rotation = rotation;
            body.angularVelocity = Vector3.zero;
        }
    }

    // The drake being ridden gets no enemy health bar.
    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    internal static class RiddenDrakeHudPatch
    {
        private static bool Prefix(Character c, ref bool __result)
        {
            Player player = Player.m_localPlayer;
            // Returning false with a false result skips the stock check and hides the bar.
            if (player && player.GetDoodadController() is DrakeMount mount && mount.GetControlledComponent() == c)
            { __result = false; return false; }
            return true;
        }
    }

    // Sedated and mounted drakes replace the stock motion update.
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class FlightMotionPatch
    {
        private static bool Prefix(Character __instance, float dt)
        {
            DrakeTaming taming = __instance.GetComponent<DrakeTaming>();
            // The sedation check comes first. A tamed drake is never Sedated, so it takes the
            // flight branch, and dead characters keep the stock motion.
            if (taming && taming.Sedated && !__instance.IsDead())
            {
                taming.Step(dt);
                return false;
            }
            if (!__instance.TryGetComponent(out FlightController flight) || __instance.IsDead()) return true;
            flight.Step(dt);
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "GetHoverText")]
    internal static class HoverPatch
    {
        private static bool Prefix(Character __instance, ref string __result)
        {
            var taming = __instance.GetComponent<DrakeTaming>();
            // Sedation text wins. A null result falls through to the mount text, and then to the
            // stock text.
            string sedated = taming ? taming.HoverText() : null;
            if (sedated != null) { __result = sedated; return false; }
            if (!__instance.TryGetComponent(out DrakeMount mount)) return true;
            __result = mount.GetHoverText();
            return false;
        }
    }

    // While riding, the local player's movement steers the drake and the player's own actions are suppressed.
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class RiderInputPatch
    {
        /// <summary>
        /// Delegates to private PlayerController methods, built once through reflection.
        /// </summary>
        private static readonly System.Func<PlayerController, bool, bool> TakeInput = AccessTools.MethodDelegate<System.Func<PlayerController, bool, bool>>(AccessTools.Method(typeof(PlayerController), "TakeInput"));
        private static readonly System.Func<PlayerController, bool> InInventory = AccessTools.MethodDelegate<System.Func<PlayerController, bool>>(AccessTools.Method(typeof(PlayerController), "InInventoryEtc"));

        private static void Prefix(Player __instance,
            ref Vector3 movedir, ref bool jump, ref bool crouch, ref bool run, ref bool attack,
            ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool dodge,
            ref bool block, ref bool blockHold, ref bool autoRun)
        {
            if (__instance != Player.m_localPlayer || !(__instance.GetDoodadController() is DrakeMount mount)) return;
            PlayerController controller = __instance.GetComponent<PlayerController>();
            // Input counts only when the game accepts it and no inventory or radial menu is open.
            bool take = controller && TakeInput(controller, false) && !InInventory(controller) && !Hud.InRadial();
            // Jump gives +1 and crouch gives -1, so holding both gives 0.
            float inputPitch = take
                ? (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump") ? 1F : 0F)
                  - (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch") ? 1F : 0F)
                : 0F;
            mount.CaptureControls(take ? movedir : Vector3.zero, take && run, inputPitch);
            // All of the player's own actions are cleared, so the rider does not jump, attack or
            // dodge while steering.
            jump = crouch = run = attack = attackHold = secondaryAttack = secondaryAttackHold
                   = dodge = block = blockHold = autoRun = false;
            movedir = Vector3.zero;
        }
    }
}
