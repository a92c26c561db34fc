/*
 * The preset library on disk: one folder per preset under <SaveDir>/presets, holding albedo.png,
 * mask.png, thumb.png (only when there is a thumbnail) and preset.cfg with plain key=value lines
 * (name, saved, size, metallic, roughness, palette). All is the one live list the drawer shows,
 * newest first; Refresh brings it in line with the folders, Save writes a new preset through a
 * temporary folder so a failure leaves nothing half-written, TryRead loads a preset's maps and
 * Delete removes one. Folders are on someone's disk and may be half-copied or hand-edited, so
 * nothing here throws: a broken preset is skipped with a warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace MechaChameleon
{
    public static class SuitPresets
    {
        /// <summary>
        /// Newest first. The UI keeps references into it and reads it again after Delete, so it
        /// is changed in place and never replaced.
        /// </summary>
        public static readonly List<SuitPreset> All = new List<SuitPreset>();

        public static int Count => All.Count;

        private static string Root => Path.Combine(Plugin.SaveDir, "presets");

        // Save writes into a folder with this prefix first; Refresh never mistakes one for a preset.
        private const string TempPrefix = ".";
        private const int MaxPalette = 6;

        /// <summary>
        /// Rescans the presets folder. A preset already listed keeps its object and thumbnail, so
        /// the card the UI selected stays selected.
        /// </summary>
        public static void Refresh()
        {
            try
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                string root = Root;
                if (Directory.Exists(root))
                {
                    foreach (string dir in Directory.GetDirectories(root))
                    {
                        string id = Path.GetFileName(dir);
                        if (id.StartsWith(TempPrefix, StringComparison.Ordinal)) continue;
                        seen.Add(id);
                        if (All.Exists(p => p.Id == id)) continue;
                        SuitPreset loaded = ReadPreset(id, dir);
                        if (loaded != null) All.Add(loaded);
                    }
                }

                for (int i = All.Count - 1; i >= 0; i--)
                {
                    if (seen.Contains(All[i].Id)) continue;
                    All[i].DropThumb();
                    All.RemoveAt(i);
                }
                // Sorted in place; the id breaks ties so equal times keep one order.
                All.Sort((a, b) =>
                {
                    int c = b.Saved.CompareTo(a.Saved);
                    return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Presets] Scanning the presets folder failed: " + e.Message);
            }
        }

        /// <summary>
        /// Writes a new preset and puts it at the front of All. The preset takes ownership of
        /// shot (may be null). Returns null after a failure, which is logged; the caller still
        /// owns shot then.
        /// </summary>
        public static SuitPreset Save(string name, Color32[] albedo, Color32[] mask, int size, Texture2D shot)
        {
            string temp = null;
            try
            {
                name = name != null ? name.Trim() : "";
                if (name.Length == 0) name = SuggestName();

                // Worked out before anything is written, so bad input fails with nothing on disk.
                int area = size * size;
                Color32[] palette = Palette(albedo, area);
                // Without a mask there is no finish to report: plain, fully rough.
                float metallic = 0f, roughness = 1f;
                if (mask != null)
                {
                    long m = 0, s = 0;
                    for (int i = 0; i < area; i++) { m += mask[i].r; s += mask[i].a; }
                    metallic = m / 255f / area;
                    roughness = 1f - s / 255f / area;
                }

                // A timestamp sorts the folders by age; the random suffix keeps two saves in the
                // same second apart.
                DateTime now = DateTime.UtcNow;
                string id = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                    + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                string root = Root;
                Directory.CreateDirectory(root);
                temp = Path.Combine(root, TempPrefix + id);
                Directory.CreateDirectory(temp);

                var p = new SuitPreset
                {
                    Id = id,
                    Dir = temp, // the paths point into the temporary folder until the move
                    Name = name,
                    Saved = now,
                    TextureSize = size,
                    Metallic = metallic,
                    Roughness = roughness,
                    Palette = Array.ConvertAll(palette, c => (Color)c)
                };
                WritePng(p.AlbedoPath, albedo, size);
                // No mask.png makes TryRead hand back a colour-only preset.
                if (mask != null) WritePng(p.MaskPath, mask, size);
                if (shot != null) File.WriteAllBytes(p.ThumbPath, shot.EncodeToPNG());
                File.WriteAllText(p.InfoPath, FormatInfo(p, palette));

                // One move, so the preset's folder appears complete or not at all.
                string dir = Path.Combine(root, id);
                Directory.Move(temp, dir);
                temp = null;
                p.Dir = dir;

                p.AdoptThumb(shot);
                All.Insert(0, p);
                Plugin.Log.LogInfo("[Presets] Saved '" + name + "' to " + dir);
                return p;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Presets] Saving '" + name + "' failed: " + e.Message);
                if (temp != null)
                {
                    try { Directory.Delete(temp, true); }
                    catch (Exception) { } // already logged; what is left keeps the prefix Refresh skips
                }
                return null;
            }
        }

        /// <summary>
        /// The albedo must decode and be square, else false. The mask is null when mask.png is
        /// missing, unreadable or of another size, which the caller applies as colour only.
        /// </summary>
        public static bool TryRead(SuitPreset p, out Color32[] albedo, out Color32[] mask, out int size)
        {
            mask = null;
            albedo = ReadSquarePng(p.AlbedoPath, out size);
            if (albedo == null) return false;
            if (File.Exists(p.MaskPath))
            {
                Color32[] m = ReadSquarePng(p.MaskPath, out int maskSize);
                if (m != null && maskSize == size) mask = m;
            }
            return true;
        }

        /// <summary>
        /// Removes the preset's folder and its entry in All. A folder that cannot be removed is
        /// logged; the entry goes anyway, as the user asked.
        /// </summary>
        public static void Delete(SuitPreset p)
        {
            try
            {
                if (Directory.Exists(p.Dir)) Directory.Delete(p.Dir, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Presets] Deleting '" + p.Name + "' failed: " + e.Message);
            }
            p.DropThumb();
            All.Remove(p);
        }

        /// <summary>
        /// "Suit N" with the lowest N from 1 that no preset is named, ignoring case.
        /// </summary>
        public static string SuggestName()
        {
            for (int n = 1; ; n++)
            {
                string name = "Suit " + n;
                if (!All.Exists(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))) return name;
            }
        }

        public static void DropThumbnails()
        {
            foreach (SuitPreset p in All) p.DropThumb();
        }

        // ---------------------------------------------------------------
        // Files
        // ---------------------------------------------------------------

        // Null, with a warning, for anything that is not a usable preset folder.
        private static SuitPreset ReadPreset(string id, string dir)
        {
            try
            {
                var p = new SuitPreset { Id = id, Dir = dir };
                if (!File.Exists(p.InfoPath)) return Broken(id, "no preset.cfg");
                if (!ParseInfo(File.ReadAllLines(p.InfoPath), p)) return Broken(id, "preset.cfg is malformed");
                if (!File.Exists(p.AlbedoPath)) return Broken(id, "no albedo.png");
                if (!PngIsSquare(p.AlbedoPath)) return Broken(id, "albedo.png is not a square PNG");
                return p;
            }
            catch (Exception e)
            {
                return Broken(id, e.Message);
            }
        }

        private static SuitPreset Broken(string id, string why)
        {
            Plugin.Log.LogWarning("[Presets] Skipping preset folder '" + id + "': " + why + ".");
            return null;
        }

        private static string FormatInfo(SuitPreset p, Color32[] palette)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.Append("name=").Append(p.Name).Append('\n');
            sb.Append("saved=").Append(p.Saved.ToString("o", inv)).Append('\n');
            sb.Append("size=").Append(p.TextureSize.ToString(inv)).Append('\n');
            sb.Append("metallic=").Append(p.Metallic.ToString("0.###", inv)).Append('\n');
            sb.Append("roughness=").Append(p.Roughness.ToString("0.###", inv)).Append('\n');
            sb.Append("palette=");
            for (int i = 0; i < palette.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(palette[i].r.ToString("X2")).Append(palette[i].g.ToString("X2")).Append(palette[i].b.ToString("X2"));
            }
            sb.Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Every key must be there and parse; unknown keys and blank lines are ignored, so a
        /// hand-edited file only has to keep the six values valid.
        /// </summary>
        private static bool ParseInfo(string[] lines, SuitPreset p)
        {
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines)
            {
                // Split at the first '=', so a name may contain one.
                int eq = line.IndexOf('=');
                if (eq > 0) kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }

            CultureInfo inv = CultureInfo.InvariantCulture;
            if (!kv.TryGetValue("name", out string name) || name.Length == 0) return false;
            // Read as UTC whatever offset the text carries, so presets saved in different zones
            // still sort by their real age.
            if (!kv.TryGetValue("saved", out string saved)
                || !DateTime.TryParse(saved, inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime when)) return false;
            if (!kv.TryGetValue("size", out string sizeText)
                || !int.TryParse(sizeText, NumberStyles.Integer, inv, out int size) || size <= 0) return false;
            if (!kv.TryGetValue("metallic", out string metalText)
                || !float.TryParse(metalText, NumberStyles.Float, inv, out float metallic)) return false;
            if (!kv.TryGetValue("roughness", out string roughText)
                || !float.TryParse(roughText, NumberStyles.Float, inv, out float roughness)) return false;
            if (!kv.TryGetValue("palette", out string paletteText)) return false;

            var palette = new List<Color>();
            foreach (string part in paletteText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string hex = part.Trim();
                if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.AllowHexSpecifier, inv, out int rgb)) return false;
                palette.Add((Color)new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255));
            }

            p.Name = name;
            p.Saved = when;
            p.TextureSize = size;
            p.Metallic = metallic;
            p.Roughness = roughness;
            p.Palette = palette.ToArray();
            return true;
        }

        /// <summary>
        /// Up to MaxPalette colours covering at least 1% of the map each, most common first.
        /// Colours are counted in 4-bit-per-channel bins so near shades pool together, and each
        /// bin reports the mean of the pixels in it.
        /// </summary>
        private static Color32[] Palette(Color32[] albedo, int area)
        {
            var count = new int[4096];
            var sum = new long[4096 * 3];
            for (int i = 0; i < area; i++)
            {
                Color32 c = albedo[i];
                int bin = (c.r >> 4) << 8 | (c.g >> 4) << 4 | c.b >> 4;
                count[bin]++;
                sum[bin * 3] += c.r; sum[bin * 3 + 1] += c.g; sum[bin * 3 + 2] += c.b;
            }

            var bins = new List<int>();
            for (int bin = 0; bin < count.Length; bin++)
                if (count[bin] > 0 && count[bin] * 100L >= area) bins.Add(bin);
            bins.Sort((a, b) => count[b] != count[a] ? count[b].CompareTo(count[a]) : a.CompareTo(b));
            if (bins.Count > MaxPalette) bins.RemoveRange(MaxPalette, bins.Count - MaxPalette);

            var palette = new Color32[bins.Count];
            for (int i = 0; i < bins.Count; i++)
            {
                int bin = bins[i], n = count[bin];
                palette[i] = new Color32((byte)((sum[bin * 3] + n / 2) / n), (byte)((sum[bin * 3 + 1] + n / 2) / n),
                                         (byte)((sum[bin * 3 + 2] + n / 2) / n), 255);
            }
            return palette;
        }

        private static void WritePng(string path, Color32[] pixels, int size)
        {
            // Encoded from a throwaway texture, as PaintTarget.Save does with its own maps.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            try
            {
                t.SetPixels32(pixels);
                File.WriteAllBytes(path, t.EncodeToPNG());
            }
            finally { UnityEngine.Object.Destroy(t); }
        }

        // Null, with a warning, when the file does not decode to a square image.
        private static Color32[] ReadSquarePng(string path, out int size)
        {
            size = 0;
            Texture2D t = null;
            try
            {
                t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(t, File.ReadAllBytes(path)) || t.width != t.height) return null;
                size = t.width;
                return t.GetPixels32();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Presets] Reading " + path + " failed: " + e.Message);
                return null;
            }
            finally
            {
                if (t != null) UnityEngine.Object.Destroy(t);
            }
        }

        /// <summary>
        /// Reads only the PNG signature and the IHDR chunk's width and height, so a folder scan
        /// does not decode every image.
        /// </summary>
        private static bool PngIsSquare(string path)
        {
            byte[] head = new byte[24];
            using (var f = File.OpenRead(path))
            {
                int got = 0;
                while (got < head.Length)
                {
                    int n = f.Read(head, got, head.Length - got);
                    if (n <= 0) return false;
                    got += n;
                }
            }
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < signature.Length; i++)
                if (head[i] != signature[i]) return false;
            // IHDR is always the first chunk: its length at 8, its type at 12, then big-endian
            // width and height.
            if (head[12] != 'I' || head[13] != 'H' || head[14] != 'D' || head[15] != 'R') return false;
            int w = head[16] << 24 | head[17] << 16 | head[18] << 8 | head[19];
            int h = head[20] << 24 | head[21] << 16 | head[22] << 8 | head[23];
            return w > 0 && w == h;
        }
    }
}
