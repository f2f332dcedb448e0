using System;
using System.Collections.Generic;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// A role's kit, family for display grouping, whether it wanders, its title and its icon.
    /// </summary>
    internal sealed class RoleSpec
    {
        /// <summary>
        /// A null Title means one is built from the role name. A null or empty Icon means the
        /// generic one.
        /// </summary>
        internal readonly string Role, Kit, Family, Title, Icon;
        internal readonly bool Wanders;

        internal RoleSpec(string role, string kit, string family,
                          bool wanders = false, string title = null, string icon = null)
        {
            Role = role; Kit = kit; Family = family; Wanders = wanders;
            Title = title; Icon = icon;
        }
    }

    internal static class RoleCatalog
    {
        /// <summary>The piece anyone can reach for when a role has no piece of its own.</summary>
        internal const string GenericIcon = "Hammer";

        /// <summary>
        /// A role with an icon of its own is marked by it; any other role, known or not, is
        /// marked by a plain hammer.
        /// </summary>
        internal static string Icon(string role)
        {
            // The null check comes first because a dictionary lookup throws on a null key. The
            // lookup folds case.
            string i = role != null && ByRole.TryGetValue(role, out var s) ? s.Icon : null;
            return string.IsNullOrEmpty(i) ? GenericIcon : i;
        }

        /// <summary>
        /// Every icon the catalogue names, each once, in a stable order with the generic one first.
        /// </summary>
        internal static IEnumerable<string> AllIcons
        {
            get
            {
                // The generic icon is seeded as seen, so Tinker's "Hammer" is not listed twice.
                var seen = new HashSet<string>(StringComparer.Ordinal) { GenericIcon };
                yield return GenericIcon;
                // Order follows Known.
                foreach (var s in Known)
                    if (!string.IsNullOrEmpty(s.Icon) && seen.Add(s.Icon)) yield return s.Icon;
            }
        }

        /// <summary>The roles this plugin knows what to put on a body, in a stable order.</summary>
        internal static IEnumerable<string> KnownRoles
        {
            get { foreach (var s in Known) yield return s.Role; }
        }

        /// <summary>
        /// Shop roles first, sorted, then every other known role, sorted. Empty answers and
        /// anything already listed are dropped.
        /// </summary>
        internal static List<string> Placeable(IEnumerable<string> shopRoles)
        {
            // Ordinal sorting puts capitals before lower case and drops duplicates. Shop roles
            // need not be in Known.
            var shops = new SortedSet<string>(StringComparer.Ordinal);
            if (shopRoles != null)
                foreach (var r in shopRoles) if (!string.IsNullOrEmpty(r)) shops.Add(r);

            var kits = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var spec in Known) if (!shops.Contains(spec.Role)) kits.Add(spec.Role);

            var all = new List<string>(shops);
            all.AddRange(kits);
            return all;
        }

        /// <summary>
        /// Exact match only, folding case against <paramref name="placeable"/> so `blacksmith`
        /// and `Blacksmith` agree; the spelling in the list is what is returned.
        /// </summary>
        internal static string Find(string word, IEnumerable<string> placeable)
        {
            if (string.IsNullOrEmpty(word) || placeable == null) return null;
            // The first case-folded match in list order wins.
            foreach (var p in placeable)
                if (string.Equals(p, word, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>
        /// The spec of a role. An unknown role gets the neutral kit.
        /// </summary>
        internal static RoleSpec Spec(string role)
        {
            // An unknown role gets a new spec each call: it does not wander and has no title or
            // icon.
            return role != null && ByRole.TryGetValue(role, out var s)
                ? s
                : new RoleSpec(role ?? "", "commoner", "Services");
        }

        /// <summary>
        /// The kit a role is dressed in, with a suffix for the body's sex.
        /// </summary>
        internal static string BodyKey(string role, bool female) =>
            Spec(role).Kit + (female ? "_f" : "_m");

        /// <summary>
        /// The title a hover gives someone of this role: the role's own title, or its words in
        /// lower case after "the".
        /// </summary>
        internal static string Title(string role, bool female)
        {
            // "AnimalTrainer" gives "the animal trainer". The female swap is case-sensitive, so
            // "BlacksmithGuildmaster" becomes "the blacksmith guildmistress". A null role gives
            // "the ".
            string t = Spec(role).Title ?? "the " + Words(role).ToLowerInvariant();
            return female ? t.Replace("guildmaster", "guildmistress") : t;
        }

        /// <summary>
        /// A role's name split into words at its capitals.
        /// </summary>
        internal static string Words(string role)
        {
            if (string.IsNullOrEmpty(role)) return "";
            var sb = new System.Text.StringBuilder(role.Length + 4);
            for (int i = 0; i < role.Length; i++)
            {
                char c = role[i];
                // Skipping a capital after a space avoids doubling an existing break. "NPCTrader"
                // gives "NPC Trader", and "HarborMaster" gives "Harbor Master".
                if (i > 0 && char.IsUpper(c) && role[i - 1] != ' ')
                {
                    // A break belongs where a capital ends a run of capitals and not between two
                    // of them.
                    if (char.IsLower(role[i - 1]) || (i + 1 < role.Length && char.IsLower(role[i + 1])))
                        sb.Append(' ');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// "wander" for a role that wanders, "pace" for any other.
        /// </summary>
        internal static string DefaultRoam(string role)
        {
            return Spec(role).Wanders ? "wander" : "pace";
        }

        /// <summary>
        /// Everyone's sex, fixed by a bit of the hash of their id.
        /// </summary>
        internal static bool FemaleFor(string id) => (BodyChoice.Hash("sex:" + id) >> 3 & 1) == 1;

        /// <summary>
        /// Keys fold case, so any spelling of a role finds its spec. A repeated role would keep the
        /// later entry.
        /// </summary>
        private static Dictionary<string, RoleSpec> Index()
        {
            var d = new Dictionary<string, RoleSpec>(StringComparer.OrdinalIgnoreCase);
            foreach (var spec in Known) d[spec.Role] = spec;
            return d;
        }

        /// <summary>
        /// The order here sets the order of KnownRoles and AllIcons. This array must stay above
        /// ByRole: static initializers run in text order, and Index reads Known.
        /// </summary>
        private static readonly RoleSpec[] Known =
        {
            new RoleSpec("Alchemist",              "robe",      "Magic & medicine",         false, icon: "MeadHealthMinor"),
            new RoleSpec("AnimalTrainer",          "tool",      "Services",                 false, icon: "SaddleLox"),
            new RoleSpec("Architect",              "commoner",  "Building, tools & sea",    false, icon: "BronzeNails"),
            new RoleSpec("Armorer",                "apron",     "Metalwork",                false, icon: "ArmorBronzeChest"),
            new RoleSpec("Artist",                 "apron",     "Townsfolk",                true,  icon: "Feathers"),
            new RoleSpec("Baker",                  "commoner",  "Food & farm",              false, icon: "Bread"),
            new RoleSpec("Banker",                 "commoner",  "Money",                    false, icon: "Coins"),
            new RoleSpec("Bard",                   "commoner",  "Services",                 false, icon: "MeadTasty"),
            new RoleSpec("Barkeeper",              "apron",     "Inn & tavern",             false, icon: "MeadTasty"),
            new RoleSpec("Beekeeper",              "commoner",  "Food & farm",              false, icon: "Honey"),
            new RoleSpec("Blacksmith",             "smith",     "Metalwork",                false, icon: "Bronze"),
            new RoleSpec("BlacksmithGuildmaster",  "smith",     "Guildmaster",              false, icon: "Bronze"),
            new RoleSpec("Bowyer",                 "tool",      "Building, tools & sea",    false, icon: "Bow"),
            new RoleSpec("Butcher",                "apron",     "Food & farm",              false, icon: "RawMeat"),
            new RoleSpec("Carpenter",              "apron",     "Building, tools & sea",    false, icon: "Wood"),
            new RoleSpec("Cobbler",                "commoner",  "Textile & leather",        false, icon: "ArmorLeatherLegs"),
            new RoleSpec("Cook",                   "apron",     "Food & farm",              false, icon: "CookedMeat"),
            new RoleSpec("CustomHairstylist",      "robe",      "Services",                 false, title: "the hairstylist", icon: "Feathers"),
            new RoleSpec("Farmer",                 "tool",      "Food & farm",              true,  icon: "Cultivator"),
            new RoleSpec("Fisherman",              "tool",      "Food & farm",              false, title: "the fisher",      icon: "Fish1"),
            new RoleSpec("Furtrader",              "commoner",  "Textile & leather",        false, title: "the fur trader",  icon: "DeerHide"),
            new RoleSpec("HarborMaster",           "tool",      "Townsfolk",                true,  title: "the harbour master", icon: "FishingRod"),
            new RoleSpec("Healer",                 "robe",      "Healer",                   false, icon: "MeadHealthMinor"),
            new RoleSpec("Herbalist",              "commoner",  "Magic & medicine",         false, icon: "Dandelion"),
            new RoleSpec("InnKeeper",              "commoner",  "Inn & tavern",             false, title: "the innkeeper",   icon: "MeadTasty"),
            new RoleSpec("Jeweler",                "commoner",  "Services",                 false, icon: "Ruby"),
            new RoleSpec("Mage",                   "robe",      "Magic & medicine",         false, icon: "Crystal"),
            new RoleSpec("MageGuildmaster",        "robe",      "Guildmaster",              false, icon: "Crystal"),
            new RoleSpec("Mapmaker",               "commoner",  "Building, tools & sea",    false, icon: "Feathers"),
            new RoleSpec("Minter",                 "commoner",  "Money",                    false, icon: "Coins"),
            new RoleSpec("Provisioner",            "commoner",  "Building, tools & sea",    false, icon: "Torch"),
            new RoleSpec("Rancher",                "commoner",  "Food & farm",              true,  icon: "Carrot"),
            new RoleSpec("Scribe",                 "robe",      "Magic & medicine",         false, icon: "Feathers"),
            new RoleSpec("Shipwright",             "tool",      "Building, tools & sea",    false, icon: "FineWood"),
            new RoleSpec("Tailor",                 "commoner",  "Textile & leather",        false, icon: "ArmorRagsChest"),
            new RoleSpec("TailorGuildmaster",      "commoner",  "Guildmaster",              false, icon: "ArmorRagsChest"),
            new RoleSpec("Tanner",                 "commoner",  "Textile & leather",        false, icon: "LeatherScraps"),
            new RoleSpec("TavernKeeper",           "apron",     "Inn & tavern",             false, title: "the tavern keeper", icon: "MeadTasty"),
            new RoleSpec("Tinker",                 "commoner",  "Building, tools & sea",    false, icon: "Hammer"),
            new RoleSpec("TinkerGuildmaster",      "commoner",  "Guildmaster",              false, icon: "Hammer"),
            new RoleSpec("Waiter",                 "apron",     "Inn & tavern",             false, icon: "MeadTasty"),
            new RoleSpec("Weaponsmith",            "apron",     "Metalwork",                false, icon: "SwordBronze"),
            new RoleSpec("Weaver",                 "commoner",  "Textile & leather",        false, icon: "LinenThread"),
            new RoleSpec("TownCrier",              "crier",     "Townsfolk",                false, title: "the town crier",  icon: "Torch"),
            new RoleSpec("Hireling",               "hireling",  "Hireling",                 true,  icon: "SwordBronze"),
            new RoleSpec("Noble",                  "noble",     "Escort giver",             true,  icon: "SilverNecklace"),
            new RoleSpec("Merchant",               "noble",     "Escort giver",             true,  icon: "Coins"),
            new RoleSpec("Traveller",              "noble",     "Escort giver",             true,  icon: "CapeDeerHide"),
            new RoleSpec("Peasant",                "commoner",  "Townsperson",              true,  icon: "Turnip"),
            new RoleSpec("Beggar",                 "commoner",  "Townsperson",              true,  icon: "Raspberry"),
            new RoleSpec("Townsperson",            "commoner",  "Townsperson",              true,  icon: "Wood"),
        };

        /// <summary>
        /// Built once from Known when the class is first used.
        /// </summary>
        private static readonly Dictionary<string, RoleSpec> ByRole = Index();
    }
}
