/* Stand-in for the engine's geometry types (UnityEngine.Rect, RectInt, Bounds and Ray), written
 * from the engine's documented behaviour: Rect.Contains is half-open (max edges excluded),
 * Bounds stores centre and extents with inclusive Contains, and Ray keeps its direction
 * normalised. */
using System;
using System.Globalization;

namespace UnityEngine;

public struct Rect : IEquatable<Rect>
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

    public Rect(Vector2 position, Vector2 size)
    {
        m_XMin = position.x;
        m_YMin = position.y;
        m_Width = size.x;
        m_Height = size.y;
    }

    public static Rect zero => new Rect(0f, 0f, 0f, 0f);

    public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

    public float x { get => m_XMin; set => m_XMin = value; }
    public float y { get => m_YMin; set => m_YMin = value; }
    public float width { get => m_Width; set => m_Width = value; }
    public float height { get => m_Height; set => m_Height = value; }

    public Vector2 position
    {
        get => new Vector2(m_XMin, m_YMin);
        set
        {
            m_XMin = value.x;
            m_YMin = value.y;
        }
    }

    public Vector2 size
    {
        get => new Vector2(m_Width, m_Height);
        set
        {
            m_Width = value.x;
            m_Height = value.y;
        }
    }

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

    /// <summary>Tests x and y only.</summary>
    public bool Contains(Vector3 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

    public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

    public static bool operator ==(Rect lhs, Rect rhs) => lhs.x == rhs.x && lhs.y == rhs.y && lhs.width == rhs.width && lhs.height == rhs.height;
    public static bool operator !=(Rect lhs, Rect rhs) => !(lhs == rhs);

    public bool Equals(Rect other) => x.Equals(other.x) && y.Equals(other.y) && width.Equals(other.width) && height.Equals(other.height);
    public override bool Equals(object other) => other is Rect r && Equals(r);
    public override int GetHashCode() => x.GetHashCode() ^ (width.GetHashCode() << 2) ^ (y.GetHashCode() >> 2) ^ (height.GetHashCode() >> 1);

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }
}

public struct RectInt : IEquatable<RectInt>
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

    public int x { get => m_XMin; set => m_XMin = value; }
    public int y { get => m_YMin; set => m_YMin = value; }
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

    public bool Equals(RectInt other) => m_XMin == other.m_XMin && m_YMin == other.m_YMin && m_Width == other.m_Width && m_Height == other.m_Height;
    public override bool Equals(object other) => other is RectInt r && Equals(r);
    public override int GetHashCode() => HashCode.Combine(m_XMin, m_YMin, m_Width, m_Height);

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "(x:{0}, y:{1}, width:{2}, height:{3})", x, y, width, height);
    }
}

public struct Bounds : IEquatable<Bounds>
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

    public void Encapsulate(Bounds bounds)
    {
        Encapsulate(bounds.center - bounds.extents);
        Encapsulate(bounds.center + bounds.extents);
    }

    /// <summary>Grows the size (not the extents) by amount on every axis.</summary>
    public void Expand(float amount)
    {
        amount *= 0.5f;
        extents += new Vector3(amount, amount, amount);
    }

    public void Expand(Vector3 amount) => extents += amount * 0.5f;

    /// <summary>Inclusive of the faces.</summary>
    public bool Contains(Vector3 point)
    {
        Vector3 lo = min;
        Vector3 hi = max;
        return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
    }

    public bool Intersects(Bounds bounds)
    {
        return min.x <= bounds.max.x && max.x >= bounds.min.x
            && min.y <= bounds.max.y && max.y >= bounds.min.y
            && min.z <= bounds.max.z && max.z >= bounds.min.z;
    }

    /// <summary>Nearest point of the box; a point inside is returned unchanged.</summary>
    public Vector3 ClosestPoint(Vector3 point)
    {
        Vector3 lo = min;
        Vector3 hi = max;
        return new Vector3(
            point.x < lo.x ? lo.x : point.x > hi.x ? hi.x : point.x,
            point.y < lo.y ? lo.y : point.y > hi.y ? hi.y : point.y,
            point.z < lo.z ? lo.z : point.z > hi.z ? hi.z : point.z);
    }

    /// <summary>Squared distance from the point to the box; 0 inside.</summary>
    public float SqrDistance(Vector3 point)
    {
        float sqr = 0f;
        for (int i = 0; i < 3; i++)
        {
            float offset = point[i] - m_Center[i];
            float ext = m_Extents[i];
            if (offset < -ext)
                sqr += (offset + ext) * (offset + ext);
            else if (offset > ext)
                sqr += (offset - ext) * (offset - ext);
        }
        return sqr;
    }

    public bool IntersectRay(Ray ray) => IntersectRay(ray, out _);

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

    public static bool operator ==(Bounds lhs, Bounds rhs) => lhs.center == rhs.center && lhs.extents == rhs.extents;
    public static bool operator !=(Bounds lhs, Bounds rhs) => !(lhs == rhs);

    public bool Equals(Bounds other) => center.Equals(other.center) && extents.Equals(other.extents);
    public override bool Equals(object other) => other is Bounds b && Equals(b);
    public override int GetHashCode() => center.GetHashCode() ^ (extents.GetHashCode() << 2);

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

    public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Origin: {0}, Dir: {1}", m_Origin, m_Direction);
}
