/*
 * Drives a simulated world through scripted command strings and checks the riding rules: stamina
 * drain, exhaustion and recovery while flying, rename cleanup, single-rider claims, dart effects,
 * prefab registration and sedation expiry. Each test calls Do with commands, then asserts on the
 * drake, its body or the returned status text.
 */
using System;
using System.IO;
using RideableDrakes;
using UnityEngine;
using Xunit;

public class RuleTests : WorldTest
{
    [Fact]
    public void StaminaDrainRegenerationAndExhaustion()
    {
        DrakeMount mount = Ride();
        Do("hold Forward Run Jump", "wait 1");
        Assert.Equal(185.6f, mount.GetStamina(), 0.5f);
        // With the skill raised, the next second costs only 7.5 stamina, from 185.6 to 178.1.
        Me.RaiseSkill(Skills.SkillType.Ride, 99f);
        Do("wait 1");
        Assert.Equal(178.1f, mount.GetStamina(), 0.5f);
        Do("wait 2");
        Assert.Equal(20f, Body.linearVelocity.z, 0.1f);

        // Holding Jump alone for 35 seconds must drain stamina to zero, after which the drake
        // sinks.
        Do("release", "hold Jump", "wait 35");
        Assert.Equal(0f, mount.GetStamina());
        Assert.True(Body.linearVelocity.y < 0f);
        // Ticks until the drake is within 0.05 of the ground, capped at 5000 ticks so the loop
        // always ends.
        for (int i = 0; i < 5000 && Drake.transform.position.y > 0.05f; i++) World.Tick();
        // Stamina and lift stay at zero for 0.9 seconds after landing; by 1.1 seconds regeneration
        // has started and Jump lifts again.
        Do("wait 0.9");
        Assert.Equal((0f, 0f), (mount.GetStamina(), Body.linearVelocity.y));
        Do("wait 0.2");
        Assert.True(mount.GetStamina() > 0f && Body.linearVelocity.y > 0f);
    }

    [Fact]
    public void RenameIsCleanedCutAndRefusedWhileRidden()
    {
        Do("spawn TamedDrake", "wait 1", "alt");
        // Tags are stripped, the newline becomes a space, padding is trimmed and the text is cut
        // before the last word.
        TextInput.instance.OnEnter("  <color=red>Storm</color>\nwing of the high and windy peaks  ");
        Assert.Equal("Storm wing of the high and windy", Drake.GetHoverName());
        Ride();
        Assert.EndsWith("nothing happens", Do("peer 2", "alt"));
    }

    [Fact]
    public void SecondClientIsRefusedWithInUse()
    {
        Ride();
        Assert.Contains("message: In use", Do("peer 2", "use", "wait 0.1", "status"));
        Assert.False(Me.IsAttached());
    }

    [Fact]
    public void ClaimIsFreedWhenTheRiderQuits()
    {
        // Peer 2 claims the drake, then leaves, so the local player's later use must succeed.
        Do("spawn TamedDrake", "wait 1", "peer 2", "use", "wait 0.02", "leave", "wait 0.1");
        Assert.Contains("riding", Do("use", "wait 0.02", "status"));
    }

    [Fact]
    public void DartOnAnotherCreatureDoesNothing()
    {
        Do("spawn Player", "give TranquilizerDart", "shoot TranquilizerDart");
        Assert.Equal((100f, Character.Faction.Players), (Drake.GetHealth(), Drake.m_faction));
        Assert.Null(Drake.GetComponent<DrakeTaming>());
    }

    [Fact]
    public void WithoutHatchlingNothingIsRegistered()
    {
        StringWriter log = new();
        Console.SetOut(log);
        GameObject holder = new("Scene");
        // Keeping the holder inactive defers Awake until SetActive(true), when the prefab list is
        // already filled.
        holder.SetActive(false);
        ZNetScene scene = holder.AddComponent<ZNetScene>();
        scene.m_prefabs.Add(ZNetScene.instance.GetPrefab("SaddleAsksvin"));
        holder.SetActive(true);
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Assert.Contains("Hatchling prefab missing", log.ToString());
        Assert.Single(scene.m_prefabs);
    }

    [Fact]
    public void SedatedDrakeWakesAfterTenSeconds()
    {
        Do("spawn Hatchling", "give TranquilizerDart", "shoot TranquilizerDart", "wait 9.9");
        Assert.Equal(Character.Faction.Players, Drake.m_faction);
        Do("wait 0.2");
        // Just past ten seconds the faction reverts and MonsterAI is re-enabled, so saddling
        // fails.
        Assert.Equal((Character.Faction.Monsters, true), (Drake.m_faction, Drake.GetComponent<MonsterAI>().enabled));
        Assert.Contains("nothing happens", Do("give DrakeSaddle", "use"));
    }
}
