/*
 * One test per thing the plug-in does, each driven through the example host's commands as a player
 * would: load, the input gate, the editor, the camera, painting, the colour panel, the eyedropper,
 * fill, undo, T-pose and flat view, accessories, saving, presets, the body for other cameras,
 * diagnostics and upkeep. Lobby sync has its own file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Xunit;

namespace MechaChameleon.Tests
{
    public class PlayTests
    {
        /// <summary>
        /// The brush colour the tests expect before any colour is picked; it is also the fill
        /// colour the lobby test waits for.
        /// </summary>
        private static readonly Color32 Brush = new Color32(255, 0, 122, 255);

        /// <summary>
        /// Each of red, green and blue must lie within ±within of the wanted value. The default of
        /// 3 allows for rounding in blended paint, 0 demands an exact match, and alpha is not
        /// checked.
        /// </summary>
        private static void Near(Color32 want, Color32 got, int within = 3)
        {
            Assert.InRange(got.r, want.r - within, want.r + within);
            Assert.InRange(got.g, want.g - within, want.g + within);
            Assert.InRange(got.b, want.b - within, want.b + within);
        }

        /// <summary>
        /// The config is written with ToggleKey = F7 before load. The test checks that the default
        /// upload rate is written back, the key is bound, the save folder exists, 15 LethalConfig
        /// items are registered, the manager exists, and the plug-in owns a Harmony prefix on
        /// Jump_performed.
        /// </summary>
        [Fact]
        public void LoadBindsTheSettingsAndSpawnsTheManager()
        {
            using var g = new Game("[Input]\nToggleKey = F7\n", "--mods", "lethalconfig");
            string cfg = File.ReadAllText(Path.Combine(g.ConfigDir, Plugin.Guid + ".cfg"));
            Assert.Contains("UploadKBPerSecond = 96", cfg);
            Assert.Equal(Key.F7, Plugin.ToggleKey.Value);
            Assert.True(Directory.Exists(g.SaveDir));
            Assert.Equal(15, LethalConfigManager.Items.Count);
            Assert.True(ChameleonManager.Instance != null);
            MethodInfo jump = typeof(PlayerControllerB).GetMethod("Jump_performed", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Contains(Harmony.GetPatchInfo(jump).Prefixes, p => p.owner == Plugin.Guid);
        }

        [Fact]
        public void GameInputIsSkippedOnlyWhileTheEditorIsOpen()
        {
            using var g = new Game();
            string[] handlers =
            {
                "Jump_performed", "PlayerJump", "Crouch_performed", "ActivateItem_performed", "ItemSecondaryUse_performed",
                "ScrollMouse_performed", "Interact_performed", "InspectItem_performed", "Discard_performed", "Emote1_performed", "Emote2_performed"
            };
            // Each game handler that actually runs writes one "[Game]" line, so counting the new
            // lines tells how many of the handlers got through.
            int GameLines() => g.Log.Split('\n').Count(l => l.StartsWith("[Game]"));
            int Call()
            {
                int before = GameLines();
                foreach (string h in handlers)
                    typeof(PlayerControllerB).GetMethod(h, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(g.Player, null);
                return GameLines() - before;
            }

            g.Open();
            // While the editor is open none of the 11 handlers may run; after Escape closes it,
            // Space reaches the game as a jump and each handler runs once.
            Assert.Equal(0, Call());
            g.Run("key Escape", "key Space");
            Assert.Contains("[Game] Jump", g.Log);
            Assert.Equal(handlers.Length, Call());
        }

        [Fact]
        public void OpeningTakesOverAndClosingGivesEverythingBack()
        {
            using var g = new Game();
            PlayerControllerB p = g.Player;
            Transform cam = p.gameplayCamera.transform;
            Vector3 camLocal = cam.localPosition;
            Renderer helmet = GameObject.Find("Systems/Rendering/PlayerHUDHelmetModel").GetComponent<Renderer>();

            // Opening moves the camera to z > 1, facing back along −z with forward.z < −0.9,
            // disables movement and both input maps, frees the cursor, hides arms, visor and
            // helmet, and freezes the body animator at speed 0.
            g.Open();
            Assert.Contains("[Audio] EnterTerminal", g.Log);
            Assert.True(cam.position.z > 1f && cam.forward.z < -0.9f);
            Assert.True(p.disableMoveInput && !p.playerActions.enabled && !IngamePlayerSettings.Instance.playerInput.actions.enabled);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.False(p.thisPlayerModelArms.enabled || p.localVisor.GetComponent<Renderer>().enabled || helmet.enabled);
            Assert.Equal(0f, p.playerBodyAnimator.speed);

            g.Run("key Escape");
            Assert.Contains("[Audio] LeaveTerminal", g.Log);
            // Closing must restore the camera's exact local position, undo every other change, and
            // write paint_basecolor.png.
            Assert.Equal(camLocal, cam.localPosition);
            Assert.True(!p.disableMoveInput && p.playerActions.enabled && IngamePlayerSettings.Instance.playerInput.actions.enabled);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.True(p.thisPlayerModelArms.enabled && p.localVisor.GetComponent<Renderer>().enabled && helmet.enabled);
            Assert.Equal(1f, p.playerBodyAnimator.speed);
            Assert.True(File.Exists(Path.Combine(g.SaveDir, "paint_basecolor.png")));
        }

        [Fact]
        public void TheCameraOrbitsZoomsPansAndKeepsOutOfWalls()
        {
            using var g = new Game();
            g.Open();
            Transform cam = g.Player.gameplayCamera.transform;
            var pivot = new Vector3(0f, 1.15f, 0f);
            // The camera starts 1.7 m from the pivot, 1.15 m up, checked to 2 decimal places; one
            // scroll step of 120 brings it to 1.25 m.
            Assert.Equal(1.7f, Vector3.Distance(cam.position, pivot), 2);

            g.Run("scroll 120", "wait 1");
            Assert.Equal(1.25f, Vector3.Distance(cam.position, pivot), 2);
            // 360 pixels at 0.25 degrees a pixel turn the camera a quarter round, to the side.
            g.Run(Game.Chest, "press middle", "mouse 1320 540", "release middle");
            Assert.True(cam.position.x > 1.2f);
            // With LeftShift held, a middle drag of 100 pixels pans instead of orbiting.
            g.Run("hold LeftShift", "press middle", "mouse 1220 540", "release middle", "release LeftShift");
            Assert.True(cam.position.z > 0.1f);

            // Round behind the player, the wall 1.5 m back pulls the camera in.
            g.Run("scroll -120", "press middle", "mouse 1580 540", "release middle");
            // After scrolling back out to 1.7 m, a further 360-pixel drag (1220 to 1580) turns
            // another 90°. A free orbit would put the camera near z = −1.7, but the wall holds it
            // between −1.45 and −1.
            Assert.InRange(cam.position.z, -1.45f, -1f);
        }

        [Fact]
        public void LeftDragPaintsAndRightDragErasesBackToTheSuit()
        {
            using var g = new Game();
            g.Open();
            Color32 suit = g.ChestTexel();
            // The chest texel starts as the exact suit colour, and the erase below must bring it
            // back to that value within 3.
            Near(ShipScene.SuitColour, suit, 0);

            g.Run(Game.Chest, "press left", "mouse 965 540", "release left");
            Near(Brush, g.ChestTexel());
            g.Run("press right", "mouse 960 540", "release right");
            Near(suit, g.ChestTexel());

            // Alt with scroll changes the brush size instead of the zoom, and the readout shows 5
            // cm after one step.
            g.Run("hold LeftAlt", "scroll 120", "release LeftAlt");
            Assert.True(g.Shows("5 cm"));
        }

        [Fact]
        public void TheColourPanelSetsTheBrushAndKeepsRecents()
        {
            using var g = new Game();
            g.Open();
            // The top of the hue ring is red; the top-left corner of the square is white.
            g.Run("mouse 128 881", "click left");
            // Clicking the top of the hue ring gives red. The chest click after it paints one red
            // dab, so red goes into the recents before white is picked in the square.
            Assert.True(g.Shows("FF0000FF"));
            g.Run(Game.Chest, "click left", "mouse 88 847", "press left", "mouse 60 880", "release left");
            Assert.True(g.Shows("FFFFFFFF"));
            g.Run("mouse 260 536", "click left");
            Assert.True(g.Shows("0.4"));

            // A white dab now sits first in the recents, which pushes red to second place.
            g.Run(Game.Chest, "click left");
            // The second recent swatch holds the red of the first stroke.
            g.Run("mouse 148 569", "click left");
            Assert.True(g.Shows("FF0000FF"));
            // The swatch restores the metallic value along with the colour, as the readout shows.
            Assert.True(g.Shows("#FF0000  metallic 1.00"));
        }

        [Fact]
        public void TheEyedropperSamplesOwnPaintThenTheSurfaceThenTheScreen()
        {
            using var g = new Game();
            g.Open();
            g.Run(Game.Chest, "hold Space", "release Space");
            // Sampling goes from the player's own paint, to the surface material under the cursor,
            // to the screen's pixels; each case is checked by its log line or readout.
            Assert.True(g.Shows("D27832FF"));
            Assert.Contains("[Audio] Scan", g.Log);

            g.Run(Game.Wall, "hold Space", "release Space");
            Assert.Contains("MaterialProbe adopted: ShipWall", g.Log);
            Assert.True(g.Shows("1E8CA0FF"));

            // In the host's bottom-left coordinates, y = 1075 is at the top edge of the 1080-pixel
            // screen, where nothing but screen pixels are under the cursor.
            g.Run("mouse 960 1075", "hold Space", "release Space");
            Assert.Contains("Sampled screen at (960, 1075)", g.Log);
            Assert.True(g.Shows("000000FF"));
        }

        [Fact]
        public void FillFloodsTheSuitAsOneUndoStep()
        {
            using var g = new Game();
            g.Open();
            g.Run(Game.FillButton, "click left");
            Game.Same(Brush, g.ChestTexel());
            // The far corner (0.9, 0.9) is checked besides the chest to show that the fill covered
            // the whole texture and not just the area around the cursor; a single Ctrl+Z must undo
            // both.
            Game.Same(Brush, g.Texel(0.9f, 0.9f));
            g.Run("hold LeftCtrl", "key Z", "release LeftCtrl");
            Game.Same(ShipScene.SuitColour, g.ChestTexel());
            Game.Same(ShipScene.SuitColour, g.Texel(0.9f, 0.9f));
        }

        [Fact]
        public void UndoTakesBackTheLastStrokeAndStripRestoresTheSuit()
        {
            using var g = new Game();
            g.Open();
            // Two separate dabs are made, at the chest and 80 pixels lower on screen, which is
            // texture v 0.243 against the chest's 0.289.
            g.Run(Game.Chest, "click left", "mouse 960 460", "click left");
            // One dab takes the suit's green of 120 most of the way to the brush's 0.
            Assert.True(g.Texel(0.083f, 0.243f).g < 30);

            g.Run("hold LeftCtrl", "key Z");
            // Ctrl+Z undoes only the second dab; the chest dab stays until Ctrl+R strips
            // everything back to the suit.
            Game.Same(ShipScene.SuitColour, g.Texel(0.083f, 0.243f));
            Assert.True(g.ChestTexel().g < 30);
            g.Run("key R", "release LeftCtrl");
            Game.Same(ShipScene.SuitColour, g.ChestTexel());
        }

        [Fact]
        public void TPoseAndFlatViewToggleByKeyAndByLegend()
        {
            using var g = new Game();
            g.Open();
            SkinnedMeshRenderer body = g.Player.thisPlayerModel;
            // Bounds wider than 1.5 m mean the arms are spread in the T-pose, and narrower than 1
            // m mean they are down. Each key toggles its view on, and the matching legend row
            // toggles it off again.
            Assert.True(body.bounds.size.x < 1f);
            g.Run("key Home");
            Assert.True(body.bounds.size.x > 1.5f);
            g.Run(Game.TPoseRow, "click left");
            Assert.True(body.bounds.size.x < 1f);

            g.Run("key End");
            // Flat view swaps in an HDRP/Unlit material whose unlit colour has red 0.5; the legend
            // row puts the paint material back.
            Assert.Equal("HDRP/Unlit", body.sharedMaterial.shader.name);
            Assert.Equal(0.5f, body.sharedMaterial.GetColor("_UnlitColor").r);
            g.Run(Game.FlatViewRow, "click left");
            Assert.Equal("MechaChameleonPaint", body.sharedMaterial.name);
        }

        [Fact]
        public void TheAccessoriesButtonHidesEveryPlayersCosmetics()
        {
            using var g = new Game("", "--mods", "morecompany");
            Renderer[] hats = UnityEngine.Object.FindObjectsOfType<MoreCompany.Cosmetics.CosmeticInstance>(true)
                .Select(c => c.GetComponent<Renderer>()).ToArray();
            // The morecompany mod gives each player slot one cosmetic; inactive ones are included
            // in the search so that every slot is counted.
            Assert.Equal(ShipScene.Slots, hats.Length);
            g.Open();
            g.Run(Game.AccessoriesButton, "click left");
            Assert.All(hats, h => Assert.False(h.enabled));
            g.Run("click left");
            Assert.All(hats, h => Assert.True(h.enabled));

            // Opening with cosmetics hidden hides the player's own hat; closing puts it back.
            Renderer own = g.Player.GetComponentInChildren<MoreCompany.Cosmetics.CosmeticInstance>(true).GetComponent<Renderer>();
            // This click hides the cosmetics again and F6 closes the editor. Reopening with them
            // hidden must hide the player's own hat, and closing must show it again.
            g.Run("click left", "key F6");
            g.Open();
            Assert.False(own.enabled);
            g.Run("key F6");
            Assert.True(own.enabled);
        }

        [Fact]
        public void WithoutMoreCompanyTheAccessoriesButtonExplains()
        {
            using var g = new Game();
            g.Open();
            g.Run(Game.AccessoriesButton, "click left");
            Assert.Contains("[Audio] Warning", g.Log);
            Assert.True(g.Shows("MoreCompany not installed"));
        }

        [Fact]
        public void ClosingSavesThePaintAndTheNextStartLoadsIt()
        {
            using var g = new Game();
            g.Open();
            g.Run(Game.Chest, "click left", "key F6");
            Color32 painted = g.ChestTexel();
            var saved = new Texture2D(2, 2);
            Assert.True(saved.LoadImage(File.ReadAllBytes(Path.Combine(g.SaveDir, "paint_basecolor.png"))));
            // The saved PNG is 256 pixels square, matching the TextureSize the test config sets,
            // so the chest texel is found with the same arithmetic as Game.Texel.
            Game.Same(painted, saved.GetPixels32()[(int)(0.289f * 256) * 256 + (int)(0.083f * 256)]);

            // A second start on the same folder must load the saved paint onto the chest.
            g.Start();
            Game.Same(painted, g.ChestTexel());
        }

        [Fact]
        public void PresetsAreSavedWornAndDeletedFromTheDrawer()
        {
            using var g = new Game();
            g.Open();
            // Insert opens the preset drawer and the wait lets it appear; clicking the first card
            // saves the current suit as "Suit 1".
            g.Run("key Insert", "wait 10", Game.FirstCard, "click left");
            Assert.True(g.Shows("Suit 1"));
            // Backspace removes the "1" and X is typed in its place, so Enter renames the preset
            // to "Suit X".
            g.Run("key Backspace", "type X", "key Enter", "wait 2");
            string dir = Directory.GetDirectories(Path.Combine(g.SaveDir, "presets")).Single();
            Assert.True(new[] { "albedo.png", "mask.png", "preset.cfg" }.All(f => File.Exists(Path.Combine(dir, f))));
            Assert.Contains("name=Suit X", File.ReadAllText(Path.Combine(dir, "preset.cfg")));
            Assert.True(g.Shows("CURRENT: SUIT X"));

            // The preset was saved before this fill, so applying it must bring the chest back to
            // the plain suit colour.
            g.Run(Game.FillButton, "click left", Game.ApplyButton, "click left");
            Assert.True(g.Shows("Wearing 'Suit X'"));
            Game.Same(ShipScene.SuitColour, g.ChestTexel());

            // The bin takes two clicks before the preset's folder is deleted.
            g.Run(Game.FirstBin, "click left", "click left");
            Assert.False(Directory.Exists(dir));
            Assert.True(g.Shows("0 PRESETS"));
        }

        [Fact]
        public void OtherCamerasSeeThePaintedBodyAndOwnCamerasItsShadow()
        {
            using var g = new Game();
            g.Open();
            g.Run("key F6");
            SkinnedMeshRenderer body = g.Player.thisPlayerModel;
            Camera monitor = GameObject.Find("ShipMonitorCamera").GetComponent<Camera>();
            int bodyLayer = 1 << body.gameObject.layer;
            bool monitorDraws = false;
            ShadowCastingMode own = ShadowCastingMode.On;
            // The handler records the state during each camera's render, because the monitor's
            // mask is checked again after the frame and must no longer contain the body's layer.
            RenderPipelineManager.beginCameraRendering += (ctx, cam) =>
            {
                if (cam == monitor) monitorDraws = (cam.cullingMask & bodyLayer) != 0 && body.shadowCastingMode == ShadowCastingMode.On;
                if (cam == g.Player.gameplayCamera) own = body.shadowCastingMode;
            };
            g.Run("wait 1");
            Assert.True(monitorDraws);
            Assert.Equal(ShadowCastingMode.ShadowsOnly, own);
            // The body's layer is in the monitor's culling mask only while the monitor renders,
            // and the local camera sees the body as shadow only.
            Assert.Equal(0, monitor.cullingMask & bodyLayer);
        }

        [Fact]
        public void DiagnosticsLogTheCostShowTheReadoutAndFallBackToDirectDrawing()
        {
            using var g = new Game("[Debug]\nDiagnostics = true\n");
            g.Open();
            // Holding the brush down for 70 frames is long enough for a per-second cost line to be
            // logged.
            g.Run(Game.Chest, "press left", "wait 70", "release left");
            Assert.Contains("Paint cost/sec", g.Log);
            Assert.True(g.Shows("BODY VIS"));

            // With the gameplay camera disabled, 35 frames later the plug-in must log that it is
            // drawing the model directly and show DIRECT.
            g.Player.gameplayCamera.enabled = false;
            g.Run("wait 35");
            Assert.Contains("drawing the model directly", g.Log);
            Assert.True(g.Shows("DIRECT"));
        }

        [Fact]
        public void WhileClosedThePaintIsPutBackAndFollowsTheLocalPlayer()
        {
            using var g = new Game();
            SkinnedMeshRenderer body = g.Player.thisPlayerModel;
            Material paint = body.sharedMaterial;
            PlayerControllerB other = StartOfRound.Instance.allPlayerScripts[1];
            // The editor is never opened, and swapping in another player's material must be undone
            // within 31 frames.
            body.sharedMaterial = other.thisPlayerModel.sharedMaterial;
            g.Run("wait 31");
            Assert.Same(paint, body.sharedMaterial);

            // The round's slot 0, the local player offline, now holds another controller.
            PlayerControllerB[] slots = StartOfRound.Instance.allPlayerScripts;
            (slots[0], slots[1]) = (slots[1], slots[0]);
            // Two frames after the swap, the paint must have moved to the controller now in slot
            // 0, and the old body must be back in ScavengerSuit.
            g.Run("wait 2");
            Assert.Equal("MechaChameleonPaint", other.thisPlayerModel.sharedMaterial.name);
            Assert.Equal("ScavengerSuit", body.sharedMaterial.name);
        }
    }
}
