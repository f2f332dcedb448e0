// Stand-in for the Infinity Hammer plug-in: present under its GUID, and its ToolManager writes its default tool file.
using System.IO;
using BepInEx;

namespace InfinityHammer
{
    [BepInPlugin("infinity_hammer", "Infinity Hammer", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    public static class ToolManager
    {
        public static string FilePath => Path.Combine(Paths.ConfigPath, "infinity_tools.yaml");

        // Writes the default tools file when there is none
        public static void CreateFile() {
            if (File.Exists(FilePath)) return;
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(FilePath,
                "hammer:\n" +
                "- name: Pipette\n" +
                "  description: Press <mod1> to pick up.\n" +
                "  icon: hammer\n" +
                "  command: hammer pick=<mod1>\n" +
                "hoe:\n" +
                "- name: Level\n" +
                "  description: Flattens terrain.\n" +
                "  icon: mud_road\n" +
                "  command: terrain level <area>\n");
        }
    }
}
