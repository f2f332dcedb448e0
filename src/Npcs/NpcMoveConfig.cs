/*
 * Binds the NPC movement settings into the NPC section of the given config file and keeps each
 * entry in a static field for the movement code to read. Every field is null until Init runs, so
 * Init has to come before any read of them. Each number bound with an AcceptableValueRange is
 * clamped by BepInEx into that range, whether the value comes from the file or is set in code.
 */
using BepInEx.Configuration;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// The settings for NPCs moving about. They are the server's: bound in PeonsConfig.Init,
    /// before PeonsSync.Init, and not in its LocalKeys.
    /// </summary>
    internal static class NpcMoveConfig
    {
        internal static ConfigEntry<bool>  Enabled;
        internal static ConfigEntry<float> PaceMetres;
        internal static ConfigEntry<float> WanderMetres;
        internal static ConfigEntry<float> StopRange;
        internal static ConfigEntry<float> StopSeconds;
        internal static ConfigEntry<bool>  TownWanderers;
        internal static ConfigEntry<bool>  WorldWalkers;
        internal static ConfigEntry<float> WalkerPace;

        /// <summary>
        /// Binding a key that the same file already holds gives back the existing entry, so calling
        /// this again with that file keeps the values already loaded.
        /// </summary>
        internal static void Init(ConfigFile cfg) {
            // "Move About" is what NpcCommands' roam line names.
            Enabled = cfg.Bind(PeonsConfig.NpcSection, "Move About", true,
                               "Town NPCs that the table or a placing lets move pace or wander round their homes. Off: every NPC stands where it was put.");
            // Pace Metres and Wander Metres have different ranges (1 to 60 and 1 to 200), so 150
            // written to both would stay 150 for wanderers but read back as 60 for pacers.
            PaceMetres = cfg.Bind(PeonsConfig.NpcSection, "Pace Metres", 6f,
                                  new ConfigDescription("The most a pacer goes from its home, in metres; world walkers falling back to pacing take this.",
                                                        new AcceptableValueRange<float>(1f, 60f)));
            WanderMetres = cfg.Bind(PeonsConfig.NpcSection, "Wander Metres", 30f,
                                    new ConfigDescription("The most a wanderer goes from its home, in metres; town wanderers falling back to wandering take this.",
                                                          new AcceptableValueRange<float>(1f, 200f)));
            StopRange = cfg.Bind(PeonsConfig.NpcSection, "Stop Range", 3f,
                                 new ConfigDescription("How near (metres) a player comes before a moving NPC stops and turns to them.",
                                                       new AcceptableValueRange<float>(0.5f, 12f)));
            // Zero is allowed here, while each distance setting has a lowest value above zero.
            StopSeconds = cfg.Bind(PeonsConfig.NpcSection, "Stop Seconds", 12f,
                                   new ConfigDescription("How long an NPC stays stopped for a near player who does not talk to it, in seconds.",
                                                         new AcceptableValueRange<float>(0f, 120f)));
            TownWanderers = cfg.Bind(PeonsConfig.NpcSection, "Town Wanderers", true,
                                     "With the world's routes book: the town wanderers walk their town's streets. Off: they wander round their homes.");
            WorldWalkers = cfg.Bind(PeonsConfig.NpcSection, "World Walkers", true,
                                    "With the world's routes book: the world walkers go from town to town on the roads. Off: they pace round their homes.");
            // A value of 10 written in the file reads back as 5, the top of this range.
            WalkerPace = cfg.Bind(PeonsConfig.NpcSection, "Walker Pace", 1.5f,
                                  new ConfigDescription("How fast a world walker goes along the roads while no player is near, in metres a second.",
                                                        new AcceptableValueRange<float>(0.5f, 5f)));
        }
    }
}
