// Stand-in for the game: its console and commands, the chat, and the messages on screen.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public partial class ConsoleCommand
    {
        public string Command;
        public bool IsCheat;
        readonly ConsoleEvent m_action;
        readonly ConsoleOptionsFetcher m_options;

        // The flags after isCheat are the game's own and change nothing here.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool network = false, bool serverOnly = false, bool secret = false, bool devBuild = false,
            bool remote = false, ConsoleOptionsFetcher optionsFetcher = null, bool refreshOptions = false,
            bool alsoLocal = false, bool adminOnly = false)
        {
            Command = command;
            IsCheat = isCheat;
            m_action = action;
            m_options = optionsFetcher;
            commands[command.ToLowerInvariant()] = this;
        }

        public List<string> GetTabOptions() => m_options?.Invoke();
        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context, object unused = null)
        {
            Args = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
    }

    // Sets up the console; plug-ins add their commands after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
    }

    // The console's text goes to standard output.
    public void AddString(string text) => System.Console.WriteLine(text);

    public void TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line, this);
        if (args.Args.Length == 0) return;
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out var c))
            AddString("unknown command: " + args.Args[0]);
        else
            try { c.RunAction(args); }
            catch (System.Exception e) { AddString(c.Command + " failed: " + e); }
    }
}

public partial class Console : Terminal
{
    public static Console instance;

    void Awake() => instance = this;

    // Lines come from standard input: no console window ever opens over the game.
    public static bool IsVisible() => false;

    public void Print(string text) => AddString(text);
}

public partial class Chat : Terminal
{
    public static Chat instance;

    // The stand-in has no chat input line to take the keyboard.
    public bool HasFocus() => false;
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;

    void Awake()
    {
        instance = this;
        var screen = new GameObject("LoadingScreen");
        screen.transform.SetParent(transform);
        m_loadingScreen = screen.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
        screen.SetActive(false);
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    void Awake() => instance = this;

    // Nothing is drawn: a message on screen is a line on standard output.
    public void ShowMessage(MessageType type, string text, int amount = 0, object icon = null, bool a = false, bool b = false) =>
        System.Console.WriteLine("[Hud " + type + "] " + text);
}
