// Stand-in for Valheim's Terminal (commands by name, devcommands, server-only commands) and its Console, printing through EngineLoop.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    protected static bool m_cheat;

    static Terminal() {
        new ConsoleCommand("help", "lists the commands", args => {
            foreach (ConsoleCommand c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("devcommands", "toggles cheats", args => {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat, IsNetwork, OnlyServer;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false) {
            Command = command;
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) { m_action(args); }
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context) {
            FullLine = line;
            Context = context;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length { get { return Args.Length; } }
        public string this[int i] { get { return Args[i]; } }
    }

    public void AddString(string text) { EngineLoop.Print(text); }

    // Runs a typed line; false (and a printed reason) when no command may run it
    public bool TryRunCommand(string line) {
        line = (line ?? "").Trim();
        if (line.Length == 0) return false;
        var args = new ConsoleEventArgs(line, this);
        if (!commands.TryGetValue(args[0], out ConsoleCommand cmd)) {
            AddString("'" + line + "' is not a recognized command. Type 'help' to see a list of valid commands.");
            return false;
        }
        if (cmd.IsCheat && !m_cheat) { AddString("'" + cmd.Command + "' is a cheat command: type devcommands first."); return false; }
        if (cmd.OnlyServer && (ZNet.instance == null || !ZNet.instance.IsServer())) { AddString("'" + cmd.Command + "' runs only on the server."); return false; }
        cmd.RunAction(args);
        return true;
    }
}

public class Console : Terminal
{
    public static Console instance;

    // A new world: cheats off, no button press pending
    private void Awake() {
        instance = this;
        m_cheat = false;
        ZInput.Reset();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Always false in this stub. In the game it reports whether the console window is open.
    /// </summary>
    public static bool IsVisible() { return false; }

    public void Print(string text) { AddString(text); }
}
