// Stand-in for Valheim's screens and input: Chat, MessageHud, Hud, Localization, EnvMan, StoreGui, InventoryGui, Minimap, Menu, ZInput.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

// NPC lines over a head, printed as "[npc] <who>: text" when the local player is within the cull distance
public class Chat : MonoBehaviour
{
    public static Chat instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large) {
        if (talker == null) return;
        Player p = Player.m_localPlayer;
        if (p != null && Vector3.Distance(p.transform.position, talker.transform.position + offset) > cullDistance) return;
        string who = talker.name;
        foreach (MonoBehaviour mb in talker.GetComponents<MonoBehaviour>()) if (mb is Hoverable h) { who = h.GetHoverName(); break; }
        EngineLoop.Print("[npc] " + who + ": " + Localization.instance.Localize(text));
    }
}

// Centre and corner messages, printed as "[message] text"
public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
    public static MessageHud instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showOnce = false, bool priority = false) {
        EngineLoop.Print("[message] " + Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : ""));
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

// "$word" tokens to English; unknown ones are left as they are
public class Localization
{
    private static Localization s_instance;
    public static Localization instance { get { return s_instance ??= new Localization(); } }

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string> {
        ["raven_interact"] = "Talk", ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Shift",
    };

    private Localization() { foreach (var i in ObjectDB.Items) m_words[i.token] = i.english; }

    public void AddWord(string key, string value) { m_words[key] = value; }

    public string Localize(string text) {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

// The game's own screens: they stay shut in the stand-in world
public class StoreGui
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() { return false; }
}

public class InventoryGui
{
    public static bool IsVisible() { return false; }
}

public class Minimap
{
    public static bool IsOpen() { return false; }
}

public class Menu
{
    public static bool IsVisible() { return false; }
}

// Buttons the host presses: SetButton(name) is down (and held) for the frame that runs next
public static class ZInput
{
    private static readonly Dictionary<string, int> s_pressed = new Dictionary<string, int>();

    public static void SetButton(string name) { s_pressed[name] = Time.frameCount; }
    public static bool GetButtonDown(string name) { return s_pressed.TryGetValue(name, out int f) && f == Time.frameCount; }
    public static bool GetButton(string name) { return GetButtonDown(name); }
    public static void ResetButtonStatus(string name) { s_pressed.Remove(name); }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key); }

    // A new world starts with no press pending (frame numbers start again)
    public static void Reset() { s_pressed.Clear(); }
}
