/*
 * Cuts an indexed triangle list with a plane into two triangle lists, one for each side. Split
 * stores its inputs in static fields and walks the index list three indices at a time. It
 * classifies each triangle by the side of each of its three positions. A triangle that lies wholly
 * on one side goes straight to that side's output. A triangle that straddles the plane is cut
 * using new vertices from CreateVertex, then rebuilt as one triangle on one side and two on the
 * other. Add2PendingTriangles and Add2PendingTriangles2 drop degenerate triangles and pass the
 * rest through AddVertex, which reuses the output index of a vertex array already added. All
 * working state is static, so one Split call must finish before another begins.
 */
using System.Runtime.CompilerServices;
using Engine;
using Engine.MathEx;
using Engine.Utils;
using Engine.Renderer;

namespace MapGeometry;

using System;
using System.Collections.Generic;

static class GeometrySplitter
{
    /// <summary>
    /// Set by Split for the length of one call and reset to null at its end. The output lists take
    /// their starting capacity from these counts.
    /// </summary>
    static List<byte[]> inputVertices;
    static List<Int32> inputIndices;
    /// <summary>
    /// Copy of the declaration's elements that CreateVertex reads to know which bytes to blend and
    /// how.
    /// </summary>
    static VertexElement[] vertexElements;
    /// <summary>
    /// Byte offset of the first Position element inside each vertex array, or -1 when the
    /// declaration has none.
    /// </summary>
    static Int32 positionOffset;

    /// <summary>
    /// Side-one lookup from a vertex array to its output index. Arrays are compared by reference as
    /// dictionary keys, so two arrays with equal bytes still count as separate vertices; only the
    /// same array instance is merged. Cleared at the end of every Split.
    /// </summary>
    static Dictionary<byte[], Int32> uniqueVertices1 = new Dictionary<byte[], Int32>(4096);
    /// <summary>
    /// Created lazily when the first triangle is kept for this side, so these stay null when no
    /// triangle lands here. Split hands them to the caller and resets them to null.
    /// </summary>
    static List<byte[]> outputVertices1;
    static List<Int32> outputIndices1;

    /// <summary>
    /// Same role as the side-one fields above, for the second side of the plane.
    /// </summary>
    static Dictionary<byte[], Int32> uniqueVertices2 = new Dictionary<byte[], Int32>(4096);
    static List<byte[]> outputVertices2;
    static List<Int32> outputIndices2;

    /// <summary>
    /// Appends exactly one index per call and reuses the index of an array already in
    /// outputVertices. Example: adding arrays A, B, A gives vertices [A, B] and indices [0, 1, 0].
    /// </summary>
    static void AddVertex(List<byte[]> outputVertices, Dictionary<byte[], Int32> uniqueVertices, List<Int32> outputIndices, byte[] vertex)
    {
        if (!uniqueVertices.TryGetValue(vertex, out var index))
        {
            index = outputVertices.Count;
            outputVertices.Add(vertex);
            uniqueVertices.Add(vertex, index);
        }

        outputIndices.Add(index);
    }

    /// <summary>
    /// Adds a triangle to side one in the given vertex order. A triangle whose three positions are
    /// degenerate is dropped and leaves nothing in the output.
    /// </summary>
    static void Add2PendingTriangles(byte[] v1, byte[] v2, byte[] v3)
    {
        var p1 = VertexDataAccessor.ReadVec3(v1, positionOffset);
        var p2 = VertexDataAccessor.ReadVec3(v2, positionOffset);
        var p3 = VertexDataAccessor.ReadVec3(v3, positionOffset);
        if (MathUtils.IsDegenerateTriangle(p1, p2, p3))
            return;

        if (outputVertices1 is null)
            outputVertices1 = new List<byte[]>(inputVertices.Count);
        if (outputIndices1 is null)
            outputIndices1 = new List<int>(inputIndices.Count);

        AddVertex(outputVertices1, uniqueVertices1, outputIndices1, v1);
        AddVertex(outputVertices1, uniqueVertices1, outputIndices1, v2);
        AddVertex(outputVertices1, uniqueVertices1, outputIndices1, v3);
    }

    /// <summary>
    /// Side-two twin of Add2PendingTriangles; it writes to the second set of output fields.
    /// </summary>
    static void Add2PendingTriangles2(byte[] v1, byte[] v2, byte[] v3)
    {
        var p1 = VertexDataAccessor.ReadVec3(v1, positionOffset);
        var p2 = VertexDataAccessor.ReadVec3(v2, positionOffset);
        var p3 = VertexDataAccessor.ReadVec3(v3, positionOffset);
        if (MathUtils.IsDegenerateTriangle(p1, p2, p3))
            return;

        if (outputVertices2 is null)
            outputVertices2 = new List<byte[]>(inputVertices.Count);
        if (outputIndices2 is null)
            outputIndices2 = new List<int>(inputIndices.Count);

        AddVertex(outputVertices2, uniqueVertices2, outputIndices2, v1);
        AddVertex(outputVertices2, uniqueVertices2, outputIndices2, v2);
        AddVertex(outputVertices2, uniqueVertices2, outputIndices2, v3);
    }

    /// <summary>
    /// Builds a new vertex between v1 and v2 at fraction mix, element by element: mix 0 gives v1's
    /// values and mix 1 gives v2's. Bytes not covered by any element stay zero.
    /// </summary>
    static byte[] CreateVertex(byte[] v1, byte[] v2, Single mix)
    {
        var vertex = new byte[v1.Length];

        foreach (var element in vertexElements)
        {
            var offset = element.Offset;
            // Direction elements are renormalized after blending because a blend of two unit
            // vectors is shorter than unit. For example, halfway between (1,0,0) and (0,1,0) is
            // (0.5,0.5,0), whose length is about 0.71.
            var normalize = element.Semantic == VertexElementSemantic.Normal || element.Semantic == VertexElementSemantic.Tangent || element.Semantic == VertexElementSemantic.Binormal;

            switch (element.Type)
            {
                case VertexElementType.Float1:
                    {
                        var len1 = VertexDataAccessor.ReadFloat(v1, offset);
                        var len2 = VertexDataAccessor.ReadFloat(v2, offset);
                        var len = len1 + (len2 - len1) * mix;
                        VertexDataAccessor.WriteFloat(vertex, offset, len);
                    }
                    break;

                case VertexElementType.Float2:
                    {
                        var vec1 = VertexDataAccessor.ReadVec2(v1, offset);
                        var vec2 = VertexDataAccessor.ReadVec2(v2, offset);
                        var vec = vec1 + (vec2 - vec1) * mix;
                        if (normalize)
                            vec.Normalize();
                        VertexDataAccessor.WriteVec2(vertex, offset, vec);
                    }
                    break;

                case VertexElementType.Float3:
                    {
                        var vec1 = VertexDataAccessor.ReadVec3(v1, offset);
                        var vec2 = VertexDataAccessor.ReadVec3(v2, offset);
                        var vec = vec1 + (vec2 - vec1) * mix;
                        if (normalize)
                            vec.Normalize();
                        VertexDataAccessor.WriteVec3(vertex, offset, vec);
                    }
                    break;

                case VertexElementType.Float4:
                    {
                        var vec1 = VertexDataAccessor.ReadVec4(v1, offset);
                        var vec2 = VertexDataAccessor.ReadVec4(v2, offset);
                        var vec = vec1 + (vec2 - vec1) * mix;
                        // Only the direction is normalized; W keeps a tangent's handedness.
                        if (normalize)
                            vec = new Vec4(vec.ToVec3().GetNormalize(), vec.W);
                        VertexDataAccessor.WriteVec4(vertex, offset, vec);
                    }
                    break;

                case VertexElementType.Color:
                case VertexElementType.Color_ARGB:
                case VertexElementType.Color_ABGR:
                case VertexElementType.UByte4:
                    {
                        uint color1 = VertexDataAccessor.ReadUInt(v1, offset);
                        uint color2 = VertexDataAccessor.ReadUInt(v2, offset);

                        // Equal colors are copied unchanged. Otherwise each of the four bytes is
                        // blended separately. The same shifts are used for both inputs and the
                        // output, so the result does not depend on which byte holds which channel,
                        // and the same code serves every packed color layout and UByte4.
                        if (color1 != color2)
                        {
                            byte color1R = (byte)((color1 >> 16) & 0xff);
                            byte color1G = (byte)((color1 >> 8) & 0xff);
                            byte color1B = (byte)(color1 & 0xff);
                            byte color1A = (byte)((color1 >> 24) & 0xff);

                            byte color2R = (byte)((color2 >> 16) & 0xff);
                            byte color2G = (byte)((color2 >> 8) & 0xff);
                            byte color2B = (byte)(color2 & 0xff);
                            byte color2A = (byte)((color2 >> 24) & 0xff);

                            // The byte casts truncate. Channels 10 and 20 at mix 0.5 give 15, and
                            // 10 and 21 also give 15, since 15.5 is truncated.
                            byte r = (byte)(color1R + (color2R - color1R) * mix);
                            byte g = (byte)(color1G + (color2G - color1G) * mix);
                            byte b = (byte)(color1B + (color2B - color1B) * mix);
                            byte a = (byte)(color1A + (color2A - color1A) * mix);

                            color1 = ((uint)(a << 24) | (((uint)r) << 16) | (((uint)g) << 8) | b);
                        }

                        VertexDataAccessor.WriteUInt(vertex, offset, color1);
                    }
                    break;

                // Any element type not handled above is reported through Log.Fatal.
                default:
                    Log.Fatal("GeometrySplitter: CreateVertex: VertexElementSemantic.{0} converter not implemented (Type: {1})", element.Semantic.ToString(), element.Type.ToString());
                    break;
            }
        }

        return vertex;
    }

    /// <summary>
    /// Splits the triangle list with the given plane. The indices list must be non-null, and its
    /// count must be a multiple of three. The first output receives triangles whose vertices are
    /// all at or below NoSide; the second receives those at or above it. On return, an output pair
    /// is null when no non-degenerate triangle reached that side.
    /// </summary>
    public static void Split(Plane plane, VertexDeclaration vertexDeclaration, List<byte[]> vertices, List<Int32> indices, out List<byte[]> outputVertices1, out List<Int32> outputIndices1, out List<byte[]> outputVertices2, out List<Int32> outputIndices2)
    {
        inputVertices = vertices;
        inputIndices = indices;
        vertexElements = (VertexElement[])vertexDeclaration.Elements.Clone();

        positionOffset = -1;
        foreach (var element in vertexElements)
        {
            if (element.Semantic == VertexElementSemantic.Position)
            {
                positionOffset = element.Offset;
                break;
            }
        }

        if (inputIndices is null)
            Log.Fatal("GeometrySplitter: Split: indices == null.");

        //loop triangles
        {
            int i;
            // Each group of three indices selects three vertex arrays from inputVertices.
            for (i = 0; i < inputIndices.Count; i += 3)
            {
                var i0 = inputIndices[i];
                var i1 = inputIndices[i + 1];
                var i2 = inputIndices[i + 2];

                var v1 = inputVertices[i0];
                var v2 = inputVertices[i1];
                var v3 = inputVertices[i2];

                var p1 = VertexDataAccessor.ReadVec3(v1, positionOffset);
                var p2 = VertexDataAccessor.ReadVec3(v2, positionOffset);
                var p3 = VertexDataAccessor.ReadVec3(v3, positionOffset);

                var side1 = plane.GetSide(p1);
                var side2 = plane.GetSide(p2);
                var side3 = plane.GetSide(p3);

                // A triangle with every vertex on the plane matches this first test, so it goes to
                // side one only. A triangle that only touches the plane with a vertex or an edge
                // also stays whole.
                if (side1 <= Plane.Side.NoSide && side2 <= Plane.Side.NoSide && side3 <= Plane.Side.NoSide)
                {
                    //add to 1
                    Add2PendingTriangles(v1, v2, v3);
                    continue;
                }
                else if (side1 >= Plane.Side.NoSide && side2 >= Plane.Side.NoSide && side3 >= Plane.Side.NoSide)
                {
                    //add to 2
                    Add2PendingTriangles2(v1, v2, v3);
                    continue;
                }

                // From here on, at least one vertex is strictly below NoSide and one strictly
                // above. Each of the six blocks handles one vertex alone on its side. That lone
                // vertex keeps one triangle, and the other two keep a quad cut into two triangles.
                // Every new triangle follows the cyclic order of the original, so winding is kept;
                // here the outline runs v1, v2, v23, v3, v13.
                if (side1 <= Plane.Side.NoSide && side2 <= Plane.Side.NoSide && side3 > Plane.Side.NoSide)
                {
                    // mix is used as the fraction from p1 toward p3 where the plane crosses. If v1
                    // lies on the plane, the crossing point coincides with v1, so triangle (v23,
                    // v13, v1) is degenerate and Add2PendingTriangles drops it.
                    plane.LineIntersection(p1, p3, out var mix);
                    byte[] v13 = CreateVertex(v1, v3, mix);

                    plane.LineIntersection(p2, p3, out mix);
                    byte[] v23 = CreateVertex(v2, v3, mix);

                    Add2PendingTriangles(v1, v2, v23);
                    Add2PendingTriangles(v23, v13, v1);

                    Add2PendingTriangles2(v3, v13, v23);
                    continue;
                }

                // Mirror of the block above with the sides swapped: v3 alone is placed on side
                // one, and v1 and v2 are placed on side two.
                if (side1 >= Plane.Side.NoSide && side2 >= Plane.Side.NoSide && side3 < Plane.Side.NoSide)
                {
                    plane.LineIntersection(p1, p3, out var mix);
                    byte[] v13 = CreateVertex(v1, v3, mix);

                    plane.LineIntersection(p2, p3, out mix);
                    byte[] v23 = CreateVertex(v2, v3, mix);

                    Add2PendingTriangles2(v1, v2, v23);
                    Add2PendingTriangles2(v23, v13, v1);

                    Add2PendingTriangles(v3, v13, v23);
                    continue;
                }

                // Here v2 is alone above NoSide. The cuts are on edges 1-2 and 2-3, and the
                // outline runs v1, v12, v2, v23, v3.
                if (side1 <= Plane.Side.NoSide && side3 <= Plane.Side.NoSide && side2 > Plane.Side.NoSide)
                {
                    plane.LineIntersection(p1, p2, out var mix);
                    byte[] v12 = CreateVertex(v1, v2, mix);

                    plane.LineIntersection(p2, p3, out mix);
                    byte[] v23 = CreateVertex(v2, v3, mix);

                    Add2PendingTriangles(v1, v12, v23);
                    Add2PendingTriangles(v23, v3, v1);

                    Add2PendingTriangles2(v2, v23, v12);
                    continue;
                }

                if (side1 >= Plane.Side.NoSide && side3 >= Plane.Side.NoSide && side2 < Plane.Side.NoSide)
                {
                    plane.LineIntersection(p1, p2, out var mix);
                    byte[] v12 = CreateVertex(v1, v2, mix);

                    plane.LineIntersection(p2, p3, out mix);
                    byte[] v23 = CreateVertex(v2, v3, mix);

                    Add2PendingTriangles2(v1, v12, v23);
                    Add2PendingTriangles2(v23, v3, v1);

                    Add2PendingTriangles(v2, v23, v12);
                    continue;
                }

                // Here v1 is alone above NoSide. The cuts are on edges 1-2 and 1-3, and the
                // outline runs v1, v12, v2, v3, v13.
                if (side2 <= Plane.Side.NoSide && side3 <= Plane.Side.NoSide && side1 > Plane.Side.NoSide)
                {
                    plane.LineIntersection(p1, p2, out var mix);
                    byte[] v12 = CreateVertex(v1, v2, mix);

                    plane.LineIntersection(p1, p3, out mix);
                    byte[] v13 = CreateVertex(v1, v3, mix);

                    Add2PendingTriangles(v2, v3, v13);
                    Add2PendingTriangles(v13, v12, v2);

                    Add2PendingTriangles2(v1, v12, v13);
                    continue;
                }

                if (side2 >= Plane.Side.NoSide && side3 >= Plane.Side.NoSide && side1 < Plane.Side.NoSide)
                {
                    plane.LineIntersection(p1, p2, out var mix);
                    byte[] v12 = CreateVertex(v1, v2, mix);

                    plane.LineIntersection(p1, p3, out mix);
                    byte[] v13 = CreateVertex(v1, v3, mix);

                    Add2PendingTriangles2(v2, v3, v13);
                    Add2PendingTriangles2(v13, v12, v2);

                    Add2PendingTriangles(v1, v12, v13);
                    continue;
                }

                Log.Fatal("GeometrySplitter: Split: Internal error.");
            }
        }

        // Drops the references to the caller's inputs and empties both lookups, so the next call
        // starts with no merged vertices.
        inputVertices = null;
        inputIndices = null;
        vertexElements = null;

        uniqueVertices1.Clear();
        uniqueVertices2.Clear();

        // The static lists go to the caller and the fields are reset, so the next call creates
        // fresh lists instead of appending to these.
        outputVertices1 = GeometrySplitter.outputVertices1;
        outputIndices1 = GeometrySplitter.outputIndices1;
        outputVertices2 = GeometrySplitter.outputVertices2;
        outputIndices2 = GeometrySplitter.outputIndices2;

        GeometrySplitter.outputVertices1 = null;
        GeometrySplitter.outputIndices1 = null;
        GeometrySplitter.outputVertices2 = null;
        GeometrySplitter.outputIndices2 = null;
    }
}
