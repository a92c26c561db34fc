/*
 * Stand-in for TextMeshPro's font asset: a named asset that may point at the font it was made
 * from.
 */
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
        public Font sourceFontFile { get; set; }
    }
}
