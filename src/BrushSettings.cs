/*
 * A snapshot of the brush as the colour panel has it set: colour, metallic and smoothness, the
 * brush radius in world metres, its hardness and flow, and which of the three channels a stroke
 * writes. PaintUI.Brush builds a fresh one on every read; PaintTarget's strokes and fill read it.
 */
using UnityEngine;

namespace MechaChameleon
{
    public struct BrushSettings
    {
        public Color Color;
        public float Metallic, Smoothness;
        /// <summary>
        /// World metres; the panel works in centimetres and converts.
        /// </summary>
        public float Radius;
        public float Hardness, Flow;
        // Each channel can be left out of a stroke, so colour can change without touching the
        // finish and the other way round.
        public bool PaintColor, PaintMetallic, PaintSmoothness;
    }
}
