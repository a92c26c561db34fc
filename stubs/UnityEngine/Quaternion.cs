/* Stand-in for the engine's rotation type (UnityEngine.Quaternion), written from the engine's
 * documented behaviour: Euler angles are applied around Z, then X, then Y (q = qY * qX * qZ),
 * eulerAngles returns that order back in degrees within 0..360, and LookRotation builds a
 * left-handed basis with +z along forward. */
using System;

namespace UnityEngine;

public struct Quaternion
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    public static Quaternion Euler(float x, float y, float z)
    {
        float hx = x * Mathf.Deg2Rad * 0.5f;
        float hy = y * Mathf.Deg2Rad * 0.5f;
        float hz = z * Mathf.Deg2Rad * 0.5f;
        Quaternion qx = new Quaternion((float)Math.Sin(hx), 0f, 0f, (float)Math.Cos(hx));
        Quaternion qy = new Quaternion(0f, (float)Math.Sin(hy), 0f, (float)Math.Cos(hy));
        Quaternion qz = new Quaternion(0f, 0f, (float)Math.Sin(hz), (float)Math.Cos(hz));
        // Z is applied first, then X, then Y.
        return qy * qx * qz;
    }

    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

    public Vector3 eulerAngles
    {
        get
        {
            // Rotation matrix entries of R = Ry * Rx * Rz, in double so angles near the poles keep precision.
            double qx = x, qy = y, qz = z, qw = w;
            double m00 = 1 - 2 * (qy * qy + qz * qz);
            double m02 = 2 * (qx * qz + qw * qy);
            double m10 = 2 * (qx * qy + qw * qz);
            double m11 = 1 - 2 * (qx * qx + qz * qz);
            double m12 = 2 * (qy * qz - qw * qx);
            double m20 = 2 * (qx * qz - qw * qy);
            double m22 = 1 - 2 * (qx * qx + qy * qy);

            // m12 = -sin(X), m10 = cos(X)sin(Z), m11 = cos(X)cos(Z). Within about 0.1 degrees of
            // X = +-90 (the engine's cutoff) Y and Z share one axis, so Z is reported as 0.
            const double cutoff = (1 - 2e-6) * (1 - 2e-6);
            double ex = Math.Atan2(-m12, Math.Sqrt(m10 * m10 + m11 * m11));
            double ey, ez;
            if (m12 * m12 < cutoff)
            {
                ey = Math.Atan2(m02, m22);
                ez = Math.Atan2(m10, m11);
            }
            else
            {
                ey = Math.Atan2(-m20, m00);
                ez = 0;
            }
            const double toDeg = 180.0 / Math.PI;
            return MakePositive(new Vector3((float)(ex * toDeg), (float)(ey * toDeg), (float)(ez * toDeg)));
        }
        set => this = Euler(value);
    }

    // The engine maps angles into 0..360 but leaves tiny negatives (above -0.0001 rad) alone.
    private static Vector3 MakePositive(Vector3 euler)
    {
        const float negativeFlip = -0.0001f * Mathf.Rad2Deg;
        const float positiveFlip = 360f + negativeFlip;
        for (int i = 0; i < 3; i++)
        {
            if (euler[i] < negativeFlip)
                euler[i] += 360f;
            else if (euler[i] > positiveFlip)
                euler[i] -= 360f;
        }
        return euler;
    }

    /// <summary>
    /// Rotation whose +z points along forward and whose +y lies in the plane of forward and upwards.
    /// When upwards is parallel to forward the engine falls back to the shortest rotation from +z to
    /// forward; a zero forward gives identity.
    /// </summary>
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        float mag = forward.magnitude;
        if (mag < Vector3.kEpsilon)
            return identity;
        Vector3 zAxis = forward / mag;

        Vector3 xAxis = Vector3.Cross(upwards, zAxis);
        float xMag = xAxis.magnitude;
        if (xMag < Vector3.kEpsilon)
            return FromZAxis(zAxis);
        xAxis /= xMag;
        Vector3 yAxis = Vector3.Cross(zAxis, xAxis);
        return FromBasis(xAxis, yAxis, zAxis);
    }

    // Shortest rotation taking +z to the unit vector to.
    private static Quaternion FromZAxis(Vector3 to)
    {
        float w = 1f + to.z;
        if (w < 1e-6f)
            return new Quaternion(1f, 0f, 0f, 0f); // +z to -z: half turn about x, as the engine picks
        return Normalize(new Quaternion(-to.y, to.x, 0f, w));
    }

    // Quaternion of the rotation matrix whose columns are the given orthonormal axes.
    private static Quaternion FromBasis(Vector3 c0, Vector3 c1, Vector3 c2)
    {
        float m00 = c0.x, m10 = c0.y, m20 = c0.z;
        float m01 = c1.x, m11 = c1.y, m21 = c1.z;
        float m02 = c2.x, m12 = c2.y, m22 = c2.z;
        float trace = m00 + m11 + m22;
        Quaternion q;
        if (trace > 0f)
        {
            float root = (float)Math.Sqrt(trace + 1f);
            float f = 0.5f / root;
            q = new Quaternion((m21 - m12) * f, (m02 - m20) * f, (m10 - m01) * f, 0.5f * root);
        }
        else if (m00 >= m11 && m00 >= m22)
        {
            float root = (float)Math.Sqrt(m00 - m11 - m22 + 1f);
            float f = 0.5f / root;
            q = new Quaternion(0.5f * root, (m10 + m01) * f, (m20 + m02) * f, (m21 - m12) * f);
        }
        else if (m11 >= m22)
        {
            float root = (float)Math.Sqrt(m11 - m22 - m00 + 1f);
            float f = 0.5f / root;
            q = new Quaternion((m10 + m01) * f, 0.5f * root, (m21 + m12) * f, (m02 - m20) * f);
        }
        else
        {
            float root = (float)Math.Sqrt(m22 - m00 - m11 + 1f);
            float f = 0.5f / root;
            q = new Quaternion((m20 + m02) * f, (m21 + m12) * f, 0.5f * root, (m10 - m01) * f);
        }
        return Normalize(q);
    }

    /// <summary>The engine's inverse is the conjugate, exact for unit quaternions.</summary>
    public static Quaternion Inverse(Quaternion rotation) => new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);

    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

    public static Quaternion Normalize(Quaternion q)
    {
        float mag = (float)Math.Sqrt(Dot(q, q));
        if (mag < Mathf.Epsilon)
            return identity;
        return new Quaternion(q.x / mag, q.y / mag, q.z / mag, q.w / mag);
    }

    public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
    {
        return new Quaternion(
            lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
            lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
            lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
            lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
    }

    public static Vector3 operator *(Quaternion rotation, Vector3 point)
    {
        float x2 = rotation.x * 2f;
        float y2 = rotation.y * 2f;
        float z2 = rotation.z * 2f;
        float xx = rotation.x * x2;
        float yy = rotation.y * y2;
        float zz = rotation.z * z2;
        float xy = rotation.x * y2;
        float xz = rotation.x * z2;
        float yz = rotation.y * z2;
        float wx = rotation.w * x2;
        float wy = rotation.w * y2;
        float wz = rotation.w * z2;
        return new Vector3(
            (1f - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z,
            (xy + wz) * point.x + (1f - (xx + zz)) * point.y + (yz - wx) * point.z,
            (xz - wy) * point.x + (yz + wx) * point.y + (1f - (xx + yy)) * point.z);
    }
}
