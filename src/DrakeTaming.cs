/*
 * Tames a wild drake in stages, and every peer shares the progress through keys on the drake's
 * ZDO. A dart hit calls Tranquilize, which sets a sedation deadline. While Sedated, the motion
 * patch calls Step instead of the stock update, so the drake sinks and then freezes once it lands.
 * A player holding a saddle then interacts, which sends RequestTame to the owner. The owner
 * records that player's claim and hands ownership to them. On the claimant's machine FixedUpdate
 * then runs CompleteTame, which spends the saddle, sets TamedKey and calls ConfigureMount to add
 * FlightController and DrakeMount.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RideableDrakes
{
    public sealed class DrakeTaming : MonoBehaviour, Interactable
    {
        private ZNetView view;
        private Character character;
        private MonsterAI ai;
        private Rigidbody body;
        private CapsuleCollider capsule;
        private Character.Faction wildFaction;
        /// <summary>
        /// All of these are ZDO keys, so every peer sees the same values. UntilKey holds the
        /// sedation deadline in network ticks, ClaimKey and ClaimUntilKey hold the player whose
        /// claim was accepted and when that claim lapses, and DropKey makes the saddle drop happen
        /// only once.
        /// </summary>
        internal const string TamedKey = "RD_Tamed", UntilKey = "RD_SedatedUntil", GroundKey = "RD_Grounded", ClaimKey = "RD_Tamer", ClaimUntilKey = "RD_ClaimUntil", DropKey = "RD_SaddleDropped";
        private const string Request = "RD_TameRequest";
        /// <summary>
        /// Reflection handle to the private m_currentAttack field, so an attack that has already
        /// started can be stopped when the drake is sedated.
        /// </summary>
        private static readonly FieldInfo CurrentAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
        private const long Duration = 100000000; // ten seconds in ticks
        /// <summary>
        /// suppressed means the wild AI and physics values have been captured and not yet restored.
        /// configured stops FixedUpdate from running ConfigureMount again.
        /// </summary>
        private bool configured, suppressed, aiWasEnabled, gravity;
        private RigidbodyConstraints wildConstraints;
        /// <summary>
        /// Local-only window in which this client accepts a claim it asked for. It stays zero until
        /// Interact sets it and returns to zero in CompleteTame.
        /// </summary>
        private long requestedUntil;
        private int mask;

        /// <summary>
        /// Network time is used so that deadlines written by one peer compare the same way on the
        /// others.
        /// </summary>
        private long Now => ZNet.instance.GetTime().Ticks;
        internal bool Permanent
        {
            get { return view && view.IsValid() && view.GetZDO().GetBool(TamedKey, false); }
        }
        internal bool Sedated
        {
            // A permanently tamed drake is never Sedated, so the motion and hover patches switch
            // from the sedation code to the mount code.
            get { return view && view.IsValid() && !Permanent && view.GetZDO().GetLong(UntilKey, 0L) > Now; }
        }
        internal bool Grounded { get { return Sedated && view.GetZDO().GetBool(GroundKey, false); } }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            character = GetComponent<Character>();
            ai = GetComponent<MonsterAI>();
            body = GetComponent<Rigidbody>();
            capsule = GetComponent<CapsuleCollider>();
            // Captured before any change, because Suppress overwrites the faction and FixedUpdate
            // restores this value when sedation lapses.
            wildFaction = character.m_faction;
            mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            if (view && view.IsValid())
            {
                // Every instance registers the handler, but RequestTame acts only on the owner.
                view.Register<ZDOID>(Request, RequestTame);
                // An instance that already carries DrakeMount is marked tamed by its owner, so
                // Permanent is true on every peer.
                if (GetComponent<DrakeMount>() && view.IsOwner()) view.GetZDO().Set(TamedKey, true);
                if (Permanent) ConfigureMount();
            }
        }

        internal void Tranquilize()
        {
            // Only the owner writes the deadline. Hits on a drake that is already sedated are
            // ignored, so extra darts never extend the deadline.
            if (!view.IsValid() || !view.IsOwner() || character.IsDead() || character.IsTamed() || Permanent || Sedated) return;
            view.GetZDO().Set(UntilKey, Now + Duration);
            // Clearing the ground flag means that every sedation starts airborne, and saddling
            // stays blocked until Step finds ground.
            view.GetZDO().Set(GroundKey, false);
            Suppress();
        }

        /// <summary>
        /// Called on every sedated motion step and again from FixedUpdate, so the suppression is
        /// reapplied each frame. Only the first call after a restore records the wild values, so
        /// later calls never overwrite them with suppressed ones.
        /// </summary>
        private void Suppress()
        {
            if (!suppressed)
            {
                aiWasEnabled = ai && ai.enabled;
                gravity = body.useGravity;
                wildConstraints = body.constraints;
                suppressed = true;
            }
            if (ai)
            {
                ai.StopMoving();
                ai.enabled = false;
            }
            // Stops an attack in progress and clears the field, so the sedated drake does not
            // finish its swing.
            if (character is Humanoid drake && CurrentAttack.GetValue(drake) is Attack attack)
            {
                attack.Stop();
                CurrentAttack.SetValue(drake, null);
            }
            character.m_faction = Character.Faction.Players;
            body.useGravity = false;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }

        private void FixedUpdate()
        {
            if (!view || !view.IsValid() || character.IsDead()) return;
            // Same rule as in Awake, for a DrakeMount that was added after Awake ran.
            if (view.IsOwner() && !Permanent && GetComponent<DrakeMount>()) view.GetZDO().Set(TamedKey, true);
            if (Permanent)
            {
                // Peers that did not complete the tame learn of it through TamedKey and configure
                // their own copy here.
                if (!configured) ConfigureMount();
                return;
            }
            if (Sedated) Suppress();
            else if (suppressed)
            {
                // Sedation has lapsed, so the captured AI, gravity, constraints and faction are
                // put back. The owner also clears the ground flag for the next sedation.
                suppressed = false;
                character.m_faction = wildFaction;
                body.useGravity = gravity;
                body.constraints = wildConstraints;
                if (ai) ai.enabled = aiWasEnabled;
                if (view.IsOwner()) view.GetZDO().Set(GroundKey, false);
            }
            // Runs on the claimant after RequestTame has made it owner. The claim must name the
            // local player, and it must come within five seconds, half of Duration, of the
            // Interact call.
            if (requestedUntil > Now && view.IsOwner() && Player.m_localPlayer
                && view.GetZDO().GetZDOID(ClaimKey) == Player.m_localPlayer.GetZDOID()) CompleteTame();
        }

        /// <summary>
        /// Replaces motion while sedated. A grounded drake is held frozen in place. Otherwise
        /// horizontal speed is dropped and vertical speed moves toward 3 down by at most 12 × dt
        /// per step.
        /// </summary>
        internal void Step(float dt)
        {
            Suppress();
            body.angularVelocity = Vector3.zero;
            if (view.GetZDO().GetBool(GroundKey, false))
            {
                body.linearVelocity = Vector3.zero;
                body.constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotation;
                return;
            }
            Vector3 velocity = Vector3.MoveTowards(body.linearVelocity, Vector3.down * 3F, 12F * dt);
            velocity.x = velocity.z = 0F;
            Bounds bounds = capsule.bounds;
            float ground = float.PositiveInfinity;
            // Casts 5 down from 1 above the capsule bottom and skips the drake's own colliders and
            // steep faces (normal.y ≤ 0.35). ground is the smallest height of the bottom above a
            // hit, and it is negative when the bottom has sunk below a surface.
            foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(bounds.center.x, bounds.min.y + 1F, bounds.center.z), Vector3.down, 5F, mask, QueryTriggerInteraction.Ignore))
                if (!hit.collider.transform.IsChildOf(transform) && hit.normal.y > 0.35F) ground = Mathf.Min(ground, bounds.min.y - hit.point.y);
            bool grounded = ground < 0.08F;
            // A sunken drake rises at four times its depth, capped at 2. For example, a depth of
            // 0.1 gives 0.4 up. Otherwise the descent is limited to ground/dt, so the drake
            // reaches the surface in one step without passing through it.
            if (!float.IsPositiveInfinity(ground)) velocity.y = Mathf.Max(velocity.y, ground < 0F ? Mathf.Min(-ground * 4F, 2F) : -ground / dt);
            float distance = float.PositiveInfinity;
            RaycastHit contact = default;
            // Sweeps the whole body the distance it will fall plus 0.05, and keeps the nearest
            // contact on a masked layer that is not the drake itself.
            if (velocity.y < 0F)
                foreach (RaycastHit hit in body.SweepTestAll(Vector3.down, -velocity.y * dt + 0.05F, QueryTriggerInteraction.Ignore))
                    if ((mask & (1 << hit.collider.gameObject.layer)) != 0 && !hit.collider.transform.IsChildOf(transform) && hit.distance < distance) { distance = hit.distance; contact = hit; }
            if (!float.IsPositiveInfinity(distance))
            {
                // On a walkable contact the speed is set so the drake stops 0.02 short of it. A
                // steep contact makes it slide along that face instead.
                if (contact.normal.y > 0.35F)
                {
                    velocity.y = -Mathf.Max(0F, distance - 0.02F) / dt;
                    grounded |= distance < 0.08F;
                }
                else velocity = Vector3.ProjectOnPlane(velocity, contact.normal);
            }
            if (grounded && velocity.y < 0F) velocity.y = 0F;
            // Grounded and HoverText read this flag. Once it is true, the early branch keeps the
            // drake frozen for the rest of the sedation.
            view.GetZDO().Set(GroundKey, grounded);
            body.linearVelocity = velocity;
            if (grounded) body.constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotation;
            character.GetZAnim().SetBool("flying", true);
            character.GetZAnim().SetFloat("forward_speed", 0F);
        }

        internal string HoverText()
        {
            // null tells HoverPatch to fall back to the mount text or the stock text.
            if (!Sedated) return null;
            if (!Grounded) return "Drake\nTranquilized — descending";
            Player player = Player.m_localPlayer;
            if (!player || Saddle(player) == null) return "Drake\nTranquilized — requires Drake Saddle";
            return Localization.instance.Localize("Drake\n[<color=yellow><b>$KEY_Use</b></color>] Attach Drake Saddle");
        }
        private static ItemDrop.ItemData Saddle(Player player)
        {
            return player.GetInventory().GetItem("Drake Saddle");
        }

        public bool Interact(Humanoid user, bool repeat, bool alt)
        {
            // Once tamed, interaction is passed to DrakeMount. Without one it returns false.
            if (Permanent) return GetComponent<DrakeMount>()?.Interact(user, repeat, alt) ?? false;
            // Needs a single plain press from a living player who holds a saddle and stands within
            // 6 units of a grounded, sedated drake.
            if (repeat || alt || !(user is Player player) || !Grounded || Saddle(player) == null || player.IsDead() || Vector3.Distance(player.transform.position, transform.position) > 6F) return false;
            // Opens a five-second window for the claim the RPC asks the owner to grant.
            requestedUntil = Now + Duration / 2;
            view.InvokeRPC(Request, player.GetZDOID());
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Only the registered saddle item can start taming through item use.
            return item?.m_dropPrefab?.name == ItemRegistration.Saddle && Interact(user, false, false);
        }

        private void RequestTame(long sender, ZDOID playerID)
        {
            if (!view.IsOwner() || !Grounded || character.IsDead()) return;
            ZDO zdo = view.GetZDO();
            ZDO player = ZDOMan.instance.GetZDO(playerID);
            // The sender must own the player ZDO it names, and that player must be within 6 units.
            // A live claim blocks any new one, so the first claimant holds the drake for five
            // seconds.
            if (player == null || player.GetOwner() != sender || Vector3.Distance(player.GetPosition(), transform.position) > 6F || zdo.GetLong(ClaimUntilKey, 0L) > Now) return;
            zdo.Set(ClaimKey, playerID);
            zdo.Set(ClaimUntilKey, Now + Duration / 2);
            // Handing ownership to the claimant lets that client's FixedUpdate pass its owner
            // check and finish the tame.
            zdo.SetOwner(sender);
        }

        private void CompleteTame()
        {
            requestedUntil = 0;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData saddle = Saddle(player);
            // Every check is repeated locally. If one fails, or if the saddle cannot be removed,
            // the claim simply lapses and the drake stays sedated.
            if (!Grounded || player.IsDead() || saddle == null || Vector3.Distance(player.transform.position, transform.position) > 6F || !player.GetInventory().RemoveItem(saddle, 1)) return;
            view.GetZDO().Set(TamedKey, true);
            character.SetTamed(true);
            ConfigureMount();
        }

        /// <summary>
        /// Runs on every peer, and ZDO writes happen only on the owner. Putting back the wild
        /// constraints undoes the position freeze applied while the drake was grounded and sedated.
        /// </summary>
        private void ConfigureMount()
        {
            configured = true;
            if (suppressed) body.constraints = wildConstraints;
            if (view.IsOwner()) view.GetZDO().Persistent = true;
            character.m_name = "Tamed Drake";
            character.m_faction = Character.Faction.Players;
            character.m_flying = true;
            character.m_disableWhileSleeping = false;
            if (ai) ai.enabled = false;
            if (view.IsOwner()) character.SetTamed(true);
            // Added only once. The scale and the saddle model are copied from the registered
            // creature prefab, and the saddle copy is parented under the Spine1 bone.
            if (!GetComponent<DrakeMount>())
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(CreatureRegistration.PrefabName);
                transform.localScale = prefab.transform.localScale;
                Transform saddle = Utils.FindChild(prefab.transform, "DrakeSaddle");
                GameObject attached = Instantiate(saddle.gameObject, Utils.FindChild(transform, "Spine1"), false);
                attached.name = saddle.name;
                // The animator keeps animating even when the drake is off screen.
                GetComponentInChildren<Animator>(true).cullingMode = AnimatorCullingMode.AlwaysAnimate;
                gameObject.AddComponent<FlightController>();
                gameObject.AddComponent<DrakeMount>();
            }
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            ZSyncTransform sync = GetComponent<ZSyncTransform>();
            // Position, rotation, scale and body velocity are all synced, so peers that do not own
            // the drake follow its flight.
            sync.m_syncPosition = sync.m_syncRotation = sync.m_syncScale = sync.m_syncBodyVelocity = true;
        }

        internal void DropSaddle()
        {
            // Only the owner of a tamed drake drops the saddle, and DropKey limits this to one
            // drop per drake.
            if (!view || !view.IsValid() || !view.IsOwner() || !Permanent || view.GetZDO().GetBool(DropKey, false)) return;
            view.GetZDO().Set(DropKey, true);
            Instantiate(ZNetScene.instance.GetPrefab(ItemRegistration.Saddle), character.GetCenterPoint(), Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = 1;
        }
    }

    // Drake prefabs receive the taming component as soon as they awake.
    [HarmonyPatch(typeof(Character), "Awake")] internal static class DrakeTamingSpawn { private static void Postfix(Character __instance) { if (__instance.GetComponent<ZNetView>() is ZNetView view && view.IsValid()) { int prefab = view.GetZDO().GetPrefab(); if ((prefab == "Hatchling".GetStableHashCode() || prefab == CreatureRegistration.PrefabName.GetStableHashCode()) && !__instance.GetComponent<DrakeTaming>()) __instance.gameObject.AddComponent<DrakeTaming>(); } } }

    // A permanent mount drops its saddle when it dies.
    [HarmonyPatch(typeof(Character), "OnDeath")] internal static class DrakeSaddleRecovery { private static void Prefix(Character __instance) { __instance.GetComponent<DrakeTaming>()?.DropSaddle(); } }
}
