/*
 * One clean world per test: a temporary game folder, the plug-in loaded through the example host's
 * own start, the ship scene built, and the console captured so the plug-in's log and the
 * stand-ins' reports can be read. Commands go through the example host exactly as typed; the
 * screen points below are where the panel's widgets sit on the 1920×1080 screen, in the host's
 * bottom-left pixel coordinates.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalConfig;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MechaChameleon.Tests
{
    public sealed class Game : IDisposable
    {
        public const string Chest = "mouse 960 540";
        public const string FillButton = "mouse 412 794";
        public const string AccessoriesButton = "mouse 332 794";
        public const string TPoseRow = "mouse 244 380";
        public const string FlatViewRow = "mouse 244 349";
        public const string PresetsButton = "mouse 1815 540";
        public const string FirstCard = "mouse 848 541";
        public const string SecondCard = "mouse 1032 541";
        public const string FirstBin = "mouse 782 485";
        public const string ApplyButton = "mouse 1524 258";
        public const string Wall = "mouse 1500 700";

        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();

        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "mc-" + Guid.NewGuid().ToString("N"));
        public string ConfigDir => Path.Combine(Dir, "BepInEx", "config");
        public string SaveDir => Path.Combine(ConfigDir, "MechaChameleon");

        /// <summary>
        /// Starts the host with its options and with the given settings written into the config
        /// file first ("[Section]" and "Key = Value" lines), over small paint maps so a test runs
        /// quickly.
        /// </summary>
        public Game(string settings = "", params string[] options)
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"), "[Paint]\nTextureSize = 256\n" + settings);
            Console.SetOut(log);
            Start(options);
        }

        /// <summary>
        /// A fresh start of the host on the same game folder, as a new run of the example.
        /// </summary>
        public void Start(params string[] options)
        {
            Engine.Reset();
            Chainloader.Reset();
            LethalConfigManager.Reset();
            Assert.True(Program.Start(new[] { "--dir", Dir }.Concat(options).ToArray()));
            Run("wait 2");
        }

        /// <summary>
        /// Runs each line as a command of the example host.
        /// </summary>
        public void Run(params string[] lines)
        {
            foreach (string line in lines) Program.Run(line);
        }

        public void Open() => Run("key F6", "wait 25");

        /// <summary>
        /// Runs frames until the condition holds or the frames run out; whether it holds.
        /// </summary>
        public bool Until(Func<bool> condition, int frames = 600)
        {
            for (int i = 0; i < frames && !condition(); i++) Run("wait 1");
            return condition();
        }

        public string Log => log.ToString();

        public PlayerControllerB Player => StartOfRound.Instance.localPlayerController;

        public Texture2D Albedo(PlayerControllerB p = null) => (Texture2D)(p ?? Player).thisPlayerModel.sharedMaterial.GetTexture("_BaseColorMap");

        /// <summary>
        /// The suit colour at a texture coordinate of the texture the body wears.
        /// </summary>
        public Color32 Texel(float u, float v, PlayerControllerB p = null)
        {
            Texture2D t = Albedo(p);
            return t.GetPixels32()[(int)(v * t.height) * t.width + (int)(u * t.width)];
        }

        /// <summary>
        /// Where the screen centre meets the chest.
        /// </summary>
        public Color32 ChestTexel(PlayerControllerB p = null) => Texel(0.083f, 0.289f, p);

        public bool Shows(string text) => GUI.LabelsThisFrame.Any(l => l != null && l.Contains(text));

        public static void Same(Color32 want, Color32 got) => Assert.Equal((want.r, want.g, want.b), (got.r, got.g, got.b));

        public void Dispose()
        {
            Engine.Reset();
            Console.SetOut(console);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
