/*
 * Lets a player mount, rename and fly a drake, with all shared state kept in the drake's
 * replicated ZDO. A click sends a request RPC to the ZDO owner, which records the rider and
 * replies. It then hands ZDO ownership to the requester. The requester attaches only once both the
 * reply and the ownership have arrived. FlightController feeds stamina updates in through
 * UpdateFlightStamina and receives rider input through CaptureControls.
 */
using UnityEngine;

namespace RideableDrakes;

/// Interaction owner for the drake: hover text, renaming, flight stamina and the rider handshake. The click asks the
/// drake's owner over the existing ZNetView, which grants the first click on an unclaimed drake and refuses everyone
/// else; the rider's client then drives the player onto the seat. The rider claim lives in the drake's ZDO, so a rider
/// who logs out or walks away frees the drake for everyone.
public sealed class DrakeMount : MonoBehaviour, Interactable, Hoverable, IDoodadController, TextReceiver
{
    /// <summary>
    /// RPC names and ZDO keys must match on every client, because handlers are registered and
    /// looked up under these strings.
    /// </summary>
    private const string Request = "RD_Request";
    private const string Response = "RD_Response";
    private const string Release = "RD_Release";
    private const string RiderKey = "RD_Rider";
    private const string Rename = "RD_Rename";
    private const int NameLimit = 32;
    private const float UseRange = 6f;
    private const string ExhaustedKey = "RD_Exhausted";

    private ZNetView view;
    private Character character;
    private FlightController flight;
    private Transform seat;
    /// <summary>
    /// Time of the last rider input or claim. The owner frees the rider after 5 seconds with none.
    /// </summary>
    private float lastInput;
    /// <summary>
    /// Set by a positive reply; FixedUpdate consumes it only once ownership and the rider key have
    /// both arrived.
    /// </summary>
    private bool granted;
    private bool wasOwner;
    private float staminaRegenTimer;
    private float raiseSkillTimer;
    /// <summary>
    /// Starting at -100 makes Time.time - requestedAt greater than 5 at startup, so a reply that
    /// arrives before any click is ignored.
    /// </summary>
    private float requestedAt = -100f;
    private float grantedAt = -100f;

    /// The ZDOID of the player driving the drake, or ZDOID.None when it is free.
    internal ZDOID Rider => view && view.IsValid() ? view.GetZDO().GetZDOID(RiderKey) : ZDOID.None;

    public float GetMaxStamina() => Plugin.MaxStamina.Value;

    public float GetStamina()
    {
        if (!view || !view.IsValid()) return 0f;
        // An unset value reads as full stamina. The clamp keeps a stored 100 at 50 if the maximum
        // is lowered to 50.
        return Mathf.Clamp(view.GetZDO().GetFloat(ZDOVars.s_stamina, GetMaxStamina()), 0f, GetMaxStamina());
    }

    internal bool Exhausted => view.GetZDO().GetBool(ExhaustedKey);

    internal float RiderSkill
    {
        get
        {
            // Zero unless the local player is both the recorded rider and currently controlling
            // this drake.
            if (!IsLocalRider() || Player.m_localPlayer.GetDoodadController() != (IDoodadController)this) return 0f;
            return Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride);
        }
    }

    internal void UpdateFlightStamina(float dt, bool grounded, bool sprinting)
    {
        float stamina = GetStamina();
        staminaRegenTimer -= dt;
        if (!grounded)
        {
            float drain = Plugin.FlightStaminaDrain.Value + (sprinting ? Plugin.SprintStaminaDrain.Value : 0f);
            // Skill lowers the drain by up to half: a drain of 10 with a skill factor of 0.5 costs
            // 7.5 per second.
            stamina = Mathf.Max(0f, stamina - drain * Mathf.Lerp(1f, 0.5f, RiderSkill) * dt);
            // Holds off regeneration until one second after landing.
            staminaRegenTimer = 1f;
            if (stamina <= 0f) view.GetZDO().Set(ExhaustedKey, true);
        }
        else
        {
            if (staminaRegenTimer <= 0f)
                stamina = Mathf.Min(GetMaxStamina(), stamina + Plugin.StaminaRegen.Value * (2f - stamina / GetMaxStamina()) * dt);
            // Exhaustion clears as soon as any stamina returns on the ground.
            if (stamina > 0f) view.GetZDO().Set(ExhaustedKey, false);
        }
        view.GetZDO().Set(ZDOVars.s_stamina, stamina);

        // Only the rider's client raises the skill, by 1 for each full second of sprinting while
        // not exhausted.
        if (IsLocalRider() && sprinting && !Exhausted)
        {
            raiseSkillTimer += dt;
            if (raiseSkillTimer > 1f)
            {
                raiseSkillTimer = 0f;
                Player.m_localPlayer.RaiseSkill(Skills.SkillType.Ride, 1f);
            }
        }
        else raiseSkillTimer = 0f;
    }

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        character = GetComponent<Character>();
        flight = GetComponent<FlightController>();
        // Relies on the "DrakeSeat" child created by CreatureRegistration.AttachSaddle.
        seat = Utils.FindChild(transform, "DrakeSeat");
        view.Register<ZDOID>(Request, RequestControl);
        view.Register<bool>(Response, ControlResponse);
        view.Register<ZDOID>(Release, ReleaseControl);
        view.Register<string, ZDOID>(Rename, RenameDrake);
    }

    public string GetHoverName() => character.GetHoverName();

    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        // A seated rider gets no prompt.
        if (IsLocalRider()) return "";
        string text = $"{GetHoverName()}\n[<color=yellow><b>$KEY_Use</b></color>] {(Rider != ZDOID.None ? "In use" : "Mount")}";
        if (Rider == ZDOID.None)
            text += ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                ? "\n[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>] $hud_rename"
                : "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename";
        return Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        // Ignores held-key repeats, so one press doesn't toggle mount and dismount.
        if (repeat || user is not Player player || !IsValid()) return false;
        // Using the drake again while riding dismounts.
        if (player.GetDoodadController() == (IDoodadController)this) { player.StopDoodadControl(); return true; }
        if (player.IsAttached() || player.GetDoodadController() != null || player.IsDead() ||
            Vector3.Distance(player.transform.position, seat.position) > UseRange) return false;
        if (alt)
        {
            if (Rider != ZDOID.None) return false;
            TextInput.instance.RequestText(this, "$hud_rename", NameLimit);
            return true;
        }
        // Stamps the request so ControlResponse accepts only replies that arrive within 5 seconds.
        requestedAt = Time.time;
        view.InvokeRPC(Request, player.GetZDOID());
        return true;
    }

    public string GetText()
    {
        if (!view || !view.IsValid()) return "";
        return view.GetZDO().GetString(ZDOVars.s_overrideHoverName, "");
    }

    public void SetText(string text)
    {
        Player player = Player.m_localPlayer;
        if (IsValid() && player && !player.IsDead())
            view.InvokeRPC(Rename, text ?? "", player.GetZDOID());
    }

    private void RenameDrake(long sender, string name, ZDOID playerID)
    {
        // Only the owner applies a rename, and only on a tamed, unridden drake.
        if (!IsValid() || !view.IsOwner() || !character.IsTamed() || Rider != ZDOID.None) return;
        ZDO zdo = ZDOMan.instance.GetZDO(playerID);
        // The named player ZDO must belong to the sender and stand within range, so a client can't
        // act through another player's ID.
        if (zdo == null || zdo.GetOwner() != sender || Vector3.Distance(zdo.GetPosition(), seat.position) > UseRange) return;
        // Strips rich-text tags and turns line breaks and tabs into spaces before trimming. The
        // 32-character cut happens after this cleanup.
        name = (name ?? "").RemoveRichTextTags().Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').Trim();
        if (name.Length > NameLimit) name = name.Substring(0, NameLimit);
        view.GetZDO().Set(ZDOVars.s_overrideHoverName, name);
    }

    /// Runs on whichever machine holds the drake's ZDO. Grants the first click on a free drake, records the claim, and
    /// hands ZDO ownership to the requester so only they simulate the drake.
    private void RequestControl(long sender, ZDOID playerID)
    {
        if (!view.IsOwner() || character.IsDead()) return;
        ZDO zdo = ZDOMan.instance.GetZDO(playerID);
        if (zdo != null && zdo.GetOwner() == sender && Vector3.Distance(zdo.GetPosition(), seat.position) <= UseRange &&
            (Rider == ZDOID.None || Rider == playerID))
        {
            view.GetZDO().Set(RiderKey, playerID);
            lastInput = Time.time;
            flight.ClearInput();
            view.InvokeRPC(sender, Response, true);
            // Ownership moves last, so the claim and the reply are both sent while this machine
            // still owns the ZDO.
            view.GetZDO().SetOwner(sender);
        }
        else view.InvokeRPC(sender, Response, false);
    }

    private void ControlResponse(long sender, bool allowed)
    {
        // Drops stale replies that arrive more than 5 seconds after the click.
        if (Time.time - requestedAt > 5f) return;
        granted = allowed;
        grantedAt = Time.time;
        if (!allowed && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    /// Every client drives the seated-rider handshake off the replicated ZDO; the owner additionally arbitrates the claim.
    private void FixedUpdate()
    {
        if (!view.IsValid()) { DetachLocalRider(); return; }
        // On gaining ownership, restarts the idle timer so a stale local lastInput can't free the
        // rider at once.
        if (view.IsOwner() && !wasOwner) lastInput = Time.time;
        wasOwner = view.IsOwner();

        Player player = Player.m_localPlayer;
        if (granted && player && view.IsOwner() && Rider == player.GetZDOID())
        {
            granted = false;
            // If the player became busy while waiting, gives the claim back instead of attaching.
            if (player.IsDead() || player.IsAttached() || player.GetDoodadController() != null) { view.InvokeRPC(Release, player.GetZDOID()); return; }

            player.StartDoodadControl(this);
            player.AttachStart(seat, gameObject, true, false, false, "attach_asksvin", new Vector3(1.8f, 0.5f, 0f), null);
            lastInput = Time.time;
        }

        // An unused grant expires 5 seconds after it arrived.
        if (granted && Time.time - grantedAt > 5f) granted = false;

        // Drops control as soon as the drake or player dies, the player is detached, the claim
        // moves, or ownership is lost.
        if (player && player.GetDoodadController() == (IDoodadController)this &&
            (character.IsDead() || player.IsDead() || !player.IsAttached() || Rider != player.GetZDOID() || !view.IsOwner()))
            player.StopDoodadControl();

        if (!view.IsOwner() || Rider == ZDOID.None) return;

        ZDO zdo = ZDOMan.instance.GetZDO(Rider);
        // The owner frees the claim if the rider's ZDO is gone, the rider is more than 12 m from
        // the seat, or no input has come for 5 seconds.
        if (zdo == null || Vector3.Distance(zdo.GetPosition(), seat.position) > 12f || Time.time - lastInput > 5f)
        {
            view.GetZDO().Set(RiderKey, ZDOID.None);
            flight.ClearInput();
            DetachLocalRider();
        }
    }

    internal void CaptureControls(Vector3 move, bool run, float vertical)
    {
        // Only the rider's input reaches the flight controller, and only while that client owns
        // the drake.
        if (!IsLocalRider() || !view.IsOwner()) return;
        lastInput = Time.time;
        flight.SetInput(Mathf.Clamp(move.z, -1f, 1f), Mathf.Clamp(move.x, -1f, 1f), vertical, run);
    }

    private void ReleaseControl(long sender, ZDOID playerID)
    {
        // Only the claimed rider, from their own client, can release the claim.
        if (!view.IsOwner() || Rider != playerID || playerID.UserID != sender) return;
        view.GetZDO().Set(RiderKey, ZDOID.None);
        flight.ClearInput();
    }

    private bool IsLocalRider() => Player.m_localPlayer && Rider == Player.m_localPlayer.GetZDOID();

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { }
    public Component GetControlledComponent() => character;
    public Vector3 GetPosition() => seat.position;
    public bool IsValid() => this && view && view.IsValid() && !character.IsDead();

    /// <summary>
    /// Detaches locally, asks the owner to clear the claim, and zeroes local flight input.
    /// </summary>
    public void OnUseStop(Player player)
    {
        player.AttachStop();
        if (view && view.IsValid()) view.InvokeRPC(Release, player.GetZDOID());
        if (flight) flight.ClearInput();
    }

    internal void DetachLocalRider()
    {
        Player player = Player.m_localPlayer;
        if (!player || player.GetDoodadController() != (IDoodadController)this) return;
        player.AttachStop();
        player.StopDoodadControl();
    }

    /// <summary>
    /// Makes sure a seated local player is detached when the drake is removed.
    /// </summary>
    private void OnDestroy() => DetachLocalRider();
}
