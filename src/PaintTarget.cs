/*
 * Keeps CPU pixel arrays for a player's suit colour and mask maps, paints world-space brush
 * strokes into them, and copies the changed blocks into GPU textures bound on a cloned suit
 * material. EnsureSetup must run first: it picks the body renderer, bakes both maps at the
 * configured size, swaps the material onto every matching renderer slot and prepares skinning
 * data. After that, RaycastSurface turns a pointing ray into a PaintHit, BeginStroke, StrokeTo and
 * EndStroke write texels and record one undo entry, and FlushTextures uploads what changed. Posed
 * geometry is rebuilt at most once per frame, and only when sampled bones move. Separate state
 * handles third-person viewing, cosmetics, T-pose, the flat preview, per-camera shadows and PNG
 * save and load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace MechaChameleon
{
    /// <summary>
    /// Holds all painting state for the one player given to the constructor. Nothing is usable
    /// until EnsureSetup succeeds, and Dispose undoes the scene changes and destroys the assets
    /// this class created.
    /// </summary>
    public class PaintTarget
    {
        public readonly PlayerControllerB Player;

        // ---- Maps (CPU side, kept for sampling / saving) ----
        private Color32[] albedoPx, maskPx, baseAlbedoPx, baseMaskPx;
        public Texture2D Albedo { get; private set; }   // RGB colour
        public Texture2D Mask   { get; private set; }   // R metallic + A smoothness
        /// <summary>
        /// Side length in texels of both square maps, clamped to 128..4096 at setup. Every pixel
        /// index in the arrays is y * size + x.
        /// </summary>
        private int size;
        /// <summary>
        /// Set by any write to the pixel arrays. FlushTextures uploads only the maps whose flag is
        /// set and then clears both.
        /// </summary>
        private bool dirtyAlbedo, dirtyMask;

        /// <summary>
        /// With the 4096 maximum this gives a 16 by 16 grid. A 1000-texel map gets 4 columns, and
        /// the last column is only 232 texels wide.
        /// </summary>
        private const int TileSize = 256;
        // Which TileSize×TileSize blocks of the map changed since the last upload.
        // A sweep covers a few KB, so only those blocks are re-uploaded instead of
        // the whole map.
        private bool[] dirtyTiles;
        private int tileCols, tileRows;
        /// <summary>
        /// True when MarkTiles has flagged at least one block since the last flush. When it is
        /// false, a dirty map is uploaded whole.
        /// </summary>
        private bool anyTileDirty;

        private Color32[] scratch;                      // row-copy scratch for tile uploads
        private bool regionUploadBroken;                // fall back to full uploads if this throws
        private Texture2D staging;                      // small GPU buffer for CopyTexture blits

        /// <summary>
        /// Set when a tile reached the GPU through CopyTexture, which leaves the Texture2D's own
        /// CPU pixels behind the arrays. SyncTexturesFromPixels clears it before PNG encoding.
        /// </summary>
        private bool cpuTextureStale;

        // ---- Surface being painted ----
        private SkinnedMeshRenderer smr;
        public bool UsingReplacement { get { return usingReplacement; } }
        private Material originalMat, paintMat;
        private Mesh bakedMesh;
        /// <summary>
        /// Every renderer and material-index pair whose material counts as the suit. ApplyMaterial
        /// writes the active material into each of these slots and touches nothing else.
        /// </summary>
        private readonly List<MatSlot> slots = new List<MatSlot>();
        /// <summary>
        /// Set from the setting when third person starts, or by TickVisibility once the renderers
        /// stay invisible. While set, RenderDirect draws the posed mesh itself.
        /// </summary>
        public bool DirectDraw { get; private set; }
        /// <summary>
        /// Frame number of the last RefreshGeometry. -1 forces the next call to run whatever the
        /// frame.
        /// </summary>
        private int bakedFrame = -1;
        /// <summary>
        /// -1 means not chosen yet; the next fallback bake runs ResolveBakeSpace and stores its
        /// pick here.
        /// </summary>
        private int bakeSpace = -1;                     // which transform bakedMesh verts are expressed in
        private string bakeSpaceName = "?";

        // Kept between frames so a ray miss can say what still exists.
        public string HitTrace { get; private set; } = "";
        public string MaterialInfo { get; private set; } = "";
        /// <summary>
        /// Reused list that the fallback path fills with baked vertices, so no new array is
        /// allocated per frame.
        /// </summary>
        private readonly List<Vector3> bakedVerts = new List<Vector3>();

        // ---- Performance accounting (shown in diagnostics) ----
        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// Milliseconds added up since the last ReportProfile, which logs them and zeroes them
        /// about once a second.
        /// </summary>
        private double msGeometry, msRay, msSweep, msUpload;
        private int paintedTexels, uploadedTiles;
        /// <summary>
        /// Results of the most recent raycast, read only by UpdateDiagnostics.
        /// </summary>
        private int lastHitTriangles;
        private Vector2 lastHitUV;
        private float lastHitDensity;
        private bool lastHitOk;
        private float lastProfileLog;

        // ---- Manual skinning (for meshes with CPU access) ----
        private Transform[] bones;
        private Matrix4x4[] bindposes;
        /// <summary>
        /// Per-bone bone-to-world times bindpose, rebuilt on every skin pass.
        /// </summary>
        private Matrix4x4[] boneMatrices;
        private Vector3[] baseVerts;
        private BoneWeight[] boneWeights;
        private int[] bakedTris;
        private Vector2[] bakedUVs;
        /// <summary>
        /// Posed vertex positions in world space, indexed like the mesh. The raycast, the sweep,
        /// the probes and the bounds queries all read this one array.
        /// </summary>
        private Vector3[] worldVerts;
        /// <summary>
        /// Two entries per sampled bone, position then rotation packed as a Vector4. BonesMoved
        /// compares the live bones against these values.
        /// </summary>
        private Vector4[] poseSample;

        // Per-triangle data for raycasting and fast sweeps, so centroids and bounds
        // are not recomputed per stroke point.
        private Vector3[] triCenter;
        /// <summary>
        /// A value of -1 marks a triangle whose indices fall outside worldVerts; every triangle
        /// loop skips such a triangle.
        /// </summary>
        private float[] triRadius;
        private bool[] triOnUVBorder;
        /// <summary>
        /// True when PrepareSkinning succeeded. RefreshGeometry then skins from bone matrices
        /// instead of calling BakeMesh.
        /// </summary>
        private bool skinManually;

        // ---- Stroke state (spacing interpolation) ----
        private bool strokeActive;
        /// <summary>
        /// False at the start of a stroke and after BreakStroke, so the next StrokeTo stamps a
        /// single dab instead of a segment from a stale position.
        /// </summary>
        private bool hasLastPoint;
        private Vector3 lastPoint;
        /// <summary>
        /// Full copies of both pixel arrays, taken at BeginStroke only when undo is enabled.
        /// PushUndo cuts the touched rectangle out of them.
        /// </summary>
        private Color32[] preStrokeAlbedo, preStrokeMask;
        /// <summary>
        /// Union, in texels, of the scan box of every triangle the stroke painted. Only this region
        /// is stored for undo.
        /// </summary>
        private RectInt strokeRect;
        private bool strokeRectValid;

        // ---- Third-person ----
        private bool thirdPerson;
        private bool savedUpdateOffscreen;
        /// <summary>
        /// Shadow modes of the body renderers when third person starts. They are restored on exit
        /// and reused while drawing directly.
        /// </summary>
        private readonly Dictionary<Renderer, ShadowCastingMode> savedShadowModes = new Dictionary<Renderer, ShadowCastingMode>();
        private LODGroup lodGroup;
        private bool savedLodEnabled;
        private Camera visorCam;
        private bool savedVisorCamEnabled;
        /// <summary>
        /// Look-rig weights captured by FreezeLookRig before it zeroes them. Restoring uses them
        /// only when lookRigSaved is true.
        /// </summary>
        private float savedLookWeight1 = 1, savedLookWeight2 = 1;
        private bool lookRigSaved;
        /// <summary>
        /// Renderers this class disabled when third person started. Only these are re-enabled on
        /// exit, so a renderer that was already off stays off.
        /// </summary>
        private readonly List<Renderer> hiddenWhilePainting = new List<Renderer>();
        private int notVisibleFrames;
        /// <summary>
        /// Renderers of the body being painted: the vanilla model and its LODs, or every renderer
        /// of the replacement. Shadows, visibility checks and layer masks all work from this list.
        /// </summary>
        private readonly List<Renderer> bodyRenderers = new List<Renderer>();
        /// <summary>
        /// Renderers that would overlap the body in third person; they are hidden while painting.
        /// </summary>
        private readonly List<Renderer> viewModelRenderers = new List<Renderer>();
        private bool usingReplacement;
        public string Diagnostics { get; private set; } = "";

        // ---- Cosmetics ----
        private readonly List<Renderer> cosmeticRenderers = new List<Renderer>();
        /// <summary>
        /// First-seen state of each cosmetic renderer. Entries are never overwritten by later
        /// ShowCosmetics calls, so RestoreCosmetics returns the values from before painting.
        /// </summary>
        private readonly Dictionary<Renderer, CosmeticState> savedCosmetics = new Dictionary<Renderer, CosmeticState>();
        /// <summary>
        /// Inactive ancestors switched on so a cosmetic can render. RestoreCosmetics switches them
        /// off again.
        /// </summary>
        private readonly List<GameObject> wokenForPaint = new List<GameObject>();
        /// <summary>
        /// Unscaled time of the next cosmetic search while none have been found.
        /// </summary>
        private float nextCosmeticScan;
        private Camera paintCam;
        /// <summary>
        /// Painting camera's culling mask before TickVisibility adds the body layers. It is saved
        /// once per third-person session and put back on exit.
        /// </summary>
        private int savedCullingMask;
        private bool cullingMaskSaved;
        public bool CosmeticsVisible { get; set; } = true;
        private bool flatView;
        /// <summary>
        /// Unlit material built on the first request for flat view and kept for later toggles.
        /// </summary>
        private Material flatMat;
        private bool tPose;
        /// <summary>
        /// Local position and rotation of each skinned bone when T-pose started; RestorePose writes
        /// them back.
        /// </summary>
        private Vector3[] savedBonePos;
        private Quaternion[] savedBoneRot;
        // Per-bone parent indices and each bone's pose relative to its parent in the
        // bind pose, so the skeleton can be rebuilt into its rest pose.
        private int[] boneOrder;
        private int[] boneParent;
        private Matrix4x4[] restRelative;
        public bool TPose => tPose;
        /// <summary>
        /// Limits the skipped-bone warning to once per T-pose session.
        /// </summary>
        private bool warnedSkipped;

        // ---- Per-camera visibility ----
        private bool perCameraHook;
        /// <summary>
        /// Camera whose culling mask OnBeginCamera widened for its current render, with its
        /// previous mask. OnEndCamera puts the old mask back.
        /// </summary>
        private Camera maskedCamera;
        private int maskedCameraMask;

        public PaintTarget(PlayerControllerB player) { Player = player; }

        /// <summary>
        /// Both the painted texture and the chosen renderer must exist. Dispose nulls both, so a
        /// disposed target reads as not ready.
        /// </summary>
        public bool IsReady
        {
            get { return Albedo != null && smr != null; }
        }

        // ---------------------------------------------------------------
        public bool EnsureSetup()
        {
            // Once ready, later calls return at once, so this can be called before every paint
            // action.
            if (IsReady) return true;

            // Must run first: it picks smr and fills bodyRenderers and viewModelRenderers, which
            // the slot collection below reads.
            ResolveTarget();
            if (smr == null || smr.sharedMesh == null) return false;
            // The chosen renderer's first material becomes the reference. Its textures seed the
            // maps and its shader decides which other materials count as suit.
            originalMat = smr.sharedMaterial;
            if (originalMat == null) return false;

            // For example, a setting of 8192 becomes 4096 and a setting of 64 becomes 128.
            size = Mathf.Clamp(Plugin.TextureSize.Value, 128, 4096);
            slots.Clear();
            CollectSlots(smr);
            CollectSlots(Player.thisPlayerModelLOD1);
            CollectSlots(Player.thisPlayerModelLOD2);
            CollectSlots(Player.thisPlayerModelArms);
            // Sweeping every renderer under the player catches suit pieces that live
            // elsewhere in the hierarchy, under any name.
            foreach (Renderer r in Player.GetComponentsInChildren<Renderer>(true)) CollectSlots(r);
            foreach (Renderer r in bodyRenderers) CollectSlots(r);
            foreach (Renderer r in viewModelRenderers) CollectSlots(r);
            // Fallback for when every renderer was filtered out: slot 0 of the body renderer is
            // still painted.
            if (slots.Count == 0) slots.Add(new MatSlot { Renderer = smr, Index = 0, Original = originalMat });
            // Order matters: BuildMaterial binds the textures that BuildLayers creates,
            // ApplyMaterial needs that material, and the bake mesh must exist before geometry is
            // refreshed.
            BuildLayers();
            BuildMaterial();
            ApplyMaterial();
            BuildBakeMesh();
            foreach (Renderer r in bodyRenderers)
                if (r != null) r.receiveShadows = true;

            // Chooses the geometry path for the whole session. The bone and vertex arrays it fills
            // are what SkinToWorld reads.
            skinManually = PrepareSkinning();
            Plugin.Log.LogInfo(skinManually
                ? "Skinning the paint mesh manually from bone matrices."
                : "Mesh is not readable; falling back to BakeMesh with transform resolution.");

            // Runs only after IsReady has become true, because Load returns early otherwise.
            if (Plugin.AutoSave.Value) Load();
            return true;
        }

        // ---------------------------------------------------------------
        // Which renderers to paint
        //
        // With a model replacement skin, the replacement component spawns a clone
        // of the player as `replacementModel` and that is what gets rendered
        // instead of the vanilla body. So when a replacement is active we paint
        // the replacement's body.
        //
        // The component is found by its base type name, so no hard dependency on
        // the replacement library is needed.
        // ---------------------------------------------------------------
        private void ResolveTarget()
        {
            // The lists are rebuilt from scratch, so calling this again does not pile up duplicate
            // renderers.
            bodyRenderers.Clear();
            viewModelRenderers.Clear();
            usingReplacement = false;

            GameObject replacementModel = null, replacementVm = null;
            try
            {
                // Each component's type chain is walked and compared by name, so any subclass of
                // the replacement base type is found without referencing its assembly.
                foreach (MonoBehaviour mb in Player.GetComponents<MonoBehaviour>())
                {
                    if (mb == null) continue;
                    bool isReplacement = false;
                    for (Type t = mb.GetType(); t != null; t = t.BaseType)
                        if (t.Name == "BodyReplacementBase") { isReplacement = true; break; }
                    if (!isReplacement) continue;
                    replacementModel = GetGameObjectField(mb, "replacementModel");
                    replacementVm = GetGameObjectField(mb, "replacementViewModel");
                    // The first component with a non-null model wins; otherwise the search goes on
                    // to the next component.
                    if (replacementModel != null) break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Model replacement lookup failed: " + e.Message);
            }

            if (replacementModel != null)
            {
                // The skinned renderer with the most vertices is taken as the body, so a smaller
                // attached mesh loses. On a tie the first one found is kept.
                SkinnedMeshRenderer best = null;
                foreach (SkinnedMeshRenderer r in replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r.sharedMesh == null) continue;
                    if (best == null || r.sharedMesh.vertexCount > best.sharedMesh.vertexCount) best = r;
                }
                if (best != null)
                {
                    smr = best;
                    usingReplacement = true;
                    // Every renderer of the replacement, skinned or not, counts as body for
                    // visibility, shadows and layer masks.
                    bodyRenderers.AddRange(replacementModel.GetComponentsInChildren<Renderer>(true));
                    // View-model renderers of the replacement and the game's own arms.
                    if (replacementVm != null)
                        viewModelRenderers.AddRange(replacementVm.GetComponentsInChildren<Renderer>(true));
                    if (Player.thisPlayerModelArms != null)
                        viewModelRenderers.Add(Player.thisPlayerModelArms);
                    Plugin.Log.LogInfo($"Painting the model replacement avatar '{replacementModel.name}' " +
                        $"({best.name}, {best.sharedMesh.vertexCount} verts).");
                    return;
                }
            }

            // No replacement, or no skinned mesh with a mesh inside it: paint the game's own model
            // and its LODs.
            smr = Player.thisPlayerModel;
            if (smr != null) bodyRenderers.Add(smr);
            if (Player.thisPlayerModelLOD1 != null) bodyRenderers.Add(Player.thisPlayerModelLOD1);
            if (Player.thisPlayerModelLOD2 != null) bodyRenderers.Add(Player.thisPlayerModelLOD2);
            if (Player.thisPlayerModelArms != null) viewModelRenderers.Add(Player.thisPlayerModelArms);
        }

        /// <summary>
        /// Reads a GameObject field by reflection, including non-public ones. A missing field or a
        /// value of another type gives null instead of throwing.
        /// </summary>
        private static GameObject GetGameObjectField(object obj, string name)
        {
            FieldInfo f = obj.GetType().GetField(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
            return f != null ? f.GetValue(obj) as GameObject : null;
        }

        // One body texture per map. Both texture maps are laid out against the same
        // UVs so a single stroke writes both.
        private void BuildLayers()
        {
            // _BaseColorMap is tried before _MainTex. A material with neither leaves the albedo
            // plain white.
            Texture srcAlbedo = GetTex(originalMat, "_BaseColorMap") ?? GetTex(originalMat, "_MainTex");
            Texture srcMask   = GetTex(originalMat, "_MaskMap");

            // With no source mask the fallback colour fills the map: R 1 and G 1, with B and A 0.
            // Albedo is baked as sRGB colour; the mask is baked linear, so its channels are stored
            // as raw values and not gamma-converted.
            Albedo = Bake(srcAlbedo, size, false, Color.white);
            Mask   = Bake(srcMask, size, true, new Color(1f, 1f, 0f, 0f));
            Albedo.name = "MechaChameleon_BaseColor";
            Mask.name   = "MechaChameleon_Mask";
            Albedo.wrapMode = Mask.wrapMode = TextureWrapMode.Repeat;
            Albedo.filterMode = Mask.filterMode = FilterMode.Bilinear;

            // Dirty-tile tracking, so a stroke re-uploads only the blocks it touched.
            tileCols = (size + TileSize - 1) / TileSize;
            tileRows = tileCols;
            dirtyTiles = new bool[tileCols * tileRows];

            // From here on the CPU arrays are what painting reads and writes; FlushTextures copies
            // them into the textures.
            albedoPx = Albedo.GetPixels32();
            maskPx   = Mask.GetPixels32();
            // Untouched copies of the freshly baked maps. Erasing blends back toward these, and
            // ResetPaint copies them over the painted arrays.
            baseAlbedoPx = (Color32[])albedoPx.Clone();
            baseMaskPx   = (Color32[])maskPx.Clone();
        }

        /// <summary>
        /// Blit scales a source of any resolution to size by size through a temporary render
        /// texture, then reads it back into a readable RGBA32 texture. With no source, the target
        /// is cleared to the fallback colour.
        /// </summary>
        internal static Texture2D Bake(Texture src, int size, bool linear, Color fallback)
        {
            RenderTexture rt = RenderTexture.GetTemporary(size, size, 0,
                RenderTextureFormat.ARGB32,
                linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            // The previously active render texture is restored in finally, so an exception cannot
            // leave the wrong target bound, and the temporary is always released.
            RenderTexture prev = RenderTexture.active;
            try
            {
                if (src != null) Graphics.Blit(src, rt);
                else { RenderTexture.active = rt; GL.Clear(true, true, fallback); }

                // ReadPixels reads from the active render texture, so rt is made active whichever
                // branch filled it.
                RenderTexture.active = rt;
                Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false, linear);
                t.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                // Applied without mipmaps; the texture keeps its CPU copy, which BuildLayers reads
                // with GetPixels32.
                t.Apply(false);
                return t;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        private static Texture GetTex(Material m, string prop)
        {
            return (m != null && m.HasProperty(prop)) ? m.GetTexture(prop) : null;
        }

        /// <summary>
        /// Adds every material index on r whose material passes IsSuitMaterial. A pair already in
        /// slots is skipped, since EnsureSetup reaches the same renderer through several calls.
        /// </summary>
        private void CollectSlots(Renderer r)
        {
            if (r == null) return;
            // Skip renderers on layer 19 and Imperium's own objects.
            if (r.gameObject.layer == 19 || r.gameObject.name.IndexOf("Imperium", StringComparison.OrdinalIgnoreCase) >= 0) return;
            for (int i = 0; i < r.sharedMaterials.Length; i++)
            {
                if (!IsSuitMaterial(r.sharedMaterials[i])) continue;
                bool dup = false;
                foreach (MatSlot s in slots) if (s.Renderer == r && s.Index == i) { dup = true; break; }
                if (!dup) slots.Add(new MatSlot { Renderer = r, Index = i, Original = r.sharedMaterials[i] });
            }
        }

        // Suit parts ship as separate Renderer components that often share a single
        // material instance, so accepting one and not the other leaves parts
        // unpainted even though the body works.
        //
        // A material with the suit shader only counts when its base-colour texture
        // agrees as well, or, failing that, when its name matches.
        private bool IsSuitMaterial(Material m)
        {
            // Materials this class created always count, so re-collecting after the paint or flat
            // material has been applied still finds the slots.
            if (m == null) return false;
            if (m == originalMat || m == paintMat || m == flatMat) return true;
            // A different shader rules the material out before the texture or name checks.
            if (m.shader != originalMat.shader) return false;

            Texture tex = GetTex(m, "_BaseColorMap") ?? GetTex(m, "_MainTex");
            Texture srcTex = GetTex(originalMat, "_BaseColorMap") ?? GetTex(originalMat, "_MainTex");
            if (tex != null && tex == srcTex) return true;

            // Otherwise fall back to comparing material names.
            return StripInstance(m.name) == StripInstance(originalMat.name);
        }

        /// <summary>
        /// Cuts everything from the first " (Instance)", so "Suit (Instance) (Instance)" and "Suit"
        /// compare equal. Null or empty names come back unchanged.
        /// </summary>
        private static string StripInstance(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            int i = name.IndexOf(" (Instance)", StringComparison.Ordinal);
            return i < 0 ? name : name.Substring(0, i);
        }

        private void BuildMaterial()
        {
            // Cloning the original keeps its shader, keywords and other settings; only the texture
            // bindings and tints set below differ.
            paintMat = new Material(originalMat) { name = "MechaChameleonPaint" };

            if (paintMat.HasProperty("_BaseColorMap"))
                paintMat.SetTexture("_BaseColorMap", Albedo);
            if (paintMat.HasProperty("_MainTex"))
                paintMat.SetTexture("_MainTex", Albedo);
            // Tints are set to white so the painted texture is not multiplied by the original
            // material's tint.
            if (paintMat.HasProperty("_BaseColor")) paintMat.SetColor("_BaseColor", Color.white);
            if (paintMat.HasProperty("_Color")) paintMat.SetColor("_Color", Color.white);

            if (paintMat.HasProperty("_MaskMap"))
            {
                paintMat.SetTexture("_MaskMap", Mask);
                // The keyword is switched on together with the texture. The remaps are set to the
                // full 0..1 range so a mask byte of 255 reads as 1 and 0 as 0, not squeezed into
                // the original material's range.
                paintMat.EnableKeyword("_MASKMAP");
                if (paintMat.HasProperty("_MetallicRemapMin")) paintMat.SetFloat("_MetallicRemapMin", 0f);
                if (paintMat.HasProperty("_MetallicRemapMax")) paintMat.SetFloat("_MetallicRemapMax", 1f);
                if (paintMat.HasProperty("_SmoothnessRemapMin")) paintMat.SetFloat("_SmoothnessRemapMin", 0f);
                if (paintMat.HasProperty("_SmoothnessRemapMax")) paintMat.SetFloat("_SmoothnessRemapMax", 1f);
                if (paintMat.HasProperty("_AORemapMin")) paintMat.SetFloat("_AORemapMin", 0f);
                if (paintMat.HasProperty("_AORemapMax")) paintMat.SetFloat("_AORemapMax", 1f);
            }
            else
            {
                // Without a mask map, metallic stays at zero.
                if (paintMat.HasProperty("_Metallic")) paintMat.SetFloat("_Metallic", 0f);
            }

            // What base texture does the material actually sample? Painting one
            // texture while the shader reads another silently paints nothing.
            string baseBind = paintMat.HasProperty("_BaseColorMap") ? "_BaseColorMap"
                          : (paintMat.HasProperty("_MainTex") ? "_MainTex" : "NONE");
            // Shown in the diagnostics line after a hit, for example a shader name followed by
            // "base=_BaseColorMap mask=Y".
            MaterialInfo = paintMat.shader.name + " base=" + baseBind
                + " mask=" + (paintMat.HasProperty("_MaskMap") ? "Y" : "N");

            // Check what the original material had
            Plugin.Log.LogInfo($"[PaintTarget BuildMaterial] Original shader='{originalMat.shader.name}', " +
                              $"original _BaseColor={(originalMat.HasProperty("_BaseColor") ? originalMat.GetColor("_BaseColor").ToString() : "none")}, " +
                              $"original _Smoothness={(originalMat.HasProperty("_Smoothness") ? originalMat.GetFloat("_Smoothness").ToString("0.000") : "none")}");
            
            Plugin.Log.LogInfo($"[PaintTarget BuildMaterial] Created paintMat '{paintMat.name}', " +
                              $"bound base to {baseBind}, _BaseColor={(paintMat.HasProperty("_BaseColor") ? paintMat.GetColor("_BaseColor").ToString() : "none")}");

        }

        /// <summary>
        /// The flat material is used only while flat view is on and it was built; otherwise the
        /// paint material is used.
        /// </summary>
        private Material ActiveMat { get { return (flatView && flatMat != null) ? flatMat : paintMat; } }

        /// <summary>
        /// Writes through sharedMaterials so each renderer's shared array is replaced directly.
        /// Arrays whose slot already holds m are not written back.
        /// </summary>
        private void ApplyMaterial()
        {
            Material m = ActiveMat;
            if (m == null) return;
            foreach (MatSlot s in slots)
            {
                Renderer r = s.Renderer;
                if (r == null) continue;
                Material[] mats = r.sharedMaterials;
                // A slot index past the renderer's current material count is skipped, as happens
                // when the renderer's materials changed after collection.
                if (s.Index >= mats.Length || mats[s.Index] == m) continue;
                mats[s.Index] = m;
                r.sharedMaterials = mats;
            }
        }

        // ---------------------------------------------------------------
        // Other code may put the suit's original material back on a renderer,
        // so check again while painting.
        public void ReapplyIfNeeded()
        {
            // One mismatching slot is enough to run a full ApplyMaterial, which rewrites every
            // stale slot at once.
            if (!IsReady) return;
            Material target = ActiveMat;
            foreach (MatSlot s in slots)
            {
                Renderer r = s.Renderer;
                if (r == null) continue;
                Material[] mats = r.sharedMaterials;
                if (s.Index < mats.Length && mats[s.Index] != target)
                {
                    ApplyMaterial();
                    return;
                }
            }
        }

        // ---------------------------------------------------------------
        // Flat view
        //
        // While this is on the suit renders with an unlit shader that bypasses
        // lighting, so the result shows what is in the texture rather than what
        // the light does to it.
        // ---------------------------------------------------------------
        public bool FlatView { get { return flatView; } }

        /// <summary>
        /// Returns the resulting state, so a caller can tell when turning on failed. Turning off
        /// only needs the materials reapplied.
        /// </summary>
        public bool SetFlatView(bool on)
        {
            if (on == flatView) return flatView;
            if (!on)
            {
                flatView = false;
                if (IsReady) ApplyMaterial();
                return false;
            }
            // Turning on needs the textures, which exist only after setup.
            if (!IsReady) return false;
            if (flatMat == null && !BuildFlatMaterial())
            {
                Plugin.Log.LogWarning("[PaintTarget] No unlit shader available; cannot switch to flat view.");
                return false;
            }
            // The level is read again every time flat view turns on, so a changed setting takes
            // effect without rebuilding the material.
            ApplyFlatLevel();
            flatView = on;
            ApplyMaterial();
            return flatView;
        }

        private bool BuildFlatMaterial()
        {
            // Shaders are tried in order and the first one found wins. If none exist, flat view
            // stays off.
            Shader sh = Shader.Find("HDRP/Unlit");
            if (sh == null) sh = Shader.Find("Unlit/Texture");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            if (sh == null) return false;

            flatMat = new Material(sh) { name = "MechaChameleonFlat" };

            // Bind every spelling we know. One of them is right for whatever shader
            // this ended up being, and the rest are inert on it.
            if (flatMat.HasProperty("_UnlitColorMap")) flatMat.SetTexture("_UnlitColorMap", Albedo);
            if (flatMat.HasProperty("_BaseColorMap"))  flatMat.SetTexture("_BaseColorMap", Albedo);
            if (flatMat.HasProperty("_MainTex"))       flatMat.SetTexture("_MainTex", Albedo);

            // Zero the emissive exposure weight so authored brightness is what
            // comes out.
            if (flatMat.HasProperty("_EmissiveExposureWeight")) flatMat.SetFloat("_EmissiveExposureWeight", 0f);

            ApplyFlatLevel();
            Plugin.Log.LogInfo($"[PaintTarget] Flat view using shader '{sh.name}'.");
            return true;
        }

        // The level scales the whole suit so the flat view's brightness can be tuned.
        private void ApplyFlatLevel()
        {
            if (flatMat == null) return;
            // 0.5 applies only when the setting is absent. The grey value is written to whichever
            // tint property the chosen shader has.
            float v = Plugin.FlatViewLevel != null ? Plugin.FlatViewLevel.Value : 0.5f;
            Color c = new Color(v, v, v, 1f);
            if (flatMat.HasProperty("_UnlitColor")) flatMat.SetColor("_UnlitColor", c);
            if (flatMat.HasProperty("_BaseColor"))  flatMat.SetColor("_BaseColor", c);
            if (flatMat.HasProperty("_Color"))      flatMat.SetColor("_Color", c);
        }

        // ---------------------------------------------------------------
        // Surface baking
        //
        // We need, for every vertex, its world position and its UV.
        //
        // Skinning is computed manually from bone matrices whenever the mesh is
        // CPU readable, which avoids BakeMesh entirely. If the mesh is not
        // readable we fall back to BakeMesh and resolve which space it returned.
        // ---------------------------------------------------------------
        private void BuildBakeMesh()
        {
            // Created once and marked dynamic because BakeMesh rewrites it, possibly every frame.
            if (bakedMesh != null) return;
            bakedMesh = new Mesh { name = "MechaChameleonBaked" };
            bakedMesh.MarkDynamic();
        }

        private void RefreshGeometry()
        {
            // Two gates keep the cost down: at most one rebuild per frame, and none while the
            // sampled bones stay where they were. bakedFrame is stored before the bone check so a
            // still frame is not tested twice.
            if (smr == null) return;
            if (bakedFrame == Time.frameCount) return;
            bakedFrame = Time.frameCount;
            if (!BonesMoved()) return;

            long t0 = clock.ElapsedTicks;
            if (skinManually)
                SkinToWorld();
            else
                BakeToWorldFallback();

            // Triangle spheres depend on the new vertex positions, so they are recomputed right
            // after the vertices.
            RefreshTriangleBounds();
            msGeometry += (clock.ElapsedTicks - t0) * 1000.0 / Stopwatch.Frequency;
        }

        // World-space vertex positions and triangles for the posed body, the same
        // data the paint raycast uses.
        public bool TryGetPosedGeometry(out Vector3[] worldVertices, out int[] triangles)
        {
            // The arrays handed out are the live internal buffers and are overwritten by the next
            // refresh.
            worldVertices = null;
            triangles = null;
            if (smr == null) return false;
            RefreshGeometry();
            if (worldVerts == null || worldVerts.Length == 0) return false;
            if (bakedTris == null || bakedTris.Length < 3) return false;
            worldVertices = worldVerts;
            triangles = bakedTris;
            return true;
        }

        /// <summary>
        /// An axis-aligned box over all posed vertices. A box 5 cm tall or less returns false even
        /// though bounds is filled in.
        /// </summary>
        public bool TryGetPosedBounds(out Bounds bounds)
        {
            bounds = default(Bounds);
            if (!TryGetPosedGeometry(out Vector3[] verts, out _)) return false;
            Vector3 min = verts[0], max = verts[0];
            for (int i = 1; i < verts.Length; i++)
            {
                min = Vector3.Min(min, verts[i]);
                max = Vector3.Max(max, verts[i]);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
            return bounds.size.y > 0.05f;
        }

        // True when any of up to a dozen sampled bone transforms differs from last
        // time, so the geometry work is skipped on frames where nothing moved.
        private bool BonesMoved()
        {
            // With no bones, as on the BakeMesh path, or with no vertices yet, every call reports
            // movement.
            if (bones == null || bones.Length == 0) return true;
            if (worldVerts == null) return true;

            // With 60 bones, sample is 12 and indices step by 5: 0, 5, 10 up to 55. With 7 bones
            // all seven are sampled.
            int sample = Mathf.Min(12, bones.Length);
            // A null or resized buffer reseeds the baseline and reports movement, so exactly one
            // rebuild happens. SetTPose and SetThirdPerson null it for this reason.
            if (poseSample == null || poseSample.Length != sample * 2)
            {
                poseSample = new Vector4[sample * 2];
                for (int i = 0; i < sample; i++)
                {
                    Transform b = bones[i * bones.Length / sample];
                    if (b == null) continue;
                    poseSample[i * 2] = b.position;
                    Quaternion r = b.rotation;
                    poseSample[i * 2 + 1] = new Vector4(r.x, r.y, r.z, r.w);
                }
                return true;
            }

            bool moved = false;
            for (int i = 0; i < sample; i++)
            {
                Transform b = bones[i * bones.Length / sample];
                if (b == null) continue;
                Vector4 p = b.position;
                Quaternion r = b.rotation;
                Vector4 q = new Vector4(r.x, r.y, r.z, r.w);
                // The limit is on the squared difference, about 1e-5 in plain distance, so
                // movement below that does not cause a rebuild.
                if ((p - poseSample[i * 2]).sqrMagnitude > 1e-10f || (q - poseSample[i * 2 + 1]).sqrMagnitude > 1e-10f)
                {
                    moved = true;
                    // Only the samples that moved update their baseline.
                    poseSample[i * 2] = p;
                    poseSample[i * 2 + 1] = q;
                }
            }
            return moved;
        }

        private bool PrepareSkinning()
        {
            Mesh m = smr.sharedMesh;
            // Manual skinning needs the mesh's CPU arrays. An unreadable mesh returns false here,
            // and geometry then comes from BakeMesh.
            if (m == null || !m.isReadable) return false;

            bones = smr.bones;
            bindposes = m.bindposes;
            if (bones == null || bones.Length == 0 || bindposes == null || bindposes.Length == 0) return false;

            baseVerts   = m.vertices;
            boneWeights = m.boneWeights;
            bakedUVs    = m.uv;
            bakedTris   = m.triangles;

            if (baseVerts == null || baseVerts.Length == 0) return false;
            // The per-vertex arrays must match the vertex count, because SkinToWorld and the
            // raycast index them by vertex.
            if (boneWeights == null || boneWeights.Length != baseVerts.Length) return false;
            if (bakedUVs == null || bakedUVs.Length != baseVerts.Length) return false;

            // Allocated once here and refilled by SkinToWorld on each rebuild.
            boneMatrices = new Matrix4x4[bones.Length];
            worldVerts   = new Vector3[baseVerts.Length];
            return true;
        }

        private void SkinToWorld()
        {
            // Each bone matrix maps a bind-pose vertex to world space: the bindpose takes it into
            // the bone's local space and localToWorldMatrix takes it out to world. A missing bone
            // uses identity.
            int n = Mathf.Min(bones.Length, bindposes.Length);
            for (int i = 0; i < n; i++)
                boneMatrices[i] = bones[i] != null
                    ? bones[i].localToWorldMatrix * bindposes[i]
                    : Matrix4x4.identity;

            int vc = baseVerts.Length;
            // Linear blend of up to four influences; an index at or past n is left out. For
            // example, weights 0.7 and 0.3 give 0.7 of one bone's transformed point plus 0.3 of
            // the other's.
            for (int v = 0; v < vc; v++)
            {
                BoneWeight w = boneWeights[v];
                Vector3 p = baseVerts[v];
                Vector3 acc = Vector3.zero;
                if (w.weight0 > 0f && w.boneIndex0 < n) acc += boneMatrices[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0;
                if (w.weight1 > 0f && w.boneIndex1 < n) acc += boneMatrices[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1;
                if (w.weight2 > 0f && w.boneIndex2 < n) acc += boneMatrices[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2;
                if (w.weight3 > 0f && w.boneIndex3 < n) acc += boneMatrices[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3;
                worldVerts[v] = acc;
            }
        }

        private void BakeToWorldFallback()
        {
            if (bakedMesh == null) return;

            // useScale false asks BakeMesh to leave out the renderer's scale. Which space the
            // result is in is decided by ResolveBakeSpace.
            smr.BakeMesh(bakedMesh, false);

            // Triangles are read once. UVs are read again only when their count no longer matches
            // the baked vertices, trying the baked mesh first and the shared mesh second.
            if (bakedTris == null) bakedTris = bakedMesh.triangles;
            if (bakedUVs == null || bakedUVs.Length != bakedMesh.vertexCount)
            {
                bakedUVs = bakedMesh.uv;
                if (bakedUVs == null || bakedUVs.Length != bakedMesh.vertexCount)
                    bakedUVs = smr.sharedMesh.uv;
            }

            bakedMesh.GetVertices(bakedVerts);
            // The space is chosen from the first bake after a reset and reused until bakeSpace is
            // set back to -1.
            if (bakeSpace < 0) ResolveBakeSpace();

            int vc = bakedVerts.Count;
            if (worldVerts == null || worldVerts.Length != vc) worldVerts = new Vector3[vc];

            Matrix4x4 m = BakeToWorld();
            for (int i = 0; i < vc; i++) worldVerts[i] = m.MultiplyPoint3x4(bakedVerts[i]);
        }

        // Candidate spaces: 0 renderer.localToWorld, 1 rootBone.localToWorld,
        // 2 identity (already world), 3 parent, 4 renderer without its own scale,
        // 5 rootBone without its scale.
        private Matrix4x4 BakeToWorld()
        {
            // Any value not listed, including 0 and -1, uses the renderer's own transform.
            Transform t = smr.transform;
            switch (bakeSpace)
            {
                case 1:
                    return (smr.rootBone != null) ? smr.rootBone.localToWorldMatrix : Matrix4x4.identity;
                case 2: return Matrix4x4.identity;
                case 3: return (t.parent != null) ? t.parent.localToWorldMatrix : Matrix4x4.identity;
                // A TRS with unit scale keeps the transform's position and rotation but drops its
                // scale.
                case 4: return Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
                case 5: return (smr.rootBone != null)
                            ? Matrix4x4.TRS(smr.rootBone.position, smr.rootBone.rotation, Vector3.one)
                            : Matrix4x4.identity;
                default: return t.localToWorldMatrix;
            }
        }

        // Pick the transform that makes baked vertices agree with the renderer's bounds.
        private void ResolveBakeSpace()
        {
            // The renderer's world bounds are the target. Each candidate matrix moves the box
            // around the baked vertices, and the candidate whose box lands closest wins.
            Bounds want = smr.bounds;
            Transform t = smr.transform;

            if (bakedVerts.Count == 0) return;
            Vector3 lmin = bakedVerts[0], lmax = bakedVerts[0];
            for (int i = 1; i < bakedVerts.Count; i++)
            {
                lmin = Vector3.Min(lmin, bakedVerts[i]);
                lmax = Vector3.Max(lmax, bakedVerts[i]);
            }
            Bounds local = new Bounds((lmin + lmax) * 0.5f, lmax - lmin);

            // Renderer space is scored first and keeps the lead on ties, since a later candidate
            // must score strictly lower to replace it.
            int best = 0;
            float bestScore = float.MaxValue;
            string bestName = "renderer";
            Score(0, "renderer", t.localToWorldMatrix, ref best, ref bestScore, ref bestName, local, want);
            if (smr.rootBone != null)
            {
                Score(1, "rootBone", smr.rootBone.localToWorldMatrix, ref best, ref bestScore, ref bestName, local, want);
                Score(5, "rootBoneNoScale", Matrix4x4.TRS(smr.rootBone.position, smr.rootBone.rotation, Vector3.one),
                      ref best, ref bestScore, ref bestName, local, want);
            }
            Score(2, "world", Matrix4x4.identity, ref best, ref bestScore, ref bestName, local, want);
            if (t.parent != null)
                Score(3, "parent", t.parent.localToWorldMatrix, ref best, ref bestScore, ref bestName, local, want);
            Score(4, "rendererNoScale", Matrix4x4.TRS(t.position, t.rotation, Vector3.one),
                  ref best, ref bestScore, ref bestName, local, want);

            bakeSpace = best;
            bakeSpaceName = bestName;
        }

        private static void Score(int id, string name, Matrix4x4 m, ref int best, ref float bestScore,
                                  ref string bestName, Bounds local, Bounds want)
        {
            // Approximate the transformed box from its corners.
            Vector3 lc = local.center, le = local.extents;
            // All eight corners of the local box are transformed and enclosed, so the world box
            // also covers rotation.
            Bounds b = new Bounds(m.MultiplyPoint3x4(lc), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = lc + new Vector3((i & 1) == 0 ? -le.x : le.x,
                                                  (i & 2) == 0 ? -le.y : le.y,
                                                  (i & 4) == 0 ? -le.z : le.z);
                b.Encapsulate(m.MultiplyPoint3x4(corner));
            }
            // The score is centre distance plus the length of the size difference. For example, a
            // box 0.1 m off-centre and 0.2 m too tall scores 0.3.
            float score = Vector3.Distance(b.center, want.center) + (b.size - want.size).magnitude;
            if (score < bestScore) { bestScore = score; best = id; bestName = name; }
        }

        // World-space centre of the body, sampled from every seventh vertex.
        // Used in the hit trace to show how close a ray came to the body.
        private Vector3 BodyCenter()
        {
            // min and max start at vertex 0, and then vertices 1, 8, 15 and so on widen them. The
            // result is the centre of that box, not an average of the vertices.
            if (worldVerts == null || worldVerts.Length == 0) return Vector3.zero;
            Vector3 min = worldVerts[0], max = worldVerts[0];
            for (int i = 1; i < worldVerts.Length; i += 7)
            {
                min = Vector3.Min(min, worldVerts[i]);
                max = Vector3.Max(max, worldVerts[i]);
            }
            return (min + max) * 0.5f;
        }

        // Which triangles lie on a UV-island border, computed once per mesh instead of
        // once per stroke point. Used by the seam padding in the sweep.
        private void FindUVBorders()
        {
            // An edge used by only one triangle is open in index space. Vertices are split where
            // UVs are cut, so such edges mark UV seams as well as real mesh borders.
            int tc = bakedTris.Length / 3;
            triOnUVBorder = new bool[tc];
            Dictionary<long, int> edgeUses = new Dictionary<long, int>(bakedTris.Length);
            for (int i = 0; i < bakedTris.Length; i += 3)
            {
                for (int e = 0; e < 3; e++)
                {
                    int a = bakedTris[i + e], b = bakedTris[i + (e + 1) % 3];
                    // The smaller index goes into the high 32 bits and the larger into the low
                    // bits, so edge 5-9 and edge 9-5 give the same key.
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    edgeUses.TryGetValue(key, out int c);
                    edgeUses[key] = c + 1;
                }
            }
            for (int tri = 0, i = 0; tri < tc; tri++, i += 3)
            {
                for (int e = 0; e < 3; e++)
                {
                    int a = bakedTris[i + e], b = bakedTris[i + (e + 1) % 3];
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    // One open edge is enough to flag the triangle; the break skips its other
                    // edges.
                    if (edgeUses[key] < 2) { triOnUVBorder[tri] = true; break; }
                }
            }
        }

        // World-space bounds per triangle so a sweep can reject whole triangles with a
        // few compares before doing any further work.
        private void RefreshTriangleBounds()
        {
            if (worldVerts == null || bakedTris == null) return;
            int tc = bakedTris.Length / 3;
            // Arrays are reallocated only when the triangle count changes. Border flags are
            // computed only then too, because they depend on indices, not on pose.
            if (triCenter == null || triCenter.Length != tc)
            {
                triCenter = new Vector3[tc];
                triRadius = new float[tc];
            }
            if (triOnUVBorder == null || triOnUVBorder.Length != tc) FindUVBorders();
            int wv = worldVerts.Length;
            for (int t = 0, i = 0; i + 2 < bakedTris.Length; t++, i += 3)
            {
                int a = bakedTris[i], b = bakedTris[i + 1], c = bakedTris[i + 2];
                // Out-of-range indices give the triangle radius -1, so all later loops skip it.
                if (a >= wv || b >= wv || c >= wv) { triRadius[t] = -1f; continue; }
                Vector3 pa = worldVerts[a], pb = worldVerts[b], pc = worldVerts[c];
                Vector3 ct = (pa + pb + pc) / 3f;
                triCenter[t] = ct;
                // The radius is the farthest vertex from the centroid, so the sphere contains the
                // whole triangle. Vertices at distances 0.01, 0.02 and 0.015 give 0.02.
                triRadius[t] = Mathf.Sqrt(Mathf.Max((pa - ct).sqrMagnitude,
                              Mathf.Max((pb - ct).sqrMagnitude, (pc - ct).sqrMagnitude)));
            }
        }

        /// <summary>
        /// Logs only. The bounds start at plus and minus infinity, so with no vertices the log
        /// shows infinite bounds.
        /// </summary>
        public void LogGeometry()
        {
            Mesh m = smr != null ? smr.sharedMesh : null;
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            if (worldVerts != null)
                for (int i = 0; i < worldVerts.Length; i++)
                {
                    lo = Vector3.Min(lo, worldVerts[i]);
                    hi = Vector3.Max(hi, worldVerts[i]);
                }

            Plugin.Log.LogInfo("Geometry: mode=" + (skinManually ? "skinned" : "baked:" + bakeSpaceName)
                + $" readable={(m != null && m.isReadable)} verts={(worldVerts != null ? worldVerts.Length : 0)} "
                + $"tris={(bakedTris != null ? bakedTris.Length / 3 : 0)} "
                + $"worldBounds=({lo}..{hi}) rendererBounds={(smr != null ? smr.bounds.center.ToString() : "?")} "
                + "size=" + (smr != null ? smr.bounds.size.ToString() : "?")
                + " smrPos=" + (smr != null ? smr.transform.position.ToString() : "?")
                + " smrScale=" + (smr != null ? smr.transform.lossyScale.ToString() : "?")
                + " rootBone=" + (smr != null && smr.rootBone != null ? smr.rootBone.name + smr.rootBone.position.ToString() : "none"));
        }

        // ---------------------------------------------------------------
        // Hit test
        // ---------------------------------------------------------------
        public bool RaycastUV(Ray ray, out Vector2 uv)
        {
            // Wrapper for callers that need only the texture coordinate of the hit.
            uv = Vector2.zero;
            if (!RaycastSurface(ray, out PaintHit hit)) return false;
            uv = hit.UV;
            return true;
        }

        // Show or hide the cosmetics worn by this player.
        public void SetCosmeticsVisible(bool visible)
        {
            // The flag is stored too, so later ticks and third-person entry keep the same choice.
            CosmeticsVisible = visible;
            if (visible) ShowCosmetics(); else HideCosmetics();
        }

        public void HideCosmetics()
        {
            // Disables the renderers, saving their state first as ShowCosmetics does, so
            // RestoreCosmetics later puts it back.
            foreach (Renderer r in cosmeticRenderers)
                if (r != null)
                {
                    if (!savedCosmetics.ContainsKey(r))
                        savedCosmetics[r] = new CosmeticState { Enabled = r.enabled, Active = r.gameObject.activeSelf,
                                                                ForceOff = r.forceRenderingOff, Shadows = r.shadowCastingMode };
                    r.enabled = false;
                }
        }

        public bool RaycastSurface(Ray ray, out PaintHit hit)
        {
            hit = default(PaintHit);
            // Geometry is refreshed first so the ray tests this frame's pose.
            if (!IsReady) return false;
            RefreshGeometry();
            if (bakedTris == null || bakedUVs == null || worldVerts == null) return false;
            // triRadius comes from RefreshTriangleBounds; without it the sphere reject below
            // cannot run.
            if (triRadius == null) return false;

            long t0 = clock.ElapsedTicks;
            Vector3 o = ray.origin, dir = ray.direction;
            int wv = worldVerts.Length;

            float best = float.MaxValue;
            int bestTri = -1;
            float bestU = 0f, bestV = 0f;
            int nearTested = 0;

            for (int ti = 0, i = 0; i + 2 < bakedTris.Length; ti++, i += 3)
            {
                if (triRadius[ti] < 0f) continue;

                // Cheap reject against the triangle's bounding sphere.
                Vector3 toCenter = triCenter[ti] - o;
                float along = Vector3.Dot(toCenter, dir);
                // along is the centre projected onto the ray, which relies on Ray keeping its
                // direction normalised. A sphere wholly behind the origin is skipped.
                if (along < -triRadius[ti]) continue;
                Vector3 perp = toCenter - dir * along;
                // perp is the centre's offset from the ray's line. If it is longer than the
                // radius, the line misses the sphere and the triangle.
                if (perp.sqrMagnitude > triRadius[ti] * triRadius[ti]) continue;
                nearTested++;

                int ia = bakedTris[i], ib = bakedTris[i + 1], ic = bakedTris[i + 2];
                if (ia >= wv || ib >= wv || ic >= wv) continue;

                Vector3 a = worldVerts[ia];
                Vector3 e1 = worldVerts[ib] - a;
                Vector3 e2 = worldVerts[ic] - a;

                // det near zero means the ray runs parallel to the triangle's plane and cannot
                // cross it.
                Vector3 p = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, p);
                if (det > -1e-9f && det < 1e-9f) continue;
                float invDet = 1f / det;

                Vector3 tvec = o - a;
                // u and v are the barycentric weights of the second and third vertices. The hit is
                // inside only when both are non-negative and their sum is at most 1.
                float u = Vector3.Dot(tvec, p) * invDet;
                if (u < 0f || u > 1f) continue;

                Vector3 q = Vector3.Cross(tvec, e1);
                float v = Vector3.Dot(dir, q) * invDet;
                if (v < 0f || u + v > 1f) continue;

                float dist = Vector3.Dot(e2, q) * invDet;
                // Hits closer than 0.1 mm are ignored so a ray starting on the surface does not
                // hit it. The smallest remaining distance wins, which gives the front-most
                // surface.
                if (dist > 0.0001f && dist < best)
                {
                    best = dist; bestTri = i; bestU = u; bestV = v;
                }
            }
            msRay += (clock.ElapsedTicks - t0) * 1000.0 / Stopwatch.Frequency;

            lastHitTriangles = bakedTris.Length / 3;
            lastHitOk = bestTri >= 0;

            // Where the body actually is, and how close the pointing line came to it,
            // kept for diagnosis.
            Vector3 center = BodyCenter();
            Vector3 toBody = center - o;
            float along2 = Vector3.Dot(toBody, dir);
            // miss is the perpendicular distance from the body centre to the ray's line; it is 0
            // when aiming straight through the centre.
            float miss = (toBody - dir * along2).magnitude;
            HitTrace = $"near={nearTested}/{lastHitTriangles} miss={miss:0.00}m center={center}";

            if (bestTri < 0) return false;

            // bestTri holds the offset into the index array, not the triangle number, so the three
            // indices are read from it directly.
            int i0 = bakedTris[bestTri], i1 = bakedTris[bestTri + 1], i2 = bakedTris[bestTri + 2];
            if (i0 >= bakedUVs.Length || i1 >= bakedUVs.Length || i2 >= bakedUVs.Length) return false;
            // Barycentric interpolation: with u 0.2 and v 0.3 the first vertex gets weight 0.5.
            float w = 1f - bestU - bestV;
            hit.UV = bakedUVs[i0] * w + bakedUVs[i1] * bestU + bakedUVs[i2] * bestV;
            hit.Point = o + dir * best;

            Vector3 n = Vector3.Cross(worldVerts[i1] - worldVerts[i0], worldVerts[i2] - worldVerts[i0]);
            // A triangle with almost no area has no usable normal; the reversed ray direction
            // stands in for it.
            if (n.sqrMagnitude > 1e-12f)
            {
                n.Normalize();
                // Winding order decides which way the cross product points; never let
                // the normal face away from the ray.
                if (Vector3.Dot(n, dir) > 0f) n = -n;
                hit.Normal = n;
            }
            else hit.Normal = -dir.normalized;
            hit.TexelsPerMeter = TexelDensity(i0, i1, i2);

            lastHitUV = hit.UV;
            lastHitDensity = hit.TexelsPerMeter;
            return true;
        }

        // Mean texels per world metre across the hit triangle's edges.
        private float TexelDensity(int i0, int i1, int i2)
        {
            // Returns 400 when data is missing or when every edge was too short to measure.
            if (bakedUVs == null || worldVerts == null) return 400f;
            Vector3 p0 = worldVerts[i0], p1 = worldVerts[i1], p2 = worldVerts[i2];
            float sum = 0f; int n = 0;
            // Each edge adds texels crossed per metre, and the ratios from the edges that passed
            // are averaged.
            Accumulate(ref sum, ref n, p0, p1, bakedUVs[i0], bakedUVs[i1]);
            Accumulate(ref sum, ref n, p1, p2, bakedUVs[i1], bakedUVs[i2]);
            Accumulate(ref sum, ref n, p2, p0, bakedUVs[i2], bakedUVs[i0]);
            return n > 0 ? sum / n : 400f;
        }

        private void Accumulate(ref float sum, ref int n, Vector3 a, Vector3 b, Vector2 ua, Vector2 ub)
        {
            // Example: a 2 cm edge spanning 0.005 in UV on a 2048 map covers 10.24 texels, which
            // is 512 texels per metre.
            float world = Vector3.Distance(a, b);
            if (world < 1e-5f) return;
            float tex = Vector2.Distance(ua, ub) * size;
            if (tex < 0.0001f) return;
            sum += tex / world; n++;
        }

        // Reference point on the player, 1.15 m up from its origin.
        public Vector3 GetAnchor()
        {
            // 1.15 m along the player's up axis, so the anchor follows the player's tilt.
            if (Player == null) return Vector3.zero;
            return Player.transform.position + Player.transform.up * 1.15f;
        }

        // Counts triangles away from the hit point (at least 0.3 m) whose UV bounds
        // contain the hit's UV, i.e. other places on the body that share this texel.
        public int CountUVTwins(PaintHit hit)
        {
            // Only each triangle's UV bounding box is tested, so a triangle whose box contains the
            // UV counts even when its area does not.
            if (bakedTris == null || bakedUVs == null || worldVerts == null || triCenter == null) return 0;
            Vector2 uv = hit.UV;
            int n = 0;
            for (int ti = 0, i = 0; i + 2 < bakedTris.Length; ti++, i += 3)
            {
                if (triRadius[ti] < 0f) continue;
                // 0.09 is 0.3 squared; comparing squared distances needs no square root.
                if ((triCenter[ti] - hit.Point).sqrMagnitude < 0.09f) continue;
                int a = bakedTris[i], b = bakedTris[i + 1], c = bakedTris[i + 2];
                if (a >= bakedUVs.Length || b >= bakedUVs.Length || c >= bakedUVs.Length) continue;
                Vector2 ua = bakedUVs[a], ub = bakedUVs[b], uc = bakedUVs[c];
                if (uv.x < Mathf.Min(ua.x, Mathf.Min(ub.x, uc.x)) || uv.x > Mathf.Max(ua.x, Mathf.Max(ub.x, uc.x))) continue;
                if (uv.y < Mathf.Min(ua.y, Mathf.Min(ub.y, uc.y)) || uv.y > Mathf.Max(ua.y, Mathf.Max(ub.y, uc.y))) continue;
                n++;
            }
            return n;
        }

        // ---------------------------------------------------------------
        // Stroke
        //
        // BeginStroke snapshots the pixels so EndStroke can push a single undo
        // entry covering every stamp. StrokeTo interpolates between stamps so a
        // fast drag leaves a continuous line instead of dots.
        // ---------------------------------------------------------------
        public void BeginStroke()
        {
            // A second call while a stroke is active is ignored, keeping the first snapshot.
            if (!IsReady || strokeActive) return;
            strokeActive = true;
            hasLastPoint = false;
            strokeRectValid = false;
            // With undo set to zero no snapshot is taken, and EndStroke then pushes nothing
            // because preStrokeAlbedo is null.
            if (Plugin.UndoSteps.Value > 0)
            {
                preStrokeAlbedo = (Color32[])albedoPx.Clone();
                preStrokeMask = (Color32[])maskPx.Clone();
            }
        }

        // Break the spacing interpolation without ending the stroke, for when a
        // stroke stops and restarts somewhere else on the body.
        public void BreakStroke()
        {
            hasLastPoint = false;
        }

        public void EndStroke()
        {
            if (!strokeActive) return;
            strokeActive = false;
            hasLastPoint = false;
            // Undo is pushed only if some texel was painted, so a stroke that touched nothing
            // leaves no empty entry.
            if (strokeRectValid && preStrokeAlbedo != null) PushUndo(strokeRect);
            // The two full-size copies are dropped so they do not outlive the stroke.
            preStrokeAlbedo = null; preStrokeMask = null;
        }

        // Paints from the previous stroke point to this hit. Faces pointing away
        // from the hit's normal are skipped.
        public void StrokeTo(PaintHit hit, BrushSettings b, bool erase)
        {
            if (!IsReady) return;
            if (!hasLastPoint)
            {
                // Which point and texel the stroke anchored at, and the brush
                // colour/width it was painted with.
                Plugin.Log.LogInfo($"[PaintTarget StrokeTo] Starting new stroke at Point=({hit.Point.x:0.00},{hit.Point.y:0.00},{hit.Point.z:0.00}), UV=({hit.UV.x:0.000},{hit.UV.y:0.000}), Color=#{ColorUtility.ToHtmlStringRGB(b.Color)}, Radius={b.Radius:0.00}m, Erase={erase}");
            }

            // On the first point from equals the hit, so the sweep paints one round dab. After
            // that it paints the capsule from the last point to this one.
            Vector3 from = hasLastPoint ? lastPoint : hit.Point;
            // The gather sphere sits on the segment's midpoint with radius half its length plus
            // the brush radius. Points 0.1 m apart with a 0.05 m brush give a reach of 0.1 m.
            GatherTriangles((from + hit.Point) * 0.5f, Vector3.Distance(from, hit.Point) * 0.5f + b.Radius);

            long t0 = clock.ElapsedTicks;
            Sweep(from, hit.Point, hit.Normal, b, erase);
            msSweep += (clock.ElapsedTicks - t0) * 1000.0 / Stopwatch.Frequency;

            lastPoint = hit.Point;
            hasLastPoint = true;
        }

        // Triangles whose bounds can possibly touch the segment, gathered once per
        // StrokeTo.
        private void GatherTriangles(Vector3 center, float reach)
        {
            // The list is reused across calls to avoid allocating per stroke point.
            strokeTris.Clear();
            if (triRadius == null) return;
            for (int ti = 0; ti < triRadius.Length; ti++)
            {
                float r = triRadius[ti];
                if (r < 0f) continue;
                // A triangle is kept when its bounding sphere overlaps the reach sphere, that is
                // when the centre distance is at most the two radii added.
                r += reach;
                if ((triCenter[ti] - center).sqrMagnitude <= r * r) strokeTris.Add(ti);
            }
        }

        /// <summary>
        /// Triangle numbers, not index offsets; Sweep multiplies them by 3.
        /// </summary>
        private readonly List<int> strokeTris = new List<int>();

        private void Sweep(Vector3 from, Vector3 to, Vector3 brushNormal, BrushSettings b, bool erase)
        {
            if (worldVerts == null || triRadius == null || bakedUVs == null) return;

            // Inputs hoisted out of the per-texel loop.
            float radius = Mathf.Max(0.001f, b.Radius);
            float rsq = radius * radius;

            bool paintColor  = b.PaintColor;
            bool paintMetal  = b.PaintMetallic;
            bool paintSmooth = b.PaintSmoothness;
            bool paintMask   = paintMetal || paintSmooth;
            // With no channel selected there is nothing to write.
            if (!paintColor && !paintMask) return;

            float fx = from.x, fy = from.y, fz = from.z;
            float sdx = to.x - fx, sdy = to.y - fy, sdz = to.z - fz;
            float lenSq = sdx * sdx + sdy * sdy + sdz * sdz;
            // A zero-length segment, as on the first dab, turns the capsule test into a plain
            // sphere around from.
            bool segment = lenSq > 1e-10f;
            float invLenSq = segment ? 1f / lenSq : 0f;

            float gx = brushNormal.x, gy = brushNormal.y, gz = brushNormal.z;

            Color32 pc = b.Color;
            byte cr = pc.r, cg = pc.g, cb = pc.b;
            // Rounded to the nearest byte: metallic 0.5 gives 128.
            byte mv = (byte)Mathf.Clamp((int)(b.Metallic * 255f + 0.5f), 0, 255);
            byte sv = (byte)Mathf.Clamp((int)(b.Smoothness * 255f + 0.5f), 0, 255);

            float flow = b.Flow;
            float hardness = b.Hardness;
            // Triangles on a UV-island border may paint this many texels past their
            // edge to hide seams.
            float seamPad = Mathf.Max(0f, Plugin.SeamPadding.Value);

            float invRadius = 1f / radius;
            // hardSq is the squared radius of the full-strength core. Hardness 0.5 on a 0.1 m
            // brush gives a 0.05 m core, squared 0.0025; at hardness 1 the whole disc is full
            // strength.
            float hardSq = hardness >= 0.999f ? rsq : hardness * radius * (hardness * radius);

            int worldVertCount = worldVerts.Length;
            int bakedUVCount = bakedUVs.Length;

            for (int k = 0; k < strokeTris.Count; k++)
            {
                int tri = strokeTris[k];
                int i = tri * 3;

                int ia = bakedTris[i], ib = bakedTris[i + 1], ic = bakedTris[i + 2];
                if (ia >= worldVertCount || ib >= worldVertCount || ic >= worldVertCount) continue;
                if (ia >= bakedUVCount || ib >= bakedUVCount || ic >= bakedUVCount) continue;

                Vector3 wa = worldVerts[ia], wb = worldVerts[ib], wc = worldVerts[ic];

                // Reject faces pointing away from the brush normal.
                float e1x = wb.x - wa.x, e1y = wb.y - wa.y, e1z = wb.z - wa.z;
                float e2x = wc.x - wa.x, e2y = wc.y - wa.y, e2z = wc.z - wa.z;
                float nx = e1y * e2z - e1z * e2y;
                float ny = e1z * e2x - e1x * e2z;
                float nz = e1x * e2y - e1y * e2x;
                // A face whose normal points against the hit normal is skipped, so a stroke on one
                // side of the body does not reach the far side that the gather sphere also caught.
                if (nx * gx + ny * gy + nz * gz <= 0f) continue;

                float ax = wa.x, ay = wa.y, az = wa.z;
                float bx = wb.x, by = wb.y, bz = wb.z;
                float cx = wc.x, cy = wc.y, cz = wc.z;

                Vector2 ua = bakedUVs[ia], ub = bakedUVs[ib], uc = bakedUVs[ic];
                // UVs are scaled to texel units so the loops below work in pixels. Positions off
                // the map are cut away by the clamps.
                float pax = ua.x * size, pay = ua.y * size;
                float pbx = ub.x * size, pby = ub.y * size;
                float pcx = uc.x * size, pcy = uc.y * size;

                float denom = (pbx - pax) * (pcy - pay) - (pcx - pax) * (pby - pay);
                // A triangle with no area in UV space cannot be mapped to texels and is skipped.
                if (denom < 1e-6f && denom > -1e-6f) continue;
                float invDenom = 1f / denom;

                // How far in texels this triangle may paint past its own edge.
                float reach = triOnUVBorder != null && triOnUVBorder[tri] ? seamPad : 0f;
                float devLimitSq = reach * reach;
                // The scanned box is widened by one texel plus the padding, so edge texels and
                // padded texels are both visited.
                float qExtent = 1f + reach;

                // Only the triangle's UV bounds need texels tested, not the whole map.
                float minX = pax < pbx ? (pax < pcx ? pax : pcx) : (pbx < pcx ? pbx : pcx);
                float maxX = pax > pbx ? (pax > pcx ? pax : pcx) : (pbx > pcx ? pbx : pcx);
                float minY = pay < pby ? (pay < pcy ? pay : pcy) : (pby < pcy ? pby : pcy);
                float maxY = pay > pby ? (pay > pcy ? pay : pcy) : (pby > pcy ? pby : pcy);

                // x1 and y1 are inclusive and clamped to size - 1. For example, maxX 511.6 with no
                // padding gives (int)512.6 + 1 = 513.
                int x0 = (int)(minX - qExtent); if (x0 < 0) x0 = 0;
                int x1 = (int)(maxX + qExtent) + 1; if (x1 > size - 1) x1 = size - 1;
                int y0 = (int)(minY - qExtent); if (y0 < 0) y0 = 0;
                int y1 = (int)(maxY + qExtent) + 1; if (y1 > size - 1) y1 = size - 1;
                if (x1 < x0 || y1 < y0) continue;

                // Edge terms hoisted out of the texel loops.
                float acV = pcy - pay;
                float acU = pcx - pax;
                float abU = pbx - pax;
                float abV = pby - pay;

                bool triTouched = false;
                for (int y = y0; y <= y1; y++)
                {
                    int row = y * size;
                    // Texel centres lie at +0.5, so texel (10, 4) is tested at (10.5, 4.5) in
                    // texel space.
                    float dv = y + 0.5f - pay;

                    for (int x = x0; x <= x1; x++)
                    {
                        float du = x + 0.5f - pax;

                        // Solving the 2D system p - a = fw (b - a) + fv (c - a) with the hoisted
                        // edges gives fw for the second vertex and fv for the third; fu is what is
                        // left for the first.
                        float fw = (du * acV - acU * dv) * invDenom;
                        float fv = (abU * dv - du * abV) * invDenom;
                        float fu = 1f - fw - fv;

                        // All three weights non-negative means the texel centre lies inside the
                        // triangle.
                        bool inside = fu >= 0f && fw >= 0f && fv >= 0f;
                        if (!inside)
                        {
                            if (reach <= 0f) continue;

                            // Outside the triangle: clamp to a point on it and accept
                            // the texel only if it lies within the seam padding.
                            float cu = fu > 0f ? fu : 0f, cw = fw > 0f ? fw : 0f, cv = fv > 0f ? fv : 0f;
                            // Negative weights are clamped to zero and renormalised, which gives a
                            // nearby point on the triangle. devU and devV are the texel's offset
                            // from that point.
                            float s = cu + cw + cv;
                            if (s < 1e-6f) continue;
                            s = 1f / s;
                            cu *= s; cw *= s; cv *= s;

                            float devU = du - (cw * abU + cv * acU);
                            float devV = dv - (cw * abV + cv * acV);
                            // With 2 texels of padding, a texel up to 2 texels from the clamped
                            // point is accepted and painted as if it sat at that point.
                            if (devU * devU + devV * devV > devLimitSq) continue;
                            fu = cu; fw = cw; fv = cv;
                        }

                        // The same weights applied to the posed vertices give the texel's world
                        // position, so brush distance is measured on the body, not in UV space.
                        float wx = ax * fu + bx * fw + cx * fv;
                        float wy = ay * fu + by * fw + cy * fv;
                        float wz = az * fu + bz * fw + cz * fv;

                        // Distance to the stroke segment.
                        float dx = wx - fx, dy = wy - fy, dz = wz - fz;
                        if (segment)
                        {
                            // pt projects the texel onto the segment and is clamped to 0..1, so
                            // the distance is to the nearest point on the segment and the brush
                            // acts as a capsule.
                            float pt = (dx * sdx + dy * sdy + dz * sdz) * invLenSq;
                            if (pt < 0f) pt = 0f; else if (pt > 1f) pt = 1f;
                            dx -= sdx * pt; dy -= sdy * pt; dz -= sdz * pt;
                        }

                        float distSq = dx * dx + dy * dy + dz * dz;
                        if (distSq > rsq) continue;

                        // Inside the core the full flow is used; beyond it Falloff eases it down.
                        // With hardness 0.5, a texel at 0.75 of the radius gets half the flow.
                        float strength = distSq <= hardSq ? flow
                            : flow * Falloff((float)Math.Sqrt(distSq) * invRadius, hardness);
                        // Contributions of 0.003 or less, under one byte step even across the full
                        // 0..255 range, are skipped.
                        if (strength <= 0.003f) continue;

                        int idx = row + x;

                        if (paintColor)
                        {
                            Color32 ao = albedoPx[idx];
                            if (erase)
                            {
                                // Erase blends back toward the original texture.
                                Color32 ob = baseAlbedoPx[idx];
                                // Each channel moves toward its target by strength, with rounding.
                                // 100 toward 200 at 0.25 gives 125.
                                ao.r = (byte)(ao.r + (ob.r - ao.r) * strength + 0.5f);
                                ao.g = (byte)(ao.g + (ob.g - ao.g) * strength + 0.5f);
                                ao.b = (byte)(ao.b + (ob.b - ao.b) * strength + 0.5f);
                            }
                            else
                            {
                                ao.r = (byte)(ao.r + (cr - ao.r) * strength + 0.5f);
                                ao.g = (byte)(ao.g + (cg - ao.g) * strength + 0.5f);
                                ao.b = (byte)(ao.b + (cb - ao.b) * strength + 0.5f);
                            }
                            albedoPx[idx] = ao;
                        }
                        // Only the chosen mask channels change; G and B keep their values. Erasing
                        // takes the originally baked mask value as the target.
                        if (paintMask)
                        {
                            Color32 mo = maskPx[idx];
                            if (paintMetal)
                                mo.r = (byte)(mo.r + ((erase ? baseMaskPx[idx].r : mv) - mo.r) * strength + 0.5f);
                            if (paintSmooth)
                                mo.a = (byte)(mo.a + ((erase ? baseMaskPx[idx].a : sv) - mo.a) * strength + 0.5f);
                            maskPx[idx] = mo;
                        }

                        triTouched = true;
                        paintedTexels++;
                    }
                }

                // The triangle's whole scan box is recorded, not only the painted texels, so undo
                // and the dirty tiles cover at least everything that changed.
                if (!triTouched) continue;
                ExpandStrokeRect(x0, y0, x1, y1);
                MarkTiles(x0, y0, x1, y1);
                if (paintColor) dirtyAlbedo = true;
                if (paintMask) dirtyMask = true;
            }
        }

        /// <summary>
        /// Gives 1 at d equal to hardness and eases smoothly to 0 at d equal to 1.
        /// </summary>
        private static float Falloff(float d, float hardness)
        {
            if (hardness >= 0.999f) return 1f;
            return Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(hardness, 1f, d));
        }

        /// <summary>
        /// Wraps into [0, 1): 1.25 gives 0.25 and -0.25 gives 0.75, in line with the maps' Repeat
        /// wrap mode.
        /// </summary>
        private static float Frac(float v)
        {
            return v - Mathf.Floor(v);
        }

        // ---------------------------------------------------------------
        // Profiling — enable Diagnostics and watch the log while painting.
        // ---------------------------------------------------------------
        private void ReportProfile()
        {
            // Logs at most once per second of unscaled time and then zeroes the counters, so each
            // line covers about the last second.
            if (!Plugin.Diagnostics.Value) return;
            if (Time.unscaledTime - lastProfileLog < 1f) return;
            lastProfileLog = Time.unscaledTime;
            if (paintedTexels > 0 || msSweep > 0.01)
                Plugin.Log.LogInfo($"Paint cost/sec: geometry {msGeometry:0.0}ms  ray {msRay:0.0}ms  sweep {msSweep:0.0}ms  " +
                                   $"upload {msUpload:0.0}ms  ({paintedTexels} texels, {uploadedTiles} tiles, {strokeTris.Count} tris under brush)");
            msGeometry = msRay = msSweep = msUpload = 0;
            paintedTexels = 0;
            uploadedTiles = 0;
        }

        // ---------------------------------------------------------------
        // Tiled uploads
        // ---------------------------------------------------------------
        private void ForceFullUpload()
        {
            // Clearing the tile flags while the map flags stay set makes the next FlushTextures
            // take its whole-map branch.
            anyTileDirty = false;
            if (dirtyTiles != null) Array.Clear(dirtyTiles, 0, dirtyTiles.Length);
        }

        private void MarkTiles(int x0, int y0, int x1, int y1)
        {
            if (dirtyTiles == null) return;
            // The inclusive texel corners are divided by the tile size, so a box from x 250 to 260
            // touches tile columns 0 and 1.
            int tx0 = Mathf.Clamp(x0 / TileSize, 0, tileCols - 1);
            int tx1 = Mathf.Clamp(x1 / TileSize, 0, tileCols - 1);
            int ty0 = Mathf.Clamp(y0 / TileSize, 0, tileRows - 1);
            int ty1 = Mathf.Clamp(y1 / TileSize, 0, tileRows - 1);
            for (int ty = ty0; ty <= ty1; ty++)
                for (int tx = tx0; tx <= tx1; tx++)
                    dirtyTiles[ty * tileCols + tx] = true;
            anyTileDirty = true;
        }

        private void ExpandStrokeRect(int x0, int y0, int x1, int y1)
        {
            // RectInt's max is exclusive while x1 and y1 are inclusive, hence the +1 widths and
            // the -1 when xMax and yMax are read back.
            if (!strokeRectValid)
            {
                strokeRect = new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
                strokeRectValid = true;
            }
            else
            {
                int nx0 = Mathf.Min(strokeRect.xMin, x0), ny0 = Mathf.Min(strokeRect.yMin, y0);
                int nx1 = Mathf.Max(strokeRect.xMax - 1, x1), ny1 = Mathf.Max(strokeRect.yMax - 1, y1);
                strokeRect = new RectInt(nx0, ny0, nx1 - nx0 + 1, ny1 - ny0 + 1);
            }
        }

        // ---------------------------------------------------------------
        public void FlushTextures()
        {
            // The profile report runs before the early return, so it fires even on frames with
            // nothing to upload.
            if (!clock.IsRunning) clock.Start();
            ReportProfile();
            if (!dirtyAlbedo && !dirtyMask) return;

            long t0 = clock.ElapsedTicks;

            // Upload only the tiles a sweep actually touched; otherwise the whole map.
            if (anyTileDirty && !regionUploadBroken && dirtyTiles != null)
            {
                try
                {
                    for (int ty = 0; ty < tileRows; ty++)
                    {
                        for (int tx = 0; tx < tileCols; tx++)
                        {
                            if (!dirtyTiles[ty * tileCols + tx]) continue;
                            dirtyTiles[ty * tileCols + tx] = false;

                            // Edge tiles are cut to the map: with size 1000, tile column 3 starts
                            // at 768 and is 232 wide.
                            int px = tx * TileSize, py = ty * TileSize;
                            int w = Mathf.Min(TileSize, size - px);
                            int h = Mathf.Min(TileSize, size - py);
                            RectInt region = new RectInt(px, py, w, h);
                            // The scratch buffer only grows, so it always fits the largest tile
                            // seen so far.
                            if (scratch == null || scratch.Length < w * h)
                                scratch = new Color32[w * h];

                            if (dirtyAlbedo) UploadRegion(Albedo, albedoPx, region);
                            if (dirtyMask)   UploadRegion(Mask, maskPx, region);
                            uploadedTiles++;
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Tiled texture upload failed, falling back to full uploads: " + e.Message);
                    // After one failure every later flush takes the full-map branch. The full
                    // upload here also covers any tiles the loop did not finish.
                    regionUploadBroken = true;
                    Albedo.SetPixels32(albedoPx); Albedo.Apply(false);
                    Mask.SetPixels32(maskPx); Mask.Apply(false);
                }
            }
            else
            {
                if (dirtyAlbedo) { Albedo.SetPixels32(albedoPx); Albedo.Apply(false); }
                if (dirtyMask)   { Mask.SetPixels32(maskPx); Mask.Apply(false); }
                // A full SetPixels32 upload of both maps keeps the textures' CPU copies in step, so
                // a later save needs no extra sync; one map alone leaves the other stale.
                if (dirtyAlbedo && dirtyMask) cpuTextureStale = false;
            }

            msUpload += (clock.ElapsedTicks - t0) * 1000.0 / Stopwatch.Frequency;
            dirtyAlbedo = dirtyMask = false;
            anyTileDirty = false;
            if (dirtyTiles != null && regionUploadBroken) Array.Clear(dirtyTiles, 0, dirtyTiles.Length);
        }

        private void UploadRegion(Texture2D tex, Color32[] src, RectInt r)
        {
            // Rows are copied out of the full-size array into a packed width-by-height block,
            // because a region upload takes contiguous rows.
            for (int row = 0; row < r.height; row++)
                Array.Copy(src, (r.yMin + row) * size + r.xMin, scratch, row * r.width, r.width);

            // Where CopyTexture is available, upload through a small staging texture
            // and copy it into place on the GPU. Otherwise fall back to SetPixels32.
            if (SystemInfo.copyTextureSupport != CopyTextureSupport.None)
            {
                // The staging texture is rebuilt only when the tile size changes, so full interior
                // tiles reuse one buffer.
                EnsureStaging(r.width, r.height);
                if (staging != null)
                {
                    staging.SetPixels32(0, 0, r.width, r.height, scratch);
                    staging.Apply(false);
                    Graphics.CopyTexture(staging, 0, 0, 0, 0,
                                         r.width, r.height, tex, 0, 0, r.xMin, r.yMin);
                    // CopyTexture changes only GPU data, so the texture's CPU copy now lags behind
                    // the pixel arrays.
                    cpuTextureStale = true;
                    return;
                }
            }

            // Without GPU copy support the region is written into the texture's CPU copy and the
            // texture is applied.
            tex.SetPixels32(r.xMin, r.yMin, r.width, r.height, scratch);
            tex.Apply(false);
        }

        private void EnsureStaging(int w, int h)
        {
            if (staging != null && staging.width == w && staging.height == h) return;
            if (staging != null) UnityEngine.Object.Destroy(staging);
            staging = new Texture2D(w, h, TextureFormat.RGBA32, false);
            staging.name = "MechaChameleonStaging";
            // Kept out of the hierarchy and out of scene saves; Dispose destroys it explicitly.
            staging.hideFlags = HideFlags.HideAndDontSave;
        }

        // Anything that reads pixels back from the texture (save to disk) must bring
        // the CPU-side copy of the texture up to date first.
        private void SyncTexturesFromPixels()
        {
            // Nothing to do unless a CopyTexture upload happened since the last full sync.
            if (!cpuTextureStale) return;
            Albedo.SetPixels32(albedoPx); Albedo.Apply(false);
            Mask.SetPixels32(maskPx); Mask.Apply(false);
            cpuTextureStale = false;
        }

        public void SampleAt(Vector2 uv, out Color color, out float metallic, out float smoothness)
        {
            // Nearest texel with no filtering. uv (0.5, 1.0) on a 1024 map gives x 512 and y 0,
            // because Frac wraps 1.0 to 0.
            int x = Mathf.Clamp((int)(Frac(uv.x) * size), 0, size - 1);
            int y = Mathf.Clamp((int)(Frac(uv.y) * size), 0, size - 1);
            int idx = y * size + x;
            Color32 a = albedoPx[idx], m = maskPx[idx];
            // Alpha is forced to 255 so the returned colour is opaque whatever the map holds.
            color = new Color32(a.r, a.g, a.b, 255);
            metallic = m.r / 255f;
            smoothness = m.a / 255f;
        }

        public bool TryGetSnapshot(out Color32[] albedoPixels, out Color32[] maskPixels, out int textureSize)
        {
            // The live arrays are handed out, not copies, and the out values are set even when the
            // result is false.
            albedoPixels = albedoPx;
            maskPixels = maskPx;
            textureSize = size;
            return IsReady && albedoPx != null && maskPx != null && size > 0;
        }

        // ---------------------------------------------------------------
        // T-pose
        // ---------------------------------------------------------------
        public bool SetTPose(bool on)
        {
            if (smr == null) return false;
            if (on == tPose) return tPose;

            if (on)
            {
                // Without a bind pose there is nothing to pose the model into.
                if (!CaptureRestPose())
                {
                    Plugin.Log.LogWarning("[PaintTarget] This model has no usable bind pose; cannot T-pose it.");
                    return false;
                }
                tPose = true;
                warnedSkipped = false;
                AssertTPose();
            }
            else
            {
                RestorePose();
                tPose = false;
            }
            // The pose changed, so clearing bakedFrame and the bone sample forces the next
            // RefreshGeometry to rebuild.
            bakedFrame = -1;
            poseSample = null;
            return tPose;
        }

        private bool CaptureRestPose()
        {
            Mesh m = smr.sharedMesh;
            Transform[] bs = smr.bones;
            Matrix4x4[] bp = m != null ? m.bindposes : null;
            if (bs == null || bp == null || bs.Length == 0 || bp.Length == 0) return false;
            // Only bones that have a matching bindpose are handled.
            int n = Mathf.Min(bs.Length, bp.Length);

            savedBonePos = new Vector3[n];
            savedBoneRot = new Quaternion[n];
            boneParent   = new int[n];
            restRelative = new Matrix4x4[n];

            // Each bone is measured against its nearest ancestor that is also a
            // skinned bone; bones without one stay untouched.
            Dictionary<Transform, int> index = new Dictionary<Transform, int>(n);
            // Maps each bone transform to its index so ancestors can be looked up while walking up
            // the hierarchy.
            for (int i = 0; i < n; i++) if (bs[i] != null) index[bs[i]] = i;

            int orphans = 0;
            for (int i = 0; i < n; i++)
            {
                boneParent[i] = -1;
                if (bs[i] == null) continue;
                savedBonePos[i] = bs[i].localPosition;
                savedBoneRot[i] = bs[i].localRotation;

                for (Transform a = bs[i].parent; a != null; a = a.parent)
                {
                    // Transforms that are not skinned bones are stepped over until a skinned
                    // ancestor is found.
                    if (!index.TryGetValue(a, out int pi) || pi == i) continue;
                    boneParent[i] = pi;
                    break;
                }
                if (boneParent[i] < 0) { orphans++; continue; }

                // Bindposes map mesh space into each bone's space, so the parent's bindpose times
                // the inverse of the child's gives the child's bind transform in its parent bone's
                // space.
                restRelative[i] = bp[boneParent[i]] * bp[i].inverse;
            }

            boneOrder = ParentFirstOrder(bs, n);
            if (Plugin.Diagnostics.Value)
                Plugin.Log.LogInfo($"[PaintTarget] Rest pose captured: {n} bones, {orphans} without a parent bone (left untouched).");
            return true;
        }

        // Later rebuilds read a parent's world pose, so parents must come first.
        private static int[] ParentFirstOrder(Transform[] bones, int n)
        {
            // Depth counts every transform up to the scene root, so sorting by depth puts any
            // ancestor before its descendants.
            int[] depth = new int[n], order = new int[n];
            for (int i = 0; i < n; i++)
            {
                int d = 0;
                for (Transform a = bones[i]; a != null; a = a.parent) d++;
                depth[i] = d;
                order[i] = i;
            }
            // Sorts order by the depth keys in step; bones of equal depth never depend on each
            // other, so their relative order does not matter.
            Array.Sort(depth, order);
            return order;
        }

        // Put every bone with a parent bone back at its rest pose in world space.
        // Called repeatedly so the animator does not put the model straight back
        // into its own pose.
        public void AssertTPose()
        {
            // Does nothing outside T-pose, so it can be called every frame.
            if (!tPose || smr == null || boneOrder == null || restRelative == null) return;
            Transform[] bs = smr.bones;
            if (bs == null) return;

            int n = Mathf.Min(Mathf.Min(bs.Length, restRelative.Length), boneOrder.Length);
            int skipped = 0;

            // Track the resulting positions so a broken rebuild can be detected.
            Vector3 bmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 bmax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            int placed = 0;

            for (int k = 0; k < n; k++)
            {
                int i = boneOrder[k];
                if (i >= bs.Length || i >= restRelative.Length) continue;

                int pi = boneParent[i];
                if (pi < 0) continue;

                Transform t = bs[i];
                Transform parent = pi < bs.Length ? bs[pi] : null;
                if (t == null || parent == null) continue;

                // The child's world matrix is its parent's current world matrix times the
                // bind-time offset. Parents were placed earlier in this loop, so the rest pose
                // chains down the skeleton.
                Matrix4x4 w = parent.localToWorldMatrix * restRelative[i];
                Vector3 pos = w.GetColumn(3);
                Quaternion rot;
                // Column 3 is the translation; a non-finite one, or axes that give no rotation,
                // skips the bone.
                if (!IsFinite(pos) || !TryRotation(w, out rot))
                {
                    // A degenerate bindpose must cost only this bone, not the whole
                    // body. Leave it posed by the animator.
                    skipped++;
                    continue;
                }
                // Only position and rotation are set; scale stays as the animator left it.
                t.SetPositionAndRotation(pos, rot);

                bmin = Vector3.Min(bmin, pos);
                bmax = Vector3.Max(bmax, pos);
                placed++;
            }

            if (skipped > 0 && !warnedSkipped)
            {
                warnedSkipped = true;
                Plugin.Log.LogWarning($"[PaintTarget] {skipped} bone(s) have an unusable bindpose and were left posed by the animator.");
            }

            // If the rebuilt skeleton is not finite or spans more than 50 m on any
            // axis, revert to the animator pose.
            if (placed > 0)
            {
                Vector3 span = bmax - bmin;
                // A span over 50 m on any axis, or a non-finite span, counts as a broken skeleton.
                bool broken = !IsFinite(span) || span.x > 50f || span.y > 50f || span.z > 50f;
                if (broken)
                {
                    Plugin.Log.LogError($"[PaintTarget] Rest pose produced a {span} skeleton; reverting to the animator pose.");
                    RestorePose();
                    tPose = false;
                    bakedFrame = -1;
                    poseSample = null;
                }
            }
        }

        // Rotation from the matrix's forward and up axes; fails on non-finite,
        // zero-length or parallel axes.
        private static bool TryRotation(Matrix4x4 m, out Quaternion rot)
        {
            rot = Quaternion.identity;
            // Columns 2 and 1 are the matrix's forward and up axes; LookRotation uses only their
            // directions, so scale in them does not matter.
            Vector3 f = m.GetColumn(2), u = m.GetColumn(1);
            if (!IsFinite(f) || !IsFinite(u)) return false;
            if (f.sqrMagnitude < 1e-12f || u.sqrMagnitude < 1e-12f) return false;
            if (Vector3.Cross(f, u).sqrMagnitude < 1e-12f) return false; // axes are parallel

            rot = Quaternion.LookRotation(f, u);
            return IsFinite(rot);
        }

        private static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        private static bool IsFinite(Quaternion q)
        {
            if (float.IsNaN(q.x) || float.IsNaN(q.y) || float.IsNaN(q.z) || float.IsNaN(q.w)) return false;
            if (float.IsInfinity(q.x) || float.IsInfinity(q.y) || float.IsInfinity(q.z) || float.IsInfinity(q.w)) return false;
            // Only a quaternion that cannot be normalised at all is rejected.
            return q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w > 1e-8f;
        }

        private void RestorePose()
        {
            Transform[] bs = smr != null ? smr.bones : null;
            if (bs == null || savedBonePos == null || boneParent == null) return;
            int n = Mathf.Min(Mathf.Min(bs.Length, savedBonePos.Length), boneParent.Length);
            for (int i = 0; i < n; i++)
            {
                // Only the ones T-pose moved; bones without a parent bone were never touched.
                if (bs[i] == null || boneParent[i] < 0) continue;
                bs[i].localPosition = savedBonePos[i];
                bs[i].localRotation = savedBoneRot[i];
            }
        }

        // ---------------------------------------------------------------
        // Undo
        // ---------------------------------------------------------------
        private class UndoEntry
        {
            /// <summary>
            /// The pixels of Rect as they were before the stroke, packed row by row with width
            /// entries per row.
            /// </summary>
            public RectInt Rect;
            public Color32[] Albedo, Mask;
        }

        private readonly List<UndoEntry> undo = new List<UndoEntry>();

        private void PushUndo(RectInt rect)
        {
            // Read at push time, so lowering the setting trims the history on the next push.
            int maxSteps = Plugin.UndoSteps.Value;
            if (maxSteps <= 0) return;
            UndoEntry e = new UndoEntry
            {
                Rect = rect,
                Albedo = new Color32[rect.width * rect.height],
                Mask = new Color32[rect.width * rect.height]
            };
            // Copied row by row because the rectangle's rows are not contiguous in the full map.
            for (int row = 0; row < rect.height; row++)
            {
                int src = (rect.yMin + row) * size + rect.xMin;
                int dst = row * rect.width;
                Array.Copy(preStrokeAlbedo, src, e.Albedo, dst, rect.width);
                Array.Copy(preStrokeMask, src, e.Mask, dst, rect.width);
            }
            // The oldest entries drop off the front once the count exceeds the setting; with 20
            // steps, the 21st stroke discards the first.
            undo.Add(e);
            while (undo.Count > maxSteps) undo.RemoveAt(0);
        }

        public void Undo()
        {
            if (undo.Count == 0) return;
            UndoEntry e = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            // Copies the saved block back over both maps. No redo state is kept.
            for (int row = 0; row < e.Rect.height; row++)
            {
                int dst = (e.Rect.yMin + row) * size + e.Rect.xMin;
                int src = row * e.Rect.width;
                Array.Copy(e.Albedo, src, albedoPx, dst, e.Rect.width);
                Array.Copy(e.Mask, src, maskPx, dst, e.Rect.width);
            }
            dirtyAlbedo = dirtyMask = true;
            // Sent as a full upload, so both whole maps reach the GPU at once.
            ForceFullUpload();
            FlushTextures();
        }

        public void FillAll(BrushSettings b)
        {
            if (!IsReady) return;
            // Wrapped in a stroke so a fill becomes one undo step covering the whole map.
            BeginStroke();
            Color32 c = b.Color;
            
            // Diagnostic logging for material fill operation
            Plugin.Log.LogInfo($"[PaintTarget FillAll] Filling entire suit: Color=#{ColorUtility.ToHtmlStringRGB(c)} (RGBA: {c.r},{c.g},{c.b},{c.a}), Met={b.Metallic:0.00}, Smooth={b.Smoothness:0.00}");

            byte m = (byte)Mathf.Clamp((int)(b.Metallic * 255f + 0.5f), 0, 255);
            byte s = (byte)Mathf.Clamp((int)(b.Smoothness * 255f + 0.5f), 0, 255);
            for (int i = 0; i < albedoPx.Length; i++)
            {
                // Albedo alpha is left alone; only RGB take the brush colour.
                if (b.PaintColor) { Color32 ap = albedoPx[i]; ap.r = c.r; ap.g = c.g; ap.b = c.b; albedoPx[i] = ap; }
                if (b.PaintMetallic || b.PaintSmoothness)
                {
                    Color32 mp = maskPx[i];
                    if (b.PaintMetallic) mp.r = m;
                    if (b.PaintSmoothness) mp.a = s;
                    maskPx[i] = mp;
                }
            }
            // The whole map is marked touched so EndStroke saves all of it for undo.
            ExpandStrokeRect(0, 0, size - 1, size - 1);
            dirtyAlbedo = dirtyMask = true;
            ForceFullUpload();
            FlushTextures();
            EndStroke();
        }

        public void SetShadows(bool on)
        {
            // Stored for ShowBody, which applies it again whenever body or cosmetic renderers are
            // shown.
            shadowsWanted = on;
            foreach (Renderer r in bodyRenderers)
            {
                if (r == null) continue;
                r.receiveShadows = on;
                r.shadowCastingMode = on ? ShadowCastingMode.On : ShadowCastingMode.Off;
            }
        }

        public void ResetPaint()
        {
            if (!IsReady) return;
            // Undo history is cleared because its blocks describe strokes on pixels that were just
            // replaced.
            Array.Copy(baseAlbedoPx, albedoPx, albedoPx.Length);
            Array.Copy(baseMaskPx, maskPx, maskPx.Length);
            undo.Clear();
            dirtyAlbedo = dirtyMask = true;
            ForceFullUpload();
            FlushTextures();
        }


        // ---------------------------------------------------------------
        // Third person painting
        //
        // While on, the body is shown to the painting camera, view-model parts and
        // the visor are hidden, and everything is restored when it is switched off.
        // If the body never becomes visible, it is drawn directly instead.
        // ---------------------------------------------------------------
        public void SetThirdPerson(bool on, Camera cam)
        {
            if (smr == null) return;
            // A second entry without an exit first puts back what the first one changed, so
            // nothing it hid or saved is lost.
            if (on && thirdPerson) SetThirdPerson(false, paintCam);
            thirdPerson = on;

            if (on)
            {
                paintCam = cam;
                // Shadow modes are saved before anything changes, so exit can put them back.
                savedShadowModes.Clear();
                foreach (Renderer r in bodyRenderers)
                    if (r != null) savedShadowModes[r] = r.shadowCastingMode;
                savedUpdateOffscreen = smr.updateWhenOffscreen;
                // Keeps the skinned renderer updating its pose when its bounds are outside the
                // view.
                smr.updateWhenOffscreen = true;
                DirectDraw = Plugin.ForceDirectDraw.Value;
                notVisibleFrames = 0;
                // Resets the bake space and the pose caches so the next refresh resolves the space
                // again and rebuilds.
                bakeSpace = -1; bakedFrame = -1; poseSample = null;
                RefreshGeometry();
                LogGeometry();

                // Saved once per session, so a second entry without an exit keeps the first mask.
                if (cam != null && !cullingMaskSaved)
                {
                    savedCullingMask = cam.cullingMask;
                    cullingMaskSaved = true;
                }

                // The visor camera is switched off while painting in third person.
                visorCam = Player.visorCamera;
                if (visorCam != null)
                {
                    savedVisorCamEnabled = visorCam.enabled;
                    visorCam.enabled = false;
                }

                foreach (Renderer r in bodyRenderers) ShowBody(r);
                CollectCosmetics();
                if (CosmeticsVisible) ShowCosmetics(); else HideCosmetics();
                LogCosmetics(cam);

                // Keep the vanilla body at its highest detail level while painting.
                lodGroup = usingReplacement ? null : Player.GetComponentInChildren<LODGroup>(true);
                if (lodGroup != null)
                {
                    savedLodEnabled = lodGroup.enabled;
                    lodGroup.enabled = true;
                    lodGroup.ForceLOD(0);
                }

                // Filled only by Hide, which records renderers that were enabled.
                hiddenWhilePainting.Clear();
                // View-model renderers would overlap the body in third person.
                foreach (Renderer r in viewModelRenderers) Hide(r);
                // Hide the local visor, except anything that belongs to the body
                // or to a cosmetic.
                if (Player.localVisor != null)
                    foreach (Renderer r in Player.localVisor.GetComponentsInChildren<Renderer>(true))
                    {
                        if (bodyRenderers.Contains(r)) continue;
                        if (cosmeticRenderers.Contains(r)) continue;
                        Hide(r);
                    }
                // The HUD helmet model is looked up by its scene path and all its renderers are
                // hidden too.
                GameObject helmet = GameObject.Find("Systems/Rendering/PlayerHUDHelmetModel");
                if (helmet != null)
                    foreach (Renderer r in helmet.GetComponentsInChildren<Renderer>(true)) Hide(r);
            }
            else
            {
                // Exit order: cosmetics and cameras first, then renderer shadows, the LOD group,
                // the look rig, and last the renderers hidden on entry.
                RestoreCosmetics();
                if (visorCam != null) { visorCam.enabled = savedVisorCamEnabled; visorCam = null; }
                if (cullingMaskSaved && paintCam != null) paintCam.cullingMask = savedCullingMask;
                cullingMaskSaved = false;
                paintCam = null;
                smr.updateWhenOffscreen = savedUpdateOffscreen;
                foreach (Renderer r in bodyRenderers)
                {
                    if (r == null) continue;
                    // Restore the saved mode; renderers without one cast shadows only.
                    if (savedShadowModes.TryGetValue(r, out ShadowCastingMode mode))
                        r.shadowCastingMode = mode;
                    else
                        r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                }
                savedShadowModes.Clear();
                if (lodGroup != null)
                {
                    // While the game's third-person camera object is active, keep
                    // LOD1; otherwise let the group pick its own level again.
                    GameObject thirdPersonCam = GameObject.Find("ThridPersonCam");
                    if (thirdPersonCam != null && thirdPersonCam.activeInHierarchy)
                    {
                        lodGroup.ForceLOD(1);
                    }
                    else
                    {
                        lodGroup.ForceLOD(-1);
                        lodGroup.enabled = savedLodEnabled;
                    }
                    lodGroup = null;
                }
                // Puts the look-rig weights back if FreezeLookRig saved any, then clears the saved
                // flag.
                FreezeLookRig(false);
                foreach (Renderer r in hiddenWhilePainting) if (r != null) r.enabled = true;
                hiddenWhilePainting.Clear();
            }
        }

        // Zero the camera look rigs' weights while painting in third person and
        // restore the saved weights afterwards.
        private void FreezeLookRig(bool freeze)
        {
            for (int rig = 1; rig <= 2; rig++)
            {
                // The rig fields and their weight property are found by reflection, so a missing
                // field or property skips that rig.
                FieldInfo lf = typeof(PlayerControllerB).GetField("cameraLookRig" + rig);
                object look = lf != null ? lf.GetValue(Player) : null;
                if (look == null) continue;
                PropertyInfo wp = look.GetType().GetProperty("weight");
                if (wp == null) continue;
                try
                {
                    if (freeze)
                    {
                        // A weight that is already zero is not saved, so running this every frame
                        // keeps the last non-zero value.
                        float w = (float)wp.GetValue(look);
                        if (w > 0f)
                        {
                            // First capture only: later frames would otherwise save our own 0.
                            if (!lookRigSaved) { savedLookWeight1 = savedLookWeight2 = w; lookRigSaved = true; }
                            if (rig == 1) savedLookWeight1 = w; else savedLookWeight2 = w;
                        }
                        wp.SetValue(look, 0f);
                    }
                    else if (lookRigSaved)
                    {
                        wp.SetValue(look, rig == 1 ? savedLookWeight1 : savedLookWeight2);
                    }
                }
                catch {}
            }
            // Leaving freeze mode forgets the saved weights so the next session captures fresh
            // ones.
            if (!freeze) lookRigSaved = false;
        }

        // ---------------------------------------------------------------
        // Cosmetics are separate objects. While painting in third person they are
        // shown or hidden on request, and their original state is restored after.
        // ---------------------------------------------------------------
        private struct CosmeticState
        {
            /// <summary>
            /// State captured before ShowCosmetics changes a renderer: enabled, active, forced off
            /// and shadow mode.
            /// </summary>
            public bool Enabled, Active, ForceOff;
            public ShadowCastingMode Shadows;
        }

        private void CollectCosmetics()
        {
            // Rebuilt from scratch on each call; saved states in savedCosmetics are kept.
            cosmeticRenderers.Clear();

            // Search every cosmetic instance in the scene and keep those that sit
            // under this player or its body.
            int total = 0, onPlayer = 0;
            string example = null;
            try
            {
                // Every MonoBehaviour in the scene, inactive ones included, is checked by exact
                // type name, so no reference to the cosmetic types is needed.
                foreach (MonoBehaviour mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true))
                {
                    if (mb == null || mb.GetType().Name != "CosmeticInstance") continue;
                    total++;
                    if (!BelongsToPlayer(mb.transform))
                    {
                        // The first cosmetic not on this player is remembered for the warning
                        // below.
                        if (example == null) example = PathOf(mb.transform);
                        continue;
                    }
                    onPlayer++;
                    foreach (Renderer r in mb.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null || cosmeticRenderers.Contains(r)) continue;
                        // Renderers that are already part of the body or view model
                        // are not cosmetics.
                        if (bodyRenderers.Contains(r) || viewModelRenderers.Contains(r)) continue;
                        cosmeticRenderers.Add(r);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Cosmetic lookup failed: " + e.Message);
            }

            Plugin.Log.LogInfo($"Cosmetics: {total} in scene, {onPlayer} on this player, " +
                               $"{cosmeticRenderers.Count} renderer(s).");
            if (total > 0 && onPlayer == 0 && example != null)
                Plugin.Log.LogWarning("Cosmetics exist but none resolved to this player. Example lives at: " + example);
        }

        private bool BelongsToPlayer(Transform t)
        {
            // Walks up from t; a cosmetic counts when it sits under the player root or under the
            // body renderer.
            Transform player = Player != null ? Player.transform : null;
            Transform body = smr != null ? smr.transform : null;
            for (Transform a = t; a != null; a = a.parent)
            {
                if (player != null && a == player) return true;
                if (body != null && a == body) return true;
            }
            return false;
        }

        private static string PathOf(Transform t)
        {
            // Builds a slash-separated path with the root first, for example Root/Body/Hat.
            StringBuilder sb = new StringBuilder(t.name);
            for (Transform p = t.parent; p != null; p = p.parent) sb.Insert(0, p.name + "/");
            return sb.ToString();
        }

        private void ShowCosmetics()
        {
            foreach (Renderer r in cosmeticRenderers)
            {
                if (r == null) continue;
                // Remember what we change, including forceRenderingOff.
                if (!savedCosmetics.ContainsKey(r))
                    savedCosmetics[r] = new CosmeticState
                    {
                        Enabled = r.enabled,
                        Active = r.gameObject.activeSelf,
                        ForceOff = r.forceRenderingOff,
                        Shadows = r.shadowCastingMode
                    };

                // `enabled` only matters if its GameObject is active, so wake every
                // inactive ancestor up to the player.
                for (Transform t = r.transform; t != null && t != Player.transform; t = t.parent)
                    if (!t.gameObject.activeSelf)
                    {
                        if (!wokenForPaint.Contains(t.gameObject)) wokenForPaint.Add(t.gameObject);
                        t.gameObject.SetActive(true);
                    }

                // ShowBody then enables the renderer, clears forceRenderingOff and applies the
                // wanted shadow mode.
                ShowBody(r);
            }
        }

        private void LogCosmetics(Camera cam)
        {
            foreach (Renderer r in cosmeticRenderers)
            {
                if (r == null) continue;
                int layer = r.gameObject.layer;
                // culledByCam is true when the layer's bit is missing from the camera's mask;
                // layer 3 needs bit value 8.
                bool cullOut = cam != null && (cam.cullingMask & (1 << layer)) == 0;
                Plugin.Log.LogInfo($"[Cosmetic] {r.name} layer={layer}({LayerMask.LayerToName(layer)}) " +
                                   $"enabled={r.enabled} inHierarchy={r.gameObject.activeInHierarchy} " +
                                   $"forceOff={r.forceRenderingOff} shadows={r.shadowCastingMode} " +
                                   $"culledByCam={cullOut} visible={r.isVisible} at={r.bounds.center}");
            }
        }

        private void RestoreCosmetics()
        {
            // Woken objects are switched off in reverse order of waking.
            for (int i = wokenForPaint.Count - 1; i >= 0; i--)
            {
                if (wokenForPaint[i] != null) wokenForPaint[i].SetActive(false);
            }
            wokenForPaint.Clear();
            foreach (KeyValuePair<Renderer, CosmeticState> kv in savedCosmetics)
            {
                Renderer r = kv.Key;
                if (r == null) continue;
                r.enabled = kv.Value.Enabled;
                r.forceRenderingOff = kv.Value.ForceOff;
                r.shadowCastingMode = kv.Value.Shadows;
                // The renderer's own GameObject goes back to its recorded active state after the
                // woken ancestors are switched off.
                if (r.gameObject.activeSelf != kv.Value.Active)
                    r.gameObject.SetActive(kv.Value.Active);
            }
            savedCosmetics.Clear();
        }

        // Whether shown renderers cast shadows; set through SetShadows.
        private static bool shadowsWanted = true;

        private static void ShowBody(Renderer r)
        {
            if (r == null) return;
            r.shadowCastingMode = shadowsWanted ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.enabled = true;
            r.forceRenderingOff = false;
            // Also activates the renderer's own GameObject, since enabled has no effect on an
            // inactive object.
            if (!r.gameObject.activeSelf) r.gameObject.SetActive(true);
        }

        private void Hide(Renderer r)
        {
            // A renderer that is already disabled is not recorded, so exit never enables something
            // that was off before.
            if (r == null || !r.enabled) return;
            r.enabled = false;
            hiddenWhilePainting.Add(r);
        }

        // ---------------------------------------------------------------
        // Probes
        //
        // Points just above camera-facing triangles of the body, with the painted
        // colour at each. They sit slightly off the surface along its normal.
        // ---------------------------------------------------------------
        public int CollectProbes(Camera cam, int want, List<Vector3> positions, List<Color> albedos)
        {
            positions.Clear();
            albedos.Clear();
            // worldVerts is checked before refreshing, so no probes come out until geometry has
            // been built at least once.
            if (worldVerts == null || bakedTris == null || bakedUVs == null || cam == null) return 0;
            RefreshGeometry();

            int tc = bakedTris.Length / 3;
            if (tc == 0) return 0;

            Vector3 eye = cam.transform.position;
            // The stride spreads samples over the whole mesh, trying about four triangles per
            // wanted probe. 20000 triangles and 50 probes give a stride of 100.
            int stride = Mathf.Max(1, tc / Mathf.Max(1, want * 4));
            int wv = worldVerts.Length, uvc = bakedUVs.Length;

            for (int n = 0; n < tc && positions.Count < want; n += stride)
            {
                int i = n * 3;
                int ia = bakedTris[i], ib = bakedTris[i + 1], ic = bakedTris[i + 2];
                if (ia >= wv || ib >= wv || ic >= wv) continue;
                if (ia >= uvc || ib >= uvc || ic >= uvc) continue;

                Vector3 pa = worldVerts[ia], pb = worldVerts[ib], pc = worldVerts[ic];
                Vector3 normal = Vector3.Cross(pb - pa, pc - pa);
                Vector3 cc = (pa + pb + pc) * (1f / 3f);
                Vector3 toEye = eye - cc;

                // Only surfaces the camera can actually see.
                if (Vector3.Dot(normal, toEye) <= 0f) continue;
                if (normal.sqrMagnitude < 1e-12f) continue;
                // 0.45 is a cosine limit: faces turned more than about 63 degrees away from the
                // eye are skipped.
                if (Vector3.Dot(normal.normalized, toEye.normalized) < 0.45f) continue;

                Vector2 uv = (bakedUVs[ia] + bakedUVs[ib] + bakedUVs[ic]) * (1f / 3f);
                SampleAt(uv, out Color c, out _, out _);

                // Each probe sits 4 mm out along the face normal, paired with the colour sampled
                // at the triangle's UV centre.
                positions.Add(cc + normal.normalized * 0.004f);
                albedos.Add(c);
            }
            return positions.Count;
        }

        // ---------------------------------------------------------------
        // Per-camera visibility
        // ---------------------------------------------------------------
        public void SetPerCameraVisibility(bool on)
        {
            // Guarded so the handlers are never added twice; turning off also restores any camera
            // whose mask was widened.
            if (on == perCameraHook) return;
            perCameraHook = on;
            if (on)
            {
                RenderPipelineManager.beginCameraRendering += OnBeginCamera;
                RenderPipelineManager.endCameraRendering += OnEndCamera;
            }
            else
            {
                RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
                RenderPipelineManager.endCameraRendering -= OnEndCamera;
                RestoreMaskedCamera();
            }
        }

        // The player's own gameplay and visor cameras.
        private bool IsLocalView(Camera cam)
        {
            if (Player == null) return false;
            // Only the player's gameplay and visor cameras count as local.
            return cam == Player.gameplayCamera || cam == Player.visorCamera;
        }

        // Outside third person, the body only casts shadows for the player's own
        // cameras and renders normally for every other camera. Other cameras get
        // the body's layers added for the duration of their render.
        private void OnBeginCamera(ScriptableRenderContext ctx, Camera cam)
        {
            if (thirdPerson || cam == null || bodyRenderers.Count == 0) return;
            bool local = IsLocalView(cam);
            // Local cameras get shadows only, so the player sees their own shadow without the
            // body; other cameras render the body normally.
            ShadowCastingMode mode = local ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
            for (int i = 0; i < bodyRenderers.Count; i++)
            {
                Renderer r = bodyRenderers[i];
                if (r == null || !r.enabled) continue;
                r.shadowCastingMode = mode;
            }
            if (!local)
            {
                int layers = BodyLayerMask();
                // The mask changes only when a body layer is missing, and the old mask is kept for
                // OnEndCamera to put back.
                if (layers != 0 && (cam.cullingMask & layers) != layers)
                {
                    maskedCamera = cam;
                    maskedCameraMask = cam.cullingMask;
                    cam.cullingMask |= layers;
                }
            }
        }

        private void OnEndCamera(ScriptableRenderContext ctx, Camera cam)
        {
            if (maskedCamera == cam) RestoreMaskedCamera();
        }

        private void RestoreMaskedCamera()
        {
            if (maskedCamera == null) return;
            maskedCamera.cullingMask = maskedCameraMask;
            maskedCamera = null;
        }

        private int BodyLayerMask()
        {
            // One bit per layer: renderers on layers 0 and 3 give binary 1001, which is 9.
            int mask = 0;
            foreach (Renderer r in bodyRenderers)
                if (r != null) mask |= 1 << r.gameObject.layer;
            // Cosmetics count as part of the body here.
            foreach (Renderer r in cosmeticRenderers)
                if (r != null) mask |= 1 << r.gameObject.layer;
            return mask;
        }

        // ---------------------------------------------------------------
        // Per-frame work below only concerns third person; otherwise the calls
        // are no-ops.
        // ---------------------------------------------------------------
        public void PreAnimationTick()
        {
            if (!thirdPerson) return;
            // Reapplied every tick; only the first non-zero weight per rig is saved.
            FreezeLookRig(true);
        }

        public void TickVisibility(Camera cam)
        {
            if (!thirdPerson || smr == null) return;

            // Cosmetics may not exist yet when painting starts. Look again every
            // two seconds until some appear.
            if (cosmeticRenderers.Count == 0 && Time.unscaledTime >= nextCosmeticScan)
            {
                // The next search is scheduled before searching, so an empty result waits two
                // seconds before trying again.
                nextCosmeticScan = Time.unscaledTime + 2f;
                CollectCosmetics();
                if (cosmeticRenderers.Count > 0)
                {
                    if (CosmeticsVisible) ShowCosmetics(); else HideCosmetics();
                }
            }

            // Make sure this camera draws the body's layers.
            if (cam != null) cam.cullingMask |= BodyLayerMask();

            // Keep hidden renderers hidden even if something re-enabled them.
            for (int i = 0; i < hiddenWhilePainting.Count; i++)
            {
                Renderer r = hiddenWhilePainting[i];
                // Anything that turned a hidden renderer back on is switched off again each tick.
                if (r != null && r.enabled) r.enabled = false;
            }

            if (!DirectDraw)
            {
                // Keep the body renderers shown, and fall back to drawing the mesh
                // directly if none of them becomes visible within 30 frames.
                bool visible = false;
                foreach (Renderer r in bodyRenderers)
                {
                    if (r == null) continue;
                    // ShowBody runs every frame, overriding anything that hid the body since the
                    // last tick.
                    ShowBody(r);
                    if (r.isVisible) visible = true;
                }
                if (CosmeticsVisible) ShowCosmetics(); else HideCosmetics();

                if (visible) { notVisibleFrames = 0; }
                else if (++notVisibleFrames > 30)
                {
                    // The 31st invisible frame in a row switches to drawing directly, and it stays
                    // on until third person is entered again.
                    DirectDraw = true;
                    Plugin.Log.LogWarning("Body renderer never became visible; drawing the model directly. "
                        + DescribeState(cam));
                }
            }

            if (DirectDraw)
            {
                // The renderers go back to their saved shadow modes; the mesh itself
                // is drawn by RenderDirect.
                foreach (Renderer r in bodyRenderers)
                {
                    if (r == null) continue;
                    // A renderer without a saved mode falls back: the vanilla main body goes
                    // shadow-only and anything else casts shadows and renders.
                    if (savedShadowModes.TryGetValue(r, out ShadowCastingMode mode)) r.shadowCastingMode = mode;
                    else if (r == smr && !usingReplacement) r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                    else r.shadowCastingMode = ShadowCastingMode.On;
                }
                RenderDirect(cam);
            }

            if (Plugin.Diagnostics.Value) UpdateDiagnostics(cam);
        }

        // Draws the baked mesh with the renderer's own materials for this camera.
        // DrawMesh submits directly, so the mesh is visible regardless of the
        // renderer's own culling or enabled state.
        private void RenderDirect(Camera cam)
        {
            if (cam == null) return;
            RefreshGeometry();
            // The manual path never bakes, so the mesh to draw is baked here and its space
            // resolved once.
            if (skinManually && bakedMesh != null)
            {
                smr.BakeMesh(bakedMesh, false);
                if (bakeSpace < 0) { bakedMesh.GetVertices(bakedVerts); ResolveBakeSpace(); }
            }
            if (bakedMesh == null || bakedMesh.vertexCount == 0) return;

            // The matrix is the one the fallback bake resolved, which puts bakedMesh's vertices
            // into world space.
            Matrix4x4 m = BakeToWorld();
            Material[] mats = smr.sharedMaterials;
            int subs = Mathf.Max(1, bakedMesh.subMeshCount);
            int layer = smr.gameObject.layer;

            for (int s = 0; s < subs; s++)
            {
                // Submesh s uses material s, or the last material when there are fewer; 3
                // submeshes with 2 materials use material 1 twice.
                Material mat = (mats != null && mats.Length > 0)
                    ? mats[Mathf.Min(s, mats.Length - 1)] : paintMat;
                if (mat == null) mat = paintMat;
                if (mat == null) continue;

                // Drawn for this camera only, with shadow casting off, shadow receiving on and
                // light probes on.
                Graphics.DrawMesh(bakedMesh, m, mat, layer, cam, s, null,
                                  ShadowCastingMode.Off, true, null, true);
            }
        }

        private static string ShadowTag(ShadowCastingMode m)
        {
            // Short tags keep the diagnostics line compact; ShadowsOnly and anything else show as
            // SHDW.
            switch (m)
            {
                case ShadowCastingMode.Off: return "OFF";
                case ShadowCastingMode.On: return "ON";
                case ShadowCastingMode.TwoSided: return "2SID";
                default: return "SHDW";
            }
        }

        // ---------------------------------------------------------------
        // Diagnostics
        // ---------------------------------------------------------------
        private void UpdateDiagnostics(Camera cam)
        {
            Vector3 anchor = GetAnchor();
            Vector3 boundsCenter = smr.bounds.center;

            // Two lines: renderer state and distances first, then either the last hit or the miss
            // trace.
            Diagnostics = (usingReplacement ? "AVATAR " : "BODY ") + (smr.isVisible ? "VIS " : "HID ")
                + $"L{smr.gameObject.layer} " + (DirectDraw ? "DIRECT " : "RENDER ")
                + ShadowTag(smr.shadowCastingMode) + " "
                + $"DIST {(cam != null ? Vector3.Distance(cam.transform.position, anchor) : 0f):0.0}M "
                + $"BOFS {(boundsCenter - anchor).magnitude:0.0}M\n"
                + (lastHitOk
                    ? $"HIT uv {lastHitUV.x:0.00},{lastHitUV.y:0.00}  {lastHitDensity:0}tx/m  {lastHitTriangles}tri  {MaterialInfo}"
                    : "NO HIT  " + HitTrace);
            Diagnostics += "  spc:" + bakeSpaceName;
        }

        public string DescribeState(Camera cam)
        {
            Vector3 anchor = GetAnchor();
            // One line for the log, written when direct drawing takes over, listing what decides
            // whether the body can be seen.
            string s = $"target={(usingReplacement ? "replacement" : "vanilla")}({(smr != null ? smr.name : "null")}) " +
                $"renderers={bodyRenderers.Count} anchor={anchor} player={Player.transform.position} " +
                $"bounds={(smr != null ? smr.bounds.center.ToString() : "n/a")}";
            if (cam != null)
                s += $" cam={cam.transform.position} camName={cam.name}";

            if (smr != null)
            {
                s += $" body(on={smr.enabled},shadow={smr.shadowCastingMode},layer={smr.gameObject.layer})";
            }
            if (Player.thisPlayerModelLOD1 != null)
                s += $" lod1(on={Player.thisPlayerModelLOD1.enabled},shadow={Player.thisPlayerModelLOD1.shadowCastingMode})";
            if (lodGroup != null)
                s += " lodGroup=" + lodGroup.name;
            if (cam != null)
                s += $" culls_body={(smr != null && (cam.cullingMask & (1 << smr.gameObject.layer)) == 0)}";

            s += $" visorCam={(Player.visorCamera != null ? Player.visorCamera.enabled.ToString() : "null")}" +
                 $" directDraw={DirectDraw}";
            return s;
        }

        // ---------------------------------------------------------------
        // Persistence
        // ---------------------------------------------------------------
        private string AlbedoPath { get { return Path.Combine(Plugin.SaveDir, "paint_basecolor.png"); } }
        /// <summary>
        /// Fixed file names inside the save directory; Save writes both and Load reads whichever
        /// exists.
        /// </summary>
        private string MaskPath { get { return Path.Combine(Plugin.SaveDir, "paint_mask.png"); } }

        public void Save()
        {
            if (!IsReady) return;
            try
            {
                Directory.CreateDirectory(Plugin.SaveDir);
                // Tiles uploaded with CopyTexture left the texture's CPU copy behind, and
                // EncodeToPNG reads that copy, so it is brought up to date first.
                SyncTexturesFromPixels();
                File.WriteAllBytes(AlbedoPath, Albedo.EncodeToPNG());
                File.WriteAllBytes(MaskPath, Mask.EncodeToPNG());
                Plugin.Log.LogInfo("Paint saved to " + Plugin.SaveDir);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Saving paint failed: " + e.Message);
            }
        }

        public void Load()
        {
            if (!IsReady) return;
            try
            {
                // A missing file leaves that map as it is, so either map can load on its own.
                if (File.Exists(AlbedoPath)) LoadInto(AlbedoPath, albedoPx);
                if (File.Exists(MaskPath)) LoadInto(MaskPath, maskPx);
                // Undo is cleared because the loaded maps replace the pixels its entries refer to.
                undo.Clear();
                dirtyAlbedo = dirtyMask = true;
                ForceFullUpload();
                FlushTextures();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Loading paint failed: " + e.Message);
            }
        }

        private void LoadInto(string path, Color32[] dst)
        {
            // LoadImage replaces the texture's size and contents with the decoded image; the
            // texture is destroyed in finally.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!t.LoadImage(File.ReadAllBytes(path))) return;
                // Non-square images are ignored and leave dst untouched.
                if (t.width != t.height) return;
                // Any square resolution is acceptable; it is resampled to the current size.
                Resample(t.GetPixels32(), t.width, dst);
            }
            finally { UnityEngine.Object.Destroy(t); }
        }

        // Nearest-neighbour resample from a square map of any size into the target size.
        private void Resample(Color32[] src, int srcSize, Color32[] dst)
        {
            if (src == null || srcSize <= 0) return;
            if (srcSize == size) { Array.Copy(src, dst, dst.Length); return; }
            for (int y = 0; y < size; y++)
            {
                // The source row is y * srcSize / size rounded down, so a 512 source in a 1024
                // target maps rows 0 and 1 both to row 0.
                int sy = Mathf.Clamp(y * srcSize / size, 0, srcSize - 1);
                int srcRow = sy * srcSize, dstRow = y * size;
                for (int x = 0; x < size; x++)
                {
                    int sx = Mathf.Clamp(x * srcSize / size, 0, srcSize - 1);
                    dst[dstRow + x] = src[srcRow + sx];
                }
            }
        }

        // Replaces both layers with the given maps. The mask may be missing — a
        // colour-only source keeps the current mask rather than erasing it.
        public bool ApplyLayers(Color32[] srcAlbedo, Color32[] srcMask, int srcSize)
        {
            if (!IsReady || srcAlbedo == null || srcSize <= 0) return false;
            if (srcAlbedo.Length < srcSize * srcSize) return false;
            // A mask too short for srcSize is treated as absent rather than rejecting the call.
            if (srcMask != null && srcMask.Length < srcSize * srcSize) srcMask = null;

            // Inside a stroke so the replacement becomes one undo step covering the whole map.
            BeginStroke();
            Resample(srcAlbedo, srcSize, albedoPx);
            if (srcMask != null) Resample(srcMask, srcSize, maskPx);
            ExpandStrokeRect(0, 0, size - 1, size - 1);
            dirtyAlbedo = true;
            dirtyMask = srcMask != null;
            ForceFullUpload();
            FlushTextures();
            EndStroke();
            return true;
        }

        public void Dispose()
        {
            try
            {
                // Order: camera hooks off, then pose and third-person state restored while smr
                // still exists, then the slots' materials put back and the created assets
                // destroyed; smr is cleared only at the end.
                SetPerCameraVisibility(false);
                if (tPose) SetTPose(false);
                if (thirdPerson) SetThirdPerson(false, paintCam);
                // Slots still wearing a material made here get their own back before it is destroyed.
                foreach (MatSlot s in slots)
                {
                    if (s.Renderer == null) continue;
                    Material[] mats = s.Renderer.sharedMaterials;
                    if (s.Index >= mats.Length || (mats[s.Index] != paintMat && mats[s.Index] != flatMat)) continue;
                    mats[s.Index] = s.Original;
                    s.Renderer.sharedMaterials = mats;
                }
                if (bakedMesh != null) UnityEngine.Object.Destroy(bakedMesh);
                if (staging != null) UnityEngine.Object.Destroy(staging);
                if (Albedo != null) UnityEngine.Object.Destroy(Albedo);
                if (Mask != null) UnityEngine.Object.Destroy(Mask);
                if (paintMat != null) UnityEngine.Object.Destroy(paintMat);
                if (flatMat != null) UnityEngine.Object.Destroy(flatMat);
            }
            catch { }
            // Cleared even if a step above threw, so IsReady turns false either way.
            Albedo = null; Mask = null; smr = null;
        }

        /// <summary>
        /// One painted material slot: a renderer, an index into its shared materials and the
        /// material it wore before.
        /// </summary>
        private struct MatSlot
        {
            public Renderer Renderer;
            public int Index;
            public Material Original;
        }
    }
}
