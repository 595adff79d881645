/*
 * Cuts a static mesh into axis-aligned tiles of a given size. SplitStaticMesh copies the hardware
 * vertex and index buffers into per-vertex byte arrays and an int list, merging several vertex
 * streams into one interleaved layout when needed. It then applies the extra position, rotation
 * and scale and measures the bounds. SplitMesh places planes at multiples of the tile size across
 * those bounds and passes every piece through GeometrySplitter.Split once per plane.
 * CreateMeshFromData turns each final piece into new vertex and index data with its own bounds,
 * which are returned as TileItem objects.
 */
using System.Runtime.CompilerServices;

namespace MapGeometry;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Engine;
using Engine.MathEx;
using Engine.Utils;
using Engine.Renderer;

static class MapGeometryMeshSplitter
{
    #region TileItem

    /// <summary>
    /// One output tile: its vertex data, its index data and the bounds of its vertex positions.
    /// </summary>
    public class TileItem
    {
        VertexData vertexData;
        IndexData indexData;
        Bounds bounds;

        internal TileItem( VertexData vertexData, IndexData indexData, Bounds bounds )
        {
            this.vertexData = vertexData;
            this.indexData = indexData;
            this.bounds = bounds;
        }

        public VertexData VertexData { get { return vertexData; } }
        public IndexData IndexData { get { return indexData; } }
        public Bounds Bounds { get { return bounds; } }
    }

    #endregion

    /// <summary>
    /// One piece of geometry between split passes: its vertex arrays and its triangle indices.
    /// </summary>
    class SplitData
    {
        public List<byte[]> vertices;
        public List<int> indices;

        public SplitData( List<byte[]> vertices, List<int> indices )
        {
            this.vertices = vertices;
            this.indices = indices;
        }
    }

    static void SplitMesh( VertexDeclaration vertexDeclaration, List<byte[]> vertices, List<int> indices, Bounds bounds, Vec3 tileSize, List<TileItem> outputTiles )
    {
        //create planes for split
        List<Plane> splitPlanes = new List<Plane>( 16 );
        // Axes whose bounds extent is smaller than the tile size get no planes.
        for ( int axis = 0; axis < 3; axis++ )
        {
            var bbSize = bounds.GetSize();
            if ( bbSize[ axis ] >= tileSize[ axis ] )
            {
                var normal = new Vec3( axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0 );

                var min = bounds.Minimum;
                // The integer cast truncates toward zero, and the range is then widened by one
                // step on each side, so the planes reach past the bounds. With tile 10, min 5
                // gives 0 then -1, and max 25 gives 2 then 3, so planes sit at -10, 0, 10, 20 and
                // 30. A min of -25 gives -2 then -3, which adds a plane at -30.
                var boundsMin = (int)( min[ axis ] / tileSize[ axis ] );
                if ( boundsMin <= 0 )
                    boundsMin--;

                var boundsMax = (int)( bounds.Maximum[ axis ] / tileSize[ axis ] );
                if ( boundsMax >= 0 )
                    boundsMax++;

                // Every integer in the range yields one plane. Planes outside the geometry leave
                // each piece whole on one side.
                for ( int index = boundsMin; index <= boundsMax; index++ )
                {
                    var distance = index * tileSize[ axis ];
                    var plane = new Plane( normal, distance );
                    splitPlanes.Add( plane );
                }
            }
        }

        //split vertices and indices to tiles
        List<SplitData> splitData = new List<SplitData>();
        splitData.Add( new SplitData( vertices, indices ) );
        // Each plane is applied to every piece produced so far, so the piece count can at most
        // double per plane. A side that received no triangle comes back null and is skipped, so a
        // plane that misses a piece leaves it as a single piece.
        foreach ( var plane in splitPlanes )
        {
            var newSplitData = new List<SplitData>( splitData.Count );

            foreach ( var data in splitData )
            {
                GeometrySplitter.Split( plane, vertexDeclaration, data.vertices, data.indices, out var newVertices1, out var newIndices1, out var newVertices2, out var newIndices2 );

                if ( newVertices1 != null )
                    newSplitData.Add( new SplitData( newVertices1, newIndices1 ) );
                if ( newVertices2 != null )
                    newSplitData.Add( new SplitData( newVertices2, newIndices2 ) );
            }

            splitData = newSplitData;
        }

        //create new meshes

        foreach ( var data in splitData )
        {
            CreateMeshFromData( vertexDeclaration, data.vertices, data.indices, outputTiles );
        }
    }

    /// <summary>
    /// Builds vertex and index data and bounds for one piece. Pieces from GeometrySplitter.Split
    /// always hold at least one triangle, because its lists are created only when a triangle is
    /// kept; only input passed through with no planes can reach these asserts empty.
    /// </summary>
    static void CreateMeshFromData( VertexDeclaration vertexDeclaration, List<byte[]> vertices, List<int> indices, List<TileItem> outputTiles )
    {
        Trace.Assert( vertices.Count != 0 );
        Trace.Assert( indices.Count != 0 );

        //create vertices/indices
        var vertexData = VertexData.CreateFromList( vertexDeclaration, vertices );

        var indexData = IndexData.CreateFromList( indices, true );

        //create bounds
        var bounds = Bounds.Cleared;
        // FindElementBySemantic returns an element index, which is used here to look up that
        // element's byte offset.
        var posOffset = vertexDeclaration.FindElementBySemantic( VertexElementSemantic.Position );
        var posElementOffset = vertexDeclaration.Elements[ posOffset ].Offset;
        foreach ( var vertex in vertices )
        {
            var position = VertexDataAccessor.ReadVec3( vertex, posElementOffset );
            bounds.Add( position );
        }

        outputTiles.Add( new TileItem( vertexData, indexData, bounds ) );
    }

    /// <summary>
    /// Reads the mesh, applies the extra transform and splits the result into tiles of tileSize.
    /// Vertex data and index data must start at zero; any other start is reported through
    /// Log.Fatal.
    /// </summary>
    public static unsafe List<TileItem> SplitStaticMesh( VertexData vertexData, IndexData indexData, Vec3 positionAdd, Quat rotationAdd, Vec3 scaleAdd, Vec3 tileSize )
    {
        // Set when a single-stream declaration is built below; that declaration is destroyed once
        // splitting is done.
        var generateVertexDeclarationCopy = false;

        List<byte[]> inputVertices = null;
        List<int> inputIndices = null;

        //read vertex buffer

        if ( vertexData.VertexStart != 0 )
            Log.Fatal( "MapGeometryMeshSplitter: SplitStaticMesh: vertexData.VertexStart != 0. It is not supported." );

        VertexDeclaration vertexDeclaration = vertexData.VertexDeclaration;
        var numVertices = vertexData.VertexCount;

        inputVertices = new List<byte[]>( numVertices );

        // A highest source of 0 means every element lives in stream 0. Each vertex is then one
        // contiguous run of vertexSize bytes, copied as is.
        if ( vertexDeclaration.GetMaxSource() == 0 )
        {
            //just one buffer

            var vertexSize = vertexDeclaration.GetVertexSizeInBytes( 0 );

            var hardwareVertexBuffer = vertexData.VertexBufferBinding.GetBuffer( 0 );
            hardwareVertexBuffer.Lock( HardwareBuffer.LockOptions.ReadOnly );
            var vertexPointer = (byte*)hardwareVertexBuffer.GetUnmanagedLockPointer();

            for ( int i = 0; i < numVertices; i++ )
            {
                var buffer = new byte[ vertexSize ];
                Marshal.Copy( (IntPtr)vertexPointer, buffer, 0, vertexSize );
                inputVertices.Add( buffer );

                vertexPointer += vertexSize;
            }

            hardwareVertexBuffer.Unlock();
        }
        else
        {
            //not one buffer, then before work need to convert to one vertex buffer

            int totalSize = 0;
            // With several streams, totalSize adds up the per-source vertex sizes. The new
            // declaration places every element in source 0 at packed offsets, in the original
            // element order.
            for ( ushort i = 0; i <= vertexDeclaration.GetMaxSource(); i++ )
                totalSize += vertexDeclaration.GetVertexSizeInBytes( i );

            generateVertexDeclarationCopy = true;

            vertexDeclaration = HardwareBufferManager.Instance.CreateVertexDeclaration();
            int offset = 0;
            foreach ( var i in vertexData.VertexDeclaration.Elements )
            {
                vertexDeclaration.AddElement( 0, offset, i.Type, i.Semantic, i.Index );
                offset += i.GetSizeInBytes();
            }

            for ( int i = 0; i < numVertices; i++ )
                inputVertices.Add( new byte[ totalSize ] );

            // Index i names the same element in both declarations, because the new declaration was
            // built in the same order. For each element, its bytes are copied from every vertex of
            // its source stream, stepping by that stream's vertex size, into the packed slot of
            // each vertex array.
            for ( int i = 0; i < vertexData.VertexDeclaration.Elements.Length; i++ )
            {
                var element = vertexData.VertexDeclaration.Elements[ i ];

                var srcVertexBuffer = vertexData.VertexBufferBinding.GetBuffer( element.Source );
                srcVertexBuffer.Lock( HardwareBuffer.LockOptions.ReadOnly );

                //calc source vertex size
                int sourceVertexSize = vertexData.VertexDeclaration.GetVertexSizeInBytes( element.Source );
                int srcElementSize = element.GetSizeInBytes();

                int destOffset = vertexDeclaration.Elements[ i ].Offset;

                var vertexPointer = (byte*)srcVertexBuffer.GetUnmanagedLockPointer();
                vertexPointer += element.Offset;

                for ( int j = 0; j < numVertices; j++ )
                {
                    var bufferData = inputVertices[ j ];
                    Marshal.Copy( (IntPtr)vertexPointer, bufferData, destOffset, srcElementSize );
                    vertexPointer += sourceVertexSize;
                }

                srcVertexBuffer.Unlock();
            }
        }

        //read index buffer
        if ( indexData.IndexBuffer != null )
        {
            // Without an index buffer, inputIndices stays null, and GeometrySplitter.Split treats
            // null indices as fatal.
            var hardwareIndexBuffer = indexData.IndexBuffer;
            hardwareIndexBuffer.Lock( HardwareBuffer.LockOptions.ReadOnly );

            if ( indexData.IndexStart != 0 )
                Log.Fatal( "MapGeometryMeshSplitter: SplitStaticMesh: indexData.IndexStart != 0. It is not supported." );

            if ( indexData.IndexBuffer.Type == HardwareIndexBuffer.IndexType._32Bit )
            {
                var managed = new Int32[ hardwareIndexBuffer.IndexCount ];
                Marshal.Copy( hardwareIndexBuffer.GetUnmanagedLockPointer(), managed, 0, managed.Length );

                inputIndices = new List<int>( managed );
            }
            else
            {
                // 16-bit indices are read as Int16 and cast through UInt16 so that values above
                // 32767 stay positive: a stored 0xFFFF reads as -1 and becomes 65535.
                var managed = new Int16[ hardwareIndexBuffer.IndexCount ];
                Marshal.Copy( hardwareIndexBuffer.GetUnmanagedLockPointer(), managed, 0, managed.Length );

                inputIndices = new List<int>( managed.Length );
                for ( int i = 0; i < managed.Length; i++ )
                    inputIndices.Add( (UInt16)managed[ i ] );
            }

            hardwareIndexBuffer.Unlock();
        }

        //transform index/vertex buffers
        if ( positionAdd != Vec3.Zero || rotationAdd != Quat.Identity || scaleAdd != new Vec3( 1, 1, 1 ) )
        {
            // Rotation times scale, followed by translation; this matrix is used for positions
            // only.
            var mat = new Mat4( rotationAdd.ToMat3() * Mat3.FromScale( scaleAdd ), positionAdd );

            foreach ( var vertex in inputVertices )
            {
                foreach ( var element in vertexDeclaration.Elements )
                {
                    // Only Float3 elements are transformed. Positions take the full matrix.
                    // Normals, tangents and binormals take the rotation alone and are then
                    // renormalized, so scale and translation do not change them.
                    if ( element.Semantic == VertexElementSemantic.Position || element.Semantic == VertexElementSemantic.Normal || element.Semantic == VertexElementSemantic.Tangent || element.Semantic == VertexElementSemantic.Binormal )
                    {
                        if ( element.Type == VertexElementType.Float3 )
                        {
                            var ptr = vertex;
                            var offset = element.Offset;

                            var vec = VertexDataAccessor.ReadVec3( ptr, offset );

                            if ( element.Semantic == VertexElementSemantic.Normal || element.Semantic == VertexElementSemantic.Tangent || element.Semantic == VertexElementSemantic.Binormal )
                            {
                                vec *= rotationAdd;
                                vec.Normalize();
                            }
                            else
                                vec *= mat;

                            VertexDataAccessor.WriteVec3( ptr, offset, vec );
                        }
                    }
                }
            }
        }

        //split
        List<TileItem> tiles = new List<TileItem>( 64 );
        {
            //get bounds
            var bounds = Bounds.Cleared;
            {
                // The bounds come from the transformed positions and are enlarged by 0.1 before
                // they are used to pick the split planes.
                var posOffset = vertexDeclaration.FindElementBySemantic( VertexElementSemantic.Position );
                var posElementOffset = vertexDeclaration.Elements[ posOffset ].Offset;

                foreach ( var vertex in inputVertices )
                {
                    var position = VertexDataAccessor.ReadVec3( vertex, posElementOffset );
                    bounds.Add( position );
                }

                bounds.Expand( .1f );
            }

            //split mesh
            SplitMesh( vertexDeclaration, inputVertices, inputIndices, bounds, tileSize, tiles );

            // The declaration built for merged streams is destroyed only after SplitMesh has
            // created all tile data from it.
            if ( generateVertexDeclarationCopy )
                HardwareBufferManager.Instance.DestroyVertexDeclaration( vertexDeclaration );
        }

        return tiles;
    }
}
