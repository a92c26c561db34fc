/*
 * Builds a small stand-in of the game's ship scene, shared by the example host and the tests. It is
 * not the game's scene: four player slots, each a rigged, UV-unwrapped body of boxes about 1.8 m
 * tall (legs, torso, head, two arms; the torso covers the point 1.15 m above the slot) wearing one
 * HDRP/Lit suit material with a 64×64 base colour map and mask map, with two LOD renderers, an
 * arms view model, a visor, gameplay and visor cameras, an animator and look rigs. The arms hang
 * down in the animated pose and stretch sideways in the bind pose. Also built: a textured wall with
 * a collider on the Room layer behind the players, a monitor camera, the HUD helmet object at
 * Systems/Rendering/PlayerHUDHelmetModel, a Terminal and HUD with named clips, and the settings
 * object with the player input. With cosmetics, every player also wears a hat carrying a
 * CosmeticInstance.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using MoreCompany.Cosmetics;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.InputSystem;

public static class ShipScene
{
    public const int Slots = 4;
    /// <summary>
    /// Colours of the suit's own maps and of the wall's texture and tint.
    /// </summary>
    public static readonly Color32 SuitColour = new Color32(210, 120, 50, 255);
    public static readonly Color32 SuitMask = new Color32(0, 255, 0, 80);
    public static readonly Color32 WallColour = new Color32(60, 140, 160, 255);
    public static readonly Color WallTint = new Color(0.5f, 1f, 1f, 1f);

    private static readonly int BodyLayer = LayerMask.NameToLayer("Player");

    public static StartOfRound Build(bool cosmetics)
    {
        var systems = new GameObject("Systems");
        var rendering = Child(systems, "Rendering", Vector3.zero);
        Box(Child(rendering, "PlayerHUDHelmetModel", Vector3.zero), new Vector3(0.3f, 0.3f, 0.3f), new Material(Shader.Find("HDRP/Lit")));

        var game = new GameObject("GameSystems");
        var hud = game.AddComponent<HUDManager>();
        hud.UIAudio = game.AddComponent<AudioSource>();
        hud.scanSFX = Clip("Scan");
        hud.addToScrapTotalSFX = Clip("AddToScrapTotal");
        hud.levelDecreaseSFX = Clip("LevelDecrease");
        hud.dialogueBleeps = new[] { Clip("DialogueBleep") };
        hud.warningSFX = new[] { Clip("Warning") };
        hud.tipsSFX = new[] { Clip("Tip") };
        var terminal = game.AddComponent<Terminal>();
        terminal.enterTerminalSFX = Clip("EnterTerminal");
        terminal.leaveTerminalSFX = Clip("LeaveTerminal");
        terminal.keyboardClips = new[] { Clip("TerminalKey1"), Clip("TerminalKey2") };
        terminal.syncedAudios = new[] { Clip("TerminalAlarm"), Clip("TerminalError") };
        game.AddComponent<IngamePlayerSettings>().playerInput = game.AddComponent<PlayerInput>();
        var round = game.AddComponent<StartOfRound>();
        round.changeSuitSFX = Clip("ChangeSuit");
        round.HUDSystemAlertSFX = Clip("SystemAlert");
        round.collidersAndRoomMaskAndDefault = LayerMask.GetMask("Colliders", "Room", "Default");

        BuildWall();
        var monitor = new GameObject("ShipMonitorCamera").AddComponent<Camera>();
        monitor.transform.SetPositionAndRotation(new Vector3(4.5f, 2.5f, 5f), Quaternion.Euler(10f, 180f, 0f));
        monitor.depth = -1f;
        monitor.cullingMask = ~(1 << BodyLayer);

        var suit = new Material(Shader.Find("HDRP/Lit")) { name = "ScavengerSuit" };
        suit.SetTexture("_BaseColorMap", Solid(64, SuitColour, "ScavengerSuitBaseColor"));
        suit.SetTexture("_MaskMap", Solid(64, SuitMask, "ScavengerSuitMask"));
        suit.SetColor("_BaseColor", Color.white);
        suit.SetFloat("_Smoothness", 0.3f);

        round.allPlayerScripts = new PlayerControllerB[Slots];
        for (int i = 0; i < Slots; i++) round.allPlayerScripts[i] = BuildPlayer(i, suit, cosmetics);
        return round;
    }

    private static PlayerControllerB BuildPlayer(int slot, Material suit, bool cosmetics)
    {
        var root = new GameObject(slot == 0 ? "Player" : "Player (" + slot + ")");
        root.transform.position = new Vector3(slot * 3f, 0f, 0f);
        var p = root.AddComponent<PlayerControllerB>();
        p.actualClientId = (ulong)slot;
        p.playerUsername = "Player " + slot;

        // The skeleton in its bind pose: arms straight out to the sides.
        var rig = Child(root, "metarig", Vector3.zero);
        var hips = Child(rig, "spine", new Vector3(0f, 0.9f, 0f));
        var spine = Child(hips, "spine.001", new Vector3(0f, 0.2f, 0f));
        var head = Child(spine, "spine.004", new Vector3(0f, 0.4f, 0f));
        var armL = Child(spine, "arm.L", new Vector3(0.22f, 0.32f, 0f));
        var armR = Child(spine, "arm.R", new Vector3(-0.22f, 0.32f, 0f));
        p.cameraLookRig1 = Child(rig, "CameraLookRig1", Vector3.zero).AddComponent<Rig>();
        p.cameraLookRig2 = Child(rig, "CameraLookRig2", Vector3.zero).AddComponent<Rig>();
        p.playerBodyAnimator = root.AddComponent<Animator>();
        Transform[] bones = { hips.transform, spine.transform, head.transform, armL.transform, armR.transform };

        var model = Child(root, "ScavengerModel", Vector3.zero);
        Mesh body = BodyMesh(bones, model.transform);
        model.AddComponent<LODGroup>();
        p.thisPlayerModel = Skinned(model, "LOD0", body, bones, suit);
        p.thisPlayerModelLOD1 = Skinned(model, "LOD1", body, bones, suit);
        p.thisPlayerModelLOD2 = Skinned(model, "LOD2", body, bones, suit);

        // The animated pose: arms hanging down.
        armL.transform.localRotation = Quaternion.Euler(0f, 0f, -75f);
        armR.transform.localRotation = Quaternion.Euler(0f, 0f, 75f);

        var cameras = Child(root, "CameraContainer", new Vector3(0f, 1.6f, 0f));
        p.gameplayCamera = Child(cameras, "MainCamera", Vector3.zero).AddComponent<Camera>();
        p.gameplayCamera.fieldOfView = 66f;
        p.gameplayCamera.nearClipPlane = 0.05f;
        p.gameplayCamera.cullingMask = ~(1 << BodyLayer);
        p.visorCamera = Child(cameras, "VisorCamera", Vector3.zero).AddComponent<Camera>();
        p.visorCamera.depth = 1f;
        p.visorCamera.cullingMask = 1 << LayerMask.NameToLayer("HelmetVisor");
        var visor = Child(cameras, "ScavengerHelmet", new Vector3(0f, 0f, 0.1f));
        visor.layer = LayerMask.NameToLayer("HelmetVisor");
        Box(visor, new Vector3(0.3f, 0.25f, 0.05f), new Material(Shader.Find("HDRP/Lit")) { name = "Visor" });
        p.localVisor = visor.transform;
        var arms = Child(cameras, "ScavengerModelArms", new Vector3(0f, -0.3f, 0.3f));
        p.thisPlayerModelArms = arms.AddComponent<SkinnedMeshRenderer>();
        p.thisPlayerModelArms.sharedMesh = BoxMesh(new Vector3(0.5f, 0.1f, 0.3f));
        p.thisPlayerModelArms.sharedMaterial = suit;

        if (cosmetics)
        {
            var hat = Child(head, "CosmeticHat", new Vector3(0f, 0.35f, 0f));
            hat.AddComponent<CosmeticInstance>();
            Box(hat, new Vector3(0.3f, 0.1f, 0.3f), new Material(Shader.Find("HDRP/Lit")) { name = "Hat" });
        }
        return p;
    }

    private static SkinnedMeshRenderer Skinned(GameObject model, string name, Mesh mesh, Transform[] bones, Material suit)
    {
        var go = Child(model, name, Vector3.zero);
        go.layer = BodyLayer;
        var r = go.AddComponent<SkinnedMeshRenderer>();
        r.sharedMesh = mesh;
        r.bones = bones;
        r.rootBone = bones[0];
        r.sharedMaterial = suit;
        return r;
    }

    /// <summary>
    /// Five boxes in the bind pose, each face its own UV island in a 6×5 grid, every vertex bound
    /// to one bone. The bind poses are taken from the bones as they stand now.
    /// </summary>
    private static Mesh BodyMesh(Transform[] bones, Transform model)
    {
        var b = new MeshBuilder();
        b.Box(new Vector3(0f, 0.45f, 0f), new Vector3(0.36f, 0.9f, 0.22f), 0);
        b.Box(new Vector3(0f, 1.2f, 0f), new Vector3(0.44f, 0.6f, 0.26f), 1);
        b.Box(new Vector3(0f, 1.65f, 0f), new Vector3(0.26f, 0.3f, 0.26f), 2);
        b.Box(new Vector3(0.52f, 1.42f, 0f), new Vector3(0.6f, 0.12f, 0.12f), 3);
        b.Box(new Vector3(-0.52f, 1.42f, 0f), new Vector3(0.6f, 0.12f, 0.12f), 4);
        Mesh m = b.Build("ScavengerBody");
        var binds = new Matrix4x4[bones.Length];
        for (int i = 0; i < bones.Length; i++) binds[i] = bones[i].worldToLocalMatrix * model.localToWorldMatrix;
        m.bindposes = binds;
        return m;
    }

    private static Mesh BoxMesh(Vector3 size)
    {
        var b = new MeshBuilder();
        b.Box(Vector3.zero, size, 0);
        return b.Build("Box");
    }

    private static void BuildWall()
    {
        var wall = new GameObject("ShipWall") { layer = LayerMask.NameToLayer("Room") };
        wall.transform.position = new Vector3(4.5f, 1.4f, -1.5f);
        var box = wall.AddComponent<BoxCollider>();
        box.size = new Vector3(14f, 2.8f, 0.1f);
        var mat = new Material(Shader.Find("HDRP/Lit")) { name = "ShipWallPaint" };
        mat.SetTexture("_BaseColorMap", Solid(32, WallColour, "ShipWallBaseColor"));
        mat.SetColor("_BaseColor", WallTint);
        mat.SetFloat("_Metallic", 0.2f);
        mat.SetFloat("_Smoothness", 0.4f);
        Box(wall, box.size, mat);
    }

    private static void Box(GameObject go, Vector3 size, Material mat)
    {
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(size);
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);

    private static Texture2D Solid(int size, Color32 c, string name)
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
        var px = new Color32[size * size];
        for (int i = 0; i < px.Length; i++) px[i] = c;
        t.SetPixels32(px);
        t.Apply();
        return t;
    }

    /// <summary>
    /// Collects boxes whose six faces each get four vertices, an outward winding and a cell of
    /// the UV grid.
    /// </summary>
    private sealed class MeshBuilder
    {
        private const int Columns = 6, Rows = 5;
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> tris = new List<int>();
        private readonly List<BoneWeight> weights = new List<BoneWeight>();
        private int cell;

        public void Box(Vector3 center, Vector3 size, int bone)
        {
            Vector3 e = size * 0.5f;
            Vector3 x = new Vector3(e.x, 0f, 0f), y = new Vector3(0f, e.y, 0f), z = new Vector3(0f, 0f, e.z);
            // Each face is spanned by u and v with Cross(u, v) pointing out of the box.
            Face(center + z, x, y, bone);
            Face(center - z, y, x, bone);
            Face(center + x, y, z, bone);
            Face(center - x, z, y, bone);
            Face(center + y, z, x, bone);
            Face(center - y, x, z, bone);
        }

        private void Face(Vector3 c, Vector3 u, Vector3 v, int bone)
        {
            int first = verts.Count;
            float cw = 1f / Columns, ch = 1f / Rows, margin = 0.01f;
            float u0 = (cell % Columns) * cw + margin, v0 = (cell / Columns) * ch + margin;
            float u1 = u0 + cw - 2f * margin, v1 = v0 + ch - 2f * margin;
            cell++;
            verts.AddRange(new[] { c - u - v, c + u - v, c + u + v, c - u + v });
            uvs.AddRange(new[] { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1) });
            tris.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            for (int i = 0; i < 4; i++) weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
        }

        public Mesh Build(string name)
        {
            var m = new Mesh { name = name, vertices = verts.ToArray(), uv = uvs.ToArray(), triangles = tris.ToArray(), boneWeights = weights.ToArray() };
            return m;
        }
    }
}
