/*
 * One clean world per test: a temporary game folder, the plug-in loaded through the example host's
 * own start, the ship scene built, and the console captured so the plug-in's log and the
 * stand-ins' reports can be read. Commands go through the example host exactly as typed.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using LethalConfig;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MechaChameleon.Tests
{
    public sealed class Game : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();

        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "mc-" + Guid.NewGuid().ToString("N"));
        public string ConfigDir => Path.Combine(Dir, "BepInEx", "config");
        public string SaveDir => Path.Combine(ConfigDir, "MechaChameleon");

        /// <summary>
        /// Starts the host with the given settings written into the config file first (key = value
        /// lines under their sections), and small paint maps so a test runs quickly.
        /// </summary>
        public Game(string settings = "", string mods = "")
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"), "[Paint]\nTextureSize = 256\n" + settings);
            Console.SetOut(log);
            Start(mods);
        }

        public void Start(string mods = "")
        {
            Engine.Reset();
            Chainloader.Reset();
            LethalConfigManager.Reset();
            Assert.True(Program.Start(new[] { "--dir", Dir, "--mods", mods }));
        }

        /// <summary>
        /// Runs each line as a command of the example host.
        /// </summary>
        public void Run(params string[] lines)
        {
            foreach (string line in lines) Program.Run(line);
        }

        public string Log => log.ToString();

        public void Dispose()
        {
            Engine.Reset();
            Console.SetOut(console);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
