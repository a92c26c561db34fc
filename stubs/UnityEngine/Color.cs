/* Stand-in for the engine's colour types (UnityEngine.Color, Color32 and ColorUtility), written
 * from the engine's documented behaviour: Color holds floats in 0..1, Color32 bytes; converting
 * to Color32 clamps and rounds (to even) each channel of c * 255; HSV uses the engine's algorithm
 * with hue in 0..1; == compares approximately like Vector4. */
using System;
using System.Globalization;

namespace UnityEngine;

/// <summary>
/// Color is the working type, and Color32 is reached only through its implicit conversion, which
/// ColorUtility.ToHtmlStringRGB uses to print two hex digits per channel. For example, Color(1,
/// 0.5, 0) becomes Color32(255, 128, 0), because 127.5 rounds to the even 128, and prints as
/// "FF8000". Color's == goes through the Vector4 conversion, while Equals compares the floats
/// exactly.
/// </summary>
public struct Color : IEquatable<Color>
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b, float a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public Color(float r, float g, float b)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        a = 1f;
    }

    public static Color white => new Color(1f, 1f, 1f, 1f);
    public static Color black => new Color(0f, 0f, 0f, 1f);
    public static Color clear => new Color(0f, 0f, 0f, 0f);

    public static Color Lerp(Color a, Color b, float t)
    {
        t = Mathf.Clamp01(t);
        return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }

    public static Color HSVToRGB(float H, float S, float V) => HSVToRGB(H, S, V, true);

    /// <summary>Hue, saturation and value in 0..1; alpha is 1. Without hdr the channels are clamped to 0..1.</summary>
    public static Color HSVToRGB(float H, float S, float V, bool hdr)
    {
        Color c = white;
        if (S == 0f)
        {
            c.r = V;
            c.g = V;
            c.b = V;
            return c;
        }
        if (V == 0f)
        {
            c.r = 0f;
            c.g = 0f;
            c.b = 0f;
            return c;
        }

        c.r = 0f;
        c.g = 0f;
        c.b = 0f;
        float h6 = H * 6f;
        int sector = (int)Mathf.Floor(h6);
        float t = h6 - sector;
        float p = V * (1f - S);
        float q = V * (1f - S * t);
        float u = V * (1f - S * (1f - t));
        // Sectors 6 and -1 cover H = 1 and slightly negative hues; other hues outside 0..1 give black.
        switch (sector)
        {
            case 0: c.r = V; c.g = u; c.b = p; break;
            case 1: c.r = q; c.g = V; c.b = p; break;
            case 2: c.r = p; c.g = V; c.b = u; break;
            case 3: c.r = p; c.g = q; c.b = V; break;
            case 4: c.r = u; c.g = p; c.b = V; break;
            case 5: c.r = V; c.g = p; c.b = q; break;
            case 6: c.r = V; c.g = u; c.b = p; break;
            case -1: c.r = V; c.g = p; c.b = q; break;
        }
        if (!hdr)
        {
            c.r = Mathf.Clamp(c.r, 0f, 1f);
            c.g = Mathf.Clamp(c.g, 0f, 1f);
            c.b = Mathf.Clamp(c.b, 0f, 1f);
        }
        return c;
    }

    /// <summary>Hue, saturation and value in 0..1 (hue 0 for greys); alpha is ignored.</summary>
    public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
    {
        if (rgbColor.b > rgbColor.g && rgbColor.b > rgbColor.r)
            RGBToHSVHelper(4f, rgbColor.b, rgbColor.r, rgbColor.g, out H, out S, out V);
        else if (rgbColor.g > rgbColor.r)
            RGBToHSVHelper(2f, rgbColor.g, rgbColor.b, rgbColor.r, out H, out S, out V);
        else
            RGBToHSVHelper(0f, rgbColor.r, rgbColor.g, rgbColor.b, out H, out S, out V);
    }

    private static void RGBToHSVHelper(float offset, float dominant, float one, float two, out float H, out float S, out float V)
    {
        V = dominant;
        if (V == 0f)
        {
            S = 0f;
            H = 0f;
            return;
        }
        float small = one > two ? two : one;
        float diff = V - small;
        if (diff != 0f)
        {
            S = diff / V;
            H = offset + (one - two) / diff;
        }
        else
        {
            S = 0f;
            H = offset + (one - two);
        }
        H /= 6f;
        if (H < 0f)
            H += 1f;
    }

    public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);

    public static bool operator ==(Color lhs, Color rhs) => (Vector4)lhs == (Vector4)rhs;
    public static bool operator !=(Color lhs, Color rhs) => !(lhs == rhs);

    public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);

    public bool Equals(Color other) => r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);
    public override bool Equals(object other) => other is Color c && Equals(c);
    public override int GetHashCode() => ((Vector4)this).GetHashCode();

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
}

public struct Color32
{
    public byte r;
    public byte g;
    public byte b;
    public byte a;

    public Color32(byte r, byte g, byte b, byte a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static implicit operator Color32(Color c)
    {
        return new Color32(
            (byte)Mathf.Round(Mathf.Clamp01(c.r) * 255f),
            (byte)Mathf.Round(Mathf.Clamp01(c.g) * 255f),
            (byte)Mathf.Round(Mathf.Clamp01(c.b) * 255f),
            (byte)Mathf.Round(Mathf.Clamp01(c.a) * 255f));
    }

    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}

public static class ColorUtility
{
    public static string ToHtmlStringRGB(Color color)
    {
        Color32 c = color;
        return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}", c.r, c.g, c.b);
    }
}
