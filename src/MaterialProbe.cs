/*
 * Lets the eyedropper read a surface's own colour rather than its lit screen pixel. Sample casts
 * the cursor ray through the scene, takes the nearest solid collider that is not part of the
 * player, intersects the ray with that object's readable mesh in world space for the texture
 * coordinate there, and reads the material: its base colour map at that coordinate times its
 * base colour, and its metallic and smoothness values. Anything it cannot read makes it return
 * false, and the eyedropper falls back to the screen pixel.
 */
using UnityEngine;

namespace MechaChameleon
{
    public static class MaterialProbe
    {
        /// <summary>
        /// False at once when EyedropperUsesScreenPixel is on, since the screen pixel is then what
        /// the user asked for; also false when the ray meets nothing readable. ignore is the
        /// player's transform (or null), whose own colliders are looked through.
        /// </summary>
        public static bool Sample(Ray ray, Transform ignore, out Color color, out float metallic, out float smoothness, out string source)
        {
            color = Color.white;
            metallic = 0f;
            smoothness = 0f;
            source = "";
            if (Plugin.EyedropperUsesScreenPixel.Value) return false;

            // RaycastAll does not sort its hits, so the nearest acceptable one is searched for.
            RaycastHit[] hits = Physics.RaycastAll(ray, 100f, ~0, QueryTriggerInteraction.Ignore);
            Collider hitCollider = null;
            float nearest = float.MaxValue;
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null || h.collider.isTrigger) continue;
                if (ignore != null && h.transform.IsChildOf(ignore)) continue;
                if (h.distance < nearest) { nearest = h.distance; hitCollider = h.collider; }
            }
            if (hitCollider == null) return false;

            // The collider often sits on a parent of the visible mesh, so its children are looked
            // at too.
            Renderer r = hitCollider.GetComponent<Renderer>();
            if (r == null) r = hitCollider.GetComponentInChildren<Renderer>();
            if (r == null) return false;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null || !mesh.isReadable) return false;
            Material mat = r.sharedMaterial;
            if (mat == null) return false;

            if (!RaycastMesh(ray, mesh, r.transform.localToWorldMatrix, out Vector2 uv)) return false;

            Texture2D tex = Readable(mat, "_BaseColorMap");
            if (tex == null) tex = Readable(mat, "_MainTex");
            Color tint = mat.HasProperty("_BaseColor") ? mat.GetColor("_BaseColor")
                       : mat.HasProperty("_Color") ? mat.GetColor("_Color") : Color.white;
            color = (tex != null ? tex.GetPixelBilinear(uv.x, uv.y) : Color.white) * tint;
            metallic = mat.HasProperty("_Metallic") ? mat.GetFloat("_Metallic") : 0f;
            smoothness = mat.HasProperty("_Smoothness") ? mat.GetFloat("_Smoothness") : 0f;
            source = r.name + " / " + mat.name;
            return true;
        }

        // A texture the CPU cannot read would throw in GetPixelBilinear, so it counts as absent.
        private static Texture2D Readable(Material mat, string property)
        {
            if (!mat.HasProperty(property)) return null;
            Texture2D t = mat.GetTexture(property) as Texture2D;
            return t != null && t.isReadable ? t : null;
        }

        /// <summary>
        /// Nearest ray-triangle hit over the whole mesh, moved into world space with toWorld, and
        /// the texture coordinate there interpolated from the hit's barycentric weights.
        /// </summary>
        private static bool RaycastMesh(Ray ray, Mesh mesh, Matrix4x4 toWorld, out Vector2 uv)
        {
            uv = Vector2.zero;
            Vector3[] verts = mesh.vertices;
            int[] tris = mesh.triangles;
            Vector2[] uvs = mesh.uv;
            // Without texture coordinates there is nothing to look the colour up by.
            if (uvs.Length < verts.Length) return false;

            var world = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++) world[i] = toWorld.MultiplyPoint3x4(verts[i]);

            Vector3 o = ray.origin, dir = ray.direction;
            float best = float.MaxValue;
            int bestTri = -1;
            float bestU = 0f, bestV = 0f;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int ia = tris[i], ib = tris[i + 1], ic = tris[i + 2];
                if (ia >= world.Length || ib >= world.Length || ic >= world.Length) continue;

                // Möller–Trumbore, as in PaintTarget.RaycastSurface: both faces count, since the
                // ray may come from either side of a thin wall.
                Vector3 a = world[ia];
                Vector3 e1 = world[ib] - a;
                Vector3 e2 = world[ic] - a;
                Vector3 p = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, p);
                if (det > -1e-9f && det < 1e-9f) continue;
                float invDet = 1f / det;

                Vector3 tvec = o - a;
                float u = Vector3.Dot(tvec, p) * invDet;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(tvec, e1);
                float v = Vector3.Dot(dir, q) * invDet;
                if (v < 0f || u + v > 1f) continue;

                float dist = Vector3.Dot(e2, q) * invDet;
                if (dist > 0.0001f && dist < best) { best = dist; bestTri = i; bestU = u; bestV = v; }
            }
            if (bestTri < 0) return false;

            float w = 1f - bestU - bestV;
            uv = uvs[tris[bestTri]] * w + uvs[tris[bestTri + 1]] * bestU + uvs[tris[bestTri + 2]] * bestV;
            return true;
        }
    }
}
