/*
 * The rules, branches and error paths the plug-in rests on: the paint codec, undo limits, loading
 * paint of another size, the preset library's handling of folders on disk, the eyedropper's
 * screen-pixel setting, the camera's clamps, forced direct drawing, the input gate without a
 * manager, a player without a camera and a body mesh that is not readable. Remote suits on LODs and
 * corpses are checked with lobby sync.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace MechaChameleon.Tests
{
    /// <summary>
    /// Each test builds its own Game harness in a using block, so the scene and save folder are
    /// torn down even when an assertion fails.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void PaintCodecAveragesDownRoundTripsAndRejectsMalformedBlobs()
        {
            var albedo = new Color32[16];
            var mask = new Color32[16];
            for (int i = 0; i < 16; i++)
            {
                albedo[i] = new Color32((byte)(i * 10), 100, 200, 255);
                mask[i] = new Color32((byte)i, 7, 9, (byte)(255 - i));
            }
            // The first side of 5 does not match the 16 source texels, so extraction returns null
            // instead of averaging.
            Assert.Null(PaintCodec.ExtractPlanes(albedo, mask, 5, 2));
            byte[] planes = PaintCodec.ExtractPlanes(albedo, mask, 4, 2);
            // The first texel averages source texels 0, 1, 4 and 5.
            Assert.Equal(20, planes.Length);
            // The 20 bytes are 2×2 output texels times five planes, and the red plane is
            // (0+10+40+50)/4 = 25.
            Assert.Equal(25, planes[0]);

            // Compression records the side of 2, and decompression has to return both that side
            // and the same bytes for the round trip to pass.
            byte[] blob = PaintCodec.Compress(planes, 2);
            Assert.True(PaintCodec.Decompress(blob, out byte[] back, out int side));
            Assert.Equal(2, side);
            Assert.Equal(planes, back);
            var a = new Color32[4];
            var m = new Color32[4];
            PaintCodec.ExpandInto(back, 2, a, m, null);
            Assert.Equal((25, 100, 200, 255), (a[0].r, a[0].g, a[0].b, a[0].a));
            // Mask red averages 2.5 and alpha 252.5, which round to 3 and 253. With no colour
            // array, mask green and blue come out as 255 and 0, not the source 7 and 9, so only
            // red and alpha of the mask travel in the planes.
            Assert.Equal((3, 255, 0, 253), (m[0].r, m[0].g, m[0].b, m[0].a));
            PaintCodec.ExpandInto(back, 2, a, m, Enumerable.Repeat(new Color32(1, 2, 3, 4), 4).ToArray());
            // With a colour array given, mask green and blue come from it (2 and 3), while red and
            // alpha still come from the planes.
            Assert.Equal((3, 2, 3, 253), (m[0].r, m[0].g, m[0].b, m[0].a));

            // Each bad case patches its own copy, so the valid blob stays intact for the next
            // assertion.
            byte[] Patched(byte[] b, int at, params byte[] with)
            {
                byte[] copy = (byte[])b.Clone();
                with.CopyTo(copy, at);
                return copy;
            }
            Assert.False(PaintCodec.Decompress(null, out _, out _));
            Assert.False(PaintCodec.Decompress(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 }, out _, out _));
            Assert.False(PaintCodec.Decompress(blob.Take(blob.Length - 3).ToArray(), out _, out _));
            // Changing byte 0 must be enough for the blob to be refused.
            Assert.False(PaintCodec.Decompress(Patched(blob, 0, (byte)'X'), out _, out _));
            // Bytes 5 to 8 hold the side as an Int32, and a side of 5000 has to be refused.
            Assert.False(PaintCodec.Decompress(Patched(blob, 5, BitConverter.GetBytes(5000)), out _, out _));
            // A big blob relabelled as a small side inflates past side² × 5 and is refused.
            Assert.False(PaintCodec.Decompress(Patched(PaintCodec.Compress(new byte[64 * 64 * 5], 64), 5, BitConverter.GetBytes(2)), out _, out _));
        }

        [Fact]
        public void UndoKeepsNothingAtZeroStepsAndDropsTheOldestPastTheLimit()
        {
            using var g = new Game("UndoSteps = 0\n");
            g.Open();
            g.Run(Game.Chest, "click left", "hold LeftCtrl", "key Z", "release LeftCtrl");
            // Green below 30 means the stroke is still there: with zero undo steps, Ctrl+Z has
            // nothing to restore.
            Assert.True(g.ChestTexel().g < 30);

            Plugin.UndoSteps.Value = 1;
            // With a limit of one, the first stroke's snapshot is dropped when the second stroke
            // is made. The first Z undoes the second stroke and the second Z does nothing, so the
            // texel at 0.243 keeps the paint.
            g.Run("mouse 960 460", "click left", "mouse 960 600", "click left", "hold LeftCtrl", "key Z", "key Z", "release LeftCtrl");
            Game.Same(ShipScene.SuitColour, g.Texel(0.083f, 0.323f));
            Assert.True(g.Texel(0.083f, 0.243f).g < 30);
        }

        [Fact]
        public void SavedPaintOfAnotherSizeIsResampledOnLoad()
        {
            using var g = new Game();
            var small = new Texture2D(64, 64);
            small.SetPixels32(Enumerable.Repeat(new Color32(10, 200, 30, 255), 64 * 64).ToArray());
            File.WriteAllBytes(Path.Combine(g.SaveDir, "paint_basecolor.png"), small.EncodeToPNG());
            g.Start();
            // The file is written before Start so it is loaded as saved paint. A 64×64 image
            // filling both the chest and the far corner shows it was stretched over the whole
            // texture.
            Game.Same(new Color32(10, 200, 30, 255), g.ChestTexel());
            Game.Same(new Color32(10, 200, 30, 255), g.Texel(0.99f, 0.99f));
        }

        [Fact]
        public void ThePresetLibraryReadsFoldersFromDiskAndSkipsBrokenOnes()
        {
            using var g = new Game();
            g.Open();
            // Insert opens the library. "Suit 1" plus the typed letters is cut off after P.
            g.Run("key Insert", "wait 10", Game.FirstCard, "click left", "type ABCDEFGHIJKLMNOPQRSTUVWXYZ", "key Enter", "wait 2");
            string presets = Path.Combine(g.SaveDir, "presets");
            // Single also checks that exactly one preset folder exists after one save.
            string saved = Directory.GetDirectories(presets).Single();
            // The name field takes 22 characters.
            Assert.Contains("name=Suit 1ABCDEFGHIJKLMNOP\n", File.ReadAllText(Path.Combine(saved, "preset.cfg")));

            // Copies every file of the saved preset into a new folder under presets and returns
            // that folder's path.
            string Copy(string name)
            {
                string dir = Path.Combine(presets, name);
                Directory.CreateDirectory(dir);
                foreach (string f in Directory.GetFiles(saved)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
                return dir;
            }
            // A hand-copied preset, newer and without its mask, with a thumbnail.
            string copied = Copy("copied");
            // The later saved stamp makes this copy sort ahead of the original card.
            string[] info = File.ReadAllLines(Path.Combine(copied, "preset.cfg"))
                .Select(l => l.StartsWith("name=") ? "name=Copied" : l.StartsWith("saved=") ? "saved=2099-01-01T00:00:00Z" : l).ToArray();
            File.WriteAllLines(Path.Combine(copied, "preset.cfg"), info);
            File.Delete(Path.Combine(copied, "mask.png"));
            File.WriteAllBytes(Path.Combine(copied, "thumb.png"), new Texture2D(4, 4).EncodeToPNG());
            // A cfg holding only a name line must make the folder fail to load.
            File.WriteAllText(Path.Combine(Copy("broken"), "preset.cfg"), "name=Broken\n");
            // A 4×2 albedo is not square, which must also make the folder fail to load.
            File.WriteAllBytes(Path.Combine(Copy("oblong"), "albedo.png"), new Texture2D(4, 2).EncodeToPNG());

            // Closing and reopening the library rescans the folders on disk.
            g.Run("key Insert", "key Insert", "wait 10");
            Assert.Contains("Skipping preset folder 'broken'", g.Log);
            Assert.Contains("Skipping preset folder 'oblong'", g.Log);
            // Only the original and the copied preset load; the two bad folders are logged and
            // skipped.
            Assert.True(g.Shows("2 PRESETS"));
            // The card saved and selected before stays selected though another now sorts first.
            Assert.True(g.Shows("CURRENT: SUIT 1ABCDEFGHIJKLMNOP"));
            Assert.NotNull(SuitPresets.All.First(p => p.Name == "Copied").Thumb);

            g.Run(Game.FirstCard, "click left", Game.ApplyButton, "click left");
            // With mask.png deleted, applying the copy sets colour only.
            Assert.True(g.Shows("Wearing 'Copied' (colour only)"));
        }

        [Fact]
        public void WithScreenPixelSamplingTheEyedropperReadsTheScreenOverTheWall()
        {
            using var g = new Game("EyedropperUsesScreenPixel = true\n");
            g.Open();
            g.Run(Game.Wall, "hold Space", "release Space");
            Assert.DoesNotContain("MaterialProbe adopted", g.Log);
            // The eyedropper reads the screen pixel under the cursor rather than the wall's
            // material.
            Assert.Contains("Sampled screen at (1500, 700)", g.Log);
        }

        [Fact]
        public void TheCameraStopsAtTheZoomEndsThePitchLimitsAndThePanReach()
        {
            using var g = new Game();
            g.Open();
            Transform cam = g.Player.gameplayCamera.transform;
            var anchor = new Vector3(0f, 1.15f, 0f);
            g.Run(Enumerable.Repeat("scroll 120", 12).Append("wait 1").ToArray());
            // Twelve scroll steps inward stop at a distance of 0.3 from the anchor, and twelve
            // outward stop at 7.
            Assert.Equal(0.3f, Vector3.Distance(cam.position, anchor), 2);
            g.Run(Enumerable.Repeat("scroll -120", 12).Append("wait 1").ToArray());
            Assert.Equal(7f, Vector3.Distance(cam.position, anchor), 2);

            g.Run(Game.Chest, "press middle", "mouse 960 -2000", "release middle");
            Assert.Equal(85f, cam.eulerAngles.x, 1);
            g.Run("press middle", "mouse 960 4000", "release middle");
            // Pitch stops at 85° dragging one way and at 280° (−80° once eulerAngles wraps into
            // 0–360) dragging the other.
            Assert.Equal(280f, cam.eulerAngles.x, 1);
            g.Run("hold LeftShift", "press middle", "mouse 4000 4000", "release middle", "release LeftShift");
            // With Shift held, the middle drag pans, and the far drag stops the camera at x = 3.5.
            Assert.Equal(3.5f, cam.position.x, 2);
        }

        [Fact]
        public void ForceDirectDrawDrawsTheBodyDirectlyFromTheStart()
        {
            using var g = new Game("[Debug]\nDiagnostics = true\nForceDirectDraw = true\n");
            g.Open();
            // The Debug section turns on diagnostics so the drawing mode is shown on screen.
            Assert.True(g.Shows("DIRECT"));
            Assert.DoesNotContain("never became visible", g.Log);
        }

        [Fact]
        public void WithoutAManagerTheInputGateLetsInputThrough()
        {
            using var g = new Game();
            UnityEngine.Object.Destroy(ChameleonManager.Instance.gameObject);
            // Jump_performed is non-public, so it is called by reflection. The game's own log line
            // shows the input got through with no manager to block it.
            typeof(PlayerControllerB).GetMethod("Jump_performed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(g.Player, null);
            Assert.Contains("[Game] Jump", g.Log);
        }

        [Fact]
        public void TheEditorDoesNotOpenForAPlayerWithoutACamera()
        {
            using var g = new Game();
            g.Player.gameplayCamera = null;
            g.Open();
            // Without a camera the editor must not enter the terminal or disable the player's
            // actions.
            Assert.DoesNotContain("EnterTerminal", g.Log);
            Assert.True(g.Player.playerActions.enabled);
        }

        [Fact]
        public void AnUnreadableBodyMeshIsPaintedThroughBakeMesh()
        {
            using var g = new Game();
            PlayerControllerB[] slots = StartOfRound.Instance.allPlayerScripts;
            // UploadMeshData(true) frees the CPU copy of the mesh, so the mesh is no longer
            // readable.
            slots[1].thisPlayerModel.sharedMesh.UploadMeshData(true);
            (slots[0], slots[1]) = (slots[1], slots[0]);
            // After the swap, slot 0 holds the player whose mesh was made unreadable. The wait
            // lets the plug-in notice this and fall back to baking the mesh.
            g.Run("wait 2");
            Assert.Contains("falling back to BakeMesh", g.Log);
            g.Open();
            g.Run(Game.Chest, "click left");
            // Painting still lands on the chest through the baked mesh.
            Assert.True(g.ChestTexel().g < 30);
        }
    }
}
