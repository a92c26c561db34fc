/*
 * Registers the mod with BepInEx and runs all setup once, in Awake. It applies every Harmony patch
 * in the assembly, binds the user settings into static config entries that other classes read,
 * creates the save folder, hands the settings to LethalConfig, and spawns a hidden, persistent
 * object that carries ChameleonManager. The input prefixes at the bottom return false, so the game
 * skips the original handler, whenever ChameleonManager.Instance exists and reports Active. Every
 * static field here stays null until Awake has assigned it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MechaChameleon
{
    /// <summary>
    /// The attribute takes the three constants below. Guid is also the Harmony id in Awake, so all
    /// patches applied here are grouped under the same string.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "garvevik.mechachameleon";
        public const string Name = "MechaChameleon";
        public const string Version = "1.0.0";

        /// <summary>
        /// Both are assigned at the very start of Awake, before patching, so a patch failure can
        /// already be logged through Log.
        /// </summary>
        public static Plugin Instance;
        public static ManualLogSource Log;
        private Harmony harmony;

        /// <summary>
        /// These are static so any class can read a setting through .Value without holding the
        /// plugin. They are only non-null once Awake has bound them.
        /// </summary>
        public static ConfigEntry<Key> ToggleKey;
        public static ConfigEntry<Key> PickKey;
        public static ConfigEntry<Key> TPoseKey;
        public static ConfigEntry<Key> FlatViewKey;
        public static ConfigEntry<Key> PresetsKey;
        public static ConfigEntry<float> FlatViewLevel;
        public static ConfigEntry<int> TextureSize;
        public static ConfigEntry<float> OrbitSensitivity;
        public static ConfigEntry<float> PanSensitivity;
        public static ConfigEntry<bool> InvertOrbitY;
        public static ConfigEntry<bool> FreezePose;
        public static ConfigEntry<bool> ForceDirectDraw;
        public static ConfigEntry<bool> Diagnostics;
        /// <summary>
        /// The field name and the stored key differ: the file and LethalConfig show
        /// "ShowBodyToOtherCameras" under Paint. Renaming the key string would drop values that
        /// players have already saved.
        /// </summary>
        public static ConfigEntry<bool> RecordingCompat;
        public static ConfigEntry<bool> EyedropperUsesScreenPixel;
        /// <summary>
        /// Stored under the key "BlendMode", not "FlatPaint", so a search of the config file needs
        /// the key name.
        /// </summary>
        public static ConfigEntry<bool> FlatPaint;
        public static ConfigEntry<float> FlatPaintBrightness;
        public static ConfigEntry<float> BlendGloss;
        public static ConfigEntry<bool> CompensateLight;
        public static ConfigEntry<bool> AutoSave;
        public static ConfigEntry<int> UndoSteps;
        public static ConfigEntry<float> SeamPadding;

        /// <summary>
        /// The three multiplayer settings share the "Multiplayer" section, kept apart from the
        /// local paint settings above.
        /// </summary>
        public static ConfigEntry<bool> NetSync;
        public static ConfigEntry<int> NetTextureSize;
        public static ConfigEntry<int> NetUploadKBps;

        /// <summary>
        /// Recomputed on every access from BepInEx's config path, giving a folder named after the
        /// mod inside BepInEx/config. Awake creates it, so readers can assume it exists after
        /// startup.
        /// </summary>
        public static string SaveDir => Path.Combine(Paths.ConfigPath, Name);

        /// <summary>
        /// BepInEx calls this once, when it loads the plugin. Every static field above is assigned
        /// here.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            // Patching is wrapped so that a failure is logged instead of ending Awake early.
            // Without the catch, the config entries and the manager created below would never
            // exist, and every reader of the static fields would hit null.
            try
            {
                harmony = new Harmony(Guid);
                harmony.PatchAll();
            }
            catch (System.Exception e)
            {
                Log.LogError($"Error applying Harmony patches: {e}");
            }

            // Bind returns the value stored in the config file when the section and key pair is
            // already there, and otherwise writes the default. Changing either string therefore
            // resets that setting for every existing player.
            ToggleKey = Config.Bind("Input", "ToggleKey", Key.F6, "Opens / closes the paint editor.");
            PickKey = Config.Bind("Input", "PickKey", Key.Space, "Eyedropper. Samples base colour + metallic + smoothness from whatever is under the cursor.");
            TPoseKey = Config.Bind("Input", "TPoseKey", Key.Home, "Toggles the T-pose while the editor is open, opening the arms away from the body so the armpits and inner arms can be reached. Defaults to Home because letter and function keys collide with mods that bind through InputUtils (Imperium). Set to None to disable the shortcut and use the legend button only.");
            FlatViewKey = Config.Bind("Input", "FlatViewKey", Key.End, "Draws the suit unlit while the editor is open, so cast shadows in a dim ship stop making the model hard to see. An unlit surface has nothing for a shadow to darken, and what reaches the screen is the painted texel itself rather than the texel times some light, so the colour is neither darkened nor washed out. Local and cosmetic: other players always see you lit normally. Set to None to disable the shortcut and use the legend button only.");
            PresetsKey = Config.Bind("Input", "PresetsKey", Key.Insert, "Opens / closes the preset library while the editor is open. Same reasoning as TPoseKey for the default: letter and function keys collide with mods that bind through InputUtils. Set to None to disable the shortcut and use the panel button only.");
            // AcceptableValueList limits the setting to the listed sizes, all of them powers of
            // two. At 2048, each layer holds four times the texels it holds at 1024.
            TextureSize = Config.Bind("Paint", "TextureSize", 1024, new ConfigDescription("Resolution of the paint layers. Higher = sharper, more RAM.", new AcceptableValueList<int>(256, 512, 1024, 2048)));
            // The range runs from 0 to 64 strokes. BepInEx keeps the stored value within it.
            UndoSteps = Config.Bind("Paint", "UndoSteps", 12, new ConfigDescription("How many brush strokes can be undone (ctrl+Z).", new AcceptableValueRange<int>(0, 64)));
            // This is a float measured in texels, so fractional padding such as the default 2.5 is
            // allowed.
            SeamPadding = Config.Bind("Paint", "SeamPadding", 2.5f, new ConfigDescription("How far paint bleeds past the edge of a UV chart, in texels. Without this, the gap between charts stays unpainted and shows as thin lines of the original suit along every seam. Raise it if seams still show, lower it if paint leaks between unrelated parts of the layout.", new AcceptableValueRange<float>(0f, 8f)));
            FlatViewLevel = Config.Bind("Paint", "FlatViewLevel", 0.5f, new ConfigDescription("How bright the flat view draws the suit. This is the fix for colours looking pale in flat view: HDRP multiplies unlit surfaces by the scene exposure, so in a dim ship the suit is pushed past white before the tonemapper sees it, and since blue clips first it is blue that goes white. Lower this until the colours match your swatch; raise it if flat view comes out too dark. Takes effect the next time you toggle flat view on.", new AcceptableValueRange<float>(0.05f, 2f)));
            AutoSave = Config.Bind("Paint", "AutoSave", true, "Write the paint to BepInEx/config/MechaChameleon on close and load it again on startup.");
            OrbitSensitivity = Config.Bind("Camera", "OrbitSensitivity", 0.25f, new ConfigDescription("Degrees of orbit per pixel of mouse movement.", new AcceptableValueRange<float>(0.02f, 2f)));
            PanSensitivity = Config.Bind("Camera", "PanSensitivity", 0.0016f, new ConfigDescription("Pan speed (shift + middle mouse), scaled by camera distance.", new AcceptableValueRange<float>(0.0001f, 0.02f)));
            InvertOrbitY = Config.Bind("Camera", "InvertOrbitY", false, "Invert vertical orbit.");
            FreezePose = Config.Bind("Camera", "FreezePose", true, "Stop the body animator while the editor is open so the model holds still while you paint.");
            // The 12-frame fallback described here is not counted in this class. This entry only
            // lets a player force direct drawing from the start.
            ForceDirectDraw = Config.Bind("Debug", "ForceDirectDraw", false, "Always draw the body mesh ourselves instead of waiting for the game's renderer to show it. The mod switches to this automatically if the body stays culled for 12 frames.");
            Diagnostics = Config.Bind("Debug", "Diagnostics", false, "Show a body/camera state readout at the bottom of the panel.");
            RecordingCompat = Config.Bind("Paint", "ShowBodyToOtherCameras", true, "Let cameras other than your own - a recording camera, the ship monitor - see your painted body. Your own first person view is unaffected: the body stays hidden there.");
            EyedropperUsesScreenPixel = Config.Bind("Paint", "EyedropperUsesScreenPixel", false,
                "Off (default): the eyedropper reads the surface's own colour, ignoring the light on it. Painting that onto the suit makes the suit render the same as the surface did, because the same light is then applied to both - but the swatch looks darker than the lit surface you clicked. " +
                "On: returns the lit pixel exactly as seen, which matches the swatch but paints brighter than expected, because the room lights it a second time on the model.");
            // This is the "BlendMode" entry. FlatPaintBrightness and BlendGloss, bound next, only
            // describe its effect.
            FlatPaint = Config.Bind("Paint", "BlendMode", true,
                "Make the suit behave like the flat surfaces around it: keep normal lighting, but drop the fabric normal map, the baked ambient occlusion and the detail weave. The paint then catches light and shadow the same way a wall does, instead of reading as cloth. Turn off to keep the suit's own surface detail.");
            FlatPaintBrightness = Config.Bind("Paint", "FlatPaintBrightness", 1f,
                new ConfigDescription("Overall level of the flat paint. 1 should match the colour you picked; lower it if the suit reads brighter than the swatch, raise it if it reads darker. Takes effect next time the editor is opened.", new AcceptableValueRange<float>(0.05f, 4f)));
            BlendGloss = Config.Bind("Paint", "BlendGloss", 0.12f,
                new ConfigDescription("Highest smoothness the suit can reach in blend mode. Walls are matte, so a shiny suit never sits against one however well the colour matches. Raise it if you want the suit to catch light again.", new AcceptableValueRange<float>(0f, 1f)));
            CompensateLight = Config.Bind("Paint", "CompensateLight", true,
                "Divide a picked colour by the light on your suit before painting it. A picked pixel is already lit, so using it as paint lights it twice and the bright channel clips, washing the colour out. Measured once per pick and held, so it never shifts while you paint.");

            NetSync = Config.Bind("Multiplayer", "SyncPaint", true, "Share your painted suit with everyone else in the lobby, and show theirs on your end. The finished suit is sent once, when you close the editor - nothing is sent while you paint. Players without the mod are detected and never sent anything.");
            // 2048 is left out on purpose, so the network copy is at most 1024 even when
            // TextureSize is 2048. Pixel count grows with the square of the side: 512 × 512 is
            // 262,144 pixels against 1,048,576 at 1024, which is the quarter mentioned in the
            // description.
            NetTextureSize = Config.Bind("Multiplayer", "NetworkTextureSize", 512, new ConfigDescription("Resolution the suit is downscaled to before being sent. Your own suit is unaffected; this is only what others receive. 512 is indistinguishable at the distance you actually see another player, and costs a quarter of what 1024 does. Drop it to 256 on a slow connection.", new AcceptableValueList<int>(256, 512, 1024)));
            // This caps the send rate in kilobytes per second. For example, a 768 KB payload at
            // the default 96 takes 768 / 96 = 8 seconds, and at the minimum of 16 it would take 48
            // seconds.
            NetUploadKBps = Config.Bind("Multiplayer", "UploadKBPerSecond", 96, new ConfigDescription("Ceiling on how fast a suit is pushed out, in kilobytes per second. A suit is cut into chunks and drip fed at this rate so a big paint job spreads over a few seconds instead of stalling the connection in one burst.", new AcceptableValueRange<int>(16, 1024)));

            // CreateDirectory does nothing if the folder already exists. It runs before the
            // manager is added below, so the folder is in place when the manager starts.
            Directory.CreateDirectory(SaveDir);

            // This runs only after every entry above has been bound, so none of the static config
            // fields are still null when LethalConfigCompat runs.
            LethalConfigCompat.Initialize();

            // The manager gets its own GameObject. HideAndDontSave keeps that object out of the
            // hierarchy, out of saved scenes and safe from unused-asset unloading, and
            // DontDestroyOnLoad keeps it alive across scene changes.
            var go = new GameObject(Name);
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            // Unity runs the component's Awake inside AddComponent, so the manager is set up
            // before this method returns.
            go.AddComponent<ChameleonManager>();
        }
    }

    /// <summary>
    /// The class attribute fixes the target type, and each method attribute names a
    /// PlayerControllerB method by string. A name that matches no method makes PatchAll throw,
    /// which ends up in the catch in Awake.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class PlayerInputPatches
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original method. The null check lets input
        /// through before the manager exists, for example if Awake failed after patching. Trace:
        /// editor open → Active true → the expression is false → the jump is ignored. Both the
        /// input callback and PlayerJump itself are blocked here.
        /// </summary>
        [HarmonyPatch("Jump_performed")] [HarmonyPrefix] private static bool PrefixJump() => ChameleonManager.Instance == null || !ChameleonManager.Instance.Active;
        [HarmonyPatch("PlayerJump")] [HarmonyPrefix] private static bool PrefixPlayerJump() => ChameleonManager.Instance == null || !ChameleonManager.Instance.Active;
        [HarmonyPatch("Crouch_performed")] [HarmonyPrefix] private static bool PrefixCrouch() => ChameleonManager.Instance == null || !ChameleonManager.Instance.Active;
        /// <summary>
        /// Item use and secondary use get the same gate, so clicks spent painting never reach the
        /// held item.
        /// </summary>
        [HarmonyPatch("ActivateItem_performed")] [HarmonyPrefix] private static bool PrefixActivateItem() => ChameleonManager.Instance == null || !ChameleonManager.Instance.Active;
        [HarmonyPatch("ItemSecondaryUse_performed")] [HarmonyPrefix] private static bool PrefixItemSecondary() => ChameleonManager.Instance == null || !ChameleonManager.Instance.Active;
        /// <summary>
        /// Scroll, interact, inspect, discard and both emotes follow the same rule. Each handler
        /// needs its own prefix method because each attribute names only one target.
        /// </summary>
        [HarmonyPatch("ScrollMouse_performed")] [HarmonyPrefix] private static bool PrefixScroll() => ChameleonManager.Instance == null || !ChameleonManager.Instance.Active;
        [HarmonyPatch("Interact_performed")] [HarmonyPrefix] private static bool PrefixInteract() => ChameleonManager.Instance == null || !ChameleonManager.Instance.Active;
        [HarmonyPatch("InspectItem_performed")] [HarmonyPrefix] private static bool PrefixInspect() => ChameleonManager.Instance == null || !ChameleonManager.Instance.Active;
        [HarmonyPatch("Discard_performed")] [HarmonyPrefix] private static bool PrefixDiscard() => ChameleonManager.Instance == null || !ChameleonManager.Instance.Active;
        [HarmonyPatch("Emote1_performed")] [HarmonyPrefix] private static bool PrefixEmote1() => ChameleonManager.Instance == null || !ChameleonManager.Instance.Active;
        [HarmonyPatch("Emote2_performed")] [HarmonyPrefix] private static bool PrefixEmote2() => ChameleonManager.Instance == null || !ChameleonManager.Instance.Active;
    }
}
