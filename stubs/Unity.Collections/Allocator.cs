/*
 * Stand-in for Unity.Collections' Allocator. In Unity it picks the native memory pool a buffer
 * comes from; here every buffer is a managed array, so the value is accepted and ignored.
 */
namespace Unity.Collections
{
    /// <summary>
    /// Which native allocator a buffer would use. Ignored by the stand-ins.
    /// </summary>
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent
    }
}
