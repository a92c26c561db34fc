/*
 * One point where a pointing ray met the painted body: the world position and surface normal, the
 * texture coordinate there, and how many texels of the paint maps one world metre covers at that
 * spot. PaintTarget.RaycastSurface fills it; the manager, the brush cursor and strokes read it.
 */
using UnityEngine;

namespace MechaChameleon
{
    public struct PaintHit
    {
        public Vector3 Point;
        /// <summary>
        /// Unit length and always facing back toward the ray's origin.
        /// </summary>
        public Vector3 Normal;
        public Vector2 UV;
        // Lets a brush given in metres be turned into a texel footprint.
        public float TexelsPerMeter;
    }
}
