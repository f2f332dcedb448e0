// The start: runs one world in the stand-in host, with the typed lines from stdin as the player's input.
using System;
using StandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        var with = new System.Collections.Generic.List<string>();
        var rest = new System.Collections.Generic.List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--with" && i + 1 < args.Length) with.Add(args[++i]);
            else rest.Add(args[i]);
        }
        if (rest.Count < 2)
        {
            System.Console.Error.WriteLine("usage: dotnet run --project example -- <folder> <world> [--with infinity_hammer] [--with backpacks]");
            return 2;
        }
        Host host = Host.Start(rest[0], rest[1], with.ToArray());
        string line;
        while (host.Running && (line = System.Console.In.ReadLine()) != null) host.Line(line);
        host.Quit();
        return 0;
    }
}
