/*
 * Unsafe helpers read and write floats, uints and vector structs at byte offsets inside per-vertex
 * byte arrays, so the splitters can reach elements at their declaration offsets. The base
 * text-block filter also lives here.
 */
using System.Runtime.CompilerServices;
using Engine.MathEx;
using Engine.Utils;

namespace MapGeometry;


/// <summary>
/// Each call pins the array with fixed and treats the bytes starting at offset as the target type.
/// Pointer access skips bounds checks, so offset plus the value's size must stay within the array.
/// </summary>
static unsafe class VertexDataAccessor
{
    public static float ReadFloat( byte[] buffer, int offset ) { fixed ( byte* ptr = buffer ) return *(float*)( ptr + offset ); }
    public static uint ReadUInt( byte[] buffer, int offset ) { fixed ( byte* ptr = buffer ) return *(uint*)( ptr + offset ); }
    public static void WriteUInt( byte[] buffer, int offset, uint value ) { fixed ( byte* ptr = buffer ) *(uint*)( ptr + offset ) = value; }
    public static void WriteFloat( byte[] buffer, int offset, float value ) { fixed ( byte* ptr = buffer ) *(float*)( ptr + offset ) = value; }

    public static Vec2 ReadVec2( byte[] buffer, int offset ) { fixed ( byte* ptr = buffer ) return *(Vec2*)( ptr + offset ); }
    public static void WriteVec2( byte[] buffer, int offset, Vec2 value ) { fixed ( byte* ptr = buffer ) *(Vec2*)( ptr + offset ) = value; }

    public static Vec3 ReadVec3( byte[] buffer, int offset ) { fixed ( byte* ptr = buffer ) return *(Vec3*)( ptr + offset ); }
    public static void WriteVec3( byte[] buffer, int offset, Vec3 value ) { fixed ( byte* ptr = buffer ) *(Vec3*)( ptr + offset ) = value; }

    public static Vec4 ReadVec4( byte[] buffer, int offset ) { fixed ( byte* ptr = buffer ) return *(Vec4*)( ptr + offset ); }
    public static void WriteVec4( byte[] buffer, int offset, Vec4 value ) { fixed ( byte* ptr = buffer ) *(Vec4*)( ptr + offset ) = value; }
}

internal abstract class TextBlockFilter
{
    internal TextBlockFilter() { }

    /// <summary>
    /// Accepts every block by default; LightmapDataReader overrides this and calls it first.
    /// </summary>
    internal virtual bool Accept( TextBlock block ) { return true; }
}
