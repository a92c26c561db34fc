/*
 * Stand-in for the engine's Mesh and BoneWeight: vertex, UV, triangle, bind pose and bone
 * weight arrays. As in the engine, the array getters hand out copies, and a mesh whose data was
 * uploaded as no longer readable gives empty arrays to scripts while the engine side (skinning,
 * baking) still uses the data.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] verts = Array.Empty<Vector3>();
        internal Vector2[] uvs = Array.Empty<Vector2>();
        internal int[] tris = Array.Empty<int>();
        internal Matrix4x4[] binds = Array.Empty<Matrix4x4>();
        internal BoneWeight[] weights = Array.Empty<BoneWeight>();

        public bool isReadable { get; private set; } = true;
        public int vertexCount => verts.Length;
        public int subMeshCount => 1;

        private T[] Out<T>(T[] a) => isReadable ? (T[])a.Clone() : Array.Empty<T>();

        public Vector3[] vertices { get => Out(verts); set => verts = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => Out(uvs); set => uvs = (Vector2[])value.Clone(); }
        public int[] triangles { get => Out(tris); set => tris = (int[])value.Clone(); }
        public Matrix4x4[] bindposes { get => Out(binds); set => binds = (Matrix4x4[])value.Clone(); }
        public BoneWeight[] boneWeights { get => Out(weights); set => weights = (BoneWeight[])value.Clone(); }

        public void GetVertices(List<Vector3> into)
        {
            into.Clear();
            if (isReadable) into.AddRange(verts);
        }

        public void MarkDynamic() { }

        /// <summary>
        /// With markNoLongerReadable the CPU copy is released for scripts, as the engine does.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }
    }
}
