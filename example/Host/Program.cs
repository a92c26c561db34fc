/*
 * The example program that plays the host's part. It does what the plug-in loader and the game
 * would: points the loader's config folder at DIR/BepInEx/config, lists the named mods as loaded,
 * loads the plug-in through the loader stand-in, builds the stand-in ship scene, starts a network
 * session when asked, and then turns typed commands into frames of keyboard and mouse input until
 * "quit" or the end of input, when it tears the world down. It prints nothing of its own but
 * command errors, on standard error.
 *
 *   dotnet run --project example/Host -- [--dir DIR] [--host PORT | --join ADDRESS:PORT] [--mods morecompany,lethalconfig]
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public static class Program
{
    private static NetworkManager net;
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static long nextFrameTicks;

    public static int Main(string[] args)
    {
        if (!Start(args)) return 1;

        // Online, frames keep running while no command is waiting, so the peers can talk.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!lines.IsCompleted)
        {
            if (lines.TryTake(out string line, Online ? 0 : Timeout.Infinite))
            {
                if (!Run(line.Trim())) break;
            }
            else if (Online)
            {
                Frame();
            }
        }
        Engine.Reset();
        return 0;
    }

    /// <summary>
    /// Parses the options, loads the plug-in, builds the scene and starts the network session;
    /// false when an option or the session is refused.
    /// </summary>
    public static bool Start(string[] args)
    {
        string dir = "game", host = null, join = null, mods = "";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--dir": dir = args[i + 1]; break;
                case "--host": host = args[i + 1]; break;
                case "--join": join = args[i + 1]; break;
                case "--mods": mods = args[i + 1].ToLowerInvariant(); break;
                default: Console.Error.WriteLine("Unknown option " + args[i]); return false;
            }
        }

        Paths.ConfigPath = Path.GetFullPath(Path.Combine(dir, "BepInEx", "config"));
        // Listed under the GUIDs the plug-in looks up.
        if (mods.Contains("morecompany")) Chainloader.AddLoaded("notnotnotswipez-MoreCompany");
        if (mods.Contains("lethalconfig")) Chainloader.AddLoaded("ainavt.lc.lethalconfig");
        Chainloader.LoadPlugin<MechaChameleon.Plugin>();
        ShipScene.Build(mods.Contains("morecompany"));

        net = null;
        if (host == null && join == null) return true;
        net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        bool started = host != null
            ? net.StartHost(int.Parse(host, CultureInfo.InvariantCulture))
            : net.StartClient(join.Substring(0, join.LastIndexOf(':')), int.Parse(join.Substring(join.LastIndexOf(':') + 1), CultureInfo.InvariantCulture));
        if (!started)
        {
            Console.Error.WriteLine("Could not start the network session.");
            Engine.Reset();
        }
        return started;
    }

    private static bool Online => net != null && net.IsListening;

    /// <summary>
    /// Runs one command line; false on quit.
    /// </summary>
    public static bool Run(string line)
    {
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash).Trim();
        if (line.Length == 0) return true;
        string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string arg = words.Length > 1 ? words[1].Trim() : "";
        Keyboard kb = Keyboard.current;
        Mouse mouse = Mouse.current;
        try
        {
            switch (words[0])
            {
                case "quit": return false;
                case "key": kb.SetKey(ParseKey(arg), true); Frame(); kb.SetKey(ParseKey(arg), false); Frame(); break;
                case "hold": kb.SetKey(ParseKey(arg), true); Frame(); break;
                case "release" when IsButton(arg): mouse.SetButton(arg, false); Frame(); break;
                case "release": kb.SetKey(ParseKey(arg), false); Frame(); break;
                case "press": mouse.SetButton(arg, true); Frame(); break;
                case "click": mouse.SetButton(arg, true); Frame(); mouse.SetButton(arg, false); Frame(); break;
                case "scroll": mouse.Scroll(float.Parse(arg, CultureInfo.InvariantCulture)); Frame(); break;
                case "wait": for (int i = int.Parse(arg, CultureInfo.InvariantCulture); i > 0; i--) Frame(); break;
                case "type":
                    // The rest of the line as typed, spaces included.
                    foreach (char c in line.Substring(Math.Min(5, line.Length))) kb.Type(c);
                    Frame();
                    break;
                case "mouse":
                    string[] xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    mouse.MoveTo(new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture)));
                    Frame();
                    break;
                default: Console.Error.WriteLine("Unknown command: " + line); break;
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
        {
            Console.Error.WriteLine("Bad command '" + line + "': " + e.Message);
        }
        return true;
    }

    private static bool IsButton(string arg) => arg == "left" || arg == "right" || arg == "middle";

    private static Key ParseKey(string name) => Enum.Parse<Key>(name, true);

    /// <summary>
    /// Runs one frame; in a network session no sooner than 1/60 s after the last one.
    /// </summary>
    private static void Frame()
    {
        if (Online)
        {
            long wait = nextFrameTicks - clock.ElapsedTicks;
            if (wait > 0) Thread.Sleep(TimeSpan.FromTicks(wait * TimeSpan.TicksPerSecond / Stopwatch.Frequency));
            nextFrameTicks = Math.Max(nextFrameTicks, clock.ElapsedTicks) + Stopwatch.Frequency / 60;
        }
        Engine.RunFrame();
    }
}
