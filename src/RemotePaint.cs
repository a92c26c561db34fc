/*
 * Repaints one remote player's suit with colour planes received from that player, and puts the
 * original materials back when released. Apply stores the planes and, when the player or renderer
 * has changed, calls Rebind. Rebind picks the main suit renderer (a body replacement's if one is
 * found) and records every suit-material slot across the model, its LODs and any corpse. Refresh
 * then expands the planes into two textures on one cloned material, which ApplyMaterial writes
 * into every slot. On each call, Tick rebinds when the suit material was swapped out and adds a
 * corpse that appeared after binding. Release and Dispose restore the slots and destroy every
 * texture and material this class created.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace MechaChameleon
{
    // Holds the color another player is wearing. Every texture is the size the sender painted, whatever the local
    // texture size setting says.
    public class RemotePaint
    {
        public readonly ulong ClientId;
        PlayerControllerB player;
        SkinnedMeshRenderer smr;
        Material originalMat, paintMat;
        Texture2D albedo, mask;
        /// <summary>
        /// albedoPx and maskPx are size*size pixel buffers reused across refreshes; baseMaskPx is
        /// the original material's mask map read back at the same size, or null when there is none
        /// or the read failed.
        /// </summary>
        Color32[] albedoPx, maskPx, baseMaskPx;
        int size;
        /// <summary>
        /// planes is the last payload passed to Apply and planeSize its edge length; both are kept
        /// even when binding fails, so Tick can retry later.
        /// </summary>
        byte[] planes;
        int planeSize;
        /// <summary>
        /// The corpse whose renderers are already in slots, compared by reference in Tick.
        /// </summary>
        GameObject boundDeadBody;

        /// <summary>
        /// Adds the corpse's suit slots to the existing ones without a full rebind; CollectSlots
        /// skips slots it already has, so the material is reapplied only when the count grew, for
        /// example from 3 slots to 5.
        /// </summary>
        void BindDeadBody(PlayerControllerB p)
        {
            boundDeadBody = p.deadBody.gameObject;
            int n = slots.Count;
            foreach (var r in p.deadBody.GetComponentsInChildren<Renderer>(true)) CollectSlots(r);
            if (slots.Count != n) ApplyMaterial();
        }

        // Every copy of the suit material found at bind is repainted.
        readonly List<MatSlot> slots = new List<MatSlot>();

        /// <summary>
        /// Original is the material that sat at Renderer.sharedMaterials[Index] when the slot was
        /// collected, and it is what Release puts back.
        /// </summary>
        struct MatSlot { public Renderer Renderer; public int Index; public Material Original; }

        public RemotePaint(ulong clientId) { ClientId = clientId; }

        /// <summary>
        /// True once Apply has received planes, even if binding failed; false again after Dispose.
        /// </summary>
        public bool HasPaint => planes != null;

        /// <summary>
        /// Starts from scratch: it restores and frees everything from the previous bind, then picks
        /// the main renderer and collects slots. It returns false when there is no renderer, no
        /// material on it or no suit slot, and then nothing is painted.
        /// </summary>
        bool Rebind(PlayerControllerB p)
        {
            Release(true);
            player = p;
            smr = null;

            // Every renderer whose materials will be scanned for suit slots.
            var parts = new List<Renderer>();

            // A loaded body replacement hides the base model's renderers, so its skinned renderer with the most vertices
            // is used whenever the owning mod exposes one.
            var repl = FindReplacementModel(p);
            if (repl != null)
            {
                SkinnedMeshRenderer best = null;
                // Renderers without a mesh are ignored; for example, a replacement with a
                // 12000-vertex body and an 800-vertex visor picks the body.
                foreach (var s in repl.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (s.sharedMesh == null) continue;
                    if (best == null || s.sharedMesh.vertexCount > best.sharedMesh.vertexCount) best = s;
                }
                if (best != null)
                {
                    smr = best;
                    // All renderers of the replacement are scanned, not only the chosen one, so
                    // other parts wearing the suit material get painted too.
                    parts.AddRange(repl.GetComponentsInChildren<Renderer>(true));
                }
            }

            if (smr == null)
            {
                // No usable replacement, so the base model and its two LOD renderers are used.
                smr = p.thisPlayerModel;
                if (smr != null) parts.Add(smr);
                if (p.thisPlayerModelLOD1 != null) parts.Add(p.thisPlayerModelLOD1);
                if (p.thisPlayerModelLOD2 != null) parts.Add(p.thisPlayerModelLOD2);
            }

            if (smr == null) return false;
            // originalMat is the reference IsSuitMaterial compares every other material against,
            // so it must be set before CollectSlots runs.
            originalMat = smr.sharedMaterial;
            if (originalMat == null) return false;

            if (p.deadBody != null)
            {
                parts.AddRange(p.deadBody.GetComponentsInChildren<Renderer>(true));
                boundDeadBody = p.deadBody.gameObject;
            }

            slots.Clear();
            foreach (var r in parts) CollectSlots(r);
            if (slots.Count == 0) return false;

            // A size of 0 and a null baseMaskPx make Refresh build fresh textures and bake the
            // mask again for the newly bound material.
            size = 0;
            baseMaskPx = null;
            return true;
        }

        // Matched by base type name, so no reference to the replacement mod is needed.
        static GameObject FindReplacementModel(PlayerControllerB p)
        {
            try
            {
                foreach (var m in p.GetComponents<MonoBehaviour>())
                {
                    if (m == null) continue;

                    bool isReplacement = false;
                    // Walks the whole inheritance chain, so a component several levels below the
                    // matching base type is still found.
                    for (var t = m.GetType(); t != null; t = t.BaseType)
                        if (t.Name == "BodyReplacementBase") { isReplacement = true; break; }
                    if (!isReplacement) continue;

                    // The first component whose replacementModel field holds a GameObject wins; a
                    // missing field or null value moves on to the next component.
                    var f = m.GetType().GetField("replacementModel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                    var v = f != null ? f.GetValue(m) as GameObject : null;
                    if (v != null) return v;
                }
            }
            catch (Exception e)
            {
                // Any reflection failure is logged and treated as no replacement, so the base
                // model is used instead.
                Plugin.Log.LogWarning("[MC net] Model replacement lookup failed for " + p?.playerUsername + ": " + e.Message);
            }
            return null;
        }

        void CollectSlots(Renderer r)
        {
            if (r == null) return;
            // Renderers filtered out here never get a slot, so neither painting nor Release ever
            // touches them.
            if (r.gameObject.layer == 19 || r.gameObject.name.IndexOf("Imperium", StringComparison.OrdinalIgnoreCase) >= 0) return;
            // sharedMaterials returns a copy of the array, so reading it here changes nothing on
            // the renderer.
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (!IsSuitMaterial(mats[i])) continue;
                bool dup = false;
                // A renderer reached twice, as when BindDeadBody rescans a corpse, still yields
                // only one slot per material index.
                foreach (var s in slots) if (s.Renderer == r && s.Index == i) { dup = true; break; }
                if (!dup) slots.Add(new MatSlot { Renderer = r, Index = i, Original = mats[i] });
            }
        }

        // A part of the suit is identified by its albedo texture. Name matching is a fallback only.
        bool IsSuitMaterial(Material m)
        {
            if (m == null || originalMat == null) return false;
            // paintMat counts as well, so a slot that already shows the paint is still recognised
            // on a rescan.
            if (m == originalMat || m == paintMat) return true;
            // A different shader rules the material out before any texture or name check.
            if (m.shader != originalMat.shader) return false;

            var a = GetTex(m, "_BaseColorMap") ?? GetTex(m, "_MainTex");
            var b = GetTex(originalMat, "_BaseColorMap") ?? GetTex(originalMat, "_MainTex");
            // Materials sharing the same albedo texture count as the same suit even when their
            // names differ.
            if (a != null && a == b) return true;

            // For example, "Suit (Instance)" and "Suit" both reduce to "Suit" and match.
            return StripInstance(m.name) == StripInstance(originalMat.name);
        }

        static Texture GetTex(Material m, string prop) => m != null && m.HasProperty(prop) ? m.GetTexture(prop) : null;

        static string StripInstance(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // Unity appends this suffix to the name of a material instantiated from another.
            int i = name.IndexOf(" (Instance)", StringComparison.Ordinal);
            return i < 0 ? name : name.Substring(0, i);
        }

        public void Apply(PlayerControllerB p, byte[] newPlanes, int newSize)
        {
            // Rejects null or empty input and sizes the GPU cannot hold, for example 8192 where
            // the limit is 4096. The planes are stored before binding, so a failed Rebind leaves
            // them for Tick to retry.
            if (p == null || newPlanes == null || newSize <= 0 || newSize > SystemInfo.maxTextureSize) return;
            planes = newPlanes;
            planeSize = newSize;

            // Rebinds only when the target changed or the last bind failed; otherwise the existing
            // slots are repainted in place.
            if ((player != p || smr == null || originalMat == null) && !Rebind(p)) return;
            Refresh();
        }

        void Refresh()
        {
            if (planes == null || smr == null || originalMat == null) return;

            // The sender's size, not the local texture size setting.
            if (albedo == null || size != planeSize)
            {
                DestroyTextures();
                // The base mask was baked at the old size, so it is baked again below.
                baseMaskPx = null;
                size = planeSize;
                // The albedo is created as sRGB and the mask as linear. For example, a planeSize
                // of 512 gives two 512×512 RGBA32 textures and 262144-entry pixel buffers.
                albedo = new Texture2D(size, size, TextureFormat.RGBA32, false, false)
                {
                    name = "MechaChameleonRemote_BaseColor",
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Bilinear,
                };
                mask = new Texture2D(size, size, TextureFormat.RGBA32, false, true)
                {
                    name = "MechaChameleonRemote_Mask",
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Bilinear,
                };
                albedoPx = new Color32[size * size];
                maskPx = new Color32[size * size];
            }

            // Baked once per bind and size, after size is set, so it has the same length as the
            // pixel buffers; it may stay null.
            if (baseMaskPx == null) baseMaskPx = BakeBaseMask();

            // Fills albedoPx and maskPx from the planes, passing baseMaskPx as it stands, even
            // when null.
            PaintCodec.ExpandInto(planes, size, albedoPx, maskPx, baseMaskPx);
            // Apply(false) uploads without building mipmaps; the textures were created without
            // any.
            albedo.SetPixels32(albedoPx); albedo.Apply(false);
            mask.SetPixels32(maskPx); mask.Apply(false);

            BuildMaterial();
            ApplyMaterial();
        }

        // Read through a blit, so this works on the GPU copy when MaskMap is not readable.
        Color32[] BakeBaseMask()
        {
            var src = GetTex(originalMat, "_MaskMap");
            if (src == null) return null;

            // ReadPixels reads from the active render target, so the previous one is saved and
            // restored in finally; the temporary target and texture are freed on every path.
            var rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            var save = RenderTexture.active;
            Texture2D tmp = null;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                tmp = new Texture2D(size, size, TextureFormat.RGBA32, false, true);
                tmp.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                tmp.Apply(false);
                // Returns size*size pixels, matching the buffers built in Refresh.
                return tmp.GetPixels32();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[MC net] Base mask bake failed for client {ClientId}: {e.Message}");
                return null;
            }
            finally
            {
                RenderTexture.active = save;
                RenderTexture.ReleaseTemporary(rt);
                if (tmp != null) UnityEngine.Object.Destroy(tmp);
            }
        }

        void BuildMaterial()
        {
            // Cloned from the original so every other property carries over.
            if (paintMat == null) paintMat = new Material(originalMat) { name = $"MechaChameleonRemote_{ClientId}" };

            if (paintMat.HasProperty("_BaseColorMap")) paintMat.SetTexture("_BaseColorMap", albedo);
            if (paintMat.HasProperty("_MainTex")) paintMat.SetTexture("_MainTex", albedo);
            // White tints let the painted albedo show without being multiplied by the original
            // suit colour.
            if (paintMat.HasProperty("_BaseColor")) paintMat.SetColor("_BaseColor", Color.white);
            if (paintMat.HasProperty("_Color")) paintMat.SetColor("_Color", Color.white);

            if (paintMat.HasProperty("_MaskMap"))
            {
                paintMat.SetTexture("_MaskMap", mask);
                // The keyword makes the shader sample the mask map that was just assigned.
                paintMat.EnableKeyword("_MASKMAP");
                // The mask channels are remapped between min and max, and those ranges live on the material rather than
                // in the texture. Neutral ranges make the channels mean the same thing regardless of which suit each client wears.
                if (paintMat.HasProperty("_MetallicRemapMin")) paintMat.SetFloat("_MetallicRemapMin", 0f);
                if (paintMat.HasProperty("_MetallicRemapMax")) paintMat.SetFloat("_MetallicRemapMax", 1f);
                if (paintMat.HasProperty("_SmoothnessRemapMin")) paintMat.SetFloat("_SmoothnessRemapMin", 0f);
                if (paintMat.HasProperty("_SmoothnessRemapMax")) paintMat.SetFloat("_SmoothnessRemapMax", 1f);
                if (paintMat.HasProperty("_AORemapMin")) paintMat.SetFloat("_AORemapMin", 0f);
                if (paintMat.HasProperty("_AORemapMax")) paintMat.SetFloat("_AORemapMax", 1f);
            }
        }

        void ApplyMaterial()
        {
            // sharedMaterials hands back a copy, so the edited array must be assigned back for the
            // change to take effect. Slots already showing paintMat, or whose index no longer
            // exists, are skipped.
            for (int i = 0; i < slots.Count; i++)
            {
                var r = slots[i].Renderer;
                if (r == null) continue;
                var mats = r.sharedMaterials;
                if (slots[i].Index >= mats.Length || mats[slots[i].Index] == paintMat) continue;
                mats[slots[i].Index] = paintMat;
                r.sharedMaterials = mats;
            }
        }

        // Rebinds when the player, the renderer or its material changed, and picks up a dead body that appeared later.
        public void Tick(PlayerControllerB p)
        {
            if (p == null || planes == null) return;

            // A failed earlier bind leaves smr null, so every call retries until a bind succeeds.
            if (player != p || smr == null)
            {
                if (Rebind(p)) Refresh();
                return;
            }

            var cur = smr.sharedMaterial;
            // Still painted: only a corpse that appeared since binding needs handling.
            if (cur == paintMat)
            {
                // The object casts compare plain references rather than Unity's equality, which
                // treats a destroyed object as null.
                if (p.deadBody != null && (object)p.deadBody.gameObject != (object)boundDeadBody) BindDeadBody(p);
                return;
            }

            // The main renderer shows some other material, for example after a suit change, so the
            // old binding is dropped and rebuilt.
            if (Rebind(p)) Refresh();
        }

        /// <summary>
        /// Leaves baseMaskPx and size as they are; Release clears those.
        /// </summary>
        void DestroyTextures()
        {
            if (albedo != null) UnityEngine.Object.Destroy(albedo);
            if (mask != null) UnityEngine.Object.Destroy(mask);
            albedo = null; mask = null; albedoPx = null; maskPx = null;
        }

        void Release(bool restore)
        {
            if (restore)
            {
                // Only where the paint material is still the one in place. A renderer a replacement model takes over has to be left
                // exactly as the replacement left it.
                for (int i = 0; i < slots.Count; i++)
                {
                    var r = slots[i].Renderer;
                    if (r == null || slots[i].Original == null) continue;
                    var mats = r.sharedMaterials;
                    if (slots[i].Index >= mats.Length || mats[slots[i].Index] != paintMat) continue;
                    mats[slots[i].Index] = slots[i].Original;
                    r.sharedMaterials = mats;
                }
            }
            // planes is kept, so HasPaint is unchanged and the next Rebind and Refresh can repaint
            // straight away.
            slots.Clear();
            if (paintMat != null) { UnityEngine.Object.Destroy(paintMat); paintMat = null; }
            DestroyTextures();
            baseMaskPx = null;
            boundDeadBody = null;
            size = 0;
        }

        public void Dispose()
        {
            // Errors while restoring are swallowed so disposal always finishes; clearing planes
            // turns Tick into a no-op.
            try { Release(true); } catch { }
            planes = null; player = null; smr = null; originalMat = null;
        }
    }
}
