/*
 * Stand-in for the engine's renderers and their neighbours: Renderer (materials handed out as
 * copies of the array, shadow settings, visibility, world bounds), SkinnedMeshRenderer (linear
 * blend skinning of its mesh from the bones and bind poses, used for its bounds and by BakeMesh,
 * which writes the posed mesh in the renderer's own space), MeshRenderer, MeshFilter, LODGroup,
 * Animator and the animation rig's weight. Nothing is drawn.
 */
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        /// <summary>
        /// Set while a camera draws this renderer; visible holds the last camera pass's result.
        /// </summary>
        internal bool seen, visible;

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool isVisible => visible;

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
        }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                materials[0] = value;
            }
        }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>
        /// The world box around local points moved by m.
        /// </summary>
        internal static Bounds WorldBox(Vector3[] points, Matrix4x4 m)
        {
            if (points.Length == 0) return new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
            var b = new Bounds(m.MultiplyPoint3x4(points[0]), Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(m.MultiplyPoint3x4(p));
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                return m != null ? WorldBox(m.verts, transform.localToWorldMatrix) : base.bounds;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneArray = Array.Empty<Transform>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get => (Transform[])boneArray.Clone();
            set => boneArray = value != null ? (Transform[])value.Clone() : Array.Empty<Transform>();
        }

        public override Bounds bounds => sharedMesh != null ? WorldBox(SkinnedWorld(), Matrix4x4.identity) : base.bounds;

        /// <summary>
        /// World positions of the posed vertices: each vertex moved by its weighted bones'
        /// bone-to-world times bind pose; a mesh without bones follows the renderer's transform.
        /// </summary>
        internal Vector3[] SkinnedWorld()
        {
            Mesh m = sharedMesh;
            var world = new Vector3[m.verts.Length];
            if (boneArray.Length == 0 || m.weights.Length != m.verts.Length)
            {
                Matrix4x4 own = transform.localToWorldMatrix;
                for (int i = 0; i < world.Length; i++) world[i] = own.MultiplyPoint3x4(m.verts[i]);
                return world;
            }
            var skin = new Matrix4x4[boneArray.Length];
            for (int b = 0; b < skin.Length; b++)
                skin[b] = boneArray[b] != null && b < m.binds.Length ? boneArray[b].localToWorldMatrix * m.binds[b] : Matrix4x4.identity;
            for (int i = 0; i < world.Length; i++)
            {
                BoneWeight w = m.weights[i];
                Vector3 v = m.verts[i];
                world[i] = skin[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0 + skin[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1
                    + skin[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2 + skin[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
            }
            return world;
        }

        /// <summary>
        /// Writes the posed mesh into mesh, in the renderer's space: with useScale false the
        /// renderer's scale is left out.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            Vector3[] world = SkinnedWorld();
            var local = new Vector3[world.Length];
            for (int i = 0; i < world.Length; i++) local[i] = toLocal.MultiplyPoint3x4(world[i]);
            mesh.verts = local;
            mesh.uvs = (Vector2[])sharedMesh.uvs.Clone();
            mesh.tris = (int[])sharedMesh.tris.Clone();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>
        /// Levels of detail are the renderer's business; nothing is drawn here.
        /// </summary>
        public void ForceLOD(int index) { }
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }
}

namespace UnityEngine.Animations.Rigging
{
    public class Rig : Behaviour
    {
        public float weight { get; set; } = 1f;
    }
}
