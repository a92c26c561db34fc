/* Stand-in for the engine's geometry types (UnityEngine.Rect, RectInt, Bounds and Ray), written
 * from the engine's documented behaviour: Rect.Contains is half-open (max edges excluded),
 * Bounds stores centre and extents with inclusive Contains, and Ray keeps its direction
 * normalised. */
using System;
using System.Globalization;

namespace UnityEngine;

public struct Rect
{
    private float m_XMin;
    private float m_YMin;
    private float m_Width;
    private float m_Height;

    public Rect(float x, float y, float width, float height)
    {
        m_XMin = x;
        m_YMin = y;
        m_Width = width;
        m_Height = height;
    }

    public float x { get => m_XMin; set => m_XMin = value; }
    public float y { get => m_YMin; set => m_YMin = value; }
    public float width { get => m_Width; set => m_Width = value; }
    public float height { get => m_Height; set => m_Height = value; }

    /// <summary>Setting the centre moves the rect and keeps its size.</summary>
    public Vector2 center
    {
        get => new Vector2(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f);
        set
        {
            m_XMin = value.x - m_Width / 2f;
            m_YMin = value.y - m_Height / 2f;
        }
    }

    // Setting a min edge keeps the opposite edge in place; setting a max edge changes the size only.
    public float xMin
    {
        get => m_XMin;
        set
        {
            float oldXMax = xMax;
            m_XMin = value;
            m_Width = oldXMax - m_XMin;
        }
    }

    public float yMin
    {
        get => m_YMin;
        set
        {
            float oldYMax = yMax;
            m_YMin = value;
            m_Height = oldYMax - m_YMin;
        }
    }

    public float xMax
    {
        get => m_Width + m_XMin;
        set => m_Width = value - m_XMin;
    }

    public float yMax
    {
        get => m_Height + m_YMin;
        set => m_Height = value - m_YMin;
    }

    public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
}

public struct RectInt
{
    private int m_XMin;
    private int m_YMin;
    private int m_Width;
    private int m_Height;

    public RectInt(int xMin, int yMin, int width, int height)
    {
        m_XMin = xMin;
        m_YMin = yMin;
        m_Width = width;
        m_Height = height;
    }

    public int width { get => m_Width; set => m_Width = value; }
    public int height { get => m_Height; set => m_Height = value; }

    // Unlike Rect, the min and max edges are ordered even when the size is negative.
    public int xMin
    {
        get => Math.Min(m_XMin, m_XMin + m_Width);
        set
        {
            int oldXMax = xMax;
            m_XMin = value;
            m_Width = oldXMax - m_XMin;
        }
    }

    public int yMin
    {
        get => Math.Min(m_YMin, m_YMin + m_Height);
        set
        {
            int oldYMax = yMax;
            m_YMin = value;
            m_Height = oldYMax - m_YMin;
        }
    }

    public int xMax
    {
        get => Math.Max(m_XMin, m_XMin + m_Width);
        set => m_Width = value - m_XMin;
    }

    public int yMax
    {
        get => Math.Max(m_YMin, m_YMin + m_Height);
        set => m_Height = value - m_YMin;
    }
}

public struct Bounds
{
    private Vector3 m_Center;
    private Vector3 m_Extents;

    public Bounds(Vector3 center, Vector3 size)
    {
        m_Center = center;
        m_Extents = size * 0.5f;
    }

    public Vector3 center { get => m_Center; set => m_Center = value; }

    /// <summary>Full size; always twice the extents.</summary>
    public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }

    public Vector3 extents { get => m_Extents; set => m_Extents = value; }

    public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
    public Vector3 max { get => center + extents; set => SetMinMax(min, value); }

    public void SetMinMax(Vector3 min, Vector3 max)
    {
        extents = (max - min) * 0.5f;
        center = min + extents;
    }

    public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

    /// <summary>Grows the size (not the extents) by amount on every axis.</summary>
    public void Expand(float amount)
    {
        amount *= 0.5f;
        extents += new Vector3(amount, amount, amount);
    }

    /// <summary>Inclusive of the faces.</summary>
    public bool Contains(Vector3 point)
    {
        Vector3 lo = min;
        Vector3 hi = max;
        return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
    }

    /// <summary>Slab test. distance is how far along the ray the box is entered, 0 when the origin is inside.</summary>
    public bool IntersectRay(Ray ray, out float distance)
    {
        distance = 0f;
        float tMin = float.NegativeInfinity;
        float tMax = float.PositiveInfinity;
        Vector3 toCenter = m_Center - ray.origin;
        Vector3 dir = ray.direction;
        for (int i = 0; i < 3; i++)
        {
            float t = toCenter[i];
            float e = m_Extents[i];
            if (Math.Abs(dir[i]) > 1e-6f)
            {
                float inv = 1f / dir[i];
                float t0 = (t - e) * inv;
                float t1 = (t + e) * inv;
                if (t0 > t1)
                    (t0, t1) = (t1, t0);
                if (t0 > tMin)
                    tMin = t0;
                if (t1 < tMax)
                    tMax = t1;
                if (tMin > tMax || tMax < 0f)
                    return false;
            }
            else if (-t - e > 0f || -t + e < 0f)
            {
                // Parallel to this slab and outside it.
                return false;
            }
        }
        distance = Math.Max(tMin, 0f);
        return true;
    }

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Center: {0}, Extents: {1}", m_Center, m_Extents);
}

public struct Ray
{
    private Vector3 m_Origin;
    private Vector3 m_Direction;

    public Ray(Vector3 origin, Vector3 direction)
    {
        m_Origin = origin;
        m_Direction = direction.normalized;
    }

    public Vector3 origin { get => m_Origin; set => m_Origin = value; }

    /// <summary>Always unit length (or zero); the setter normalises.</summary>
    public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }

}
