// Stand-in for the engine's meshes, mesh objects, skeletons and geometry buffers: byte arrays kept and handed back.
// A mesh file is a text block (written by SaveToFile or by hand); a name that can't be read as one loads nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Engine.MathEx;
using Engine.Utils;
using Engine.FileSystem;

namespace Engine.Renderer
{
	public enum VertexElementSemantic { Position, Normal, Diffuse, TextureCoordinates, Binormal, Tangent }

	public enum VertexElementType { Float1, Float2, Float3, Float4, Color, Color_ARGB, Color_ABGR, UByte4 }

	public struct VertexElement
	{
		public ushort Source;
		public int Offset;
		public VertexElementType Type;
		public VertexElementSemantic Semantic;
		public int Index;

		public int GetSizeInBytes()
		{
			return Type <= VertexElementType.Float4 ? ( (int)Type + 1 ) * 4 : 4;
		}
	}

	public class VertexDeclaration
	{
		List<VertexElement> elements = new List<VertexElement>();

		public VertexElement[] Elements { get { return elements.ToArray(); } }

		public void AddElement( ushort source, int offset, VertexElementType type, VertexElementSemantic semantic, int index )
		{
			VertexElement e = new VertexElement();
			e.Source = source;
			e.Offset = offset;
			e.Type = type;
			e.Semantic = semantic;
			e.Index = index;
			elements.Add( e );
		}

		public int FindElementBySemantic( VertexElementSemantic semantic, int index = 0 )
		{
			return elements.FindIndex( delegate( VertexElement e ) { return e.Semantic == semantic && e.Index == index; } );
		}

		public int GetVertexSizeInBytes( ushort source )
		{
			int size = 0;
			foreach( VertexElement e in elements )
				if( e.Source == source )
					size += e.GetSizeInBytes();
			return size;
		}

		public int GetMaxSource()
		{
			int max = 0;
			foreach( VertexElement e in elements )
				max = Math.Max( max, e.Source );
			return max;
		}

		internal VertexDeclaration Clone()
		{
			VertexDeclaration d = new VertexDeclaration();
			d.elements.AddRange( elements );
			return d;
		}
	}

	public class HardwareBufferManager
	{
		public static readonly HardwareBufferManager Instance = new HardwareBufferManager();

		public VertexDeclaration CreateVertexDeclaration()
		{
			return new VertexDeclaration();
		}

		public void DestroyVertexDeclaration( VertexDeclaration declaration )
		{
		}
	}

	// The data is a managed array, pinned while locked.
	public class HardwareBuffer
	{
		public enum LockOptions { Normal, Discard, ReadOnly }

		internal byte[] data;
		GCHandle handle;

		/// <summary>
		/// The options are ignored and the array keeps its bytes whatever is asked, while the
		/// engine may hand back a buffer with undefined contents for Discard.
		/// </summary>
		public IntPtr Lock( LockOptions options )
		{
			handle = GCHandle.Alloc( data, GCHandleType.Pinned );
			return handle.AddrOfPinnedObject();
		}

		public IntPtr GetUnmanagedLockPointer()
		{
			return handle.AddrOfPinnedObject();
		}

		public void Unlock()
		{
			handle.Free();
		}
	}

	public class HardwareVertexBuffer : HardwareBuffer
	{
		internal HardwareVertexBuffer( byte[] data, int vertexSize )
		{
			this.data = data;
			VertexSizeInBytes = vertexSize;
		}

		public int VertexSizeInBytes { get; private set; }
		public int VertexCount { get { return data.Length / VertexSizeInBytes; } }
	}

	public class HardwareIndexBuffer : HardwareBuffer
	{
		public enum IndexType { _16Bit, _32Bit }

		internal HardwareIndexBuffer( byte[] data, IndexType type )
		{
			this.data = data;
			Type = type;
		}

		public IndexType Type { get; private set; }
		public int IndexCount { get { return data.Length / ( Type == IndexType._32Bit ? 4 : 2 ); } }
	}

	public class VertexBufferBinding
	{
		internal Dictionary<ushort, HardwareVertexBuffer> buffers = new Dictionary<ushort, HardwareVertexBuffer>();

		public HardwareVertexBuffer GetBuffer( ushort source )
		{
			return buffers[ source ];
		}
	}

	public class VertexData
	{
		public VertexDeclaration VertexDeclaration = new VertexDeclaration();
		public VertexBufferBinding VertexBufferBinding = new VertexBufferBinding();
		public int VertexStart;
		public int VertexCount;

		// One buffer (source 0) holding the vertices in order.
		public static VertexData CreateFromList( VertexDeclaration declaration, List<byte[]> vertices )
		{
			VertexData v = new VertexData();
			v.VertexDeclaration = declaration;
			v.VertexCount = vertices.Count;
			int size = declaration.GetVertexSizeInBytes( 0 );
			byte[] data = new byte[ size * vertices.Count ];
			for( int n = 0; n < vertices.Count; n++ )
				Buffer.BlockCopy( vertices[ n ], 0, data, n * size, size );
			v.VertexBufferBinding.buffers[ 0 ] = new HardwareVertexBuffer( data, size );
			return v;
		}

		public VertexData Clone()
		{
			VertexData v = new VertexData();
			v.VertexDeclaration = VertexDeclaration.Clone();
			v.VertexStart = VertexStart;
			v.VertexCount = VertexCount;
			foreach( KeyValuePair<ushort, HardwareVertexBuffer> b in VertexBufferBinding.buffers )
				v.VertexBufferBinding.buffers[ b.Key ] = new HardwareVertexBuffer( (byte[])b.Value.data.Clone(),
					b.Value.VertexSizeInBytes );
			return v;
		}

		// The values of one three-float element; zero when there is no such element.
		internal Vec3[] ReadVec3( VertexElementSemantic semantic )
		{
			Vec3[] result = new Vec3[ VertexCount ];
			int index = VertexDeclaration.FindElementBySemantic( semantic );
			if( index == -1 )
				return result;
			VertexElement e = VertexDeclaration.Elements[ index ];
			HardwareVertexBuffer b = VertexBufferBinding.GetBuffer( e.Source );
			for( int n = 0; n < VertexCount; n++ )
			{
				int o = ( VertexStart + n ) * b.VertexSizeInBytes + e.Offset;
				result[ n ] = new Vec3( BitConverter.ToSingle( b.data, o ), BitConverter.ToSingle( b.data, o + 4 ),
					BitConverter.ToSingle( b.data, o + 8 ) );
			}
			return result;
		}
	}

	public class IndexData
	{
		public HardwareIndexBuffer IndexBuffer;
		public int IndexStart;
		public int IndexCount;

		public static IndexData CreateFromList( List<int> indices, bool use32Bit )
		{
			IndexData d = new IndexData();
			d.IndexCount = indices.Count;
			byte[] data = new byte[ indices.Count * ( use32Bit ? 4 : 2 ) ];
			for( int n = 0; n < indices.Count; n++ )
			{
				if( use32Bit )
					Buffer.BlockCopy( BitConverter.GetBytes( indices[ n ] ), 0, data, n * 4, 4 );
				else
					Buffer.BlockCopy( BitConverter.GetBytes( (ushort)indices[ n ] ), 0, data, n * 2, 2 );
			}
			d.IndexBuffer = new HardwareIndexBuffer( data, use32Bit ? HardwareIndexBuffer.IndexType._32Bit :
				HardwareIndexBuffer.IndexType._16Bit );
			return d;
		}

		public IndexData Clone()
		{
			IndexData d = new IndexData();
			d.IndexStart = IndexStart;
			d.IndexCount = IndexCount;
			d.IndexBuffer = new HardwareIndexBuffer( (byte[])IndexBuffer.data.Clone(), IndexBuffer.Type );
			return d;
		}

		internal int[] ToArray()
		{
			int[] result = new int[ IndexCount ];
			bool is32 = IndexBuffer.Type == HardwareIndexBuffer.IndexType._32Bit;
			for( int n = 0; n < IndexCount; n++ )
			{
				int i = IndexStart + n;
				result[ n ] = is32 ? BitConverter.ToInt32( IndexBuffer.data, i * 4 ) : BitConverter.ToUInt16( IndexBuffer.data, i * 2 );
			}
			return result;
		}
	}

	public class SubMesh
	{
		internal SubMesh( Mesh parent )
		{
			Parent = parent;
		}

		public Mesh Parent { get; private set; }
		public int ParentIndex { get { return Array.IndexOf( Parent.SubMeshes, this ); } }
		public string MaterialName { get; set; } = "";
		public bool UseSharedVertices { get; set; }
		public VertexData VertexData { get; set; }
		public IndexData IndexData { get; set; }
		public int UnwrappedTexCoordIndex { get; set; } = -1;
		public bool AllowCollision { get; set; } = true;

		VertexData GetVertexData()
		{
			return UseSharedVertices ? Parent.SharedVertexData : VertexData;
		}

		public void GetSomeGeometry( ref Vec3[] positions, ref Vec3[] normals, ref int[] indices )
		{
			positions = GetVertexData().ReadVec3( VertexElementSemantic.Position );
			normals = GetVertexData().ReadVec3( VertexElementSemantic.Normal );
			indices = IndexData.ToArray();
		}
	}

	public class Mesh
	{
		SubMesh[] subMeshes = new SubMesh[ 0 ];
		internal List<Bone> bones = new List<Bone>();
		internal bool loaded;

		internal Mesh( string name )
		{
			Name = name;
		}

		public string Name { get; private set; }
		public SubMesh[] SubMeshes { get { return subMeshes; } }
		public VertexData SharedVertexData { get; set; }
		public Bounds Bounds { get; private set; }
		public float BoundingSphereRadius { get; private set; }

		public SubMesh CreateSubMesh()
		{
			Array.Resize( ref subMeshes, subMeshes.Length + 1 );
			subMeshes[ subMeshes.Length - 1 ] = new SubMesh( this );
			return subMeshes[ subMeshes.Length - 1 ];
		}

		public void SetBoundsAndRadius( Bounds bounds, float radius )
		{
			Bounds = bounds;
			BoundingSphereRadius = radius;
		}

		/// <summary>
		/// Always IntPtr.Zero in this stub; the engine returns the mesh's built edge list data.
		/// </summary>
		public IntPtr _GetEdgeListData()
		{
			return IntPtr.Zero;
		}

		// The triangles of all sub-meshes in one list.
		public void GetSomeGeometry( ref List<Vec3> positions, ref List<int> indices )
		{
			positions.Clear();
			indices.Clear();
			foreach( SubMesh subMesh in subMeshes )
			{
				Vec3[] p = null, n = null;
				int[] i = null;
				subMesh.GetSomeGeometry( ref p, ref n, ref i );
				int start = positions.Count;
				positions.AddRange( p );
				foreach( int index in i )
					indices.Add( start + index );
			}
		}

		// A 1x1x1 box around the origin: position, normal and texture coordinates per vertex.
		internal void AddBoxSubMesh( string materialName )
		{
			SubMesh subMesh = CreateSubMesh();
			subMesh.MaterialName = materialName;
			VertexDeclaration declaration = new VertexDeclaration();
			declaration.AddElement( 0, 0, VertexElementType.Float3, VertexElementSemantic.Position, 0 );
			declaration.AddElement( 0, 12, VertexElementType.Float3, VertexElementSemantic.Normal, 0 );
			declaration.AddElement( 0, 24, VertexElementType.Float2, VertexElementSemantic.TextureCoordinates, 0 );
			List<byte[]> vertices = new List<byte[]>();
			List<int> indices = new List<int>();
			for( int face = 0; face < 6; face++ )
			{
				Vec3 normal = Vec3.Zero;
				normal[ face / 2 ] = face % 2 == 0 ? 1 : -1;
				Vec3 u = Vec3.Zero, v = Vec3.Zero;
				u[ ( face / 2 + 1 ) % 3 ] = 1;
				v = Vec3.Cross( normal, u );
				for( int corner = 0; corner < 4; corner++ )
				{
					float cu = corner == 1 || corner == 2 ? .5f : -.5f, cv = corner >= 2 ? .5f : -.5f;
					Vec3 p = normal * .5f + u * cu + v * cv;
					float[] values = { p.X, p.Y, p.Z, normal.X, normal.Y, normal.Z, cu + .5f, cv + .5f };
					byte[] vertex = new byte[ 32 ];
					Buffer.BlockCopy( values, 0, vertex, 0, 32 );
					vertices.Add( vertex );
				}
				int b = face * 4;
				indices.AddRange( new int[] { b, b + 1, b + 2, b, b + 2, b + 3 } );
			}
			subMesh.VertexData = VertexData.CreateFromList( declaration, vertices );
			subMesh.IndexData = IndexData.CreateFromList( indices, false );
		}

		// Bounds of all the sub-meshes' vertices.
		internal void UpdateBounds()
		{
			List<Vec3> positions = new List<Vec3>();
			List<int> indices = new List<int>();
			GetSomeGeometry( ref positions, ref indices );
			Bounds bounds = Bounds.Cleared;
			foreach( Vec3 p in positions )
				bounds.Add( p );
			SetBoundsAndRadius( bounds, bounds.GetRadius() );
		}

		public void Dispose()
		{
			MeshManager.Instance.meshes.Remove( Name );
		}
	}

	public class MeshManager
	{
		public static readonly MeshManager Instance = new MeshManager();

		internal Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>( StringComparer.OrdinalIgnoreCase );
		int uniqueCounter;

		/// <summary>
		/// A mesh file is a text block: "subMesh" blocks (material, unwrappedTexCoordIndex,
		/// allowCollision, "element" blocks, vertexSize, vertices and indices as base64) and "bone"
		/// blocks (name, parent, position, rotation). A sub-mesh without vertices, or a file
		/// without sub-meshes, gets the 1x1x1 box geometry; a file that can't be read is null.
		/// </summary>
		public Mesh Load( string name )
		{
			if( string.IsNullOrEmpty( name ) )
				return null;
			Mesh mesh;
			if( meshes.TryGetValue( name, out mesh ) )
				return mesh;
			string error;
			// Only this stub's text block format is read, not the engine's own binary mesh files.
			TextBlock block = TextBlockUtils.LoadFromVirtualFile( name, out error );
			if( block == null )
				return null;
			mesh = new Mesh( name );
			mesh.loaded = true;
			foreach( TextBlock child in block.Children )
			{
				if( child.Name == "bone" )
				{
					Bone parent = mesh.bones.Find( delegate( Bone b ) { return b.Name == child.GetAttribute( "parent" ); } );
					mesh.bones.Add( new Bone( child.GetAttribute( "name" ), parent,
						Vec3.Parse( child.GetAttribute( "position", "0 0 0" ) ),
						Quat.Parse( child.GetAttribute( "rotation", "0 0 0 1" ) ) ) );
				}
				if( child.Name == "subMesh" && !child.IsAttributeExist( "vertices" ) )
					mesh.AddBoxSubMesh( child.GetAttribute( "material" ) );
				else if( child.Name == "subMesh" )
					ReadSubMesh( mesh.CreateSubMesh(), child );
			}
			if( mesh.SubMeshes.Length == 0 )
				mesh.AddBoxSubMesh( "" );
			mesh.UpdateBounds();
			if( block.IsAttributeExist( "bounds" ) )
				mesh.SetBoundsAndRadius( Bounds.Parse( block.GetAttribute( "bounds" ) ), mesh.BoundingSphereRadius );
			meshes[ name ] = mesh;
			return mesh;
		}

		static void ReadSubMesh( SubMesh subMesh, TextBlock block )
		{
			subMesh.MaterialName = block.GetAttribute( "material" );
			subMesh.UnwrappedTexCoordIndex = int.Parse( block.GetAttribute( "unwrappedTexCoordIndex", "-1" ) );
			subMesh.AllowCollision = bool.Parse( block.GetAttribute( "allowCollision", "True" ) );
			VertexData data = new VertexData();
			foreach( TextBlock e in block.Children )
			{
				data.VertexDeclaration.AddElement( 0, int.Parse( e.GetAttribute( "offset" ) ),
					(VertexElementType)Enum.Parse( typeof( VertexElementType ), e.GetAttribute( "type" ) ),
					(VertexElementSemantic)Enum.Parse( typeof( VertexElementSemantic ), e.GetAttribute( "semantic" ) ),
					int.Parse( e.GetAttribute( "index", "0" ) ) );
			}
			int vertexSize = int.Parse( block.GetAttribute( "vertexSize" ) );
			byte[] vertices = Convert.FromBase64String( block.GetAttribute( "vertices" ) );
			data.VertexCount = vertices.Length / vertexSize;
			data.VertexBufferBinding.buffers[ 0 ] = new HardwareVertexBuffer( vertices, vertexSize );
			subMesh.VertexData = data;
			byte[] indices = Convert.FromBase64String( block.GetAttribute( "indices" ) );
			subMesh.IndexData = new IndexData();
			subMesh.IndexData.IndexBuffer = new HardwareIndexBuffer( indices, HardwareIndexBuffer.IndexType._32Bit );
			subMesh.IndexData.IndexCount = indices.Length / 4;
		}

		// Writes the sub-meshes' geometry (stream 0) in the text block format Load reads.
		public bool SaveToFile( Mesh mesh, string realFileName )
		{
			TextBlock block = new TextBlock();
			block.SetAttribute( "bounds", mesh.Bounds.ToString() );
			foreach( SubMesh subMesh in mesh.SubMeshes )
			{
				TextBlock child = block.AddChild( "subMesh" );
				child.SetAttribute( "material", subMesh.MaterialName );
				child.SetAttribute( "unwrappedTexCoordIndex", subMesh.UnwrappedTexCoordIndex.ToString() );
				child.SetAttribute( "allowCollision", subMesh.AllowCollision.ToString() );
				VertexData data = subMesh.UseSharedVertices ? mesh.SharedVertexData : subMesh.VertexData;
				foreach( VertexElement e in data.VertexDeclaration.Elements )
				{
					TextBlock element = child.AddChild( "element" );
					element.SetAttribute( "offset", e.Offset.ToString() );
					element.SetAttribute( "type", e.Type.ToString() );
					element.SetAttribute( "semantic", e.Semantic.ToString() );
					element.SetAttribute( "index", e.Index.ToString() );
				}
				HardwareVertexBuffer buffer = data.VertexBufferBinding.GetBuffer( 0 );
				child.SetAttribute( "vertexSize", buffer.VertexSizeInBytes.ToString() );
				child.SetAttribute( "vertices", Convert.ToBase64String( buffer.data, data.VertexStart * buffer.VertexSizeInBytes,
					data.VertexCount * buffer.VertexSizeInBytes ) );
				int[] indices = subMesh.IndexData.ToArray();
				byte[] bytes = new byte[ indices.Length * 4 ];
				Buffer.BlockCopy( indices, 0, bytes, 0, bytes.Length );
				child.SetAttribute( "indices", Convert.ToBase64String( bytes ) );
			}
			File.WriteAllText( realFileName, block.DumpToString() );
			return true;
		}

		public Mesh CreateManual( string name )
		{
			Mesh mesh = new Mesh( name );
			meshes[ name ] = mesh;
			return mesh;
		}

		// A box standing in for the curved plane.
		public Mesh CreateCurvedIllusionPlane( string name, Plane plane, Vec2 size, float curvature, Vec2i segments,
			bool normals, int texCoordSetCount, Vec2 tile, Vec3 upVector, Quat orientation, int ySegmentsToKeep )
		{
			// Every argument but the name is ignored here, while the engine builds the curved
			// plane from the plane, size, curvature, segments and texture settings.
			Mesh mesh = CreateManual( name );
			mesh.AddBoxSubMesh( "" );
			mesh.UpdateBounds();
			return mesh;
		}

		public string GetUniqueName( string prefix )
		{
			string name;
			do
				name = prefix + ( uniqueCounter++ ).ToString();
			while( meshes.ContainsKey( name ) );
			return name;
		}

		public void _DisposeIfLoaded( string name )
		{
			meshes.Remove( name );
		}

		public void DisposeLoadedMeshes()
		{
			foreach( Mesh mesh in new List<Mesh>( meshes.Values ) )
				if( mesh.loaded )
					mesh.Dispose();
		}
	}

	public class Bone
	{
		internal Bone( string name, Bone parent, Vec3 position, Quat rotation )
		{
			Name = name;
			Parent = parent;
			Position = position;
			Rotation = rotation;
		}

		public string Name { get; private set; }
		public Bone Parent { get; private set; }
		// Relative to the parent bone.
		public Vec3 Position { get; set; }
		public Quat Rotation { get; set; }
		public bool ManuallyControlled { get; set; }

		public Vec3 GetDerivedPosition()
		{
			return Parent == null ? Position : Parent.GetDerivedPosition() + Parent.GetDerivedRotation() * Position;
		}

		public Quat GetDerivedRotation()
		{
			return Parent == null ? Rotation : Parent.GetDerivedRotation() * Rotation;
		}
	}

	// The bones of one mesh object, copied from its mesh.
	public class Skeleton
	{
		List<Bone> bones = new List<Bone>();

		internal Skeleton( List<Bone> source )
		{
			foreach( Bone b in source )
				bones.Add( new Bone( b.Name, b.Parent != null ? GetBone( b.Parent.Name ) : null, b.Position, b.Rotation ) );
		}

		public IList<Bone> Bones { get { return bones.AsReadOnly(); } }
		public IList<Bone> RootBones { get { return bones.FindAll( delegate( Bone b ) { return b.Parent == null; } ); } }

		public Bone GetBone( string name )
		{
			return bones.Find( delegate( Bone b ) { return b.Name == name; } );
		}
	}

	public class MeshObject : MovableObject
	{
		public class SubObject
		{
			internal SubObject( MeshObject parent, string materialName )
			{
				Parent = parent;
				MaterialName = materialName;
			}

			public MeshObject Parent { get; private set; }
			public string MaterialName { get; set; }
			public bool AllowFrustumGlobalClipPlanes { get; set; } = true;
			public Texture Lightmap { get; private set; }
			public Vec4 LightmapTexCoordTransform { get; private set; }

			public void SetLightmap( Texture lightmap, Vec4 texCoordTransform )
			{
				Lightmap = lightmap;
				LightmapTexCoordTransform = texCoordTransform;
			}
		}

		public class ManualLodMeshObject
		{
			public SubObject[] SubObjects { get; } = new SubObject[ 0 ];
		}

		internal MeshObject( Mesh mesh ) : base( MovableTypes.MeshObject )
		{
			Mesh = mesh;
			SubObjects = Array.ConvertAll( mesh.SubMeshes, delegate( SubMesh s ) { return new SubObject( this, s.MaterialName ); } );
			if( mesh.bones.Count != 0 )
				Skeleton = new Skeleton( mesh.bones );
		}

		public Mesh Mesh { get; private set; }
		public SubObject[] SubObjects { get; private set; }
		/// <summary>
		/// Always empty in this stub; the engine fills it from the mesh's manual LOD levels.
		/// </summary>
		public ManualLodMeshObject[] ManualLodLevels { get; } = new ManualLodMeshObject[ 0 ];
		public Skeleton Skeleton { get; private set; }
		public object UserData { get; set; }
		public bool ThisIsSkyGeometry { get; set; }

		internal override Bounds LocalBounds
		{
			get { return Mesh.Bounds; }
		}

		public void SetMaterialNameForAllSubObjects( string materialName )
		{
			foreach( SubObject subObject in SubObjects )
				subObject.MaterialName = materialName;
		}

		// Bones are posed only by code, so there is no animation to apply.
		public void _UpdateAnimation( bool force )
		{
		}
	}

	public class AnimationTree
	{
		internal AnimationTree( string name, MeshObject meshObject, bool looping )
		{
			Name = name;
			MeshObject = meshObject;
			Looping = looping;
		}

		public string Name { get; private set; }
		public MeshObject MeshObject { get; private set; }
		public bool Looping { get; private set; }
		public float Time { get; private set; }

		public void DoTick( float delta )
		{
			Time += delta;
		}

		/// <summary>
		/// Does nothing in this stub, so the skeleton's bones are never posed by the tree; the
		/// engine applies the tree's animation states to the mesh object here.
		/// </summary>
		public void UpdateMeshObjectAnimationStates( float delta )
		{
		}

		/// <summary>
		/// Does nothing in this stub; the engine stops the animation states it is playing.
		/// </summary>
		public void StopAllAnimationStates()
		{
		}
	}

	public class AnimationTreeManager
	{
		public static readonly AnimationTreeManager Instance = new AnimationTreeManager();

		public AnimationTree LoadForMeshObject( string name, MeshObject meshObject, bool looping )
		{
			// No file is read and nothing is cached, so each call gives a new tree whatever the
			// name, where the engine loads the tree's definition by its name.
			return new AnimationTree( name, meshObject, looping );
		}
	}
}
