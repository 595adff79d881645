using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.PhysicsSystem;
using Engine.FileSystem;
using Engine.Utils;
using Engine.Renderer;

namespace Engine.MapSystem
{
	/// <summary>
	/// Defines a static mesh in a map.
	/// </summary>
	public class StaticMesh : MapObject
	{
		/// <summary>
		/// Holds all mesh state. The properties below read and write through it, so it must exist
		/// before any property is set.
		/// </summary>
		internal Map.StaticMeshItem meshItem;

		//

		[TypeField]
		StaticMeshType _type = null;

		//

		/// <summary>
		/// For internal use.
		/// </summary>
		public StaticMesh()
		{
			meshItem = new Map.StaticMeshItem( this );
		}

		/// <summary>
		/// Gets the entity type.
		/// </summary>
		public new StaticMeshType Type
		{
			get { return _type; }
		}

		/// <summary>
		/// Gets or sets the mesh to use as entity's geometry.
		/// </summary>
		[Editor( typeof( EditorMeshUITypeEditor ), typeof( UITypeEditor ) )]
		public string MeshName
		{
			get { return meshItem.MeshName; }
			set
			{
				if( !EntitySystemWorld.Instance.IsEditor() && IsPostCreated )
					Log.Fatal( "StaticMesh: Property \"MeshName\" cannot be changed in simulation." );

				// Null is stored as an empty string, so the comparison below and the saved value
				// see a single empty form.
				if( value == null )
					value = "";
				if( meshItem.MeshName == value )
					return;
				meshItem.MeshName = value;

				// Re-applies the current transform so that OnSetTransform rebuilds the render
				// objects and the collision body for the new mesh.
				SetTransform( Position, Rotation, Scale );
			}
		}

		/// <summary>
		/// Occurs when set new position, rotation or scale.
		/// </summary>
		protected override void OnSetTransform( ref Vec3 pos, ref Quat rot, ref Vec3 scl )
		{
			base.OnSetTransform( ref pos, ref rot, ref scl );

			if( !EntitySystemWorld.Instance.IsEditor() && IsPostCreated )
				Log.Fatal( "StaticMesh: Position, Rotation or Scale of object cannot be changed in simulation." );

			// Cached split tiles hold world-space geometry of the old transform and mesh, so they
			// are dropped before a new transform is applied to a created item. The tiles that the
			// map's cache gave the item while it loads belong to this same transform.
			if( meshItem.Created )
				meshItem.ClearCacheTiles();
			meshItem.SetTransform( pos, rot, scl );
			// Nothing is rebuilt before the item is attached to the map or while the object is
			// excluded from the world in the editor.
			if( meshItem.Created && !IsEditorExcludedFromWorld() )
			{
				meshItem.CreateStaticMeshObjects( deserialization );
				// During deserialization only the render objects are created here. The collision
				// body is not built on this path.
				if( !deserialization )
					meshItem.UpdateCollisionBody();
			}
		}

		/// <summary>
		/// Gets or sets the specified value indicating whether to create collision body.
		/// </summary>
		[DefaultValue( true )]
		public bool Collision
		{
			get { return meshItem.Collision; }
			set
			{
				if( !EntitySystemWorld.Instance.IsEditor() && IsPostCreated )
					Log.Fatal( "StaticMesh: Property \"Collision\" cannot be changed in simulation." );

				if( meshItem.Collision == value )
					return;
				meshItem.Collision = value;

				// Only the collision body is rebuilt. The render objects do not depend on this
				// flag.
				if( meshItem.Created && !deserialization )
					meshItem.UpdateCollisionBody();
			}
		}

		/// <summary>
		/// Gets or sets the name of collision material for that geometry.
		/// </summary>
		[DefaultValue( "Default" )]
		[Editor( typeof( Engine.PhysicsSystem.PhysicsWorld.MaterialNameEditor ), typeof( UITypeEditor ) )]
		public string CollisionMaterialName
		{
			get { return meshItem.CollisionMaterialName; }
			set
			{
				// Unlike MeshName, this setter has no simulation guard and triggers no rebuild.
				// The value takes effect the next time the collision body is created.
				meshItem.CollisionMaterialName = value;
			}
		}

		/// <summary>
		/// Gets or sets the mesh name to use as geometry for collision body. 
		/// Also to this mesh can links the collision shapes.
		/// If the value is null or empty, then will be used a graphical mesh for collision body.
		/// </summary>
		[DefaultValue( "" )]
		[Editor( typeof( EditorMeshUITypeEditor ), typeof( UITypeEditor ) )]
		public string CollisionSpecialMeshName
		{
			get { return meshItem.CollisionSpecialMeshName; }
			set
			{
				if( !EntitySystemWorld.Instance.IsEditor() && IsPostCreated )
					Log.Fatal( "StaticMesh: Property \"CollisionSpecialMeshName\" cannot be changed in simulation." );

				if( meshItem.CollisionSpecialMeshName == value )
					return;
				meshItem.CollisionSpecialMeshName = value;

				if( meshItem.Created && !deserialization )
					meshItem.UpdateCollisionBody();
			}
		}

		/// <summary>
		/// Gets or sets the value of render queue group. 
		/// </summary>
		[DefaultValue( RenderQueueGroups.Main )]
		public RenderQueueGroups RenderQueueGroup
		{
			get { return meshItem.RenderQueueGroup; }
			set
			{
				// Has no simulation guard and triggers no rebuild.
				meshItem.RenderQueueGroup = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of material to force use with this visual entity.
		/// </summary>
		[DefaultValue( "" )]
		[Editor( typeof( EditorMaterialUITypeEditor ), typeof( UITypeEditor ) )]
		public string ForceMaterial
		{
			get { return meshItem.ForceMaterial; }
			set
			{
				if( !EntitySystemWorld.Instance.IsEditor() && IsPostCreated )
					Log.Fatal( "StaticMesh: Property \"ForceMaterial\" cannot be changed in simulation." );

				if( meshItem.ForceMaterial == value )
					return;
				meshItem.ForceMaterial = value;

				// Only the render objects are rebuilt here. The collision body is left as it is.
				meshItem.ClearCacheTiles();
				if( meshItem.Created )
					meshItem.CreateStaticMeshObjects( false );
			}
		}

		/// <summary>
		/// Gets or sets the value indicating whether to split geometry.
		/// </summary>
		[DefaultValue( false )]
		public bool SplitGeometry
		{
			get { return meshItem.SplitGeometry; }
			set
			{
				if( !EntitySystemWorld.Instance.IsEditor() && IsPostCreated )
					Log.Fatal( "StaticMesh: Property \"SplitGeometry\" cannot be changed in simulation." );

				if( meshItem.SplitGeometry == value )
					return;
				// Only stored. The split takes effect on the next rebuild of the render objects.
				meshItem.SplitGeometry = value;
			}
		}

		/// <summary>
		/// Gets or sets the size of piece when split mesh geometry by planes.
		/// </summary>
		[DefaultValue( typeof( Vec3 ), "50 50 50" )]
		public Vec3 SplitGeometryPieceSize
		{
			get { return meshItem.SplitGeometryPieceSize; }
			set
			{
				if( !EntitySystemWorld.Instance.IsEditor() && IsPostCreated )
					Log.Fatal( "StaticMesh: Property \"SplitGeometryPieceSize\" cannot be changed in simulation." );

				if( meshItem.SplitGeometryPieceSize == value )
					return;
				// Only stored, like SplitGeometry. The new size applies on the next rebuild.
				meshItem.SplitGeometryPieceSize = value;
			}
		}

		/// <summary>
		/// Represents a types of decals.
		/// </summary>
		public enum DecalTypes
		{
			/// <summary>
			/// Don't use decals.
			/// </summary>
			No,

			/// <summary>
			/// The decal will be used only for small objects.
			/// </summary>
			OnlySmall,

			/// <summary>
			/// The decal will be used for all objects.
			/// </summary>
			All,
		}

		/// <summary>
		/// Gets or sets value indicating whether to allow decals for this object.
		/// </summary>
		[DefaultValue( DecalTypes.No )]
		public DecalTypes AllowDecals
		{
			get { return meshItem.AllowDecals; }
			set { meshItem.AllowDecals = value; }
		}

		/// <summary>
		/// Gets or sets whether to cast shadow for this entity.
		/// </summary>
		[DefaultValue( false )]
		public bool CastDynamicShadows
		{
			get { return meshItem.CastDynamicShadows; }
			set { meshItem.CastDynamicShadows = value; }
		}

		/// <summary>
		/// Gets or sets values indicating whether to cast static shadows from this entity.
		/// </summary>
		[DefaultValue( true )]
		public bool CastStaticShadows
		{
			get { return meshItem.CastStaticShadows; }
			set
			{
				if( !EntitySystemWorld.Instance.IsEditor() && IsPostCreated )
					Log.Fatal( "StaticMesh: Property \"CastStaticShadows\" cannot be changed in simulation." );

				meshItem.CastStaticShadows = value;
			}
		}

		/// <summary>
		/// Gets or sets values indicating whether to accept shadow for this entity.
		/// </summary>
		[DefaultValue( false )]
		public bool ReceiveStaticShadows
		{
			get { return meshItem.ReceiveStaticShadows; }
			set
			{
				if( !EntitySystemWorld.Instance.IsEditor() && IsPostCreated )
					Log.Fatal( "StaticMesh: Property \"ReceiveStaticShadows\" cannot be changed in simulation." );

				meshItem.ReceiveStaticShadows = value;
			}
		}

		/// <summary>
		/// Gets or sets minimum rendering distance.
		/// </summary>
		[DefaultValue( 0.0f )]
		public float RenderingDistance
		{
			get { return meshItem.RenderingDistance; }
			set { meshItem.RenderingDistance = value; }
		}

		/// <summary>
		/// Gets or sets minimum rendering distance for shadows.
		/// </summary>
		[DefaultValue( 0.0f )]
		public float RenderingDistanceForShadows
		{
			get { return meshItem.RenderingDistanceForShadows; }
			set { meshItem.RenderingDistanceForShadows = value; }
		}

		/// <summary>
		/// Loads from <see cref="TextBlock"/>.
		/// </summary>
		/// <param name="block">The block of data.</param>
		/// <returns>Whether loading was succeeded.</returns>
		protected override bool OnLoad( TextBlock block )
		{
			if( !base.OnLoad( block ) )
				return false;

			// Position, Rotation and Scale were just read by base.OnLoad. The item needs that
			// transform before it loads its own data.
			meshItem.SetTransform( Position, Rotation, Scale );
			if( !meshItem.Load( block, false ) )
				return false;

			return true;
		}

		/// <summary>
		/// Saves to <see cref="TextBlock"/>.
		/// </summary>
		/// <param name="block">The block for saving.</param>
		protected override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			meshItem.Save( block, false );
		}

		protected override void OnPostCreate( bool loaded )
		{
			base.OnPostCreate( loaded );

			// Only loaded meshes notify the map about the change in the loaded static mesh set.
			if( loaded )
				Map.Instance.LoadStaticMeshCacheIfNeed();

			// The item is attached to the map before its objects are created. OnDestroy undoes
			// these steps in reverse order.
			meshItem.Created = true;

			meshItem.CreateStaticMeshObjects( deserialization );
			if( !deserialization )
				meshItem.UpdateCollisionBody();
		}

		/// <summary>
		/// Called before destroy entity.
		/// </summary>
		protected override void OnDestroy()
		{
			meshItem.DestroyCollisionBody();
			meshItem.DestroyStaticMeshObjects();
			meshItem.Created = false;

			base.OnDestroy();
		}

		protected override void OnCalculateMapBounds( ref Bounds bounds )
		{
			base.OnCalculateMapBounds( ref bounds );

			// A mesh that fails to load is replaced by the invalid-mesh placeholder, so the bounds
			// still cover what gets drawn.
			Mesh mesh = MeshManager.Instance.Load( meshItem.MeshName );
			if( mesh == null )
				mesh = MeshManager.Instance.Load(
					@"Utils\StaticGeometry\InvalidMesh.mesh" );

			Mat4 meshTransform = new Mat4( Rotation.ToMat3() *
				Mat3.FromScale( Scale ), Position );

			foreach( SubMesh subMesh in mesh.SubMeshes )
			{
				Box box = new Box( mesh.Bounds ) * meshTransform;
				bounds.Add( box.ToBounds() );
			}
		}

		static void PreloadMaterial( string name )
		{
			HighLevelMaterial material =
				HighLevelMaterialManager.Instance.GetMaterialByName( name );
			if( material != null )
				material.PreloadResources();
		}

		/// <summary>
		/// Preload all resources for map simulation.
		/// </summary>
		protected override void OnPreloadResources()
		{
			base.OnPreloadResources();

			Mesh mesh = MeshManager.Instance.Load( MeshName );

			//materials
			if( string.IsNullOrEmpty( ForceMaterial ) )
				if( mesh != null )
					foreach( SubMesh subMesh in mesh.SubMeshes )
						PreloadMaterial( subMesh.MaterialName );
			// A forced material replaces all submesh materials, so in that case only the forced
			// one is preloaded. If the mesh fails to load and no material is forced, nothing is
			// preloaded.
			if( !string.IsNullOrEmpty( ForceMaterial ) )
				PreloadMaterial( ForceMaterial );
		}

		internal override void InternalOnVisibleChange()
		{
			base.InternalOnVisibleChange();

			foreach( StaticMeshObjectItem item in meshItem.staticMeshObjects )
				item.StaticMeshObject.Visible = Visible;
		}

		/// <summary>
		/// Represents created <see cref="Renderer.StaticMeshObject"/> that corresponds to this map object.
		/// </summary>
		public struct StaticMeshObjectItem
		{
			SubMesh sourceSubMesh;
			StaticMeshObject staticMeshObject;

			//

			internal StaticMeshObjectItem( SubMesh sourceSubMesh, StaticMeshObject staticMeshObject )
			{
				this.sourceSubMesh = sourceSubMesh;
				this.staticMeshObject = staticMeshObject;
			}

			public SubMesh SourceSubMesh
			{
				get { return sourceSubMesh; }
			}

			public StaticMeshObject StaticMeshObject
			{
				get { return staticMeshObject; }
			}
		}

		public IList<StaticMeshObjectItem> GetStaticMeshObjects()
		{
			// The read-only wrapper is created on first use and then reused. It is a view over
			// staticMeshObjects, so it reflects later changes to that list.
			if( meshItem.staticMeshObjectsReadOnly == null )
				meshItem.staticMeshObjectsReadOnly = meshItem.staticMeshObjects.AsReadOnly();
			return meshItem.staticMeshObjectsReadOnly;
		}

		public void CreateStaticMeshObjects()
		{
			if( meshItem.Created && !IsEditorExcludedFromWorld() )
			{
				// Cached tiles are dropped first, so split geometry is split again.
				meshItem.ClearCacheTiles();
				meshItem.CreateStaticMeshObjects( false );
			}
		}

		public void DestroyStaticMeshObjects()
		{
			meshItem.DestroyStaticMeshObjects();
		}

		public void UpdateCollisionBody()
		{
			if( meshItem.Created && !IsEditorExcludedFromWorld() )
				meshItem.UpdateCollisionBody();
		}

		public void DestroyCollisionBody()
		{
			meshItem.DestroyCollisionBody();
		}

		protected override void OnEditorCommitTransformModifying()
		{
			base.OnEditorCommitTransformModifying();

			//rebuild render and raycast geometry
			meshItem.CreateStaticMeshObjects( false );
			// Both geometries are rebuilt once the editor finishes moving the object, so picking
			// and collision match the new transform.
			meshItem.UpdateCollisionBody();
		}

		[Browsable( false )]
		public Body CollisionBody
		{
			get { return meshItem.CollisionBody; }
		}

		public static StaticMesh GetStaticMeshByBody( Body body )
		{
			// Returns null when the body's user data is not a StaticMesh.
			return body._InternalUserData as StaticMesh;
		}

		protected override bool OnGetEditorSelectionByRay( Ray ray, out Vec3 pos, ref float priority )
		{
			if( CollisionBody != null )
			{
				// Hits on other bodies are skipped. Selection succeeds only when the ray hits this
				// object's own collision body.
				RayCastResult[] results = PhysicsWorld.Instance.RayCastPiercing( ray, 4 );
				foreach( RayCastResult result in results )
				{
					if( result.Shape.Body == CollisionBody )
					{
						pos = result.Position;
						return true;
					}
				}
				pos = Vec3.Zero;
				return false;
			}
			else
				return base.OnGetEditorSelectionByRay( ray, out pos, ref priority );
		}

		protected override void OnEditorSelectionDebugRender( Camera camera, bool bigBorder, bool simpleGeometry )
		{
			//better mesh selection rendering

			if( !simpleGeometry && CollisionBody != null )
			{
				// Assumes the first shape of the collision body is a MeshShape. The cast throws if
				// it is not.
				MeshShape shape = (MeshShape)CollisionBody.Shapes[ 0 ];

				Vec3 scl = Scale;
				// Divides only when every MeshScale component is nonzero, which avoids division by
				// zero. The factors below enlarge the outline slightly: more for the big border,
				// and more again without shader model 2.
				if( shape.MeshScale.X != 0 && shape.MeshScale.Y != 0 && shape.MeshScale.Z != 0 )
					scl /= shape.MeshScale;
				if( RenderSystem.Instance.HasShaderModel2() )
					scl *= bigBorder ? 1.02f : 1.0f;
				else
					scl *= bigBorder ? 1.03f : 1.01f;

				Mat4 transform = new Mat4( Rotation.ToMat3() * Mat3.FromScale( scl ), Position );

				Vec3[] positions;
				int[] indices;
				if( shape.GetData( out positions, out indices ) )
					camera.DebugGeometry.AddVertexIndexBuffer( positions, indices, transform, true, false );
			}
			else
				base.OnEditorSelectionDebugRender( camera, bigBorder, simpleGeometry );
		}

		protected internal override void OnRender( Camera camera )
		{
			base.OnRender( camera );

			if( EngineDebugSettings.DrawStaticPhysics )
				if( !camera.IsForShadowMapGeneration() )
					if( CollisionBody != null )
					{
						// The debug shape is drawn with special depth settings. The defaults are
						// restored afterwards so later debug geometry is not affected.
						camera.DebugGeometry.SetSpecialDepthSettings( false, true );
						CollisionBody.DebugRender( camera.DebugGeometry, 0, .5f, true );
						camera.DebugGeometry.RestoreDefaultDepthSettings();
					}
		}

		[EditorBrowsable( EditorBrowsableState.Never )]
		protected internal override unsafe void _OnEditorGetDataForStaticLighting(
			List<StaticLightingManager.CalculationInputMesh> meshes,
			List<StaticLightingManager.CalculationInputMeshObject> meshObjects, List<string> errors )
		{
			base._OnEditorGetDataForStaticLighting( meshes, meshObjects, errors );

			// An object that does not cast static shadows adds nothing to the bake, even when
			// ReceiveStaticShadows is set.
			if( !CastStaticShadows )
				return;

			Dictionary<SubMesh, StaticLightingManager.CalculationInputMesh> inputMeshes =
				new Dictionary<SubMesh, StaticLightingManager.CalculationInputMesh>();

			Mesh mesh = MeshManager.Instance.Load( MeshName );
			if( mesh == null )
				mesh = MeshManager.Instance.Load( @"Utils\StaticGeometry\InvalidMesh.mesh" );

			Vec3[] positions = null;
			Vec3[] normals = null;
			int[] indices = null;

			for( int subMeshIndex = 0; subMeshIndex < mesh.SubMeshes.Length; subMeshIndex++ )
			{
				SubMesh subMesh = mesh.SubMeshes[ subMeshIndex ];

				StaticLightingManager.CalculationInputMesh inputMesh;
				if( !inputMeshes.TryGetValue( subMesh, out inputMesh ) )
				{
					// The three arrays are passed by ref and reused across submeshes.
					subMesh.GetSomeGeometry( ref positions, ref normals, ref indices );
					inputMesh = new StaticLightingManager.CalculationInputMesh( positions, normals, indices );
					inputMeshes.Add( subMesh, inputMesh );

					if( ReceiveStaticShadows )
					{
						if( subMesh.UnwrappedTexCoordIndex != -1 )
						{
							VertexData vertexData = subMesh.UseSharedVertices ?
								mesh.SharedVertexData : subMesh.VertexData;
							int elementIndex = vertexData.VertexDeclaration.FindElementBySemantic(
								VertexElementSemantic.TextureCoordinates, subMesh.UnwrappedTexCoordIndex );
							if( elementIndex != -1 )
							{
								Vec2[] texCoords = new Vec2[ positions.Length ];
								VertexElement element = vertexData.VertexDeclaration.Elements[ elementIndex ];
								HardwareVertexBuffer buffer =
									vertexData.VertexBufferBinding.GetBuffer( element.Source );

								// Reads the unwrap UV of each vertex straight from the locked
								// buffer. The walk starts at the element's offset and steps by the
								// vertex size. The buffer is unlocked right after the read.
								byte* data = (byte*)( (HardwareBuffer)buffer ).Lock(
									HardwareBuffer.LockOptions.ReadOnly ).ToPointer();
								byte* pointer = data + element.Offset;
								for( int n = 0; n < vertexData.VertexCount; n++ )
								{
									texCoords[ n ] = *(Vec2*)pointer;
									pointer += buffer.VertexSizeInBytes;
								}
								( (HardwareBuffer)buffer ).Unlock();

								inputMesh.LightmapTexCoords = texCoords;
							}
						}

						// A mesh that receives static shadows must have a marked UV unwrap
						// channel. Without it, the submesh is reported as an error and gets no
						// lightmap size.
						if( inputMesh.LightmapTexCoords == null )
						{
							errors.Add( string.Format( "Not marked UV Unwrap channel for submesh {0} of \"{1}\".",
								subMeshIndex, mesh.Name ) );
						}
					}

					meshes.Add( inputMesh );
				}

				// The submesh index and position make each object identifiable in the baker's
				// error reports.
				string objectName = string.Format( "StaticMesh: {0}:{1}, {2}", MeshName, subMeshIndex, Position );
				StaticLightingManager.CalculationInputMeshObject meshObject =
					new StaticLightingManager.CalculationInputMeshObject( Position, Rotation, Scale,
					inputMesh, objectName );

				if( inputMesh.LightmapTexCoords != null )
				{
					Mat4 transform = new Mat4( Rotation.ToMat3() * Mat3.FromScale( Scale ), Position );

					float worldArea = 0;
					float texCoordArea = 0;

					Vec3[] trianglePositions = new Vec3[ 3 ];
					Vec2[] triangleTexCoords = new Vec2[ 3 ];

					int triangleCount = inputMesh.Indices.Length / 3;
					for( int triangle = 0; triangle < triangleCount; triangle++ )
					{
						for( int n = 0; n < 3; n++ )
						{
							int index = inputMesh.Indices[ triangle * 3 + n ];
							trianglePositions[ n ] = transform * inputMesh.Positions[ index ];
							triangleTexCoords[ n ] = inputMesh.LightmapTexCoords[ index ];
						}

						// The area is 0.5·|a|·|b|·sin(angle), which is half the cross product.
						// Pairs of coincident corners skip the angle computation.
						if( trianglePositions[ 0 ] != trianglePositions[ 1 ] &&
							trianglePositions[ 0 ] != trianglePositions[ 2 ] )
						{
							Vec3 side1 = trianglePositions[ 1 ] - trianglePositions[ 0 ];
							Vec3 side2 = trianglePositions[ 2 ] - trianglePositions[ 0 ];
							float angle = (float)MathUtils.GetVectorsAngle( side1, side2 );
							worldArea += .5f * side1.Length() * side2.Length() * MathFunctions.Sin( angle );
						}

						if( triangleTexCoords[ 0 ] != triangleTexCoords[ 1 ] &&
							triangleTexCoords[ 0 ] != triangleTexCoords[ 2 ] )
						{
							Vec2 side1 = triangleTexCoords[ 1 ] - triangleTexCoords[ 0 ];
							Vec2 side2 = triangleTexCoords[ 2 ] - triangleTexCoords[ 0 ];
							float angle = (float)MathUtils.GetVectorsAngle( side1, side2 );
							texCoordArea += .5f * side1.Length() * side2.Length() * MathFunctions.Sin( angle );
						}
					}

					// Worked example: worldArea 16 with texCoordArea 0.25 gives a square root of 8.
					// With PixelsPerUnit 3.1 this is 8 · 3.1 = 24.8, which rounds up to 25.
					float size = MathFunctions.Sqrt( worldArea / texCoordArea ) *
						StaticLightingManager.Instance.PixelsPerUnit;
					// Adding .9999 rounds up. A result of 0 or below is clamped to 1, so the
					// lightmap is always at least one texel.
					int lightmapSize = (int)( size + .9999f );
					if( lightmapSize < 1 )
						lightmapSize = 1;
					meshObject.LightmapSize = new Vec2i( lightmapSize, lightmapSize );
				}

				// This pair lets _OnEditorApplyDataAfterStaticLightingCalculation match each
				// result back to this object and submesh.
				meshObject.UserData = new Pair<StaticMesh, int>( this, subMeshIndex );
				meshObjects.Add( meshObject );
			}
		}

		[EditorBrowsable( EditorBrowsableState.Never )]
		protected internal override void _OnEditorApplyDataAfterStaticLightingCalculation(
			List<StaticLightingManager.CalculationOutputMeshObject> meshObjects )
		{
			base._OnEditorApplyDataAfterStaticLightingCalculation( meshObjects );

			Vec2i packedSize = StaticLightingManager.Instance._GetPackedLightmapsSize();

			// Results from the previous bake are discarded. The list stays null if no output
			// belongs to this object.
			meshItem.lightmapData = null;

			foreach( StaticLightingManager.CalculationOutputMeshObject outputObject in meshObjects )
			{
				object userData = outputObject.MeshObject.UserData;
				if( userData is Pair<StaticMesh, int> )
				{
					Pair<StaticMesh, int> pair = (Pair<StaticMesh, int>)userData;
					if( pair.First == this )
					{
						Map.LightmapSubMeshItem item = new Map.LightmapSubMeshItem();
						item.subMeshIndex = pair.Second;
						item.textureNumber = outputObject.TextureNumber;
						// Converts texel placement in the packed atlas to UV space. For example,
						// position (256, 0) and size (128, 128) in a 1024 by 1024 atlas give
						// scroll (0.25, 0) and scale 0.125.
						item.texCoordScroll = outputObject.TexCoordPosition.ToVec2() / packedSize.ToVec2();
						item.texCoordScale = outputObject.TexCoordSize.ToVec2() / packedSize.ToVec2();

						if( meshItem.lightmapData == null )
							meshItem.lightmapData = new List<Map.LightmapSubMeshItem>();
						meshItem.lightmapData.Add( item );
					}
				}
			}

			// Render objects are rebuilt so that the new lightmap placement is used.
			meshItem.CreateStaticMeshObjects( false );
		}

		[EditorBrowsable( EditorBrowsableState.Never )]
		protected internal override void _OnEditorStaticLightingEnableChange()
		{
			base._OnEditorStaticLightingEnableChange();

			// Render objects are rebuilt whenever static lighting is turned on or off.
			meshItem.CreateStaticMeshObjects( false );
		}
	}
}
