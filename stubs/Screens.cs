// Stand-in for the game's screens and input: the mount panel, enemy health bars, the third-person camera, the text
// dialog, localization, held buttons, and the game's small helpers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class GuiBar : MonoBehaviour
{
    public float m_value;
    public void SetValue(float value) => m_value = value;
}

public sealed class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_mountPanel;
    public Image m_mountIcon;
    public GuiBar m_mountHealthBarSlow, m_mountHealthBarFast, m_mountStaminaBar;
    public TMP_Text m_mountHealthText, m_mountStaminaText, m_mountNameText;

    private void Awake()
    {
        instance = this;
        m_mountPanel = new GameObject("MountPanel");
        m_mountPanel.transform.SetParent(transform, false);
        m_mountIcon = m_mountPanel.AddComponent<Image>();
        m_mountHealthBarSlow = m_mountPanel.AddComponent<GuiBar>();
        m_mountHealthBarFast = m_mountPanel.AddComponent<GuiBar>();
        m_mountStaminaBar = m_mountPanel.AddComponent<GuiBar>();
        m_mountHealthText = m_mountPanel.AddComponent<TMP_Text>();
        m_mountStaminaText = m_mountPanel.AddComponent<TMP_Text>();
        m_mountNameText = m_mountPanel.AddComponent<TMP_Text>();
        m_mountPanel.SetActive(false);
    }

    private void Update()
    {
        if (Player.m_localPlayer) UpdateMount(Player.m_localPlayer);
    }

    /// The game's own mounts are not here: the panel is hidden.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMount(Player player) => m_mountPanel.SetActive(false);

    public static bool InRadial() => false;
}

public sealed class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public readonly HashSet<Character> m_shown = new();

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        m_shown.Clear();
        m_shown.UnionWith(FindObjectsOfType<Character>().Where(TestShow));
    }

    /// <summary>
    /// Shows every living character except the local player, with no distance check, unlike the
    /// game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TestShow(Character c) => c != Player.m_localPlayer && !c.IsDead();
}

/// Places the camera behind the local player's eye each frame, pulled in front of walls.
public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        if (!Player.m_localPlayer) return;
        GetCameraPosition(Time.fixedDeltaTime, out Vector3 pos, out Quaternion rot);
        transform.SetPositionAndRotation(pos, rot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        rot = player.m_eye.rotation;
        ApplyCameraTilt(player, ref rot);
        pos = GetOffsetedEyePos() - rot * Vector3.forward * m_distance;
        CollideRay2(player.m_eye.position, ref pos);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetOffsetedEyePos() => Player.m_localPlayer.m_eye.position + GetCameraOffset(Player.m_localPlayer);

    private Vector3 GetCameraOffset(Player player) => new(0f, 0.3f, 0f);

    /// The camera tilts with the player's body, then looks up or down with its eye.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyCameraTilt(Player player, ref Quaternion rot) =>
        rot = player.transform.rotation * Quaternion.Euler(player.m_lookPitch, 0f, 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollideRay2(Vector3 eyePos, ref Vector3 end)
    {
        Vector3 ray = end - eyePos;
        RaycastHit[] hits = Physics.RaycastAll(eyePos, ray, ray.magnitude,
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"), QueryTriggerInteraction.Ignore);
        if (hits.Length > 0) end = eyePos + ray.normalized * Mathf.Max(0f, hits.Min(h => h.distance) - 0.2f);
    }
}

public sealed class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public string m_topic;
    private TextReceiver receiver;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.receiver != null;

    /// <summary>
    /// charLimit is ignored; the game's dialog limits the text to that many characters.
    /// </summary>
    public void RequestText(TextReceiver receiver, string topic, int charLimit) => (this.receiver, m_topic) = (receiver, topic);

    /// Entering text closes the dialog and hands the text to its receiver.
    public void OnEnter(string text)
    {
        TextReceiver target = receiver;
        receiver = null;
        target?.SetText(text);
    }
}

public sealed class Localization
{
    public static readonly Localization instance = new();

    private static readonly Dictionary<string, string> Words = new()
    {
        ["$KEY_AltPlace"] = "Alt", ["$KEY_AltKeys"] = "Alt", ["$KEY_Use"] = "E", ["$hud_rename"] = "Rename", ["$msg_inuse"] = "In use",
    };

    /// <summary>
    /// Replaces only the listed keys; the game translates every $ token from its translation table.
    /// </summary>
    public string Localize(string text) => Words.Aggregate(text, (t, w) => t.Replace(w.Key, w.Value));
}

public sealed class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public static class ZInput
{
    public static readonly HashSet<string> s_held = new();
    public static bool GetButton(string name) => s_held.Contains(name);
    /// <summary>
    /// Always false here; in the game it is true while a gamepad is in use.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static bool IsNonClassicFunctionality() => false;
}

public static class Utils
{
    public static Transform FindChild(Transform parent, string name)
    {
        foreach (Transform child in parent.children)
            if ((child.name == name ? child : FindChild(child, name)) is Transform found) return found;
        return null;
    }
}

public static class StringExtensionMethods
{
    /// <summary>
    /// A single pass over the characters that does not give the game's hash of the same string, so
    /// values match only among hashes made in this process.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 + c;
            return hash;
        }
    }

    public static string RemoveRichTextTags(this string text) => Regex.Replace(text, "<[^>]*>", "");
}
