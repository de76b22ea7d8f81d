/*
 * Moves a tamed drake each motion step. FlightMotionPatch calls Step in place of the stock update,
 * and Step works from the input last stored by SetInput. It turns the body, accelerates toward the
 * velocity the input asks for, and keeps a hover clearance using a downward sphere cast. It also
 * slides along obstacles using a body sweep, then drives the flying animation. Stamina and whether
 * anyone is riding come from the sibling DrakeMount.
 */
using UnityEngine;

namespace RideableDrakes
{
    // Flight physics of a tamed drake, driven by the rider's input.
    public sealed class FlightController : MonoBehaviour
    {
        private Rigidbody body;
        private CapsuleCollider capsule;
        private Character character;
        private ZSyncAnimation animationSync;
        private DrakeMount mount;
        /// <summary>
        /// Preallocated buffer for SphereCastNonAlloc. Hits beyond 32 are dropped.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];
        private float forward, turn, vertical;
        private bool sprint;
        private int solidMask;

        internal bool Grounded { get; private set; }

        private void Awake()
        {
            body = GetComponent<Rigidbody>();
            capsule = GetComponent<CapsuleCollider>();
            character = GetComponent<Character>();
            animationSync = GetComponent<ZSyncAnimation>();
            mount = GetComponent<DrakeMount>();
            solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }

        /// <summary>
        /// The stored values last until the next call, and ClearInput resets all of them to zero.
        /// </summary>
        internal void SetInput(float forwardInput, float turnInput, float verticalInput, bool fast)
        {
            forward = forwardInput;
            turn = turnInput;
            vertical = verticalInput;
            sprint = fast;
        }

        internal void ClearInput()
        {
            SetInput(0F, 0F, 0F, false);
        }

        internal void Step(float dt)
        {
            // The tamed state, flying and no gravity are asserted again on every step.
            if (!character.IsTamed()) character.SetTamed(true);
            character.m_flying = true;
            body.useGravity = false;
            body.angularVelocity = Vector3.zero;
            // Fetched lazily because ConfigureMount adds FlightController before DrakeMount, so
            // Awake finds no mount.
            if (!mount) mount = GetComponent<DrakeMount>();
            bool ridden = mount.Rider != ZDOID.None;
            Grounded = GroundGap(Vector3.zero, 0F, 0F) <= 0.15F;
            bool sprinting = ridden && sprint && Mathf.Abs(forward) > 0.01F;
            mount.UpdateFlightStamina(dt, Grounded, sprinting);
            // With no rider or no stamina the drake ignores turning and sinks.
            bool exhausted = !ridden || mount.Exhausted;
            float yaw = (exhausted ? 0F : turn) * Plugin.TurnSpeed.Value * dt;
            Quaternion rotation = body.rotation * Quaternion.Euler(0F, yaw, 0F);
            body.MoveRotation(rotation);
            // Sprint speed scales with the rider's skill.
            float maximum = (sprinting ? Plugin.SprintSpeed.Value * (1F + mount.RiderSkill * 0.25F) : Plugin.Speed.Value);
            Vector3 intendedVelocity = rotation * Vector3.forward * (forward * maximum);
            intendedVelocity.y = vertical * Plugin.VerticalSpeed.Value;
            if (exhausted)
            {
                // Without a rider or stamina the drake sinks at a fixed rate.
                intendedVelocity = Vector3.down * 5F;
            }
            // Decelerate when the target is slower than, or opposed to, the current velocity.
            bool decelerating = intendedVelocity.sqrMagnitude < body.linearVelocity.sqrMagnitude
                || Vector3.Dot(intendedVelocity, body.linearVelocity) < 0F;
            Vector3 velocity = Vector3.MoveTowards(body.linearVelocity, intendedVelocity,
                (decelerating ? Plugin.Deceleration.Value : Plugin.Acceleration.Value) * dt);
            // Hovering is dropped when the drake is exhausted, when it is descending, or when it
            // is on the ground and not climbing. This lets it land.
            float clearance = (exhausted || vertical < 0F || Grounded && vertical <= 0F
                ? 0F
                : Plugin.HoverHeight.Value);
            MaintainClearance(ref velocity, dt, clearance);
            float distance = velocity.magnitude * dt;
            // Sweeps one step plus 0.1 and removes the part of the velocity going into the hit
            // surface. The only exception is a downward move onto walkable ground with zero
            // clearance, which is allowed to land.
            if (distance > 0F && body.SweepTest(velocity.normalized, out RaycastHit hit, distance + 0.1F, QueryTriggerInteraction.Ignore))
            {
                float into = Vector3.Dot(velocity, hit.normal);
                if (into < 0F && (clearance > 0F || hit.normal.y <= 0.35F || velocity.y >= 0F)) velocity -= hit.normal * into;
            }
            body.linearVelocity = velocity;
            animationSync.SetBool("flying", true);
            animationSync.SetBool("onGround", false);
            animationSync.SetBool("inWater", false);
            animationSync.SetFloat("forward_speed", Vector3.Dot(velocity, transform.forward));
            animationSync.SetFloat("sideway_speed", 0F);
            animationSync.SetFloat("turn_speed", exhausted ? 0F : turn);
        }

        // Keeps the drake from sinking below the requested clearance and lifts it gently when too low.
        private void MaintainClearance(ref Vector3 velocity, float dt, float clearance)
        {
            float gap = GroundGap(velocity, dt, clearance);
            if (float.IsPositiveInfinity(gap)) return;
            // Below the clearance the drake rises at four times the deficit, capped at the
            // vertical speed. Above it, the descent is limited so the drake stops at the clearance
            // in one step. For example, a gap of 3 with a clearance of 2 and dt 0.02 gives a floor
            // of -50.
            float requiredVelocity = gap < clearance ? Mathf.Min((clearance - gap) * 4F, Plugin.VerticalSpeed.Value)
                : (clearance - gap) / dt;
            velocity.y = Mathf.Max(velocity.y, requiredVelocity);
        }

        // Sphere-casts down at the predicted position and returns the height above the highest walkable surface.
        private float GroundGap(Vector3 velocity, float dt, float clearance)
        {
            Bounds bounds = capsule.bounds;
            // The radius is 80% of the smaller horizontal extent, and never less than 0.1.
            float radius = Mathf.Max(0.1F, Mathf.Min(bounds.extents.x, bounds.extents.z) * 0.8F);
            // The start is moved by one step of horizontal motion and lifted by clearance + radius
            // + 0.25. The reach covers twice the clearance, plus this step's drop, plus 2.
            int count = Physics.SphereCastNonAlloc(new Vector3(bounds.center.x + velocity.x * dt,
                bounds.min.y + clearance + radius + 0.25F, bounds.center.z + velocity.z * dt),
                radius, Vector3.down, hits, clearance * 2F + Mathf.Max(0F, -velocity.y * dt) + 2F, solidMask,
                QueryTriggerInteraction.Ignore);
            float ground = float.NegativeInfinity;
            // Only upward-facing surfaces count as ground.
            for (int i = 0; i < count; i++)
                if (!hits[i].collider.transform.IsChildOf(transform) && hits[i].normal.y >= 0.35F)
                    ground = Mathf.Max(ground, hits[i].point.y);
            // With no hit the result is positive infinity, which callers treat as no ground.
            return bounds.min.y - ground;
        }
    }
}
