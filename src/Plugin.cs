/*
 * Binds the mod's settings to its config file when the plug-in wakes, then applies every Harmony
 * patch in the assembly. The bound entries sit in static fields so the rest of the mod can read
 * them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace RideableDrakes;

/// The plug-in's start: binds the settings and applies every Harmony patch of this assembly.
[BepInPlugin(Guid, "Rideable Drakes", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// One identifier serves as the plug-in GUID and the Harmony instance ID, and the config file
    /// is named after it.
    /// </summary>
    internal const string Guid = "rideabledrakes";

    internal static ManualLogSource Log;
    internal static ConfigEntry<float> Scale, MaxStamina, FlightStaminaDrain, SprintStaminaDrain, StaminaRegen,
        Speed, SprintSpeed, VerticalSpeed, TurnSpeed, Acceleration, Deceleration, HoverHeight;

    private void Awake()
    {
        Log = Logger;
        // Each entry takes the value saved in the config file under its section and key, else the
        // default given here.
        Scale = Config.Bind("Drake", "Scale", 2f, "Size of a tamed drake relative to a Hatchling, on every axis.");
        MaxStamina = Config.Bind("Stamina", "MaxStamina", 100f, "Flight stamina of a full drake.");
        FlightStaminaDrain = Config.Bind("Stamina", "FlightStaminaDrain", 10f, "Stamina spent per second in the air.");
        SprintStaminaDrain = Config.Bind("Stamina", "SprintStaminaDrain", 5f, "Extra stamina spent per second while sprinting.");
        StaminaRegen = Config.Bind("Stamina", "StaminaRegen", 10f, "Stamina regained per second on the ground.");
        Speed = Config.Bind("Flight", "Speed", 8f, "Forward speed in metres per second.");
        SprintSpeed = Config.Bind("Flight", "SprintSpeed", 16f, "Sprinting speed in metres per second.");
        VerticalSpeed = Config.Bind("Flight", "VerticalSpeed", 5f, "Climbing and sinking speed in metres per second.");
        TurnSpeed = Config.Bind("Flight", "TurnSpeed", 90f, "Turning speed in degrees per second.");
        Acceleration = Config.Bind("Flight", "Acceleration", 10f, "Speed gained per second.");
        Deceleration = Config.Bind("Flight", "Deceleration", 15f, "Speed lost per second.");
        HoverHeight = Config.Bind("Flight", "HoverHeight", 1.5f, "Height kept above the ground in flight.");
        // Patching comes last, so every entry above is bound before any patch is in place.
        new Harmony(Guid).PatchAll();
    }
}
