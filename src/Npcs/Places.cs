/*
 * Builds the hammer tools YAML that offers one placing tool per townsfolk role plus a remove and
 * an edit tool, and models the list of hand-placed people. HammerTools cleans roles, names and
 * icons before Build writes them straight into YAML text and command lines, and DefinesTool reads
 * any tools file back by its name lines. PlacedFile parses and writes the placed-people JSON and
 * hands out ids. PlacedPick finds the placed person nearest an aim point and checks the two-hit
 * confirmation. PropChoice maps body assets and activity loops to held props described by
 * PropSpec, and the Route classes only hold data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PeonsPeasants.Npcs
{
    // The Infinity Hammer tools file for placing townsfolk: one tool per role,
    // then the two that work on whoever is placed.
    static class HammerTools
    {
        /// <summary>
        /// Build opens every generated file with this marker, followed by a note that deleting the
        /// line takes the file over.
        /// </summary>
        internal const string FileName = "infinity_tools_peonspeasants.yaml";
        internal const string ManagedMarker = "# Managed by Peons & Peasants";

        /// <summary>
        /// Every role tool name starts with this prefix, and Build uses its length to reject a name
        /// that is the prefix alone.
        /// </summary>
        internal const string ToolPrefix = "Peon ";
        /// <summary>
        /// The top-level YAML key under which Build lists all the tools it writes.
        /// </summary>
        internal const string EquipmentKey = "peons";

        /// <summary>
        /// Build puts these two names into its taken-name set before any role, so no role tool can
        /// use them in any letter case.
        /// </summary>
        internal const string RemoveTool = "Peon remove";
        internal const string EditTool = "Peon edit";
        internal const string RemoveIcon = "SledgeStagbreaker";
        internal const string EditIcon = "Feathers";
        /// <summary>
        /// The angle-bracket fields are written into the YAML as they stand, in the same
        /// placeholder form the default tools file uses.
        /// </summary>
        internal const string RemoveCommand = "pp_remove_at x=<x> z=<z>";
        internal const string EditCommand = "pp_edit_at x=<x> z=<z>";

        /// <summary>
        /// A complete tools file with hammer and hoe sections, in the same list shape Build writes
        /// and with the same placeholder fields, kept as one literal with '\n' line ends.
        /// </summary>
        internal const string DefaultInfinityHammerToolsYaml =
            "hammer:\n" +
            "- name: Pipette\n" +
            "  description: |-\n" +
            "    Press <mod1> to pick up.\n" +
            "    Press <mod2> to freeze.\n" +
            "  icon: hammer\n" +
            "  command: hammer pick=<mod1> freeze=<mod2>\n" +
            "  index: 1\n" +
            "- name: Building pipette\n" +
            "  description: |-\n" +
            "    Select entire buildings.\n" +
            "    Press <mod1> to pick up.\n" +
            "    Press <mod2> to freeze.\n" +
            "  icon: hammer\n" +
            "  command: hammer connect pick=<mod1> freeze=<mod2>\n" +
            "- name: Area pipette\n" +
            "  description: |-\n" +
            "    Select multiple objects.\n" +
            "    Press <mod1> to pick up.\n" +
            "    Press <mod2> to freeze.\n" +
            "  icon: hammer\n" +
            "  command: hammer pick=<mod1> freeze=<mod2> height=<h> <area>\n" +
            "  initialHeight: 0\n" +
            "  highlight: true\n" +
            "hoe:\n" +
            "- name: Level\n" +
            "  description: |-\n" +
            "    Flattens terrain.\n" +
            "    Hold <mod1> to smooth.\n" +
            "    Hold <mod2> for free mode.\n" +
            "    Hold <alt> for player height.\n" +
            "  icon: mud_road\n" +
            "  command: terrain level smooth=<mod1>?.5:0 <area>\n" +
            "  index: 10\n" +
            "  terrainGrid: -<mod2>\n" +
            "  playerHeight: <alt>\n" +
            "- name: Raise\n" +
            "  description: |-\n" +
            "    Raises terrain.\n" +
            "    Hold <mod1> to smooth.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: raise\n" +
            "  command: terrain raise=<h> smooth=<mod1>?.5:0 <area>\n" +
            "  initialHeight: 0.2\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: Pave\n" +
            "  description: |-\n" +
            "    Paves terrain.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: paved_road\n" +
            "  command: terrain paint=paved <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: Grass\n" +
            "  description: |-\n" +
            "    Grass.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: replant\n" +
            "  command: terrain paint=grass <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: Dirt\n" +
            "  description: |-\n" +
            "    Dirt.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: Hoe\n" +
            "  command: terrain paint=dirt <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: Cultivate\n" +
            "  description: |-\n" +
            "    Cultivates terrain.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: cultivate\n" +
            "  command: terrain paint=cultivated <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: DarkGrass\n" +
            "  description: |-\n" +
            "    Dark Grass.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: trophyabomination\n" +
            "  command: terrain paint=grass_dark <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: PatchyGrass\n" +
            "  description: |-\n" +
            "    Patchy Grass.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: iron_wall_2x2\n" +
            "  command: terrain paint=patches <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: MossyPaving\n" +
            "  description: |-\n" +
            "    Paving with moss.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: trophygreydwarfshaman\n" +
            "  command: terrain paint=paved_moss <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: DarkPaving\n" +
            "  description: |-\n" +
            "    Dark Paving.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: tar\n" +
            "  command: terrain paint=paved_dark <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: Reset\n" +
            "  description: |-\n" +
            "    Resets terrain.\n" +
            "    Hold <mod1> for single use.\n" +
            "    Hold <mod2> for free mode.\n" +
            "  icon: Hoe\n" +
            "  command: terrain reset <area>\n" +
            "  continuous: -<mod1>\n" +
            "  terrainGrid: -<mod2>\n" +
            "  snapGround : true\n" +
            "- name: Slope\n" +
            "  description: Slope between you and aim point.\n" +
            "  icon: wood_wall_roof_45\n" +
            "  command: terrain slope <to>\n" +
            "  targetEdge: true\n" +
            "  initialShape: rectangle\n" +
            "- name: Remove\n" +
            "  description: |-\n" +
            "    Removes objects.\n" +
            "    Hold <mod1> to also reset the terrain.\n" +
            "  icon: softdeath\n" +
            "  commands:\n" +
            "  - command: object remove id=* <area>\n" +
            "  - command: terrain reset <area>\n" +
            "    keys: <mod1>\n" +
            "  highlight: true\n" +
            "- name: Tame\n" +
            "  description: |-\n" +
            "    Tames creatures.\n" +
            "    Hold <mod1> to untame\n" +
            "  icon: Carrot\n" +
            "  commands:\n" +
            "  - command: object tame <area>\n" +
            "    keys: -<mod1>\n" +
            "  - command: object wild <area>\n" +
            "    keys: <mod1>\n";

        /// <summary>
        /// Returns the first word of a command line in lowercase. It trims first and stops at the
        /// first whitespace or semicolon, so "  PP_Place role=x" and "pp_place;rest" both give
        /// "pp_place". Null or empty input gives an empty string.
        /// </summary>
        internal static string Verb(string commandLine)
        {
            if (string.IsNullOrEmpty(commandLine)) return "";
            string command = commandLine.Trim();
            int end = 0;
            while (end < command.Length && !char.IsWhiteSpace(command[end]) && command[end] != ';') end++;
            return command.Substring(0, end).ToLowerInvariant();
        }

        // A role becomes a tool name and a command line, so nothing unexpected
        // may reach it.
        internal static bool SafeRole(string role)
        {
            // Only 1 to 40 ASCII letters or digits pass. The c >= 128 test rejects Unicode letters
            // that char.IsLetterOrDigit would accept, so "Smith2" passes while "smith_2", "é" or a
            // 41-character role fail.
            if (string.IsNullOrEmpty(role) || role.Length > 40) return false;
            foreach (char c in role)
                if (c >= 128 || !char.IsLetterOrDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// The role goes in with no escaping, and Build calls this only after SafeRole accepted the
        /// role. The x, y, z and a fields stay as placeholders.
        /// </summary>
        internal static string PlaceCommand(string role)
        {
            return "pp_place role=" + role + " x=<x> y=<y> z=<z> a=<a>";
        }

        /// <summary>
        /// Runs whatever RoleCatalog.Words returns for the role through Plain with commas and
        /// periods dropped, so only letters, digits and single spaces follow the prefix. An empty
        /// result leaves just "Peon ", which Build rejects.
        /// </summary>
        internal static string ToolName(string role)
        {
            return ToolPrefix + Plain(RoleCatalog.Words(role), false);
        }

        // Letters and digits only; spaces, hyphens, underscores and slashes
        // become single spaces, everything else is dropped.
        internal static string Plain(string s, bool allowComma = true)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var builder = new StringBuilder(s.Length);
            // space marks a pending separator. It is written only before the next kept character,
            // and only if something comes before it, so "-fish--monger_" gives "fish monger" with
            // no leading, doubled or trailing space.
            bool space = false;
            foreach (char c in s)
            {
                // With allowComma, commas and periods are kept like letters. Any other character,
                // such as a quote, colon or '#', is dropped without marking a space, so "a:b"
                // gives "ab" and YAML syntax characters stay out of the text.
                if (char.IsLetterOrDigit(c) || (allowComma && (c == ',' || c == '.')))
                {
                    if (space && builder.Length > 0) builder.Append(' ');
                    space = false;
                    builder.Append(c);
                }
                else if (c == ' ' || c == '-' || c == '_' || c == '/') space = true;
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// An icon that is empty or holds anything but ASCII letters, digits and underscores is
        /// replaced whole by "Hammer" rather than cleaned, so "wood wall" gives "Hammer".
        /// </summary>
        static string SafeIcon(string icon)
        {
            if (string.IsNullOrEmpty(icon)) return "Hammer";
            foreach (char c in icon)
                if (c >= 128 || !(char.IsLetterOrDigit(c) || c == '_')) return "Hammer";
            return icon;
        }

        // One tool per role, then the two that work on whoever is placed.  Skips
        // a role whose tool would be empty and a name already taken.
        internal static string Build(IEnumerable<RoleTool> roles)
        {
            var builder = new StringBuilder();
            // Names are compared ignoring case. The two fixed tool names are taken up front
            // because they are appended only after the loop, so a role whose name comes out as
            // "peon edit" is skipped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { RemoveTool, EditTool };
            builder.Append(ManagedMarker).Append(" - delete this line to take the file over.\n");
            builder.Append("# Peons and Peasants townsfolk tools. Admins only, the server decides every change.\n");
            builder.Append(EquipmentKey).Append(":\n");
            if (roles != null)
                foreach (var entry in roles)
                {
                    // A null entry, or one whose role fails SafeRole, is skipped so the rest of
                    // the file is still written.
                    if (entry == null || !SafeRole(entry.Role)) continue;
                    string name = ToolName(entry.Role);
                    // "Peon " and nothing else would be a line with no name.
                    if (name.Length <= ToolPrefix.Length || !seen.Add(name)) continue;
                    // The same cleaned words in lowercase, because Article tests the first letter
                    // only against lowercase vowels. Words "Armorer" become "an armorer".
                    string naming = Plain(RoleCatalog.Words(entry.Role), false).ToLowerInvariant();
                    builder.Append("- name: ").Append(name).Append('\n');
                    builder.Append("  description: |-\n");
                    builder.Append("    Places ").Append(Article(naming)).Append(" here, facing the way the ghost turns.\n");
                    // Collects at most five distinct cleaned goods in the order sold. The fifth
                    // only shows that more than four exist: with A, B, C, D, E, F it stops at E
                    // and writes "Sells A, B, C, D and more.", while two goods give "Sells A, B.".
                    // Empty cleaned names are dropped, and duplicates are compared with case.
                    var goods = new List<string>();
                    foreach (var sold in entry.Sells)
                    {
                        string want = Plain(sold, false);
                        if (want.Length > 0 && !goods.Contains(want)) goods.Add(want);
                        if (goods.Count == 5) break;
                    }
                    if (goods.Count > 0)
                        builder.Append("    Sells ").Append(string.Join(", ", goods.GetRange(0, Math.Min(4, goods.Count))))
                               .Append(goods.Count > 4 ? " and more" : "").Append(".\n");
                    else builder.Append("    Keeps no shop.\n");
                    builder.Append("    Change name, sex and roam with Peon edit or pp_set.\n");
                    // The icon passes through SafeIcon, so an unusable icon falls back to "Hammer"
                    // instead of breaking the YAML line.
                    builder.Append("  icon: ").Append(SafeIcon(entry.Icon)).Append('\n');
                    builder.Append("  command: ").Append(PlaceCommand(entry.Role)).Append('\n');
                    builder.Append("  snapGround: true\n");
                }
            // The remove and edit tools are appended after the loop in every case, so even a null
            // or empty role list yields a file holding these two tools.
            builder.Append("- name: ").Append(RemoveTool).Append('\n');
            builder.Append("  description: |-\n");
            builder.Append("    Removes the placed person nearest the aim point.\n");
            builder.Append("    Place it twice on the same person to confirm.\n");
            builder.Append("  icon: ").Append(RemoveIcon).Append('\n');
            builder.Append("  command: ").Append(RemoveCommand).Append('\n');
            builder.Append("- name: ").Append(EditTool).Append('\n');
            builder.Append("  description: |-\n");
            builder.Append("    Shows the placed person nearest the aim point,\n");
            builder.Append("    and how to change them with pp_set.\n");
            builder.Append("  icon: ").Append(EditIcon).Append('\n');
            builder.Append("  command: ").Append(EditCommand).Append('\n');
            return builder.ToString();
        }

        static string Article(string words)
        {
            // Chooses "an" only when the first character is a lowercase a, e, i, o or u, which is
            // why Build passes lowercased words. An empty string gives "a " alone.
            return (words.Length > 0 && "aeiou".IndexOf(words[0]) >= 0 ? "an " : "a ") + words;
        }

        // Whether any "name:" line of the file names the tool, quoted or not,
        // with a trailing comment ignored.
        internal static bool DefinesTool(string yaml, string tool)
        {
            if (string.IsNullOrEmpty(yaml) || string.IsNullOrEmpty(tool)) return false;
            // Splitting on '\n' and then trimming each line also drops a trailing '\r', so files
            // with CRLF line ends match as well.
            foreach (string raw in yaml.Split('\n'))
            {
                string line = raw.Trim();
                // A list dash is removed first, so "- name: X" and "name: X" both count. "Name:"
                // does not count, because the prefix check is ordinal and case-sensitive.
                if (line.StartsWith("-", StringComparison.Ordinal))
                    line = line.Substring(1).TrimStart();
                if (!line.StartsWith("name:", StringComparison.Ordinal)) continue;
                string value = line.Substring(5).Trim();
                // Only " #" starts a comment, so a '#' inside the value with no space before it is
                // kept. The line `- name: "Peon edit" # mine` yields Peon edit once the quotes are
                // removed.
                int comment = value.IndexOf(" #", StringComparison.Ordinal);
                if (comment >= 0) value = value.Substring(0, comment).TrimEnd();
                // Quotes are removed only when the same quote character opens and closes the
                // value. The result is then compared with the tool name ignoring case.
                if (value.Length >= 2 && (value[0] == '"' || value[0] == '\''))
                    if (value[value.Length - 1] == value[0]) value = value.Substring(1, value.Length - 2);
                if (string.Equals(value, tool, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    // A person somebody placed by hand: a role, a name, a body, and how they roam.
    sealed class PlacedPerson
    {
        /// <summary>
        /// The text fields start as empty strings and roam starts as "pace", so a person built
        /// without an initializer has no null text.
        /// </summary>
        internal string Id = "";
        internal string Role = "";
        internal string Name = "";
        internal bool Female;
        internal string Body = "";
        internal string Roam = "pace";
        internal string Town = "";
        /// <summary>
        /// PlacedPick.Nearest measures only X and Z, so Y plays no part in picking a person.
        /// </summary>
        internal float X, Y, Z, Yaw;

        /// <summary>
        /// The title is fetched from RoleCatalog on each read, so changing Role or Female changes
        /// it. DisplayName puts Name first, which leaves a leading space when Name is empty.
        /// </summary>
        internal string Title { get { return RoleCatalog.Title(Role, Female); } }
        internal string DisplayName { get { return Name + " " + Title; } }
    }

    // Every person someone placed, in the order they were placed.
    sealed class PlacedFile
    {
        /// <summary>
        /// The counter behind NewId. It is saved and loaded with the JSON, so numbering resumes
        /// where it stopped.
        /// </summary>
        internal int Next = 1;
        internal readonly List<PlacedPerson> People = new List<PlacedPerson>();

        internal string NewId()
        {
            string id;
            // Takes the counter's value, advances it, and skips any id already in People. With
            // Next at 3 and "placed.3" present, it returns "placed.4" and leaves Next at 5.
            // Nothing is added to People here.
            do { id = "placed." + Next++.ToString(CultureInfo.InvariantCulture); } while (Find(id) != null);
            return id;
        }

        internal PlacedPerson Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Ids match ignoring case, so "Placed.4" finds "placed.4". The same rule decides
            // duplicates in Parse and collisions in NewId.
            return People.Find(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        // An entry with no id or role, and one repeating an id, are skipped.
        internal static PlacedFile Parse(string json)
        {
            var file = new PlacedFile();
            // Null, empty or whitespace text gives an empty file whose Next is 1.
            if (string.IsNullOrWhiteSpace(json)) return file;
            var root = NpcJson.Obj(NpcJson.Parse(json));
            int format = NpcJson.Int(root, "format", 1);
            // A missing format counts as 1, and any other value throws instead of reading the
            // fields.
            if (format != 1) throw new FormatException("the placed people file is format " + format + "; this reads format 1");
            // A missing next, or one below 1, becomes 1.
            file.Next = Math.Max(1, NpcJson.Int(root, "next", 1));
            foreach (var entry in NpcJson.Arr(root.TryGetValue("people", out object raw) ? raw : null))
            {
                var node = NpcJson.Obj(entry);
                string role = NpcJson.Str(node, "role", "");
                var person = new PlacedPerson
                {
                    Id = NpcJson.Str(node, "id", ""),
                    Role = role,
                    Name = NpcJson.Str(node, "name", ""),
                    Body = NpcJson.Str(node, "body", ""),
                    Roam = PlaceArgs.Roam(NpcJson.Str(node, "roam", "")) ?? RoleCatalog.DefaultRoam(role),
                    Town = NpcJson.Str(node, "town", ""),
                    Female = NpcJson.Bool(node, "female", false),
                    X = (float)NpcJson.Num(node, "x", 0), Y = (float)NpcJson.Num(node, "y", 0),
                    Z = (float)NpcJson.Num(node, "z", 0), Yaw = (float)NpcJson.Num(node, "yaw", 0),
                };
                // The check runs after the person is built. A later entry whose id repeats an
                // earlier one in any letter case is dropped, so the first one wins.
                if (person.Id.Length == 0 || person.Role.Length == 0 || file.Find(person.Id) != null) continue;
                file.People.Add(person);
            }
            return file;
        }

        // One line a person.
        internal string ToJson()
        {
            var builder = new StringBuilder();
            // The JSON is written by hand with a fixed key order and invariant-culture numbers,
            // one person per line. The format 1 written here is the only format Parse accepts.
            builder.Append("{\n  \"format\": 1,\n  \"next\": ").Append(Next.ToString(CultureInfo.InvariantCulture)).Append(",\n  \"people\": [");
            for (int i = 0; i < People.Count; i++)
            {
                var person = People[i];
                builder.Append(i == 0 ? "\n" : ",\n");
                builder.Append("    { \"id\": ").Append(Str(person.Id))
                    .Append(", \"role\": ").Append(Str(person.Role))
                    .Append(", \"name\": ").Append(Str(person.Name))
                    .Append(", \"female\": ").Append(person.Female ? "true" : "false")
                    .Append(", \"body\": ").Append(Str(person.Body))
                    .Append(", \"roam\": ").Append(Str(person.Roam))
                    .Append(", \"town\": ").Append(Str(person.Town))
                    .Append(", \"x\": ").Append(Num(person.X)).Append(", \"y\": ").Append(Num(person.Y))
                    .Append(", \"z\": ").Append(Num(person.Z)).Append(", \"yaw\": ").Append(Num(person.Yaw))
                    .Append(" }");
            }
            // With no people the array closes on the same line, giving "people": [].
            builder.Append(People.Count > 0 ? "\n  ]\n}\n" : "]\n}\n");
            return builder.ToString();
        }

        static string Num(float v)
        {
            // Rounds to three decimals and drops trailing zeros, so 1.23456 gives "1.235" and 2
            // gives "2". The invariant culture keeps the decimal mark a period.
            return Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        static string Str(string s)
        {
            var builder = new StringBuilder("\"");
            string text = s ?? "";
            foreach (char c in text)
            {
                if (c == '"') builder.Append("\\\"");
                else if (c == '\\') builder.Append("\\\\");
                else if (c == '\n') builder.Append("\\n");
                else if (c == '\r') builder.Append("\\r");
                else if (c == '\t') builder.Append("\\t");
                else if (c < 0x20) builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else builder.Append(c);
            }
            return builder.Append('"').ToString();
        }
    }

    // Which placed person a tool was aimed at, and whether a second hit means the
    // same one.
    static class PlacedPick
    {
        /// <summary>
        /// Reach is the default pick radius, in the same units as the positions. ConfirmSeconds is
        /// the window in which a second hit must fall.
        /// </summary>
        internal const float Reach = 4f;
        internal const double ConfirmSeconds = 6d;

        internal static PlacedPerson Nearest(IEnumerable<PlacedPerson> people, float x, float z, float max = Reach)
        {
            if (people == null) return null;
            PlacedPerson best = null;
            // Starting from max squared means nobody beyond the radius is picked, and comparing
            // squares avoids a square root. Only a strictly greater distance is skipped, so on a
            // tie the later person in the list wins: with two people both at distance 2, the
            // second is returned.
            float bestSq = max * max;
            foreach (var person in people)
            {
                if (person == null) continue;
                float dx = person.X - x, dz = person.Z - z, sq = dx * dx + dz * dz;
                if (sq > bestSq) continue;
                bestSq = sq;
                best = person;
            }
            return best;
        }

        // The second place on the same person within the window.
        internal static bool Confirms(string armedId, double armedAt, double now, string targetId, double seconds = ConfirmSeconds)
        {
            // True only for a non-empty armed id that equals the target exactly, case included,
            // with now not before armedAt and at most seconds after it. Armed at 10, a hit at 15.5
            // confirms, while hits at 16.1 or 9 do not.
            return !string.IsNullOrEmpty(armedId)
                && string.Equals(armedId, targetId, StringComparison.Ordinal)
                && now >= armedAt && now - armedAt <= seconds;
        }
    }

    // What a carrier is: the game's item or an own prop, how the hand holds it,
    // and how many hands it takes.
    sealed class PropSpec
    {
        /// <summary>
        /// Item is the game's item name and Own the name of the own prop, and either may be null.
        /// ToString treats a null Item as own prop only.
        /// </summary>
        internal readonly string Name, Item, Own;
        internal readonly float Tilt, Roll, Along, MaxSize;
        internal readonly int Hands;
        internal readonly bool Hangs;

        /// <summary>
        /// Unless given, a carrier has MaxSize 3, is held in one hand and does not hang.
        /// </summary>
        internal PropSpec(string name, string item, string own, float tilt, float roll,
                          float along, float maxSize = 3f, int hands = 1, bool hangs = false)
        {
            Name = name; Item = item; Own = own;
            Tilt = tilt; Roll = roll; Along = along;
            MaxSize = maxSize; Hands = hands; Hangs = hangs;
        }

        /// <summary>
        /// Returns a copy with a new hold, keeping Name, Item, Own, MaxSize and Hangs. A hands
        /// value of 0 or less keeps the current count, so With(30, 0, 0.1f) on the two-handed hoe
        /// stays two-handed.
        /// </summary>
        internal PropSpec With(float tilt, float roll, float along, int hands = 0)
        {
            return new PropSpec(Name, Item, Own, tilt, roll, along, MaxSize,
                hands > 0 ? hands : Hands, Hangs);
        }

        public override string ToString()
        {
            // The Bell spec prints as "bell (the game's Bell, else own prop_bell, tilt 160, roll
            // 0, along 0.00 m, 1 hand(s))". The format uses the current culture, so the decimal
            // mark in "along" can differ.
            return string.Format("{0} ({1}, tilt {2:0}, roll {3:0}, along {4:0.00} m, {5} hand(s))", Name,
                Item != null ? "the game's " + Item + (Own != null ? ", else own prop_" + Own : "") : "own prop_" + Own,
                Tilt, Roll, Along, Hands);
        }
    }

    static class PropChoice
    {
        /// <summary>
        /// These are shared instances, so every asset or loop that maps to a carrier gets the same
        /// object. Their fields are readonly, and With makes a changed copy.
        /// </summary>
        internal static readonly PropSpec Hammer = new PropSpec("hammer", "Hammer", null, 0, 0, 0);
        internal static readonly PropSpec Rod = new PropSpec("fishing rod", "FishingRod", null, 45, 0, 0);
        internal static readonly PropSpec Hoe = new PropSpec("hoe", "Hoe", null, 75, 0, 0, hands: 2);
        internal static readonly PropSpec Sword = new PropSpec("sword", "SwordIron", null, 35, 0, 0);
        internal static readonly PropSpec Bell = new PropSpec("bell", "Bell", "bell", 160, 0, 0, maxSize: 0.35f, hangs: true);
        internal static readonly PropSpec Saw = new PropSpec("saw", null, "saw", 35, 0, 0);
        internal static readonly PropSpec Broom = new PropSpec("broom", null, "broom", 90, 0, 0, hands: 2);

        /// <summary>
        /// Asset keys match exactly, case included.
        /// </summary>
        internal static readonly Dictionary<string, PropSpec> ByAsset = new Dictionary<string, PropSpec>(StringComparer.Ordinal)
        {
            { "smith_m", Hammer }, { "smith_f", Hammer }, { "tool_f", Rod }, { "tool_m", Hoe },
            { "hireling_m", Sword }, { "hireling_f", Sword }, { "crier_m", Bell }, { "crier_f", Bell },
            { "apron_f_b", Saw }, { "apron_m_b", Saw },
            { "commoner_m", Broom }, { "commoner_f", Broom },
            { "commoner_m_b", Broom }, { "commoner_f_b", Broom },
        };

        // What a loop asks for in a hand.
        internal static readonly Dictionary<string, PropSpec> ByLoop = new Dictionary<string, PropSpec>(StringComparer.Ordinal)
        {
            { "hammer", Hammer }, { "saw", Saw }, { "fish", Rod }, { "hoe", Hoe },
            { "sweep", Broom }, { "weapon_check", Sword }, { "cry_news", Bell },
        };

        // An asset's prop; a "_b" variant falls back to its base asset.
        internal static PropSpec For(string asset)
        {
            if (string.IsNullOrEmpty(asset)) return null;
            // An exact match wins. Only when there is none is a single trailing "_b" cut, so
            // "smith_m_b" gets the hammer through "smith_m", while "apron_f_b" is found directly.
            if (ByAsset.TryGetValue(asset, out PropSpec spec)) return spec;
            if (asset.EndsWith("_b", StringComparison.Ordinal)
                && ByAsset.TryGetValue(asset.Substring(0, asset.Length - 2), out spec)) return spec;
            return null;
        }

        internal static PropSpec ForLoop(string loop)
        {
            // Null is tested before the lookup because Dictionary lookups throw on a null key. An
            // unknown loop gives null.
            return loop != null && ByLoop.TryGetValue(loop, out PropSpec spec) ? spec : null;
        }

        // One model per carrier that ships one.
        internal static IEnumerable<string> OwnModels()
        {
            // Walks the ByAsset values lazily. With the tables as they are, it yields saw, bell
            // and broom once each, in dictionary order.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var spec in ByAsset.Values)
                if (spec.Own != null && seen.Add(spec.Own)) yield return spec.Own;
        }
    }

    sealed class RouteNode
    {
        public string Id; public string Town; public float X, Z; public bool Centre; public readonly List<int> Edges = new List<int>();
    }
    sealed class RouteEdge
    {
        public int A, B; public bool Road; public float Len; public float[] Pts, Cum;
    }
    sealed class RouteWalker
    {
        public string Id, Town, Role; public bool World; public int Piece;
    }
    sealed class RouteExtra
    {
        public string Id, Town, Name; public bool Female; public float X, Z;
    }

    sealed class RouteData
    {
        public string Landmass = "", Era = "";
        public List<RouteExtra> Extras = new List<RouteExtra>();
        /// <summary>
        /// Node tuples are two strings, a bool and two floats, and edge tuples are two strings, a
        /// bool and a float array. The items have no names, so code reads them by position.
        /// </summary>
        public List<(string, string, bool, float, float)> Nodes = new List<(string, string, bool, float, float)>();
        public List<(string, string, bool, float[])> Edges = new List<(string, string, bool, float[])>();
        public List<RouteWalker> Walkers = new List<RouteWalker>();
    }
}
