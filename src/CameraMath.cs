/*
 * Converts between screen pixels, world rays and IMGUI positions for a camera whose viewport may
 * cover only part of the screen. DisplayRect turns the viewport into pixels, and both BuildRay and
 * ProjectToGui map through it.
 */
using UnityEngine;

namespace MechaChameleon;

public static class CameraMath
{
    public static Rect DisplayRect(Camera cam)
    {
        // Camera.rect is normalized across the current screen; scale it to pixels.
        Rect r = cam != null ? cam.rect : new Rect(0f, 0f, 1f, 1f);
        // Viewports within 0.001 of full screen snap to the exact screen size, so rounding in
        // cam.rect cannot shrink the result.
        bool full = r.x <= 0.001f && r.y <= 0.001f && r.width >= 0.999f && r.height >= 0.999f;

        if (full)
            return new Rect(0f, 0f, Screen.width, Screen.height);

        return new Rect(r.x * Screen.width, r.y * Screen.height,
            r.width * Screen.width, r.height * Screen.height);
    }

    public static Matrix4x4 ViewMatrix(Camera cam)
    {
        Transform t = cam.transform;
        // The z scale of -1 gives camera space where the camera looks down negative z.
        return Matrix4x4.TRS(t.position, t.rotation, new Vector3(1, 1, -1)).inverse;
    }

    // screenPos is in screen pixels (bottom-left origin); it is mapped into cam.rect.
    public static Ray BuildRay(Camera cam, Vector2 screenPos)
    {
        Rect r = DisplayRect(cam);
        // With r.x 960 and width 960, screenPos.x 1440 gives (480/960)*2-1 = 0, the centre; an
        // empty rect yields 0.
        float rx = r.width > 0f ? (screenPos.x - r.x) / r.width * 2f - 1f : 0f;
        float ry = r.height > 0f ? (screenPos.y - r.y) / r.height * 2f - 1f : 0f;
        Transform t = cam.transform;

        // Inverse projection only, so the homogeneous divide yields camera space.
        Vector4 rayComp = cam.projectionMatrix.inverse * new Vector4(rx, ry, -1f, 1f);
        if (Mathf.Abs(rayComp.w) > 1e-6f) rayComp /= rayComp.w;

        // (x, y, -z) converts to the transform's local space before rotating into world space.
        Vector3 rayWorld = t.TransformDirection(new Vector3(rayComp.x, rayComp.y, -rayComp.z));
        if (rayWorld.sqrMagnitude < 1e-12f) rayWorld = t.forward;
        return new Ray(t.position, rayWorld.normalized);
    }

    // GUI = IMGUI screen coordinates (top-left origin), mapped into cam.rect.
    public static bool ProjectToGui(Camera cam, Matrix4x4 viewProjection, Vector3 world, out Vector2 gui)
    {
        gui = default;
        if (cam == null) return false;

        Vector4 v = viewProjection * new Vector4(world.x, world.y, world.z, 1f);
        if (v.w <= 1e-5f) return false; // behind camera

        Rect r = DisplayRect(cam);
        // clip-space y up -> rect-local y down; flip to IMGUI space.
        float ndcX = v.x / v.w;
        float ndcY = v.y / v.w;
        // With a 1920x1080 full-screen rect and ndcY 0.5, ry is 810 from the bottom, so gui.y
        // becomes 1080-810 = 270.
        float ry = r.y + (ndcY * 0.5f + 0.5f) * r.height;     // bottom-origin
        float rx = r.x + (ndcX * 0.5f + 0.5f) * r.width;
        gui = new Vector2(rx, Screen.height - ry);
        return true;
    }
}
