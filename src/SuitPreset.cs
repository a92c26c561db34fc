/*
 * Describes one saved suit preset: its identity, folder, save time, texture size, material values
 * and colour palette, plus the fixed file paths inside that folder. The thumbnail is either loaded
 * from disk lazily, at most once until DropThumb resets it, or handed over already in memory
 * through AdoptThumb. The preset owns whichever thumbnail texture it holds and destroys it when it
 * is replaced or dropped.
 */
using System;
using System.IO;
using UnityEngine;

namespace MechaChameleon
{
    // One saved recipe. The textures live next to preset.cfg in the preset's folder.
    public sealed class SuitPreset
    {
        public string Id;
        public string Dir;           // the folder it lives in
        public string Name;
        public DateTime Saved;
        public int TextureSize;
        public float Metallic, Roughness;
        /// <summary>
        /// Empty rather than null, so callers can iterate without a check.
        /// </summary>
        public Color[] Palette = Array.Empty<Color>();

        Texture2D thumb;
        bool thumbTried;

        public string AlbedoPath => Path.Combine(Dir, "albedo.png");
        public string MaskPath => Path.Combine(Dir, "mask.png");
        public string ThumbPath => Path.Combine(Dir, "thumb.png");
        public string InfoPath => Path.Combine(Dir, "preset.cfg");

        public Texture2D Thumb => thumb;
        // Distinguishes "not looked at yet" from "looked at and there is no thumbnail".
        public bool ThumbPending => !thumbTried;

        // A preset is a folder on someone's disk, and a half-copied or hand-edited one is not rare. Nothing here throws.
        public void LoadThumb()
        {
            if (thumbTried) return;
            // Set before anything can fail, so a missing or corrupt thumbnail is attempted once
            // rather than on every call, until DropThumb resets it.
            thumbTried = true;
            Texture2D t = null;
            try
            {
                if (!File.Exists(ThumbPath)) return;
                // The 2×2 size is a placeholder that LoadImage replaces with the decoded image's
                // size; HideAndDontSave keeps the texture out of scene saves and unused-asset
                // unloading.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                // A failed decode destroys the texture so none is left behind, and thumb stays
                // null.
                if (ImageConversion.LoadImage(t, File.ReadAllBytes(ThumbPath))) thumb = t;
                else UnityEngine.Object.Destroy(t);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Presets] Thumbnail for '{Name}' failed to load: {e.Message}");
                // A read that throws leaves the new texture unused, so it is destroyed too.
                if (t != null) UnityEngine.Object.Destroy(t);
            }
        }

        // Takes a thumbnail that is already in memory instead of decoding it back off disk.
        // Any previous thumbnail is destroyed.
        public void AdoptThumb(Texture2D tex)
        {
            // Adopting the texture already held only sets the flag and never destroys it.
            if (thumb != null && thumb != tex) UnityEngine.Object.Destroy(thumb);
            thumb = tex;
            thumbTried = true;
        }

        public void DropThumb()
        {
            if (thumb != null) UnityEngine.Object.Destroy(thumb);
            thumb = null;
            // Resetting the flag makes the next LoadThumb read the file from disk again.
            thumbTried = false;
        }
    }
}
