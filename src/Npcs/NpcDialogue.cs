using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PeonsPeasants.Npcs;

/// <summary>
/// What the town NPCs say: short lines, by occupation within the shops and by role elsewhere, shown as
/// the game's own NPC text above the speaker's head.
/// </summary>
internal static class NpcDialogue
{
    /// <summary>
    /// This counter is shared by every NPC and bumped on each Line call, so a speaker's lines
    /// rotate rather than repeat. Which line comes next depends on everyone who spoke before.
    /// </summary>
    private static int _round;

    /// <summary>
    /// The index is (hash + salt) mod the line count, in unsigned arithmetic that wraps rather than
    /// overflows. A hash of 10 with salt 2 over three lines picks 12 % 3 = 0, the first line.
    /// </summary>
    private static string Pick(string[] lines, string id, int salt)
        => lines[(int)((Hash(id) + (uint)salt) % (uint)lines.Length)];

    private static uint Hash(string s)
    {
        // This is FNV-1a over the UTF-16 chars, so the same id gives the same number in every
        // session, which string.GetHashCode does not promise.
        uint h = 2166136261;
        foreach (var c in s) h = (h ^ c) * 16777619u;
        return h;
    }

    /// <summary>
    /// Salt 0 fixes the choice, so an NPC always greets with the same line and always leaves with
    /// the same farewell.
    /// </summary>
    internal static string Greeting(string id) => Pick(Greetings, id, 0);
    internal static string Farewell(string id) => Pick(Farewells, id, 0);

    /// <summary>
    /// The lines each occupation or role may say.
    /// </summary>
    private static readonly Dictionary<string, string[]> Talk = new()
    {
        ["Guildmaster"] = new[] { "The guild keeps its doors open to anyone who wants to learn a trade.", "Practice makes the master. Come back when you have earned your title.", "A good name in the guild opens doors across the realm." },
        ["Metalwork"] = new[] { "Good steel is made, not found. What do you need?", "My forge never cools. Mind the sparks.", "A sharp edge and a sound rivet: that is all a soldier asks." },
        ["Textile & leather"] = new[] { "Cloth, hides and a steady needle. Have a look.", "The best cloaks come from honest wool.", "Nobody walks far in poor boots." },
        ["Food & farm"] = new[] { "Fresh and honest. Take what you need.", "The harvest was kind this year.", "A good meal fixes most troubles." },
        ["Inn & tavern"] = new[] { "Welcome, friend. A bed, a meal, a mug?", "The road is long. Rest a while.", "Keep your voice down and your coin in your purse." },
        ["Magic & medicine"] = new[] { "Reagents, scrolls and a little patience.", "Magic is mostly study. The rest is nerve.", "Careful with that bottle. It is not for drinking." },
        ["Healer"] = new[] { "Hold still. You look worse than you feel.", "Peace be with you. Are you hurt?", "Rest and clean water do half the work." },
        ["Building, tools & sea"] = new[] { "Good work needs good tools.", "A fair wind and a sound hull will carry you far.", "Every road and every ship begins on a map." },
        ["Money"] = new[] { "Your coin is safe here.", "A fair rate, honestly struck.", "Count it twice. I always do." },
        ["Services"] = new[] { "At your service, traveller.", "Come back any time. There is always work.", "A word of advice costs nothing." },
        ["Townsperson"] = new[] { "Fine day for a walk through town.", "Mind the road after dark, if you leave by the gate.", "The bakers are up before the sun, you know.", "I have lived here all my life, and I still find a new lane each year.", "If you are looking for work, ask the criers." },
        ["Townsfolk"] = new[] { "Hear ye, good people, hear ye!", "Travellers are always welcome here.", "Mind the road after dark." },
        ["Escort giver"] = new[] { "I need to reach another town, and I would rather not walk alone.", "These roads are not safe. Could you guide me?", "I would pay well for a steady sword." },
        ["Hireling"] = new[] { "I am for hire, if the price is fair.", "Steady work, steady pay. That is all I ask.", "Tell me where, and I will follow." },
    };

    private static readonly string[] Greetings = { "Well met.", "Good day to you.", "Greetings, traveller.", "Hail." };
    private static readonly string[] Farewells = { "Safe travels.", "Fare well.", "Come again." };

    internal static string Line(string family, string id)
    {
        // A family nobody gave a line to (a new one, a misspelt one) falls back to what anyone can say,
        // so a stander is never silent.
        if (!Talk.TryGetValue(family ?? "", out var lines)) lines = Talk["Services"];
        return Pick(lines, id, _round++);
    }

    /// <summary>
    /// Says a line over an NPC's head for a few seconds, seen from within 20 metres, through the game's
    /// own Chat.SetNpcText.
    /// </summary>
    internal static void Say(GameObject npc, string text, float height = 2.2f)
    {
        // Without the chat or the HUD there is nowhere to draw, and empty text is dropped.
        if (Chat.instance == null || Hud.instance == null || string.IsNullOrEmpty(text)) return;
        Chat.instance.SetNpcText(npc, Vector3.up * height, 20f, 5f, "", text, false);
    }
}
