/*
 * Implements the level entity. It is a single Map instance that owns level-wide render, shadow,
 * sound and camera settings, the editor layer tree, timed cleanup of effect objects, the compiled
 * logic-script cache and the split static-mesh cache. The scene manager is pointed at
 * FindVisibleObjects and FindStencilShadowCastersForLight, and both funnel into Walk. For cameras
 * that allow it, Walk culls by clipping polygonal portal frustums from the camera origin through
 * zones and portals, with occluders and outdoor zones cutting limitary frustums; otherwise it
 * defers to the renderer's low-level methods. All walk state lives in reusable fields and pooled
 * PortalFrustum objects, and these are reset at the end of each portal walk. GetObjects overloads
 * route scene-graph queries through static forwarding delegates, and StaticMeshItem builds render
 * objects whole, from cached tile meshes, or by splitting geometry and then saving the tiles.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Engine.MathEx;
using Engine.EntitySystem;
using Engine.PhysicsSystem;
using Engine.Renderer;
using Engine.SoundSystem;
using Engine.FileSystem;
using Engine.Utils;
using MapGeometry;

namespace Engine.MapSystem
{
	/// <summary>
	/// Defines the entity representing game level.
	/// </summary>
	public abstract class Map : Entity
	{
		/// <summary>
		/// The one live map. The constructor sets it and OnDestroy clears it, and a second
		/// construction while it is set is reported through Log.Fatal.
		/// </summary>
		static Map instance;
		/// <summary>
		/// Timed around Walk in FindVisibleObjects, only when the camera is the renderer's default
		/// camera, so shadow and auxiliary cameras are not counted.
		/// </summary>
		static PerformanceCounter.TimeCounter performanceCounterSceneManagement = new PerformanceCounter.TimeCounter(
			"Scene Management", true, new ColorValue( 0.0f, 0.0f, 1.0f ), 0.1f );

		/// <summary>
		/// Built once from a static method so every GetObjects query hands the same delegate to the
		/// scene graph; it forwards each hit to whatever getObjectsCallback holds at that moment.
		/// </summary>
		static Engine.Renderer._SceneGraph.GetObjectsDelegate getObjectsProcessSceneObjectDelegate =
			new Engine.Renderer._SceneGraph.GetObjectsDelegate( GetObjects_ProcessSceneObject );
		/// <summary>
		/// Ray counterpart of the forwarding delegate above, reading getObjectsRayCallback and
		/// passing its boolean answer back to the scene graph.
		/// </summary>
		static Engine.Renderer._SceneGraph.GetObjectsRayDelegate getObjectsRayProcessSceneObjectDelegate =
			new Engine.Renderer._SceneGraph.GetObjectsRayDelegate( GetObjectsRay_ProcessSceneObject );

		/// <summary>
		/// When true, the next DoRenderFrame calls UpdateZonesAndPortals before drawing, and that
		/// call resets this flag to false.
		/// </summary>
		internal bool zonesAndPortalsNeedUpdate;
		/// <summary>
		/// When not null, it is copied into virtualFileName by the constructor, so it must be
		/// assigned before the map object is constructed.
		/// </summary>
		internal static string loadedVirtualFileName;

		/////////////////////////////////////////

		public class EditorLayer
		{
			/// <summary>
			/// Layers form a tree hanging from rootEditorLayer; only the root has a null parent,
			/// and every other layer adds itself to its parent's children in the constructor.
			/// </summary>
			EditorLayer parent;
			/// <summary>
			/// Readable only through MapObjectCount; nothing in this class changes it.
			/// </summary>
			internal int mapObjectCount;
			string name = "";
			bool visible = true;
			bool allowEdit = true;

			/// <summary>
			/// Owned list of child layers, exposed read-only through Children so callers cannot add
			/// or remove entries directly.
			/// </summary>
			List<EditorLayer> children = new List<EditorLayer>();
			//

			public EditorLayer( EditorLayer parent )
			{
				this.parent = parent;
				// A child joins its parent's list at construction, so there is no separate attach
				// step. A root layer instead gets the fixed name Root Layer, which Save relies on
				// by not writing the root's name.
				if( parent != null )
					parent.children.Add( this );
				else
					Name = "Root Layer";
			}

			///////////

			public EditorLayer Parent
			{
				get { return parent; }
			}

			public ReadOnlyCollection<EditorLayer> Children
			{
				get { return children.AsReadOnly(); }
			}

			/// <summary>
			/// Searches direct children only, compares names with ordinal string equality and
			/// returns the first match or null; deeper paths are resolved by GetEditorLayerByName
			/// calling this once per level.
			/// </summary>
			internal EditorLayer Find( string name )
			{
				foreach( EditorLayer child in children )
				{
					if( child.name == name )
						return child;
				}
				return null;
			}

			/// <summary>
			/// Removes this layer and its whole subtree. parent is dereferenced, so this must not
			/// be called on the root layer. Children go first: each child's Remove deletes itself
			/// from this list, so index 0 is taken repeatedly until the list is empty. A map object
			/// on grandchild G under child C of this layer moves to C, then to this layer, and
			/// finally to this layer's parent.
			/// </summary>
			public void Remove()
			{
				//remove children layers
				while( children.Count != 0 )
					children[ 0 ].Remove();

				//remove from parent
				parent.children.Remove( this );

				//remove from map objects
				foreach( Entity entity in Map.Instance.Children )
				{
					// Only direct map-object children of the map are scanned, and only those
					// assigned to exactly this layer are moved up one level.
					MapObject mapObject = entity as MapObject;
					if( mapObject != null && mapObject.EditorLayer == this )
						mapObject.EditorLayer = Parent;
				}
			}

			public string Name
			{
				get { return name; }
				set { name = value; }
			}

			public bool Visible
			{
				get { return visible; }
				// Showing or hiding applies to map objects assigned to this exact layer; child
				// layers keep their own flags and objects.
				set
				{
					visible = value;
					//MapObjects
					foreach( Entity entity in Map.Instance.Children )
					{
						MapObject mapObject = entity as MapObject;
						if( mapObject != null )
						{
							if( mapObject.EditorLayer == this )
								mapObject.Visible = Visible;
						}
					}

					// Hiding a layer also locks it. Through the AllowEdit setter this cannot loop
					// back, because setting AllowEdit to false does not touch Visible.
					if( !Visible )
						AllowEdit = false;
				}
			}

			public bool AllowEdit
			{
				get { return allowEdit; }
				// Unlocking a layer also shows it. Setting Visible to true does not touch
				// AllowEdit, so the two setters terminate after one hop.
				set
				{
					allowEdit = value;
					if( AllowEdit )
						Visible = true;
				}
			}

			///////

			internal bool Load( TextBlock block )
			{
				// Missing attributes keep the field defaults (visible and editable), and
				// bool.Parse accepts only True or False in any case. Each child block creates a
				// child layer that is already attached by its constructor before its own Load
				// runs. The first failing child stops loading with false, and children loaded
				// before it stay attached.
				if( block.IsAttributeExist( "name" ) )
					name = block.GetAttribute( "name" );
				if( block.IsAttributeExist( "visible" ) )
					visible = bool.Parse( block.GetAttribute( "visible" ) );
				if( block.IsAttributeExist( "allowEdit" ) )
					allowEdit = bool.Parse( block.GetAttribute( "allowEdit" ) );

				foreach( TextBlock child in block.Children )
				{
					EditorLayer layer = new EditorLayer( this );
					if( !layer.Load( child ) )
						return false;
				}

				return true;
			}

			/// <summary>
			/// Mirrors Load by writing only non-default state: the root's name is skipped because
			/// the constructor restores it, and the flags are written only when false.
			/// </summary>
			internal void Save( TextBlock block )
			{
				if( parent != null )
					block.SetAttribute( "name", name );
				if( !visible )
					block.SetAttribute( "visible", visible.ToString() );
				if( !allowEdit )
					block.SetAttribute( "allowEdit", allowEdit.ToString() );

				foreach( EditorLayer child in Children )
				{
					// Each child becomes a nested block named layer. Load iterates every child
					// block regardless of its name.
					TextBlock childBlock = block.AddChild( "layer" );
					child.Save( childBlock );
				}
			}

			/////////

			public override string ToString()
			{
				// Display text for editor lists, substituting a placeholder when the name is null
				// or empty.
				if( string.IsNullOrEmpty( Name ) )
					return "(Empty name)";
				else
					return Name;
			}

			/// <summary>
			/// Builds a backslash-separated path from the root down, for example Root
			/// Layer\\Walls\\North. GetEditorLayerByName skips the first segment, so this path
			/// round-trips to the same layer.
			/// </summary>
			internal string GetFullPath()
			{
				if( parent != null )
					return parent.GetFullPath() + "\\" + name;
				else
					return name;
			}

			public int MapObjectCount
			{
				get { return mapObjectCount; }
			}

			/// <summary>
			/// Re-adds this layer to its parent's list without touching map objects or children. It
			/// pairs with _ExcludeFromWorld, and calling it while already attached would list the
			/// layer twice.
			/// </summary>
			[EditorBrowsable( EditorBrowsableState.Never )]
			public void _IncludeToWorld()
			{
				parent.children.Add( this );
			}

			/// <summary>
			/// Detaches this layer from its parent's list but keeps the parent reference and
			/// subtree, so _IncludeToWorld can restore it.
			/// </summary>
			[EditorBrowsable( EditorBrowsableState.Never )]
			public void _ExcludeFromWorld()
			{
				parent.children.Remove( this );
			}
		}

		/////////////////////////////////////////

		[TypeField]
		MapType mapType;
		/// <summary>
		/// Serialized with the map; when absent after load, LoadLogicSystemManager creates one
		/// unless the world is client-only.
		/// </summary>
		[FieldSerialize( "logicSystemManager" )]
		LogicSystemManager logicSystemManager;

		/// <summary>
		/// The zone, portal and occluder registries. They are used for debug drawing in
		/// DoRenderFrame and for relinking in UpdateZonesAndPortals, and zones is also exposed as
		/// Zones, whose count decides whether portal culling is possible at all.
		/// </summary>
		internal List<Zone> zones = new List<Zone>();
		internal List<Portal> portals = new List<Portal>();
		internal List<Occluder> occluders = new List<Occluder>();

		/// <summary>
		/// Set only for the duration of a non-shadow Walk and reset afterwards. Every frustum clip
		/// and plane-side test in the portal code reads the camera origin from
		/// walkSceneManagementFrustum.
		/// </summary>
		Camera walkSceneManagementCamera;
		Frustum walkSceneManagementFrustum;
		/// <summary>
		/// Scratch buffer filled by Box.ToPoints in WalkPortalFrustumBoxExpensive, and overwritten
		/// on each call.
		/// </summary>
		Vec3[] walkBoundsPoints;
		/// <summary>
		/// Starts at 1 so that an object mark of 0, the value restored on wrap-around, never equals
		/// the current counter.
		/// </summary>
		int walkFrameCounter = 1;
		/// <summary>
		/// Guards Walk_GetObjectsOutdoorObjects so the full-frustum outdoor query runs at most once
		/// per portal walk.
		/// </summary>
		bool walkOutdoorObjectsProcessed;

		/// <summary>
		/// Zones entered during the current walk, in first-visit order. Their per-walk lists are
		/// gathered in Walk_GetSceneObjectsFrustum and cleared at the end of Walk_Portals.
		/// </summary>
		List<Zone> walkWalkZones = new List<Zone>();
		/// <summary>
		/// Outdoor zones and occluders whose processed flags were set during the walk, kept so that
		/// exactly those flags can be cleared afterwards.
		/// </summary>
		List<Zone> walkOutdoorProcessedZones = new List<Zone>();
		List<Occluder> walkOutdoorProcessedOccluders = new List<Occluder>();
		/// <summary>
		/// Portals on the current recursion path. The outdoor walk refuses to re-enter a portal
		/// that is already on it, and it must be empty again when Walk_Portals ends.
		/// </summary>
		Stack<Portal> walkPortalStack = new Stack<Portal>();
		/// <summary>
		/// Zones and occluders found by the one outdoor frustum query; they are consumed by
		/// Walk_WalkOutdoorAllObjectsFrustum.
		/// </summary>
		List<Zone> walkOutdoorZones = new List<Zone>();
		List<Occluder> walkOutdoorOccluders = new List<Occluder>();
		/// <summary>
		/// Visible static meshes and scene nodes from the outdoor query. They are filtered against
		/// outdoor camera frustums only when at least one such frustum exists.
		/// </summary>
		List<StaticMeshObject> walkWalkGetSceneObjectsStaticMeshObjects = new List<StaticMeshObject>();
		List<SceneNode> walkWalkGetSceneObjectsSceneNodes = new List<SceneNode>();

		/// <summary>
		/// One entry per outdoor pass. Its camera frustum decides outdoor visibility, and its
		/// limitary frustums hold the occluding faces that portal tests check against.
		/// </summary>
		List<OutdoorCameraFrustum> walkOutdoorCameraFrustums = new List<OutdoorCameraFrustum>();

		/// <summary>
		/// Portals passed during the walk, duplicates avoided. Its count is reported to renderer
		/// statistics as the zone frustum count.
		/// </summary>
		Set<Portal> walkWalkActivePortals = new Set<Portal>();

		/// <summary>
		/// Supplies every PortalFrustum created during a walk; all of them are recycled together at
		/// the end of Walk_Portals.
		/// </summary>
		PortalFrustumPool walkPortalFrustumPool = new PortalFrustumPool();

		/// <summary>
		/// Printed at the top centre of the screen and cleared at the end of Walk_Portals when it
		/// has any lines.
		/// </summary>
		List<string> debugRenderText = new List<string>();

		/// <summary>
		/// Scratch lists reused by the list-based occlusion test so it does not allocate per call;
		/// each is cleared at the start of its use.
		/// </summary>
		List<PortalFrustum> walkMovedFrustums = new List<PortalFrustum>();
		List<PortalFrustum> walkPortalFrustumsCache = new List<PortalFrustum>();
		List<PortalFrustum> walkPortalFrustumsCache2 = new List<PortalFrustum>();

		/// <summary>
		/// Result buffers that Walk fills for FindVisibleObjects; they are cleared at the end of
		/// every FindVisibleObjects call, and 128 is only the initial capacity.
		/// </summary>
		List<SceneNode> walkWalkSceneNodes = new List<SceneNode>( 128 );
		List<StaticMeshObject> walkWalkStaticMeshObjects = new List<StaticMeshObject>( 128 );

		/// <summary>
		/// Records one outdoor pass. startFrustum marks a pass started from the camera rather than
		/// through a portal, and once such a pass exists, later outdoor passes through portals
		/// return early.
		/// </summary>
		class OutdoorCameraFrustum
		{
			public bool startFrustum;
			public PortalFrustum cameraFrustum;
			/// <summary>
			/// Camera-facing faces of outdoor zones and occluders, each with a distance plane, used
			/// to decide whether portals and objects behind them are hidden.
			/// </summary>
			public List<PortalFrustum> limitaryFrustums = new List<PortalFrustum>( 32 );
		}

		/// <summary>
		/// Frustums handed out by Get stay in use until Clear, which empties each one and makes it
		/// reusable; none are ever freed, so the pool keeps its largest size.
		/// </summary>
		class PortalFrustumPool
		{
			Stack<PortalFrustum> unused = new Stack<PortalFrustum>();
			Stack<PortalFrustum> used = new Stack<PortalFrustum>();

			public PortalFrustum Get()
			{
				// The pool grows by one only when nothing is free, so after a warm-up frame a walk
				// of the same complexity allocates no frustums.
				if( unused.Count == 0 )
					unused.Push( new PortalFrustum() );
				PortalFrustum frustum = unused.Pop();
				used.Push( frustum );
				return frustum;
			}

			public void Clear()
			{
				// Points and caches are reset before reuse, so a recycled frustum starts as an
				// empty polygon.
				while( used.Count != 0 )
				{
					PortalFrustum frustum = used.Pop();
					frustum.Clear();
					unused.Push( frustum );
				}
			}

			/// <summary>
			/// Total frustums ever allocated by this pool, both free and in use.
			/// </summary>
			public int GetAllocatedObjects()
			{
				return unused.Count + used.Count;
			}
		}

		/// <summary>
		/// A convex polygon, usually a portal opening or a box face, together with the wedge of
		/// planes from the camera origin through its edges. Plane, area and centre results are
		/// cached, so points must not change after one of them is read until Clear is called.
		/// </summary>
		internal class PortalFrustum
		{
			/// <summary>
			/// Set by the first GetCameraPlanes call; later calls return the cached planes even if
			/// a different frustum is passed.
			/// </summary>
			bool cameraPlanesCalculated;
			/// <summary>
			/// Set by SetDistancePlane; WalkPortalFrustumBehindBounds uses it to ask whether a box
			/// lies wholly beyond this face.
			/// </summary>
			internal Plane distancePlane;
			bool centerCalculated;
			Vec3 centerCache;

			public List<Vec3> points = new List<Vec3>();

			List<Plane> cameraPlanesCache = new List<Plane>();
			/// <summary>
			/// A value of -1 means the area is not yet computed, because a real area is never
			/// negative.
			/// </summary>
			float areaCache = -1;

			/////////////////////////

			public PortalFrustum()
			{
			}

			/// <summary>
			/// Builds one plane per polygon edge, through the camera origin and the edge's two
			/// points, closing the loop from the last point to the first. The cached list is
			/// trimmed and then overwritten in place so its capacity is reused. A 4-point polygon
			/// yields 4 side planes.
			/// </summary>
			public List<Plane> GetCameraPlanes( ref Frustum frustum )
			{
				if( !cameraPlanesCalculated )
				{
					while( cameraPlanesCache.Count > points.Count )
						cameraPlanesCache.RemoveAt( cameraPlanesCache.Count - 1 );

					for( int n = 0; n < points.Count; n++ )
					{
						// The point order sets each plane's facing, so the winding of points
						// decides which side counts as inside; callers therefore add face points
						// in reversed order.
						Plane plane = Plane.FromPoints( frustum.Origin, points[ n ], points[ ( n + 1 ) % points.Count ] );
						if( n < cameraPlanesCache.Count )
							cameraPlanesCache[ n ] = plane;
						else
							cameraPlanesCache.Add( plane );
					}
					cameraPlanesCalculated = true;
				}

				return cameraPlanesCache;
			}

			public void SetDistancePlane( ref Plane distancePlane )
			{
				this.distancePlane = distancePlane;
			}

			/// <summary>
			/// Triangle area as half the length of the cross product of its two edge vectors.
			/// </summary>
			static float Area( Vec3 a, Vec3 b, Vec3 c )
			{
				Vec3 AB = b - a;
				Vec3 AC = c - a;
				Vec3 cross = Vec3.Cross( AB, AC );
				return 0.5f * cross.Length();
			}

			/// <summary>
			/// Fans triangles from point 0, which is valid for convex polygons. The square
			/// (0,0,0),(1,0,0),(1,1,0),(0,1,0) gives triangles 0-1-2 and 0-2-3 of 0.5 each, for an
			/// area of 1. Fewer than 3 points give 0.
			/// </summary>
			public float GetArea()
			{
				if( areaCache == -1 )
				{
					areaCache = 0;
					for( int n = 1; n < points.Count - 1; n++ )
						areaCache += Area( points[ 0 ], points[ n ], points[ n + 1 ] );
				}
				return areaCache;
			}

			/// <summary>
			/// The centre of the axis-aligned bounds of the points, not the vertex average. For the
			/// triangle (0,0,0),(2,0,0),(0,2,0) it is (1,1,0), not (2/3,2/3,0). At least one point
			/// is required.
			/// </summary>
			public Vec3 Center
			{
				get
				{
					if( !centerCalculated )
					{
						Bounds bounds = new Bounds( points[ 0 ] );
						for( int n = 1; n < points.Count; n++ )
							bounds.Add( points[ n ] );
						centerCache = bounds.GetCenter();
						centerCalculated = true;
					}
					return centerCache;
				}
			}

			/// <summary>
			/// Drops points and invalidates every cache so the pooled object can describe a new
			/// polygon.
			/// </summary>
			public void Clear()
			{
				points.Clear();
				cameraPlanesCalculated = false;
				areaCache = -1;
				centerCalculated = false;
			}
		}

		/// <summary>
		/// One lightmap entry per source sub-mesh: which lightmap texture to use and the offset and
		/// scale that go into the Vec4 passed to SetLightmap.
		/// </summary>
		internal struct LightmapSubMeshItem
		{
			public int subMeshIndex;
			public int textureNumber;
			public Vec2 texCoordScroll;
			public Vec2 texCoordScale;
		}

		//

		[FieldSerialize( "ambientLight" )]
		[DefaultValue( typeof( ColorValue ), "0.2 0.2 0.2" )]
		ColorValue ambientLight = new ColorValue( 0.2f, 0.2f, 0.2f );
		/// <summary>
		/// Passed to SoundWorld.Set3DSettings by ApplySoundSettings on load, post-create and each
		/// change of SoundDistanceFactor.
		/// </summary>
		[FieldSerialize( "soundDistanceFactor" )]
		[DefaultValue( 10.0f )]
		float soundDistanceFactor = 10.0f;

		/// <summary>
		/// Serialized editor viewpoint, exposed through EditorCameraPosition and
		/// EditorCameraDirection; no camera logic in this class reads it.
		/// </summary>
		[FieldSerialize( "editorCameraPosition" )]
		Vec3 editorCameraPosition = new Vec3( 10, 0, 10 );
		[FieldSerialize( "editorCameraDirection" )]
		SphereDir editorCameraDirection = new SphereDir( (float)Math.PI / 2, -(float)Math.PI / 4 );

		/// <summary>
		/// virtualFileName comes from the constructor; loadedRealFileDirectory is the real
		/// directory captured at load and compared at save to detect that the map has moved.
		/// </summary>
		internal string virtualFileName = "";
		internal string loadedRealFileDirectory = "";

		/// <summary>
		/// Serialized only in World serialization. Map-mode load and save copy VirtualFileName into
		/// it, so a saved world remembers which map it came from; the logic-script cache is located
		/// relative to it.
		/// </summary>
		[FieldSerialize( "sourceMapVirtualFileName", FieldSerializeSerializationTypes.World )]
		string sourceMapVirtualFileName = "";

		//shadows
		[DefaultValue( ShadowTechniques.StencilAdditive )]
		ShadowTechniques shadowTechnique = ShadowTechniques.StencilAdditive;
		/// <summary>
		/// Changing it, the far distance or the split factors marks shadow settings dirty without
		/// resetting shadow textures.
		/// </summary>
		[FieldSerialize( "shadowColor" )]
		[DefaultValue( typeof( ColorValue ), "1 1 1" )]
		ColorValue shadowColor = new ColorValue( 1, 1, 1 );
		[FieldSerialize( "shadowFarDistance" )]
		[DefaultValue( 30.0f )]
		float shadowFarDistance = 30.0f;
		/// <summary>
		/// Both components must lie in 0..1, as the ShadowPSSMSplitFactors setter enforces.
		/// </summary>
		[FieldSerialize( "shadowPSSMSplitFactors" )]
		Vec2 shadowPSSMSplitFactors = new Vec2( 0.1f, 0.4f );

		/// <summary>
		/// Snapshot of the split factors, far distance and colour taken in OnPostCreate, exposed as
		/// the Initial* properties so the values at creation can be recovered after edits.
		/// </summary>
		Vec2 walkShadowNewPSSMSplitFactors;
		float walkShadowNewFarDistance;
		ColorValue walkShadowNewColor;

		//camera
		[FieldSerialize( "cameraProjectionType" )]
		[DefaultValue( ProjectionTypes.Perspective )]
		ProjectionTypes cameraProjectionType = ProjectionTypes.Perspective;
		[FieldSerialize( "cameraOrthoWindowHeight" )]
		[DefaultValue( 100.0f )]
		float cameraOrthoWindowHeight = 100.0f;

		/// <summary>
		/// Texture sizes are stored as pixel counts and converted to ShadowTextureSizes only in the
		/// properties; an unrecognised stored value reads back as Size512x512.
		/// </summary>
		[DefaultValue( 1024 )]
		[FieldSerialize( "shadowDirectionalLightTextureSize" )]
		int shadowDirectionalLightTextureSize = 1024;
		[DefaultValue( 1 )]
		[FieldSerialize( "shadowDirectionalLightMaxTextureCount" )]
		int shadowDirectionalLightMaxTextureCount = 1;
		[FieldSerialize( "shadowSpotLightTextureSize" )]
		[DefaultValue( 1024 )]
		int shadowSpotLightTextureSize = 1024;
		[DefaultValue( 2 )]
		[FieldSerialize( "shadowSpotLightMaxTextureCount" )]
		int shadowSpotLightMaxTextureCount = 2;
		[FieldSerialize( "shadowPointLightTextureSize" )]
		[DefaultValue( 512 )]
		int shadowPointLightTextureSize = 512;
		[DefaultValue( 2 )]
		[FieldSerialize( "shadowPointLightMaxTextureCount" )]
		int shadowPointLightMaxTextureCount = 2;

		/// <summary>
		/// When false, ApplyShadowSettings returns immediately and leaves the scene manager's
		/// shadow setup untouched.
		/// </summary>
		bool enableShadowManagement = true;
		/// <summary>
		/// Set by ShadowSettingsNeedUpdate and cleared only after the low-level update succeeds in
		/// ApplyShadowSettings.
		/// </summary>
		bool shadowSettingsNeedUpdate;
		/// <summary>
		/// Number of upcoming ApplyShadowSettings calls that apply disabled shadows instead of the
		/// real settings; ShadowSettingsNeedUpdate(true) sets it to 3.
		/// </summary>
		int shadowsDisabledFrameCounter;

		/// <summary>
		/// Exposed read-only; only SetCubemapGenerationMode changes it.
		/// </summary>
		bool cubemapGenerationMode;

		/// <summary>
		/// Stored and exposed through Fov without clamping; the editor limit of 10 to 150 applies
		/// only in the property grid.
		/// </summary>
		[FieldSerialize( "fov" )]
		[DefaultValue( typeof( Degree ), "80" )]
		Degree fov = (Degree)80;
		/// <summary>
		/// The NearFarClipDistance setter rejects any range with a non-positive end.
		/// </summary>
		[DefaultValue( typeof( Range ), "0.1 1000" )]
		[FieldSerialize( "nearFarClipDistance" )]
		Range nearFarClipDistance = new Range( 0.1f, 1000 );

		/// <summary>
		/// Applied to the scene graph only outside the editor; the editor always uses a dynamic
		/// tree.
		/// </summary>
		[FieldSerialize( "sceneGraphDynamicTree" )]
		[DefaultValue( false )]
		bool sceneGraphDynamicTree;
		[DefaultValue( SceneGraphTypes.Octree )]
		[FieldSerialize( "sceneGraphType" )]
		SceneGraphTypes sceneGraphType = SceneGraphTypes.Octree;

		/// <summary>
		/// Both are computed once in OnPostCreate and exposed as InitialSceneObjectsBounds and
		/// InitialCollisionBounds; later changes do not update them.
		/// </summary>
		Bounds sceneObjectBounds;
		Bounds collisionBounds;

		/// <summary>
		/// Constructed with a null parent, which names it Root Layer; OnLoad fills it from the
		/// rootEditorLayer block.
		/// </summary>
		EditorLayer rootEditorLayer = new EditorLayer( null );

		/// <summary>
		/// Per-frame statistics for the default camera only; the transform counter is the maximum
		/// over cameras within one frame and is reset in Map_BeginRenderFrame.
		/// </summary>
		int debugLastFrameStaticMeshObjectsDrawnCount;
		int debugLastFrameSceneNodesDrawnCount;
		int debugFindVisibleObjectsMaxTransformChangedSceneNodeCount;

		/// <summary>
		/// Screen rectangle of the test frustum's far corners, or Rect.Zero when none projected; it
		/// is drawn by DebugRenderFrustumTest.
		/// </summary>
		Rect debugFrustumTestRectangle;

		/// <summary>
		/// Backing delegates for the synchronized add/remove events declared near the end of the
		/// class.
		/// </summary>
		ObjectToNodesDelegate addObjectToNodesEvent;
		ObjectToNodesDelegate removeObjectFromNodesEvent;

		//static mesh cache
		bool staticMeshCacheNeedLoad = true;
		/// <summary>
		/// Starts true so a freshly created map writes its cache unless a successful
		/// LoadStaticMeshCache clears it.
		/// </summary>
		bool staticMeshCacheNeedSave = true;

		/////////////////////////////////////////

		public Map()
		{
			// Enforces a single map. The static instance is published before field use elsewhere,
			// so StaticMeshItem code can reach this map through Map.Instance during creation.
			if( instance != null )
				Log.Fatal( "Map already created" );
			instance = this;

			// Picks up the file name that the loader placed in the static field, since the
			// constructor takes no arguments.
			if( loadedVirtualFileName != null )
				virtualFileName = loadedVirtualFileName;
		}

		public MapType Type
		{
			get { return mapType; }
		}

		/// <summary>
		/// The current map or null; it is valid from construction until OnDestroy.
		/// </summary>
		[LogicSystemBrowsable( true )]
		public static Map Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Lightmap-specific clones of high-level materials. Key is the source material, and the
		/// list is indexed by lightmap texture-coordinate index with null gaps, so each (material,
		/// index) pair is cloned at most once per map.
		/// </summary>
		Dictionary<HighLevelMaterial, List<HighLevelMaterial>> lightmapClonedHLMaterials = new Dictionary<HighLevelMaterial, List<HighLevelMaterial>>();

		/// <summary>
		/// Disposes every clone and skips the null padding entries; it is called from OnDestroy
		/// after the auto-delete lists are cleaned up.
		/// </summary>
		void DisposeLightmapClonedHLMaterials()
		{
			foreach( List<HighLevelMaterial> list in lightmapClonedHLMaterials.Values )
			{
				foreach( HighLevelMaterial material in list )
				{
					if( material != null )
						material.Dispose();
				}
			}
			lightmapClonedHLMaterials.Clear();
		}

		/// <summary>
		/// Applies static lighting to one static mesh object. Lighting-manager absence or
		/// disablement means no change. If lighting is on, UseStaticLighting is set even when
		/// lightmaps are off or no matching data exists. With lightmaps on, it binds the lightmap
		/// and swaps the material for a clone that samples the sub-mesh's unwrapped coordinates.
		/// </summary>
		internal void SetSplitStaticMeshLightmapData( SubMesh subMesh, List<LightmapSubMeshItem> lightmapData, StaticMeshObject staticMeshObject )
		{
			if( StaticLightingManager.Instance == null )
				return;
			if( !StaticLightingManager.Instance.Enable )
				return;

			// Marked before the lightmap checks, so objects without lightmap data still count as
			// statically lit; FindVisibleObjects then skips irradiance-volume lighting for them.
			staticMeshObject.UseStaticLighting = true;
			if( !StaticLightingManager.Instance.Lightmaps )
				return;

			//lightmaps

			int lightmapTexCoordIndex = subMesh.UnwrappedTexCoordIndex;
			// A value of -1 means the sub-mesh has no unwrapped texture coordinates, so no
			// lightmap can be applied.
			if( lightmapTexCoordIndex == -1 )
				return;

			if( lightmapData == null )
				return;

			LightmapSubMeshItem item = new LightmapSubMeshItem();
			bool found = false;
			// The loop does not break, so when several entries share the sub-mesh index the last
			// one wins.
			for( int n = 0; n < lightmapData.Count; n++ )
			{
				if( lightmapData[ n ].subMeshIndex == subMesh.ParentIndex )
				{
					found = true;
					item = lightmapData[ n ];
				}
			}
			if( !found )
				return;

			// The Vec4 packs scroll X, scroll Y, scale X and scale Y in that order.
			Texture lightmap = StaticLightingManager.Instance.GetLightmapByNumber( item.textureNumber );
			staticMeshObject.SetLightmap( lightmap, new Vec4( item.texCoordScroll.X, item.texCoordScroll.Y,
				item.texCoordScale.X, item.texCoordScale.Y ) );

			// Only objects whose current material has a high-level counterpart with the same name
			// get a cloned material; other objects keep their material and still receive the
			// lightmap.
			if( staticMeshObject.Material != null )
			{
				HighLevelMaterial hlMaterial = HighLevelMaterialManager.Instance.GetMaterialByName( staticMeshObject.Material.Name );
				if( hlMaterial != null )
				{
					List<HighLevelMaterial> clonedList;
					if( !lightmapClonedHLMaterials.TryGetValue( hlMaterial, out clonedList ) )
					{
						//create new
						clonedList = new List<HighLevelMaterial>();
						lightmapClonedHLMaterials.Add( hlMaterial, clonedList );
					}

					// Pads with nulls until the index is addressable: index 2 on an empty list
					// yields [null, null, null], and the clone then fills slot 2.
					while( clonedList.Count <= lightmapTexCoordIndex )
						clonedList.Add( null );

					HighLevelMaterial clonedHLMaterial = clonedList[ lightmapTexCoordIndex ];
					// Cloned on first use under a unique name built from the source name and
					// index, such as Stone_LightmapCloned2. LightmapTexCoordIndex must be set
					// before PostCreate, because the clone is finished with that value.
					if( clonedHLMaterial == null )
					{
						//create cloned HLMaterial
						string clonedName = HighLevelMaterialManager.Instance.GetUniqueMaterialName(
							string.Format( "{0}_LightmapCloned{1}", hlMaterial.Name, lightmapTexCoordIndex ) );
						clonedHLMaterial = HighLevelMaterialManager.Instance.Clone( hlMaterial, clonedName );
						clonedHLMaterial.LightmapTexCoordIndex = lightmapTexCoordIndex;
						clonedHLMaterial.PostCreate();

						clonedList[ lightmapTexCoordIndex ] = clonedHLMaterial;
					}

					// The static mesh object uses the clone's underlying low-level material, not
					// the high-level object itself.
					staticMeshObject.Material = clonedHLMaterial.BaseMaterial;
				}
			}
		}

		/// <summary>
		/// Sub-object variant of SetSplitStaticMeshLightmapData that also reports the outcome. It
		/// returns false when static lighting is unavailable or disabled, or lightmap data cannot
		/// be applied; it returns true when lightmaps are globally off, since static lighting was
		/// still enabled, or once the lightmap is set. The material is looked up by the given name,
		/// not by the sub-object's current material.
		/// </summary>
		internal bool SetSplitMeshLightmapDataSubObjectList( SubMesh subMesh, string materialName, List<LightmapSubMeshItem> lightmapData, MeshObject.SubObject subObject1 )
		{
			if( StaticLightingManager.Instance == null )
				return false;
			if( !StaticLightingManager.Instance.Enable )
				return false;

			( (MovableObject)subObject1.Parent ).UseStaticLighting = true;

			// With lighting on but lightmaps off, the parent is already marked as statically lit
			// and the call counts as a success.
			if( !StaticLightingManager.Instance.Lightmaps )
				return true;

			//lightmaps

			int lightmapTexCoordIndex = subMesh.UnwrappedTexCoordIndex;

			// Fails when the sub-mesh has no unwrapped coordinates or the caller passed no
			// lightmap data.
			if( lightmapTexCoordIndex == -1 )
				return false;

			if( lightmapData == null )
				return false;

			//search lightmap
			LightmapSubMeshItem item = new LightmapSubMeshItem();
			bool found = false;
			for( int n = 0; n < lightmapData.Count; n++ )
			{
				if( lightmapData[ n ].subMeshIndex == subMesh.ParentIndex )
				{
					found = true;
					item = lightmapData[ n ];
				}
			}
			if( !found )
				return false;

			Texture lightmap = StaticLightingManager.Instance.GetLightmapByNumber( item.textureNumber );
			subObject1.SetLightmap( lightmap, new Vec4( item.texCoordScroll.X, item.texCoordScroll.Y,
				item.texCoordScale.X, item.texCoordScale.Y ) );

			HighLevelMaterial hlMaterial = HighLevelMaterialManager.Instance.GetMaterialByName( materialName );
			if( hlMaterial != null )
			{
				List<HighLevelMaterial> clonedList;
				if( !lightmapClonedHLMaterials.TryGetValue( hlMaterial, out clonedList ) )
				{
					//create new
					clonedList = new List<HighLevelMaterial>();
					lightmapClonedHLMaterials.Add( hlMaterial, clonedList );
				}

				while( clonedList.Count <= lightmapTexCoordIndex )
					clonedList.Add( null );

				HighLevelMaterial clonedHLMaterial = clonedList[ lightmapTexCoordIndex ];
				if( clonedHLMaterial == null )
				{
					//create cloned HLMaterial
					string clonedName = HighLevelMaterialManager.Instance.GetUniqueMaterialName(
						string.Format( "{0}_LightmapCloned{1}", hlMaterial.Name, lightmapTexCoordIndex ) );
					clonedHLMaterial = HighLevelMaterialManager.Instance.Clone( hlMaterial, clonedName );
					clonedHLMaterial.LightmapTexCoordIndex = lightmapTexCoordIndex;
					clonedHLMaterial.PostCreate();

					clonedList[ lightmapTexCoordIndex ] = clonedHLMaterial;
				}

				// Assigns by name, so the cloned material must stay registered under its unique
				// name for the sub-object to resolve it.
				subObject1.MaterialName = clonedHLMaterial.BaseMaterial.Name;
			}

			return true;
		}

		//

		bool WalkPortalFrustumBounds( PortalFrustum frustum, ref Bounds bounds )
		{
			// Returns true when the bounds lie wholly on the positive side of at least one of the
			// frustum's camera planes, which callers treat as outside the portal wedge. A false
			// result means the bounds are at least partly inside, which is why visibility checks
			// negate this call.
			List<Plane> planes = frustum.GetCameraPlanes( ref walkSceneManagementFrustum );
			for( int n = 0; n < planes.Count; n++ )
			{
				Plane plane = planes[ n ];
				if( bounds.GetPlaneSide( ref plane ) == Plane.Side.Positive )
					return true;
			}
			return false;
		}

		bool WalkPortalFrustumBounds( PortalFrustum frustum, ref Box box )
		{
			// Same outside test for an oriented box; used for occluders, zones and portals, whose
			// worldSpaceBounds are boxes.
			List<Plane> planes = frustum.GetCameraPlanes( ref walkSceneManagementFrustum );
			for( int n = 0; n < planes.Count; n++ )
			{
				Plane plane = planes[ n ];
				if( box.GetPlaneSide( ref plane ) == Plane.Side.Positive )
					return true;
			}
			return false;
		}

		/// <summary>
		/// Clips a polygon against one plane, keeping the part on the negative side and inserting
		/// crossing points on edges that cross the plane. The result comes from the pool and is
		/// null when fewer than 3 points survive, so a polygon wholly on the positive side
		/// disappears.
		/// </summary>
		PortalFrustum WalkWalkPortalFrustumFrustum( PortalFrustum frustum, ref Plane plane )
		{
			List<Vec3> points = frustum.points;
			PortalFrustum retFrustum = walkPortalFrustumPool.Get();
			for( int p = 0; p < points.Count; p++ )
			{
				Vec3 v1 = points[ p ];
				Vec3 v2 = points[ ( p + 1 ) % points.Count ];

				// Points exactly on the plane, at distance 0, are kept, so a polygon lying in the
				// plane survives whole.
				if( plane.GetDistance( v1 ) <= 0 )
					retFrustum.points.Add( v1 );
				float frac;
				// frac is the crossing position along v1 to v2, so the inserted point is the
				// linear blend; with frac 0.25 it lies a quarter of the way from v1.
				if( plane.LineIntersection( ref v1, ref v2, out frac ) )
					retFrustum.points.Add( v1 * ( 1.0f - frac ) + v2 * frac );
			}

			// Three points are the minimum polygon; a clip that leaves a sliver edge is treated as
			// fully removed.
			if( retFrustum.points.Count >= 3 )
				return retFrustum;

			return null;
		}

		/// <summary>
		/// Narrows a frustum to the wedge through a portal's four outline points by clipping
		/// against the four planes from the camera origin through adjacent outline points. The
		/// input frustum is not modified, each clip returns a new pooled polygon, and the first
		/// empty clip returns null.
		/// </summary>
		PortalFrustum WalkWalkPortalFrustumPlanes( PortalFrustum frustum, Plane startFrustumDistancePlane, Vec3[] gabaritePoints )
		{
			PortalFrustum retFrustum = frustum;

			// The outline winding is reversed when the camera is not on the positive side of the
			// portal's plane, so the side planes face outward whichever way the camera looks
			// through the portal.
			if( startFrustumDistancePlane.GetSide( walkSceneManagementFrustum.Origin ) == Plane.Side.Positive )
			{
				for( int n = 0; n < 4; n++ )
				{
					Plane plane = Plane.FromPoints( walkSceneManagementFrustum.Origin, gabaritePoints[ n ], gabaritePoints[ ( n + 1 ) % 4 ] );
					retFrustum = WalkWalkPortalFrustumFrustum( retFrustum, ref plane );
					if( retFrustum == null )
						return null;
				}
			}
			else
			{
				for( int n = 0; n < 4; n++ )
				{
					Plane plane = Plane.FromPoints( walkSceneManagementFrustum.Origin, gabaritePoints[ ( n + 1 ) % 4 ], gabaritePoints[ n ] );
					retFrustum = WalkWalkPortalFrustumFrustum( retFrustum, ref plane );
					if( retFrustum == null )
						return null;
				}
			}

			return retFrustum;
		}

		/// <summary>
		/// Fills the polygon as a triangle fan from point 0; for 4 points the index list is 0,0,1,
		/// 0,1,2, 0,2,3. Points are already in world space, hence the identity matrix.
		/// </summary>
		void DebugRenderPortalFrustum( PortalFrustum frustum, ColorValue color )
		{
			List<int> indices = new List<int>( frustum.points.Count * 3 );
			for( int n = 0; n < frustum.points.Count - 1; n++ )
			{
				indices.AddRange( new int[] { 0, n, n + 1 } );
			}

			// The special depth settings apply only to this one buffer and are restored straight
			// after it.
			walkSceneManagementCamera.DebugGeometry.SetSpecialDepthSettings( false, true );
			walkSceneManagementCamera.DebugGeometry.Color = color;
			walkSceneManagementCamera.DebugGeometry.AddVertexIndexBuffer( frustum.points, indices, Mat4.Identity, false, false );
			walkSceneManagementCamera.DebugGeometry.RestoreDefaultDepthSettings();
		}

		/// <summary>
		/// Outlines the polygon edge by edge, including the closing edge from the last point back
		/// to the first, in yellow.
		/// </summary>
		void DebugRenderPortalFrustumWireframe( PortalFrustum frustum, ColorValue color )
		{
			walkSceneManagementCamera.DebugGeometry.SetSpecialDepthSettings( false, true );
			walkSceneManagementCamera.DebugGeometry.Color = new ColorValue( 1, 1, 0 );
			for( int n = 0; n < frustum.points.Count; n++ )
			{
				walkSceneManagementCamera.DebugGeometry.AddLine(
					frustum.points[ n ], frustum.points[ ( n + 1 ) % frustum.points.Count ] );
			}
			walkSceneManagementCamera.DebugGeometry.RestoreDefaultDepthSettings();
		}

		/// <summary>
		/// Runs one portal-system walk for the camera stored in the walk fields. It seeds a
		/// frustum, enters every zone containing the camera, falls back to an outdoor pass if no
		/// zone was reached, reports statistics, gathers the visible objects and then resets all
		/// per-walk state. That reset is what makes the next walk start clean.
		/// </summary>
		void Walk_Portals( bool onlyShadowCasters, List<SceneNode> outResultSceneNodes, List<StaticMeshObject> outResultStaticMeshObjects )
		{
			Vec3[] points = null;
			// Passing null lets ToPoints allocate the corner array.
			walkSceneManagementFrustum.ToPoints( ref points );

			PortalFrustum startFrustum = walkPortalFrustumPool.Get();
			// The start polygon is built from corners 4 to 7 of the camera frustum's corner array,
			// so the whole portal walk starts from that quadrilateral.
			for( int n = 4; n < 8; n++ )
				startFrustum.points.Add( points[ n ] );

			//get the start zones
			List<Zone> startZones = new List<Zone>();
			// Candidates come from a bounds query at the camera origin, so only map objects are
			// considered, and each zone's own box must contain the origin. A camera in overlapping
			// zones starts a walk in each of them.
			GetObjects( new Bounds( walkSceneManagementFrustum.Origin ), delegate( MapObject obj )
				{
					Zone zone = obj as Zone;
					if( zone == null )
						return;
					if( !zone.worldSpaceBounds.IsContainsPoint( walkSceneManagementFrustum.Origin ) )
						return;

					startZones.Add( zone );
				} );
			// Each start zone is walked with a null portal, so no portal is excluded from its
			// first pass.
			foreach( Zone zone in startZones )
				Walk_WalkPortalsFrustum( zone, null, startFrustum, onlyShadowCasters );

			//no zones were passed, process the whole map
			if( walkWalkZones.Count == 0 )
				Walk_WalkOutdoorAllObjectsFrustum( startFrustum, null, onlyShadowCasters );

			//render statistic
			int outdoorFrustumCount = walkOutdoorCameraFrustums.Count;
			// Statistics reflect this walk's totals before any reset: outdoor passes, portals
			// passed and zones entered.
			int zoneFrustumCount = walkWalkActivePortals.Count;
			int passedThroughZoneCount = walkWalkZones.Count;
			RendererWorld.Instance.Statistics._AddPortalSystemInfo( true, outdoorFrustumCount,
				zoneFrustumCount, passedThroughZoneCount );

			//get objects
			Walk_GetSceneObjectsFrustum( onlyShadowCasters, outResultSceneNodes, outResultStaticMeshObjects );

			//zones
			foreach( Zone zone in walkWalkZones )
			{
				// Zone per-walk lists and flags must be cleared here, because
				// Walk_WalkPortalsFrustum only gathers a zone's objects when its processed flag is
				// false.
				zone.walkSceneManagementProcessed = false;
				zone.walkWalkPortalFrustums.Clear();
				zone.walkSceneManagementStaticMeshObjects.Clear();
				zone.walkSceneManagementSceneNodes.Clear();
				zone.walkSceneManagementOccluders.Clear();
			}
			walkWalkZones.Clear();

			foreach( Zone zone in walkOutdoorProcessedZones )
				zone.walkOutdoorProcessed = false;
			walkOutdoorProcessedZones.Clear();

			foreach( Occluder occluder in walkOutdoorProcessedOccluders )
				occluder.walkSceneManagementProcessed = false;
			walkOutdoorProcessedOccluders.Clear();

			// Returns every frustum created during the walk to the pool, which invalidates all
			// frustums held in the lists cleared around this call.
			walkPortalFrustumPool.Clear();
			walkOutdoorCameraFrustums.Clear();
			walkOutdoorObjectsProcessed = false;
			walkOutdoorZones.Clear();
			walkOutdoorOccluders.Clear();
			walkWalkGetSceneObjectsStaticMeshObjects.Clear();
			walkWalkGetSceneObjectsSceneNodes.Clear();
			walkWalkActivePortals.Clear();

			// Every push onto the portal stack is matched by a pop in the recursion, so the stack
			// must be empty once the walk returns.
			System.Diagnostics.Trace.Assert( walkPortalStack.Count == 0 );

			// Debug lines are drawn once per walk and then cleared, so they do not accumulate
			// across frames.
			if( debugRenderText.Count != 0 )
			{
				GuiRenderer renderer = EngineApp.Instance.ScreenGuiRenderer;
				renderer.AddTextLines( debugRenderText, new Vec2( 0.5f, 0.1f ), HorizontalAlign.Center, VerticalAlign.Top, 0, new ColorValue( 1, 1, 1 ) );
				debugRenderText.Clear();
			}
		}

		/// <summary>
		/// Gathers everything inside a zone's box once per walk: active occluders that intersect
		/// the box, visible static meshes (only shadow casters when asked) and visible scene nodes.
		/// The MapObject group is tested first, and map objects that are not occluders are ignored.
		/// </summary>
		void Walk_GetSceneObjectsZone( Zone zone, bool onlyShadowCasters )
		{
			Zone zone2 = zone;
			bool onlyShadowCasters2 = onlyShadowCasters;
			Engine.Renderer._SceneObjectGroups groups = Engine.Renderer._SceneObjectGroups.SceneNode |
				Engine.Renderer._SceneObjectGroups.StaticMeshObject | Engine.Renderer._SceneObjectGroups.MapObject;
			SceneManager.Instance._SceneGraph.GetObjects( ref zone2.worldSpaceBounds, groups, delegate( Engine.Renderer._ISceneObject sceneObject )
			{
				Engine.Renderer._SceneObjectGroups objectGroups = sceneObject._SceneData.Groups;
				if( ( objectGroups & Engine.Renderer._SceneObjectGroups.MapObject ) != 0 )
				{
					Occluder occluder = sceneObject as Occluder;
					if( occluder == null )
						return;

					if( !occluder.Active )
						return;

					// The scene graph match is coarse, so the occluder's box is rechecked against
					// the zone's box before it can limit this zone's frustums.
					if( !zone2.worldSpaceBounds.IsIntersectsBox( ref occluder.worldSpaceBounds ) )
						return;

					zone2.walkSceneManagementOccluders.Add( occluder );
				}
				else if( ( objectGroups & Engine.Renderer._SceneObjectGroups.StaticMeshObject ) != 0 )
				{
					StaticMeshObject staticMesh = (StaticMeshObject)sceneObject;

					if( !staticMesh.Visible )
						return;

					// For shadow-caster walks, static meshes that do not cast shadows are dropped
					// here, so the later frustum pass never sees them.
					if( onlyShadowCasters2 && !staticMesh.CastShadows )
						return;

					zone2.walkSceneManagementStaticMeshObjects.Add( staticMesh );
				}
				else if( ( objectGroups & Engine.Renderer._SceneObjectGroups.SceneNode ) != 0 )
				{
					SceneNode node = (SceneNode)sceneObject;
					if( !node.Visible )
						return;

					zone2.walkSceneManagementSceneNodes.Add( node );
				}
				else
					Log.Fatal( "Map: GenerateZoneWalkSceneNodesStaticMeshObjectsAndOccluders: invalid sceneObject." );
			} );
		}

		/// <summary>
		/// Recursive core of indoor culling. It enters a zone through a frustum, gathers the zone's
		/// objects once per walk, records the frustum for later object tests, turns visible
		/// occluders into limitary frustums, and recurses through each usable portal with a frustum
		/// clipped to that portal. Outdoor portals hand over to the outdoor pass.
		/// </summary>
		void Walk_WalkPortalsFrustum( Zone zone, Portal portal, PortalFrustum frustum, bool onlyShadowCasters )
		{
			if( portal != null )
				walkWalkActivePortals.AddWithCheckAlreadyContained( portal );

			// A zone reached through several portals gathers its objects only on the first
			// arrival, but every arriving frustum is still recorded below.
			if( !zone.walkSceneManagementProcessed )
			{
				Walk_GetSceneObjectsZone( zone, onlyShadowCasters );

				walkWalkZones.Add( zone );
				zone.walkSceneManagementProcessed = true;
			}

			// Objects in this zone are later kept if any recorded frustum sees them, so each path
			// into the zone widens what is visible there.
			zone.walkWalkPortalFrustums.Add( frustum );

			//check occluders
			List<PortalFrustum> frustumsAfterOccluders = null;
			// Occluders at least partly inside this frustum contribute their camera-facing faces;
			// a null list means nothing occludes and the per-portal test below is skipped.
			for( int n = 0; n < zone.walkSceneManagementOccluders.Count; n++ )
			{
				Occluder occluder = zone.walkSceneManagementOccluders[ n ];

				if( !WalkPortalFrustumBounds( frustum, ref occluder.worldSpaceBounds ) )
				{
					if( frustumsAfterOccluders == null )
						frustumsAfterOccluders = new List<PortalFrustum>();

					WalkPortalFrustumBoxExpensive( ref occluder.worldSpaceBounds, frustumsAfterOccluders );
				}
			}
			if( frustumsAfterOccluders != null )
			{
				if( EngineDebugSettings.FrustumTest )
				{
					//debug render
					foreach( PortalFrustum f in frustumsAfterOccluders )
					{
						DebugRenderPortalFrustum( f, new ColorValue( 1, 0, 0, 0.5f ) );
						DebugRenderPortalFrustumWireframe( f, new ColorValue( 1, 1, 0 ) );
					}
				}
			}

			//recursively process portals
			for( int n = 0; n < zone.portals.Count; n++ )
			{
				Portal childPortal = zone.portals[ n ];
				// The portal this frustum arrived through is skipped so the walk does not
				// immediately turn back.
				if( portal != childPortal )
				{
					if( childPortal.IsValid() )
					{
						if( childPortal.Active )
						{
							// A portal only needs to be valid, active and at least partly inside
							// the current frustum to be considered.
							if( !WalkPortalFrustumBounds( frustum, ref childPortal.worldSpaceBounds ) )
							{
								Plane distancePlane;
								Vec3[] gabaritePoints;
								// Indoor portals use their first plane and outline; outdoor
								// portals use the alternate plane and outline for both clipping
								// and the side test.
								if( !childPortal.Outdoor )
								{
									distancePlane = childPortal.PortalPlane;
									gabaritePoints = childPortal.GetGabaritePoints();
								}
								else
								{
									distancePlane = childPortal.PortalPlane2;
									gabaritePoints = childPortal.GetGabaritePoints2();
								}

								// Narrows the current frustum to this portal's outline; a null
								// result means the portal is not visible through the current
								// frustum.
								PortalFrustum newFrustum = WalkWalkPortalFrustumPlanes( frustum, distancePlane, gabaritePoints );
								if( newFrustum != null )
								{
									// Pushed before the side and occluder checks and popped after
									// them, so every push that gets here has a matching pop
									// whether or not the walk continues.
									walkPortalStack.Push( childPortal );

									// Indoor portals are always traversed; an outdoor portal only
									// when the camera is on the positive side of its alternate
									// plane.
									if( !childPortal.Outdoor || distancePlane.GetSide( walkSceneManagementFrustum.Origin ) == Plane.Side.Positive )
									{
										//check for the portal should be passed through
										if( frustumsAfterOccluders == null ||
											WalkPortalFrustumBounds( frustumsAfterOccluders, ref childPortal.worldSpaceBounds ) )
										{
											//debug render
											if( EngineDebugSettings.FrustumTest )
											{
												DebugRenderPortalFrustum( newFrustum, new ColorValue( 0, 0, 1, 0.5f ) );
											}

											// The indoor branch continues into the neighbouring
											// zone; the else branch starts an outdoor pass through
											// this portal.
											if( !childPortal.Outdoor )
											{
												// A portal links two zones, so the zone not being
												// walked is the destination.
												Zone childZone = ( zone == childPortal.Zone1 ) ? childPortal.Zone2 : childPortal.Zone1;

												//VisibilityDistance
												bool needSkipPassThrough = false;
												// A VisibilityDistance of 0 disables the check. With
												// 50, the squared distance from the camera origin to
												// the zone's box is compared with 2500, so a zone 60
												// units away (3600) is not entered.
												float zoneVisibilityDistance = childZone.VisibilityDistance;
												if( zoneVisibilityDistance != 0 )
												{
													float distanceSqr = childZone.worldSpaceBounds.GetPointDistanceSqr(
														walkSceneManagementFrustum.Origin );
													if( distanceSqr > zoneVisibilityDistance * zoneVisibilityDistance )
														needSkipPassThrough = true;
												}

												if( !needSkipPassThrough )
													Walk_WalkPortalsFrustum( childZone, childPortal, newFrustum, onlyShadowCasters );
											}
											else
											{
												//indoor -> outdoor
												Walk_WalkOutdoorAllObjectsFrustum( newFrustum, childPortal, onlyShadowCasters );
											}
										}
									}

									// Matches the push above.
									walkPortalStack.Pop();
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The opposite sense to the single-frustum test: it returns true as soon as one frustum
		/// that reached this zone does not exclude the bounds, so an object is kept if any path
		/// into the zone sees it.
		/// </summary>
		bool WalkPortalFrustumBounds( Zone zone, ref Bounds bounds )
		{
			for( int n = 0; n < zone.walkWalkPortalFrustums.Count; n++ )
			{
				PortalFrustum frustum = zone.walkWalkPortalFrustums[ n ];
				if( !WalkPortalFrustumBounds( frustum, ref bounds ) )
					return true;
			}

			return false;
		}

		/// <summary>
		/// True when any outdoor pass's camera frustum does not exclude the bounds; limitary
		/// frustums play no part in this object test.
		/// </summary>
		bool WalkPortalFrustumBoundsOutdoor( ref Bounds bounds )
		{
			for( int n = 0; n < walkOutdoorCameraFrustums.Count; n++ )
			{
				OutdoorCameraFrustum outdoorFrustum = walkOutdoorCameraFrustums[ n ];
				PortalFrustum frustum = outdoorFrustum.cameraFrustum;

				if( !WalkPortalFrustumBounds( frustum, ref bounds ) )
					return true;
			}

			return false;
		}

		/// <summary>
		/// Turns the walk's recorded frustums into result lists. Zone objects are tested against
		/// that zone's frustums, and outdoor objects against the outdoor camera frustums. Marking
		/// each kept object with walkFrameCounter prevents duplicates when an object appears in
		/// several zones or in both sets.
		/// </summary>
		void Walk_GetSceneObjectsFrustum( bool onlyShadowCasters, List<SceneNode> outResultSceneNodes, List<StaticMeshObject> outResultStaticMeshObjects )
		{
			foreach( Zone zone in walkWalkZones )
			{
				for( int n = 0; n < zone.walkSceneManagementStaticMeshObjects.Count; n++ )
				{
					StaticMeshObject staticMesh = zone.walkSceneManagementStaticMeshObjects[ n ];

					// An object already marked with the current counter was added through another
					// zone and is skipped.
					if( staticMesh._MapWalkGetSceneObjectsCounter != walkFrameCounter )
					{
						Bounds bounds = staticMesh.Bounds;
						if( WalkPortalFrustumBounds( zone, ref bounds ) )
						{
							staticMesh._MapWalkGetSceneObjectsCounter = walkFrameCounter;
							outResultStaticMeshObjects.Add( staticMesh );
						}
					}
				}

				for( int n = 0; n < zone.walkSceneManagementSceneNodes.Count; n++ )
				{
					SceneNode sceneNode = zone.walkSceneManagementSceneNodes[ n ];

					if( sceneNode._MapWalkGetSceneObjectsCounter != walkFrameCounter )
					{
						Bounds bounds;
						sceneNode.GetWorldBounds( out bounds );

						if( WalkPortalFrustumBounds( zone, ref bounds ) )
						{
							sceneNode._MapWalkGetSceneObjectsCounter = walkFrameCounter;
							outResultSceneNodes.Add( sceneNode );
						}
					}
				}
			}

			//MapObjects outside the zones
			if( walkOutdoorCameraFrustums.Count != 0 )
			{
				// Outdoor candidates are considered only if an outdoor pass ran; visibility and
				// the shadow-caster filter are rechecked here.
				for( int n = 0; n < walkWalkGetSceneObjectsStaticMeshObjects.Count; n++ )
				{
					StaticMeshObject staticMesh = walkWalkGetSceneObjectsStaticMeshObjects[ n ];

					if( staticMesh._MapWalkGetSceneObjectsCounter != walkFrameCounter )
					{
						if( staticMesh.Visible )
						{
							if( !onlyShadowCasters || staticMesh.CastShadows )
							{
								Bounds bounds = staticMesh.Bounds;
								if( WalkPortalFrustumBoundsOutdoor( ref bounds ) )
								{
									staticMesh._MapWalkGetSceneObjectsCounter = walkFrameCounter;
									outResultStaticMeshObjects.Add( staticMesh );
								}
							}
						}
					}
				}

				for( int n = 0; n < walkWalkGetSceneObjectsSceneNodes.Count; n++ )
				{
					SceneNode sceneNode = walkWalkGetSceneObjectsSceneNodes[ n ];

					if( sceneNode._MapWalkGetSceneObjectsCounter != walkFrameCounter )
					{
						if( sceneNode.Visible )
						{
							Bounds bounds;
							sceneNode.GetWorldBounds( out bounds );

							if( WalkPortalFrustumBoundsOutdoor( ref bounds ) )
							{
								sceneNode._MapWalkGetSceneObjectsCounter = walkFrameCounter;
								outResultSceneNodes.Add( sceneNode );
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Advances the shared mark used to deduplicate objects. With the counter at int.MaxValue -
		/// 1, one call reaches int.MaxValue, resets it to 1 and zeroes every scene node's and
		/// static mesh's mark, so marks from before the wrap cannot equal the new value.
		/// </summary>
		void IncrementWalkFrameCounter()
		{
			walkFrameCounter++;
			if( walkFrameCounter == int.MaxValue )
			{
				walkFrameCounter = 1;
				foreach( SceneNode node in SceneManager.Instance.SceneNodes )
					node._MapWalkGetSceneObjectsCounter = 0;
				foreach( StaticMeshObject obj in SceneManager.Instance.StaticMeshObjects )
					obj._MapWalkGetSceneObjectsCounter = 0;
			}
		}

		/// <summary>
		/// Fills the two result lists for one camera. Shadow-caster requests go straight to the
		/// renderer's low-level methods. Normal requests use portal culling when possible and
		/// standard culling otherwise. Both paths then append objects that are excluded from
		/// scene-management culling, without duplicates.
		/// </summary>
		void Walk( Camera camera, ref Frustum frustum, RenderLight lightCasterOfShadow,
			List<SceneNode> outResultSceneNodes, List<StaticMeshObject> outResultStaticMeshObjects )
		{
			bool onlyShadowCasters = lightCasterOfShadow != null;

			// The fresh counter value is what the portal path uses to mark objects it has already
			// added.
			IncrementWalkFrameCounter();

			RenderingLowLevelMethods lowLevelMethods = RendererWorld.Instance.LowLevelMethods;
			if( lowLevelMethods == null )
				Log.Fatal( "Map: Walk: Low level methods \"RendererWorld.LowLevelMethods\" are not initialized." );

			// A shadow light means a shadow-caster pass; the walk fields are not set and portal
			// culling is not used for it.
			if( lightCasterOfShadow != null )
			{
				int shadowTextureIndex = 0;
				Vec3 shadowLightDirection = Vec3.Zero;

				// Only directional lights under PSSM get a split index from the camera; other
				// lights use index 0.
				if( lightCasterOfShadow.Type == RenderLightType.Directional &&
					SceneManager.Instance.IsShadowTechniquePSSM() )
				{
					shadowTextureIndex = camera.GetDirectionalLightPSSMTextureIndex();
				}

				// Point lights under shadow-map techniques pass the camera direction; every other
				// case passes Vec3.Zero.
				if( lightCasterOfShadow.Type == RenderLightType.Point &&
					SceneManager.Instance.IsShadowTechniqueShadowmapBased() )
				{
					shadowLightDirection = camera.Direction;
				}

				lowLevelMethods.OnSceneManagementGetShadowCastersForLight( SceneManager.Instance.CurrentUpdatingCamera,
					lightCasterOfShadow, shadowTextureIndex, shadowLightDirection, outResultSceneNodes, outResultStaticMeshObjects );
			}
			else
			{
				// Portal helpers read the camera and frustum from these fields instead of
				// parameters, so they are valid only until the reset below.
				walkSceneManagementCamera = camera;
				walkSceneManagementFrustum = frustum;

				// Portal culling needs at least one zone, must not run in the editor, and needs a
				// camera that allows it.
				bool frustumsEmpty = Zones.Count == 0;
				bool editor = EntitySystemWorld.Instance.IsEditor();

				bool standardCulling = ( editor || frustumsEmpty || !camera.AllowZonesAndPortalsSceneManagement );

				// Orthographic cameras fall back to standard culling with a warning, since the
				// portal code builds every plane from a single camera origin.
				if( walkSceneManagementFrustum.ProjectionType == ProjectionTypes.Orthographic && !standardCulling )
				{
					Log.Warning( "Portal system are not supported for orthographic camera." );
					standardCulling = true;
				}

				// The low-level methods may still veto portal culling for this camera, in which
				// case standard culling runs.
				if( standardCulling || !lowLevelMethods.OnSceneManagementIsAllowPortalSystem( camera ) )
				{
					//standard culling
					lowLevelMethods.OnSceneManagementGetObjectsForCamera( camera, outResultSceneNodes,
						outResultStaticMeshObjects );
				}
				else
				{
					//portal system culling
					Walk_Portals( onlyShadowCasters, outResultSceneNodes, outResultStaticMeshObjects );
				}

				// Cleared so no stale camera or frustum is read outside a walk.
				walkSceneManagementCamera = null;
				walkSceneManagementFrustum = default( Frustum );
			}

			// Second advance: every object already in the results is re-marked with the new value,
			// so the no-culling loops below add only objects not yet present.
			IncrementWalkFrameCounter();

			foreach( SceneNode node in outResultSceneNodes )
				node._MapWalkGetSceneObjectsCounter = walkFrameCounter;
			foreach( StaticMeshObject node in outResultStaticMeshObjects )
				node._MapWalkGetSceneObjectsCounter = walkFrameCounter;

			// Objects exempt from culling are appended whenever visible. In shadow passes static
			// meshes must cast shadows, and scene nodes must hold at least one shadow-casting
			// movable object.
			foreach( StaticMeshObject staticMeshObject in
				SceneManager.Instance._NoSceneManagementCullingStaticMeshObjects )
			{
				if( staticMeshObject.Visible )
				{
					if( onlyShadowCasters && !staticMeshObject.CastShadows )
						continue;

					if( staticMeshObject._MapWalkGetSceneObjectsCounter != walkFrameCounter )
					{
						outResultStaticMeshObjects.Add( staticMeshObject );
						staticMeshObject._MapWalkGetSceneObjectsCounter = walkFrameCounter;
					}
				}
			}
			foreach( SceneNode sceneNode in SceneManager.Instance._NoSceneManagementCullingSceneNodes )
			{
				if( sceneNode.Visible )
				{
					//if only casting shadows objects then check that scene node has one.
					if( onlyShadowCasters )
					{
						// The node is skipped only when none of its movable objects cast shadows;
						// a single caster is enough to include the node.
						bool anyShadows = false;
						for( int n = 0; n < sceneNode.MovableObjects.Count; n++ )
						{
							if( sceneNode.MovableObjects[ n ].CastShadows )
								anyShadows = true;
						}
						if( !anyShadows )
							continue;
					}

					if( sceneNode._MapWalkGetSceneObjectsCounter != walkFrameCounter )
					{
						outResultSceneNodes.Add( sceneNode );
						sceneNode._MapWalkGetSceneObjectsCounter = walkFrameCounter;
					}
				}
			}
		}

		/// <summary>
		/// Adds one polygon for each box face that faces the camera (the camera origin is not on
		/// the face plane's positive side), with the face plane as the distance plane. Faces come
		/// in opposite pairs, 0-1, 2-3 and 4-5.
		/// </summary>
		void WalkPortalFrustumBoxExpensive( ref Box box, List<PortalFrustum> outLimitaryFrustums )
		{
			box.ToPoints( ref walkBoundsPoints );
			Vec3[] points = walkBoundsPoints;

			// An extent under 0.001 counts as flat, which makes the faces spanning that axis
			// degenerate.
			bool xAxisEqZero = Math.Abs( box.Extents.X ) < .001f;
			bool yAxisEqZero = Math.Abs( box.Extents.Y ) < .001f;
			bool zAxisEqZero = Math.Abs( box.Extents.Z ) < .001f;

			// When the first face of a pair faces the camera, the second is skipped, since both
			// faces of a pair cannot face the camera at once.
			for( int n = 0; n < 6; n++ )
			{
				int a1, a2, a3, a4;

				switch( n )
				{
				case 0:
					// For a flat box the pair is skipped together: the extra n++ plus the loop's
					// own increment moves from face 0 to face 2. The same trick is used for pairs
					// 2-3 and 4-5.
					if( xAxisEqZero || yAxisEqZero )
					{
						n++;
						continue;
					}
					a1 = 0; a2 = 1; a3 = 2; a4 = 3; break;

				case 1:
					a1 = 7; a2 = 6; a3 = 5; a4 = 4; break;

				case 2:
					if( xAxisEqZero || zAxisEqZero )
					{
						n++;
						continue;
					}
					a1 = 2; a2 = 6; a3 = 7; a4 = 3; break;

				case 3:
					a1 = 0; a2 = 4; a3 = 5; a4 = 1; break;

				case 4:
					if( yAxisEqZero || zAxisEqZero )
					{
						n++;
						continue;
					}
					a1 = 1; a2 = 5; a3 = 6; a4 = 2; break;

				case 5:
					a1 = 7; a2 = 4; a3 = 0; a4 = 3; break;

				default:
					return;
				}

				// The face plane comes from the first three corners in the listed order, so that
				// order fixes the plane's facing used by the camera side test.
				Plane plane = Plane.FromPoints( points[ a1 ], points[ a2 ], points[ a3 ] );
				if( plane.GetSide( walkSceneManagementFrustum.Origin ) != Plane.Side.Positive )
				{
					PortalFrustum frustum = walkPortalFrustumPool.Get();
					// Corners are added in reverse so that the wedge planes from GetCameraPlanes
					// face outward for this face polygon.
					frustum.points.Add( points[ a4 ] );
					frustum.points.Add( points[ a3 ] );
					frustum.points.Add( points[ a2 ] );
					frustum.points.Add( points[ a1 ] );
					// The face plane becomes the distance plane, which
					// WalkPortalFrustumBehindBounds uses to tell whether a box lies beyond this
					// face.
					frustum.SetDistancePlane( ref plane );

					outLimitaryFrustums.Add( frustum );

					//the opposite side can't be visible
					if( n % 2 == 0 )
						n++;
				}
			}
		}

		/// <summary>
		/// Runs one frustum-wide scene query per walk and sorts the results into outdoor static
		/// meshes, scene nodes, zones and occluders. Later outdoor passes reuse these lists instead
		/// of querying again.
		/// </summary>
		void Walk_GetObjectsOutdoorObjects( bool onlyShadowCasters )
		{
			bool onlyShadowCasters2 = onlyShadowCasters;
			// The guard is reset at the end of Walk_Portals, so the query runs at most once per
			// walk.
			if( walkOutdoorObjectsProcessed )
				return;

			Engine.Renderer._SceneObjectGroups groups = Engine.Renderer._SceneObjectGroups.SceneNode |
				Engine.Renderer._SceneObjectGroups.StaticMeshObject | Engine.Renderer._SceneObjectGroups.MapObject;
			SceneManager.Instance._SceneGraph.GetObjects( ref walkSceneManagementFrustum, false, groups, delegate( Engine.Renderer._ISceneObject sceneObject )
			{
				Engine.Renderer._SceneObjectGroups objectGroups = sceneObject._SceneData.Groups;
				// Unlike the zone query, static meshes and scene nodes are tested before map
				// objects here.
				if( ( objectGroups & Engine.Renderer._SceneObjectGroups.StaticMeshObject ) != 0 )
				{
					StaticMeshObject staticMesh = (StaticMeshObject)sceneObject;

					if( !staticMesh.Visible )
						return;

					if( onlyShadowCasters2 && !staticMesh.CastShadows )
						return;

					walkWalkGetSceneObjectsStaticMeshObjects.Add( staticMesh );
				}
				else if( ( objectGroups & Engine.Renderer._SceneObjectGroups.SceneNode ) != 0 )
				{
					SceneNode node = (SceneNode)sceneObject;

					if( !node.Visible )
						return;

					walkWalkGetSceneObjectsSceneNodes.Add( node );
				}
				else if( ( objectGroups & Engine.Renderer._SceneObjectGroups.MapObject ) != 0 )
				{
					// Zones are collected so the outdoor pass can cut limitary frustums from them
					// and find their outdoor portals; map objects that are neither zones nor
					// occluders are ignored.
					Zone zone = sceneObject as Zone;
					if( zone != null )
					{
						walkOutdoorZones.Add( zone );
						return;
					}

					Occluder occluder = sceneObject as Occluder;
					if( occluder != null )
						walkOutdoorOccluders.Add( occluder );
				}
				else
					Log.Fatal( "Map: GenerateWalkOutdoorObjects: invalid sceneObject." );
			} );

			// Set after the query finishes, so a second outdoor pass in the same walk skips
			// straight to its own processing.
			walkOutdoorObjectsProcessed = true;
		}

		/// <summary>
		/// An outdoor pass, either from the camera (null portal) or out through an outdoor portal.
		/// Visible outdoor zones and occluders cut limitary frustums, outdoor portals punch holes
		/// in zone faces, and visible portals leading back into zones are walked indoors through
		/// clipped frustums.
		/// </summary>
		void Walk_WalkOutdoorAllObjectsFrustum( PortalFrustum frustum, Portal ignorePortal,
			bool onlyShadowCasters )
		{
			//check exist start frustum
			if( ignorePortal != null )
			{
				// Once a pass started from the camera exists, passes through portals return early,
				// since the camera's own pass already covers the outdoors.
				for( int n = 0; n < walkOutdoorCameraFrustums.Count; n++ )
				{
					if( walkOutdoorCameraFrustums[ n ].startFrustum )
						return;
				}
			}

			//push the portal (for stop infinite recursive)
			if( ignorePortal != null && walkSceneManagementCamera == RendererWorld.Instance.DefaultCamera )
				walkWalkActivePortals.AddWithCheckAlreadyContained( ignorePortal );

			// Fills the shared outdoor lists on the first pass of the walk and does nothing on
			// later passes.
			Walk_GetObjectsOutdoorObjects( onlyShadowCasters );

			// Registered before zones and occluders are processed, so its limitary frustums are
			// filled in below.
			OutdoorCameraFrustum outdoorFrustum = new OutdoorCameraFrustum();
			outdoorFrustum.startFrustum = ( ignorePortal == null );
			outdoorFrustum.cameraFrustum = frustum;
			walkOutdoorCameraFrustums.Add( outdoorFrustum );

			// Outdoor portals on visible zone faces that face the camera, each collected once;
			// after the occluders are processed they are walked back indoors.
			List<Portal> childPortals = new List<Portal>();

			//walk zones
			for( int n = 0; n < walkOutdoorZones.Count; n++ )
			{
				Zone zone = walkOutdoorZones[ n ];
				// The zone this pass exited from is skipped, so its own walls do not occlude the
				// exit.
				if( ignorePortal == null || ignorePortal.Zone1 != zone )
				{
					// Each zone contributes faces at most once per walk, even across several
					// outdoor passes.
					if( !zone.walkOutdoorProcessed && !WalkPortalFrustumBounds( frustum, ref zone.worldSpaceBounds ) )
					{
						zone.walkOutdoorProcessed = true;
						walkOutdoorProcessedZones.Add( zone );

						//limitary frustums
						List<PortalFrustum> frustums = new List<PortalFrustum>( 3 );
						// The camera-facing faces of the zone box are the starting occluders for
						// this zone.
						WalkPortalFrustumBoxExpensive( ref zone.worldSpaceBounds, frustums );

						foreach( PortalFrustum limitFrustum in frustums )
						{
							// Holds the remaining pieces of one face; each portal on the face
							// replaces it with the pieces that lie outside the portal's opening.
							List<PortalFrustum> frustumList = new List<PortalFrustum>();
							frustumList.Add( limitFrustum );

							//walk portals
							foreach( Portal portal in zone.portals )
							{
								// Only valid, active outdoor portals cut holes in zone faces.
								if( portal.IsValid() && portal.Outdoor && portal.Active )
								{
									List<PortalFrustum> portalFrustumList = new List<PortalFrustum>();

									Vec3[] portalPoints = new Vec3[ 4 ];
									// The portal outline is slid along its rotated X axis by its
									// signed distance from the face plane; this shifted outline is
									// the hole cut from the face.
									float distance = limitFrustum.distancePlane.GetDistance( portal.GetGabaritePoints()[ 0 ] );
									Vec3 offset = portal.Rotation * new Vec3( distance, 0, 0 );
									for( int pn = 0; pn < 4; pn++ )
										portalPoints[ pn ] = portal.GetGabaritePoints()[ pn ] + offset;
									Plane portalPlane = Plane.FromPoints( portalPoints[ 0 ], portalPoints[ 1 ], portalPoints[ 2 ] );

									// Portals whose shifted plane faces away from the camera, with
									// the camera on its positive side, neither cut a hole nor get
									// walked.
									if( portalPlane.GetSide( walkSceneManagementFrustum.Origin ) != Plane.Side.Positive )
									{
										if( !childPortals.Contains( portal ) )
											childPortals.Add( portal );

										//portal frustum
										PortalFrustum portalFrustum = walkPortalFrustumPool.Get();
										// The outline is added in reverse so its wedge planes face
										// outward, matching the face polygons built from boxes.
										for( int pn = 3; pn >= 0; pn-- )
											portalFrustum.points.Add( portalPoints[ pn ] );

										// Subtracts the portal wedge from every current piece. For
										// each wedge plane the part of the piece on the plane's
										// positive side (outside the opening) is kept, and the
										// clip continues with the remainder inside. Four planes
										// give at most four kept pieces per input piece.
										foreach( PortalFrustum mainFrustum in frustumList )
										{
											PortalFrustum newFrustum = mainFrustum;

											List<Plane> planes = portalFrustum.GetCameraPlanes( ref walkSceneManagementFrustum );
											for( int a = 0; a < planes.Count; a++ )
											{
												Plane plane = planes[ a ];

												PortalFrustum newFrustum2 = WalkWalkPortalFrustumFrustumPositive( newFrustum, ref plane );
												if( newFrustum2 != null )
													portalFrustumList.Add( newFrustum2 );

												// Once the remainder is empty, the rest of the piece
												// is already outside the opening and the wedge loop
												// stops early.
												newFrustum = WalkWalkPortalFrustumFrustum( newFrustum, ref plane );
												if( newFrustum == null )
													break;
											}
										}

										// The face is now represented by its pieces outside this
										// portal's opening; later portals cut further holes from
										// these pieces.
										frustumList = portalFrustumList;
									}
								}
							}

							foreach( PortalFrustum f in frustumList )
							{
								// Every piece inherits the original face's distance plane, so
								// depth tests treat the pieces as parts of that face.
								f.SetDistancePlane( ref limitFrustum.distancePlane );
								outdoorFrustum.limitaryFrustums.Add( f );
							}
						}
					}
				}
			}

			//walk occluders
			for( int n = 0; n < walkOutdoorOccluders.Count; n++ )
			{
				Occluder occluder = walkOutdoorOccluders[ n ];
				// Active occluders not yet used this walk and at least partly inside the pass
				// frustum add their camera-facing faces whole; occluders have no holes.
				if( occluder.Active && !occluder.walkSceneManagementProcessed &&
					!WalkPortalFrustumBounds( frustum, ref occluder.worldSpaceBounds ) )
				{
					occluder.walkSceneManagementProcessed = true;
					walkOutdoorProcessedOccluders.Add( occluder );

					//limitary frustums
					WalkPortalFrustumBoxExpensive( ref occluder.worldSpaceBounds, outdoorFrustum.limitaryFrustums );
				}
			}

			if( EngineDebugSettings.FrustumTest )
			{
				//debug render
				foreach( PortalFrustum f in outdoorFrustum.limitaryFrustums )
				{
					DebugRenderPortalFrustum( f, new ColorValue( 1, 0, 0, 0.5f ) );
					DebugRenderPortalFrustumWireframe( f, new ColorValue( 1, 1, 0 ) );
				}
			}

			//walk portals
			foreach( Portal childPortal in childPortals )
			{
				// Checked against the portal's Zone1, the zone an outdoor portal leads back into;
				// a VisibilityDistance of 0 disables the cut-off.
				float zoneVisibilityDistance = childPortal.Zone1.VisibilityDistance;
				if( zoneVisibilityDistance != 0 )
				{
					float distanceSqr = childPortal.Zone1.worldSpaceBounds.GetPointDistanceSqr(
						walkSceneManagementFrustum.Origin );
					if( distanceSqr > zoneVisibilityDistance * zoneVisibilityDistance )
						continue;
				}

				// The portal must be at least partly in the pass frustum and on the camera's
				// negative side of its plane, and it must not be on the current portal path, which
				// stops an indoor-outdoor-indoor loop through the same portal.
				if( !WalkPortalFrustumBounds( frustum, ref childPortal.worldSpaceBounds ) )
				{
					if( childPortal.PortalPlane.GetSide( walkSceneManagementFrustum.Origin ) == Plane.Side.Negative &&
						!walkPortalStack.Contains( childPortal ) )
					{
						// The portal box is flattened to zero X extent, the portal's own plane,
						// before the occlusion test, so that its depth does not count against the
						// faces.
						Box portalBox = childPortal.worldSpaceBounds;
						portalBox.Extents = new Vec3( 0, portalBox.Extents.Y, portalBox.Extents.Z );
						if( WalkPortalFrustumBounds( outdoorFrustum.limitaryFrustums, ref portalBox ) )
						{
							// Only portals not hidden by limitary frustums are clipped and walked
							// indoors; a null clip means nothing is visible through the opening.
							PortalFrustum frustum2 = WalkWalkPortalFrustumPlanes( frustum,
								childPortal.PortalPlane, childPortal.GetGabaritePoints() );
							if( frustum2 != null )
							{
								//debug render
								if( EngineDebugSettings.FrustumTest )
								{
									DebugRenderPortalFrustum( frustum2, new ColorValue( 0, 0, 1, 0.5f ) );
								}

								// Pushed so that nested outdoor passes inside this walk skip this
								// portal.
								walkPortalStack.Push( childPortal );

								Walk_WalkPortalsFrustum( childPortal.Zone1, childPortal, frustum2, onlyShadowCasters );

								walkPortalStack.Pop();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Intersects a polygon with another polygon's camera wedge by clipping against each wedge
		/// plane in turn; null when nothing is left.
		/// </summary>
		PortalFrustum ClipPortalFrustumByCameraPlanes( PortalFrustum frustum, PortalFrustum clipFrustum )
		{
			PortalFrustum currentFrustum = frustum;

			List<Plane> planes = clipFrustum.GetCameraPlanes( ref walkSceneManagementFrustum );
			for( int n = 0; n < planes.Count; n++ )
			{
				Plane plane = planes[ n ];

				currentFrustum = WalkWalkPortalFrustumFrustum( currentFrustum, ref plane );
				if( currentFrustum == null )
					return null;
			}

			return currentFrustum;
		}

		/// <summary>
		/// Returns false when the box is hidden by the given limitary frustums and true otherwise.
		/// A single frustum with the box entirely behind it is enough. When two or more frustums
		/// only partly cover the box, hiding is decided by comparing areas; one partial cover alone
		/// never hides it.
		/// </summary>
		bool WalkPortalFrustumBounds( List<PortalFrustum> frustums, ref Box box )
		{
			List<PortalFrustum> movedFrustums = walkMovedFrustums;
			movedFrustums.Clear();
			for( int n = 0; n < frustums.Count; n++ )
			{
				PortalFrustum frustum = frustums[ n ];

				// Each frustum is classified independently, and the first full hide ends the test.
				BehindBoundsState behind = WalkPortalFrustumBehindBounds( frustum, ref box );

				if( behind == BehindBoundsState.Behind )
					return false;
				if( behind == BehindBoundsState.BehindDistanceAndIntersectionSidePlanes )
					movedFrustums.Add( frustum );
			}

			// The box's camera-facing faces serve as the target area. Each partial frustum clips
			// them, and overlaps with pieces already counted are subtracted pairwise.
			if( movedFrustums.Count > 1 )
			{
				bool b = true;
				List<PortalFrustum> frustums2 = walkPortalFrustumsCache;
				frustums2.Clear();
				// Rebuilds the box's camera-facing faces into scratch frustums from the pool;
				// their summed area is the area that must be covered.
				WalkPortalFrustumBoxExpensive( ref box, frustums2 );
				float oldArea = 0;
				foreach( PortalFrustum boxFrustum in frustums2 )
					oldArea += boxFrustum.GetArea();

				float coveredArea = 0;
				List<PortalFrustum> frustums3 = walkPortalFrustumsCache2;
				frustums3.Clear();
				foreach( PortalFrustum f2 in frustums2 )
				{
					foreach( PortalFrustum f in movedFrustums )
					{
						PortalFrustum currentFrustum = ClipPortalFrustumByCameraPlanes( f2, f );
						if( currentFrustum == null )
							continue;

						//subtract intersections with the previous parts
						foreach( PortalFrustum pf in frustums3 )
						{
							// Only overlaps with earlier pieces are subtracted, each once, so
							// coveredArea is a pairwise sum of areas.
							PortalFrustum currentFrustum2 = ClipPortalFrustumByCameraPlanes( currentFrustum, pf );
							if( currentFrustum2 != null )
								coveredArea -= currentFrustum2.GetArea();
						}

						frustums3.Add( currentFrustum );
						coveredArea += currentFrustum.GetArea();
					}
				}

				// If the faces total 8 square units and two partial pieces clip to 5 and 3 with no
				// overlap, coveredArea is 8 and the box counts as hidden. With 5 and 2.5, the 0.5
				// gap exceeds 0.001 and the box stays visible.
				if( Math.Abs( oldArea - coveredArea ) > 0.001f )
					b = false;

				if( b )
					return false;
			}

			return true;
		}

		/// <summary>
		/// Result of testing a box against one limitary frustum: not behind it, fully hidden, or
		/// beyond the distance plane but straddling at least one wedge plane.
		/// </summary>
		enum BehindBoundsState
		{
			NoBehind,
			BehindDistanceAndIntersectionSidePlanes,
			Behind,
		}

		/// <summary>
		/// A box not wholly on the distance plane's positive side is not behind. Otherwise the
		/// wedge planes are scanned in order: the first plane the box straddles makes the result
		/// partial, the first plane with the box on its positive side makes it not behind, and
		/// lying on the negative side of all of them means fully hidden.
		/// </summary>
		BehindBoundsState WalkPortalFrustumBehindBounds( PortalFrustum portalFrustum, ref Box box )
		{
			//if box is not fully behind the distance plane than the frustum is not behind
			if( box.GetPlaneSide( ref portalFrustum.distancePlane ) != Plane.Side.Positive )
				return BehindBoundsState.NoBehind;

			List<Plane> planes = portalFrustum.GetCameraPlanes( ref walkSceneManagementFrustum );
			for( int n = 0; n < planes.Count; n++ )
			{
				Plane plane = planes[ n ];
				Plane.Side side = box.GetPlaneSide( ref plane );
				if( side == Plane.Side.BothSides )
					return BehindBoundsState.BehindDistanceAndIntersectionSidePlanes;
				if( side == Plane.Side.Positive )
					return BehindBoundsState.NoBehind;
			}
			return BehindBoundsState.Behind;
		}

		/// <summary>
		/// Mirror of WalkWalkPortalFrustumFrustum that keeps the part on the plane's positive side
		/// instead; the outdoor pass uses it to keep face pieces outside a portal opening.
		/// </summary>
		PortalFrustum WalkWalkPortalFrustumFrustumPositive( PortalFrustum frustum, ref Plane plane )
		{
			List<Vec3> points = frustum.points;
			PortalFrustum retFrustum = walkPortalFrustumPool.Get();
			for( int p = 0; p < points.Count; p++ )
			{
				Vec3 v1 = points[ p ];
				Vec3 v2 = points[ ( p + 1 ) % points.Count ];

				if( plane.GetDistance( v1 ) >= 0 )
					retFrustum.points.Add( v1 );
				float frac;
				if( plane.LineIntersection( v1, v2, out frac ) )
					retFrustum.points.Add( v1 * ( 1.0f - frac ) + v2 * frac );
			}

			if( retFrustum.points.Count >= 3 )
				return retFrustum;

			return null;
		}

		void FindVisibleObjects( Camera camera, bool onlyShadowCasters )
		{
			// Debug drawing and map-object rendering for this camera run before the walk, and a
			// pending zone relink is applied first.
			DoRenderFrame( camera );

			// The scene graph takes in moved scene nodes before the walk queries it.
			SceneManager.Instance._UpdateSceneNodesIntoObjectManager();

			debugFindVisibleObjectsMaxTransformChangedSceneNodeCount = Math.Max(
				debugFindVisibleObjectsMaxTransformChangedSceneNodeCount,
				SceneManager.Instance._GetLastTransformChangedSceneNodeCount() );

			// The scene-management timing covers only the default camera's Walk.
			if( camera == RendererWorld.Instance.DefaultCamera )
				performanceCounterSceneManagement.Start();

			Frustum frustum = FrustumUtils.GetFrustumByCamera( camera );

			// In frustum test mode the culling frustum is halved in width and height, so culling
			// at the screen edges becomes visible; the rectangle below shows that region.
			if( EngineDebugSettings.FrustumTest && camera.AllowFrustumTestMode )
			{
				frustum.HalfWidth *= .5f;
				frustum.HalfHeight *= .5f;
			}

			//frustum test rectangle
			if( EngineDebugSettings.FrustumTest && camera.Purpose == Camera.Purposes.MainCamera )
			{
				Vec3[] points = null;
				frustum.ToPoints( ref points );

				// The rectangle is grown from the projected corners 4 to 7, and corners that do
				// not project are skipped. If none project it becomes Rect.Zero, which
				// DebugRenderFrustumTest treats as nothing to draw.
				Rect rect = Rect.Cleared;
				for( int n = 4; n < 8; n++ )
				{
					Vec2 p;
					if( camera.ProjectToScreenCoordinates( points[ n ], out p ) )
						rect.Add( p );
				}
				if( rect.IsCleared() )
					rect = Rect.Zero;

				debugFrustumTestRectangle = rect;
			}

			// Shadow-map cameras pass their light, which turns Walk into a shadow-caster request;
			// other cameras pass null.
			RenderLight defaultRenderLight = null;
			if( camera.IsForShadowMapGeneration() )
				defaultRenderLight = camera.GetShadowMapGenerationLight();

			Walk( camera, ref frustum, defaultRenderLight, walkWalkSceneNodes,
				walkWalkStaticMeshObjects );

			if( camera == RendererWorld.Instance.DefaultCamera )
				performanceCounterSceneManagement.End();

			// Irradiance-volume lighting is placed only for normal cameras when the lighting
			// manager reports the volume enabled.
			bool doPlacementIrradianceVolume = !camera.IsForShadowMapGeneration() &&
				StaticLightingManager.Instance != null &&
				StaticLightingManager.Instance.IsIrradianceVolumeRealEnabled();

			StaticLightingManager slm = StaticLightingManager.Instance;
			int processedCountStaticMesh = 0;

			_IrradianceVolumeCellLightsInfo irradianceVolumeLights = new _IrradianceVolumeCellLightsInfo();

			RenderLight[] lightsAffectingFrustum = SceneManager.Instance._GetLightsAffectingFrustum();

			// Static geometry needs both the global debug switch and the camera switch; scene
			// nodes below are queued regardless.
			if( EngineDebugSettings.DrawStaticGeometry && camera.DrawStaticGeometry )
			{
				foreach( StaticMeshObject obj in walkWalkStaticMeshObjects )
				{
					processedCountStaticMesh++;

					bool renderFlag;

					// Statically lit meshes keep their baked lighting; only the others get the
					// volume's dynamic lights at their position.
					if( doPlacementIrradianceVolume && !obj.UseStaticLighting )
					{
						slm.GetDynamicLightsInfoByPosition( obj.Position, ref irradianceVolumeLights );
						renderFlag = obj._AddToCurrentRenderQueue( camera, onlyShadowCasters,
							true, ref irradianceVolumeLights, lightsAffectingFrustum );
					}
					else
						renderFlag = obj._AddToCurrentRenderQueue( camera, onlyShadowCasters,
							false, ref irradianceVolumeLights, lightsAffectingFrustum );

					// Bounds are drawn only for meshes actually queued that are also subject to
					// culling.
					if( renderFlag && EngineDebugSettings.DrawStaticMeshObjectBounds && obj.AllowSceneManagementCulling )
					{
						camera.DebugGeometry.Color = new ColorValue( 0, 1, 0 );
						camera.DebugGeometry.AddBounds( obj.Bounds );
					}
				}
			}

			foreach( SceneNode sceneNode in walkWalkSceneNodes )
			{
				bool renderFlag;
				if( doPlacementIrradianceVolume )
				{
					slm.GetDynamicLightsInfoByPosition( sceneNode.Position, ref irradianceVolumeLights );
					renderFlag = sceneNode._AddToCurrentRenderQueue( camera, onlyShadowCasters,
						true, ref irradianceVolumeLights, lightsAffectingFrustum );
				}
				else
					renderFlag = sceneNode._AddToCurrentRenderQueue( camera, onlyShadowCasters,
						false, ref irradianceVolumeLights, lightsAffectingFrustum );

				if( renderFlag && EngineDebugSettings.DrawSceneNodeBounds && sceneNode.AllowSceneManagementCulling )
				{
					camera.DebugGeometry.Color = new ColorValue( 0, 1, 0 );
					camera.DebugGeometry.AddBounds( sceneNode.GetWorldBounds() );
				}
			}

			// Draw counts are recorded only for the default camera, and the static-mesh count
			// counts processed meshes rather than queued ones.
			if( camera == RendererWorld.Instance.DefaultCamera )
			{
				debugLastFrameStaticMeshObjectsDrawnCount = processedCountStaticMesh;
				debugLastFrameSceneNodesDrawnCount = walkWalkSceneNodes.Count;
			}

			// The shared buffers are emptied so the next camera starts with empty lists.
			walkWalkStaticMeshObjects.Clear();
			walkWalkSceneNodes.Clear();
		}

		/// <summary>
		/// Entry point for stencil shadows: the camera's frustum is passed with the light, so Walk
		/// takes the shadow-caster path.
		/// </summary>
		void FindStencilShadowCastersForLight( RenderLight light, Camera camera, List<SceneNode> outResultSceneNodes,
			List<StaticMeshObject> outResultStaticMeshObjects )
		{
			Frustum frustum = FrustumUtils.GetFrustumByCamera( camera );
			Walk( camera, ref frustum, light, outResultSceneNodes, outResultStaticMeshObjects );
		}

		//

		[Browsable( false )]
		public bool CubemapGenerationMode
		{
			get { return cubemapGenerationMode; }
		}

		/// <summary>
		/// The only writer of cubemapGenerationMode.
		/// </summary>
		internal void SetCubemapGenerationMode( bool set )
		{
			cubemapGenerationMode = set;
		}

		/// <summary>
		/// Runs once per rendered frame while the map exists (subscribed in OnPostCreate, removed
		/// in OnDestroy). It syncs fog and shadow settings, pushes the projection settings to the
		/// default camera and ticks map general objects; in the editor it also advances the
		/// auto-delete timers.
		/// </summary>
		void Map_BeginRenderFrame()
		{
			if( !SceneManager.Instance.Enable3DSceneRendering )
				return;
			if( RenderSystem.Instance.IsDeviceLost() )
				return;

			// Fog and shadow settings are not synced while a long-operation callback is running.
			if( !LongOperationCallbackManager.DuringCallingCallback )
				UpdateSceneManagerFogAndShadowSettings();

			//apply camera settings
			Camera camera = RendererWorld.Instance.DefaultCamera;
			// Properties are assigned only when they differ, so unchanged frames do not touch the
			// camera.
			if( camera.ProjectionType != cameraProjectionType )
				camera.ProjectionType = cameraProjectionType;
			if( camera.OrthoWindowHeight != cameraOrthoWindowHeight )
				camera.OrthoWindowHeight = cameraOrthoWindowHeight;

			debugFindVisibleObjectsMaxTransformChangedSceneNodeCount = 0;

			// Only direct children of the map that are MapGeneralObject get the per-frame
			// callback.
			foreach( Entity entity in Children )
			{
				MapGeneralObject mapGeneralObject = entity as MapGeneralObject;
				if( mapGeneralObject != null )
					mapGeneralObject.OnRenderFrame();
			}

			// In the editor the entity tick may not run, so cleanup timers advance here by the
			// frame time instead.
			if( EntitySystemWorld.Instance.IsEditor() )
				TickAutoDeleteObjects( RendererWorld.Instance.FrameRenderTimeStep );
		}

		void DoRenderFrame( Camera camera )
		{
			// Zone-portal links are rebuilt lazily, once per flagged change, before anything is
			// drawn.
			if( zonesAndPortalsNeedUpdate )
				UpdateZonesAndPortals();

			if( EngineDebugSettings.DrawWireframe )
				camera.PolygonMode = PolygonMode.Wireframe;

			//rendering
			foreach( Entity entity in Children )
			{
				MapGeneralObject mapGeneralObject = entity as MapGeneralObject;
				if( mapGeneralObject != null )
					mapGeneralObject.OnRender( camera );
			}
			foreach( Zone zone in zones )
				zone.DrawDebug( camera );
			foreach( Portal portal in portals )
				portal.DebugRenderQueue( camera );
			foreach( Occluder occluder in occluders )
				occluder.DebugRenderQueue( camera );
			// Light gizmos are drawn here as part of the per-camera rendering step.
			DoRenderLights( camera );
			if( !camera.IsForShadowMapGeneration() && EngineDebugSettings.DrawSceneGraphInfo )
				SceneManager.Instance._SceneGraph.RenderDebugInfo( camera );
			// Subscribers draw last, after map objects, zones, portals, occluders, lights and
			// scene-graph info.
			if( Render != null )
				Render( this, camera );
		}

		public delegate void RenderDelegate( Map entity, Camera camera );

		[LogicSystemBrowsable( true )]
		public event RenderDelegate Render;

		/// <summary>
		/// Screen-space debug overlay, active only in frustum test mode.
		/// </summary>
		public void DoDebugRenderUI( GuiRenderer renderer )
		{
			if( EngineDebugSettings.FrustumTest )
				DebugRenderFrustumTest( renderer );
		}

		/// <summary>
		/// Dims everything outside the test rectangle with four translucent quads (top, bottom,
		/// left, right) whose outer edges extend far beyond the screen, outlines the rectangle and
		/// labels it just below.
		/// </summary>
		void DebugRenderFrustumTest( GuiRenderer renderer )
		{
			Rect rect = debugFrustumTestRectangle;
			if( rect == Rect.Zero )
				return;

			// Half-transparent black is used for the dimming quads.
			ColorValue color = new ColorValue( 0, 0, 0, 0.5f );

			//top
			renderer.AddQuad( new Rect( -100, -100, 101, rect.Top ), color );
			//bottom
			renderer.AddQuad( new Rect( -100, rect.Bottom, 101, 101 ), color );
			//left
			renderer.AddQuad( new Rect( -100, rect.Top, rect.Left, rect.Bottom ), color );
			//right
			renderer.AddQuad( new Rect( rect.Right, rect.Top, 101, rect.Bottom ), color );

			//rectangle
			renderer.AddRectangle( rect, new ColorValue( 1, 1, 0 ) );

			//text
			renderer.AddText( "Frustum Test", new Vec2( .5f, rect.Bottom + .001f ),
				HorizontalAlign.Center, VerticalAlign.Top, new ColorValue( 1, 1, 0 ) );
		}

		/// <summary>
		/// Server and single-player ticks advance the auto-delete timers by the fixed entity tick.
		/// </summary>
		protected override void OnTick()
		{
			base.OnTick();

			TickAutoDeleteObjects( Entity.TickDelta );
		}

		/// <summary>
		/// Clients advance the same timers on their own tick.
		/// </summary>
		protected override void Client_OnTick()
		{
			base.Client_OnTick();

			TickAutoDeleteObjects( Entity.TickDelta );
		}

		/// <summary>
		/// Counts down each auto-delete list and disposes expired entries. Items are structs, so
		/// each is written back after the decrement, and the index steps back after RemoveAt so the
		/// next item is not skipped.
		/// </summary>
		void TickAutoDeleteObjects( float delta )
		{
			//process auto-delete objects
			for( int n = 0; n < autoDeleteParticleSystemItems.Count; n++ )
			{
				AutoDeleteParticleSystemItem item = autoDeleteParticleSystemItems[ n ];

				item.remainingTime -= delta;
				// The copied struct must be stored back, or the decrement would be lost.
				autoDeleteParticleSystemItems[ n ] = item;

				// Particle systems get a grace phase: below 0 the always-emitting emitters are
				// switched off, and disposal waits until the time is below -1 and no particles
				// remain. With lifetime 0 and 0.1 steps, emission stops on the first tick and
				// disposal comes around the eleventh tick at the earliest.
				if( item.remainingTime < 0 )
				{
					foreach( ParticleEmitter emitter in item.particleSystem.Emitters )
					{
						if( emitter.IsAlwaysEmitted() )
							emitter.Enable = false;
					}

					if( item.remainingTime < -1 && item.particleSystem.ParticleCount == 0 )
					{
						item.sceneNode.Detach( item.particleSystem );
						item.particleSystem.Dispose();
						item.sceneNode.Dispose();

						autoDeleteParticleSystemItems.RemoveAt( n );
						n--;
					}
				}
			}

			for( int n = 0; n < autoDeleteRibbonTrailItems.Count; n++ )
			{
				AutoDeleteRibbonTrailItem item = autoDeleteRibbonTrailItems[ n ];

				item.remainingTime -= delta;
				autoDeleteRibbonTrailItems[ n ] = item;

				// Trails, lights, billboards and meshes have no grace phase and are disposed as
				// soon as their time reaches 0 or less.
				if( item.remainingTime <= 0 )
				{
					// The trail is detached from its holder node (sceneNode2) and stops tracking
					// its node (sceneNode) before disposal, and both scene nodes are disposed as well.
					item.sceneNode2.Detach( item.ribbonTrail );
					item.ribbonTrail.RemoveNode( item.sceneNode );
					item.ribbonTrail.Dispose();
					item.sceneNode2.Dispose();
					item.sceneNode.Dispose();

					autoDeleteRibbonTrailItems.RemoveAt( n );
					n--;
				}
			}

			for( int n = 0; n < autoDeleteLightItems.Count; n++ )
			{
				AutoDeleteLightItem item = autoDeleteLightItems[ n ];

				item.remainingTime -= delta;
				autoDeleteLightItems[ n ] = item;

				if( item.remainingTime <= 0 )
				{
					// The light is disposed directly; it has no scene node to detach from.
					item.renderLight.Dispose();

					autoDeleteLightItems.RemoveAt( n );
					n--;
				}
			}

			for( int n = 0; n < autoDeleteBillboardItems.Count; n++ )
			{
				AutoDeleteBillboardItem item = autoDeleteBillboardItems[ n ];

				item.remainingTime -= delta;
				autoDeleteBillboardItems[ n ] = item;

				if( item.remainingTime <= 0 )
				{
					// The object is detached before disposal so the node no longer references it,
					// and then the node itself is disposed.
					item.sceneNode.Detach( item.billboardSet );
					item.billboardSet.Dispose();
					item.sceneNode.Dispose();

					autoDeleteBillboardItems.RemoveAt( n );
					n--;
				}
			}

			for( int n = 0; n < autoDeleteMeshItems.Count; n++ )
			{
				AutoDeleteMeshItem item = autoDeleteMeshItems[ n ];

				item.remainingTime -= delta;
				autoDeleteMeshItems[ n ] = item;

				if( item.remainingTime <= 0 )
				{
					item.sceneNode.Detach( item.meshObject );
					item.meshObject.Dispose();
					item.sceneNode.Dispose();

					autoDeleteMeshItems.RemoveAt( n );
					n--;
				}
			}
		}

		/// <summary>
		/// Timer entries own both the effect object and its scene node; OnDestroy disposes any
		/// entries still pending.
		/// </summary>
		struct AutoDeleteParticleSystemItem
		{
			public ParticleSystem particleSystem;
			public SceneNode sceneNode;
			public float remainingTime;
		}
		List<AutoDeleteParticleSystemItem> autoDeleteParticleSystemItems = new List<AutoDeleteParticleSystemItem>();

		struct AutoDeleteRibbonTrailItem
		{
			public RibbonTrail ribbonTrail;
			public SceneNode sceneNode;
			/// <summary>
			/// Second node for trails: the trail is attached to sceneNode2 and follows sceneNode,
			/// and both are disposed with the trail.
			/// </summary>
			public SceneNode sceneNode2;
			public float remainingTime;
		}
		List<AutoDeleteRibbonTrailItem> autoDeleteRibbonTrailItems = new List<AutoDeleteRibbonTrailItem>();

		struct AutoDeleteLightItem
		{
			public RenderLight renderLight;
			public float remainingTime;
		}
		List<AutoDeleteLightItem> autoDeleteLightItems = new List<AutoDeleteLightItem>();

		struct AutoDeleteBillboardItem
		{
			public BillboardSet billboardSet;
			public SceneNode sceneNode;
			public float remainingTime;
		}
		List<AutoDeleteBillboardItem> autoDeleteBillboardItems = new List<AutoDeleteBillboardItem>();

		struct AutoDeleteMeshItem
		{
			public MeshObject meshObject;
			public SceneNode sceneNode;
			public float remainingTime;
		}
		List<AutoDeleteMeshItem> autoDeleteMeshItems = new List<AutoDeleteMeshItem>();

		//

		[Browsable( false )]
		public Vec3 EditorCameraPosition
		{
			// Plain storage used to save and restore the editor camera; setting it has no other
			// effect.
			get { return editorCameraPosition; }
			set { editorCameraPosition = value; }
		}

		[Browsable( false )]
		public SphereDir EditorCameraDirection
		{
			get { return editorCameraDirection; }
			set { editorCameraDirection = value; }
		}

		/// <summary>
		/// Loads the editor layer tree and the shadow technique, which are stored as custom block
		/// data rather than serialized fields, then records the real directory and applies sound
		/// settings.
		/// </summary>
		protected override bool OnLoad( TextBlock block )
		{
			if( !base.OnLoad( block ) )
				return false;

			// In Map mode the source map name is the map's own file, so worlds saved from it can
			// locate the map's logic cache.
			if( EntitySystemWorld.Instance.SerializationMode == SerializationModes.Map )
				sourceMapVirtualFileName = VirtualFileName;

			// A map without a layer block keeps only the default root layer; a malformed child
			// layer fails the whole load.
			TextBlock editorSettingsBlock = block.FindChild( "rootEditorLayer" );
			if( editorSettingsBlock != null )
			{
				if( !rootEditorLayer.Load( editorSettingsBlock ) )
					return false;
			}

			// An unrecognised technique name is ignored and the default is kept.
			if( block.IsAttributeExist( "shadowTechnique" ) )
			{
				try
				{
					shadowTechnique = (Engine.Renderer.ShadowTechniques)Enum.Parse( typeof( Engine.Renderer.ShadowTechniques ),
						block.GetAttribute( "shadowTechnique" ) );
				}
				catch
				{ }
			}

			// Captured so SaveUpdateStaticMeshCache can tell that the map has been saved to
			// another directory.
			loadedRealFileDirectory = GetRealFileDirectory();
			ApplySoundSettings();

			return true;
		}

		/// <summary>
		/// Writes the layer tree and technique, then refreshes the static mesh cache next to the
		/// map. Export mode only warns and writes nothing beyond the base entity data.
		/// </summary>
		protected override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			if( EntitySystemWorld.Instance.SerializationMode == SerializationModes.Export )
			{
				Log.Warning( "Scene export: Map is not supported." );
				return;
			}

			if( EntitySystemWorld.Instance.SerializationMode == SerializationModes.Map )
				sourceMapVirtualFileName = VirtualFileName;

			// Always writes the layer block, even for a lone root layer.
			TextBlock editorSettingsBlock = block.AddChild( "rootEditorLayer" );
			rootEditorLayer.Save( editorSettingsBlock );

			// Always written, even when it matches the default.
			block.SetAttribute( "shadowTechnique", shadowTechnique.ToString() );

			//static mesh cache
			SaveUpdateStaticMeshCache( block );
		}

		/// <summary>
		/// The scene manager's visibility callbacks point at this map before any child objects are
		/// created.
		/// </summary>
		protected override void OnPreCreate()
		{
			base.OnPreCreate();

			SetSceneManagerSettingsHandlers();
		}

		/// <summary>
		/// The order matters: settings and the timer come first, then the logic manager, zone links
		/// and the frame hook, then the static mesh cache, and finally the scene graph is rebuilt
		/// before the bounds snapshots are taken.
		/// </summary>
		protected override void OnPostCreate( bool loaded )
		{
			base.OnPostCreate( loaded );

			ApplySoundSettings();

			// These snapshots back the Initial* shadow properties.
			walkShadowNewPSSMSplitFactors = shadowPSSMSplitFactors;
			walkShadowNewFarDistance = shadowFarDistance;
			walkShadowNewColor = shadowColor;

			SceneManager.Instance.AmbientLight = ambientLight;
			// Passing false marks the settings dirty without the three-frame shadow blackout.
			ShadowSettingsNeedUpdate( false );

			//start timer
			AddTimer();

			// Only a loaded map checks and compiles logic scripts.
			LoadLogicSystemManager( loaded );

			UpdateZonesAndPortals();

			RendererWorld.Instance.BeginRenderFrame += Map_BeginRenderFrame;

			// Only maps loaded from file read or write the static mesh cache here; new maps do
			// not.
			LoadStaticMeshCacheAndSaveIfNeed( loaded );

			if( !EntitySystemWorld.Instance.IsEditor() )
				_SceneGraph.DynamicTree = sceneGraphDynamicTree;
			else
			{
				//enable dynamic tree in editor for automatic object updating from mouse position.
				_SceneGraph.DynamicTree = true;
			}

			// The graph type is applied and the tree rebuilt before GetTotalObjectsBounds, so the
			// snapshot reflects the final layout.
			SceneManager.Instance._ChangeSceneGraphType( sceneGraphType );
			SceneManager.Instance._SceneGraph.RebuildTree();

			sceneObjectBounds = SceneManager.Instance._SceneGraph.GetTotalObjectsBounds();

			// Collision bounds cover only shapes in contact group 1, the group StaticMeshItem
			// assigns to static mesh collision.
			collisionBounds = Bounds.Cleared;
			foreach( Body body in PhysicsWorld.Instance.Bodies )
			{
				foreach( Shape shape in body.Shapes )
				{
					if( shape.ContactGroup == 1 )
						collisionBounds.Add( shape.GetGlobalBounds() );
				}
			}
			// A map with no such shapes reports Bounds.Zero rather than cleared bounds.
			if( collisionBounds.IsCleared() )
				collisionBounds = Bounds.Zero;
		}

		protected override void OnPostCreate2( bool loaded )
		{
			base.OnPostCreate2( loaded );

			// The shader cache compiler build does not preload resources.
			if( EngineApp.Instance.ApplicationType != EngineApp.ApplicationTypes.ShaderCacheCompiler )
				PreloadResources();
		}

		/// <summary>
		/// Clears every zone's portal list and has each portal find its zones again, which rebuilds
		/// those lists; called at post-create and whenever zonesAndPortalsNeedUpdate is set.
		/// </summary>
		void UpdateZonesAndPortals()
		{
			foreach( Zone zone in zones )
				zone.portals.Clear();
			foreach( Portal portal in portals )
				portal.FindZones();
			zonesAndPortalsNeedUpdate = false;
		}

		/// <summary>
		/// Tears down in reverse: the frame hook, pending auto-delete objects, lightmap clones,
		/// meshes and physics geometries, and finally the singleton reference.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Unsubscribes the handler added in OnPostCreate.
			RendererWorld.Instance.BeginRenderFrame -= Map_BeginRenderFrame;

			SceneManager.Instance.AmbientLight = new ColorValue( 0, 0, 0, 0 );

			// Pending timed effects are disposed immediately, whatever time they have left.
			foreach( AutoDeleteParticleSystemItem item in autoDeleteParticleSystemItems )
			{
				item.sceneNode.Detach( item.particleSystem );
				item.particleSystem.Dispose();
				item.sceneNode.Dispose();
			}
			autoDeleteParticleSystemItems.Clear();

			foreach( AutoDeleteRibbonTrailItem item in autoDeleteRibbonTrailItems )
			{
				item.sceneNode2.Detach( item.ribbonTrail );
				item.ribbonTrail.RemoveNode( item.sceneNode );
				item.ribbonTrail.Dispose();
				item.sceneNode2.Dispose();
				item.sceneNode.Dispose();
			}
			autoDeleteRibbonTrailItems.Clear();

			foreach( AutoDeleteLightItem item in autoDeleteLightItems )
				item.renderLight.Dispose();
			autoDeleteLightItems.Clear();

			foreach( AutoDeleteBillboardItem item in autoDeleteBillboardItems )
			{
				item.sceneNode.Detach( item.billboardSet );
				item.billboardSet.Dispose();
				item.sceneNode.Dispose();
			}
			autoDeleteBillboardItems.Clear();

			foreach( AutoDeleteMeshItem item in autoDeleteMeshItems )
			{
				item.sceneNode.Detach( item.meshObject );
				item.meshObject.Dispose();
				item.sceneNode.Dispose();
			}
			autoDeleteMeshItems.Clear();

			DisposeLightmapClonedHLMaterials();

			// All static mesh objects must be gone by this point; any still registered are
			// reported as fatal.
			if( SceneManager.Instance.StaticMeshObjects.Count != 0 )
				Log.Fatal( "Map.OnDestroy: Amount of static mesh objects != 0" );

			MeshManager.Instance.DisposeLoadedMeshes();

			SetSceneManagerSettingsHandlersDestroy();

			// Restores the dynamic tree setting for whatever uses the scene graph next.
			_SceneGraph.DynamicTree = true;

			PhysicsWorld.Instance.DestroyNotUsedMeshGeometries();

			//destroy loaded script assembly
			EntitySystemWorld.Instance._LogicSystemScriptsAssembly = null;

			// Cleared last, after every step that still reaches this map, so a new map can be
			// constructed afterwards.
			instance = null;
		}

		///////

		[Browsable( false )]
		public string VirtualFileName
		{
			// Empty for a map not loaded from a file; several cache paths are derived from it.
			get { return virtualFileName; }
		}

		/// <summary>
		/// Real directory of the map file, or an empty string when the map has no file.
		/// </summary>
		internal string GetRealFileDirectory()
		{
			if( !string.IsNullOrEmpty( VirtualFileName ) )
			{
				return VirtualFileSystem.GetRealPathByVirtual( GetVirtualFileDirectory() );
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Directory part of the virtual name: Maps\\Demo\\Demo.map gives Maps\\Demo, and an
		/// unnamed map gives an empty string.
		/// </summary>
		public string GetVirtualFileDirectory()
		{
			if( !string.IsNullOrEmpty( VirtualFileName ) )
			{
				return Path.GetDirectoryName( VirtualFileName );
			}
			else
			{
				return "";
			}
		}

		[Browsable( false )]
		public string SourceMapVirtualFileName
		{
			get { return sourceMapVirtualFileName; }
		}

		/// <summary>
		/// Same as GetVirtualFileDirectory, but for the source map recorded in saved worlds.
		/// </summary>
		public string GetSourceMapVirtualFileDirectory()
		{
			if( !string.IsNullOrEmpty( SourceMapVirtualFileName ) )
			{
				return Path.GetDirectoryName( SourceMapVirtualFileName );
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Eight single-bit groups; the GetObjects overloads shift them into the scene graph's
		/// group bits.
		/// </summary>
		[Flags]
		public enum FilterGroups
		{
			Group1 = 1,
			Group2 = 2,
			Group3 = 4,
			Group4 = 8,
			Group5 = 16,
			Group6 = 32,
			Group7 = 64,
			Group8 = 128,
		}

		public delegate void GetObjectsDelegate( MapObject obj );
		/// <summary>
		/// Runs callback for every map object the scene graph reports inside the bounds. The
		/// callback sits in a static field for the duration of the query and is reset to null
		/// afterwards.
		/// </summary>
		public void GetObjects( Bounds bounds, FilterGroups filterGroups, GetObjectsDelegate callback )
		{
			// Multiplying by 8 shifts the filter bits up three places: Group1 (1) becomes 8 and
			// Group1|Group3 (5) becomes 40. A zero filter selects the MapObject group instead.
			Engine.Renderer._SceneObjectGroups groups = (Engine.Renderer._SceneObjectGroups)( (int)filterGroups * 8 );
			if( filterGroups == 0 )
				groups = Engine.Renderer._SceneObjectGroups.MapObject;

			getObjectsCallback = callback;
			SceneManager.Instance._SceneGraph.GetObjects( ref bounds, groups, getObjectsProcessSceneObjectDelegate );

			// Cleared after the query so a later stray forward cannot call an old callback.
			getObjectsCallback = null;
		}

		/// <summary>
		/// Unfiltered form: filter 0 selects all map objects.
		/// </summary>
		public void GetObjects( Bounds bounds, GetObjectsDelegate callback )
		{
			GetObjects( bounds, 0, callback );
		}

		public void GetObjects( Sphere sphere, FilterGroups filterGroups, GetObjectsDelegate callback )
		{
			Engine.Renderer._SceneObjectGroups groups = (Engine.Renderer._SceneObjectGroups)( (int)filterGroups * 8 );
			if( filterGroups == 0 )
				groups = Engine.Renderer._SceneObjectGroups.MapObject;

			getObjectsCallback = callback;
			SceneManager.Instance._SceneGraph.GetObjects( ref sphere, groups, getObjectsProcessSceneObjectDelegate );

			getObjectsCallback = null;
		}

		public void GetObjects( Sphere sphere, GetObjectsDelegate callback )
		{
			GetObjects( sphere, 0, callback );
		}

		public void GetObjects( Box box, FilterGroups filterGroups, GetObjectsDelegate callback )
		{
			Engine.Renderer._SceneObjectGroups groups = (Engine.Renderer._SceneObjectGroups)( (int)filterGroups * 8 );
			if( filterGroups == 0 )
				groups = Engine.Renderer._SceneObjectGroups.MapObject;

			getObjectsCallback = callback;
			SceneManager.Instance._SceneGraph.GetObjects( ref box, groups, getObjectsProcessSceneObjectDelegate );

			getObjectsCallback = null;
		}

		public void GetObjects( Box box, GetObjectsDelegate callback )
		{
			GetObjects( box, 0, callback );
		}

		/// <summary>
		/// Shared by all non-ray GetObjects overloads; it holds a value only while one of them is
		/// running.
		/// </summary>
		static GetObjectsDelegate getObjectsCallback;
		/// <summary>
		/// Casts each scene object to MapObject, relying on the group selection to return only map
		/// objects.
		/// </summary>
		static void GetObjects_ProcessSceneObject( Engine.Renderer._ISceneObject sceneObject )
		{
			getObjectsCallback( (MapObject)sceneObject );
		}

		/// <summary>
		/// The scale argument is the position along the ray reported by the scene graph, and the
		/// boolean result is passed back to it.
		/// </summary>
		public delegate bool GetObjectsRayDelegate( MapObject obj, float scale );
		/// <summary>
		/// Same filter mapping as the other overloads. Returns the scene graph's result for the ray
		/// query.
		/// </summary>
		public bool GetObjects( Ray ray, FilterGroups filterGroups, GetObjectsRayDelegate callback )
		{
			Engine.Renderer._SceneObjectGroups groups = (Engine.Renderer._SceneObjectGroups)( (int)filterGroups * 8 );
			if( filterGroups == 0 )
				groups = Engine.Renderer._SceneObjectGroups.MapObject;

			getObjectsRayCallback = callback;
			bool result = SceneManager.Instance._SceneGraph.GetObjects( ref ray, groups,
				getObjectsRayProcessSceneObjectDelegate );

			getObjectsRayCallback = null;

			return result;
		}

		public bool GetObjects( Ray ray, GetObjectsRayDelegate callback )
		{
			return GetObjects( ray, 0, callback );
		}

		static GetObjectsRayDelegate getObjectsRayCallback;
		static bool GetObjectsRay_ProcessSceneObject( Engine.Renderer._ISceneObject sceneObject, float scale )
		{
			return getObjectsRayCallback( (MapObject)sceneObject, scale );
		}

		/// <summary>
		/// Queries the camera frustum coarsely, then keeps objects whose position projects into the
		/// screen rectangle; an object whose centre is off-rectangle is excluded even if part of it
		/// is inside.
		/// </summary>
		public void GetObjectsByScreenRectangle( Camera camera, Rect rect, FilterGroups filterGroups,
			GetObjectsDelegate callback )
		{
			Frustum frustum = FrustumUtils.GetFrustumByCamera( camera );
			GetObjects( frustum, false, filterGroups, delegate( MapObject obj )
			{
				Vec2 pos;
				if( camera.ProjectToScreenCoordinates( obj.Position, out pos ) )
				{
					if( rect.IsContainsPoint( pos ) )
						callback( obj );
				}
			} );
		}

		public void GetObjectsByScreenRectangle( Camera camera, Rect rect, GetObjectsDelegate callback )
		{
			Frustum frustum = FrustumUtils.GetFrustumByCamera( camera );
			GetObjects( frustum, false, 0, delegate( MapObject obj )
			{
				Vec2 pos;
				if( camera.ProjectToScreenCoordinates( obj.Position, out pos ) )
				{
					if( rect.IsContainsPoint( pos ) )
						callback( obj );
				}
			} );
		}

		/// <summary>
		/// Uses the renderer's default camera.
		/// </summary>
		public void GetObjectsByScreenRectangle( Rect rect, FilterGroups filterGroups, GetObjectsDelegate callback )
		{
			GetObjectsByScreenRectangle( RendererWorld.Instance.DefaultCamera, rect, filterGroups, callback );
		}

		public void GetObjectsByScreenRectangle( Rect rect, GetObjectsDelegate callback )
		{
			GetObjectsByScreenRectangle( RendererWorld.Instance.DefaultCamera, rect, 0, callback );
		}

		/// <summary>
		/// Finds a GUI panel attached to a map object that the ray hits from the front, and returns
		/// the hit point in the panel's 0..1 coordinates. The ray's direction length is the maximum
		/// hit distance.
		/// </summary>
		public bool GetObjectsAttachedGuiObject( Ray ray, out MapObjectAttachedGui attachedGuiObject, out Vec2 screenPosition )
		{
			// The direction is not normalised here, so its length is the reach: a direction of
			// length 10 accepts hits up to 10 units away.
			float distance = ray.Direction.LengthFast();

			MapObjectAttachedGui retAttachedGuiObject = null;
			Vec2 screenPos = Vec2.Zero;

			// Local callback for the ray query; it returns false once a panel hit is found and
			// true otherwise.
			bool ProcessObject( MapObject mapObject, float scale )
			{
				foreach( MapObjectAttachedObject attachedObject in mapObject.AttachedObjects )
				{
					MapObjectAttachedGui attachedObject2 = attachedObject as MapObjectAttachedGui;
					if( attachedObject2 != null )
					{
						Vec3 pos;
						Quat rot;
						Vec3 scl;
						attachedObject2.GetGlobalInterpolatedTransform( out pos, out rot, out scl );
						// Rebuilds the panel's interpolated world transform so the plane and the
						// local mapping follow the rendered position.
						Mat4 transform = new Mat4( rot.ToMat3() * Mat3.FromScale( scl ), pos );

						// The plane through the transformed origin and unit X and Y points is the
						// panel's surface, with its normal given by that point order.
						Plane plane = Plane.FromPoints( transform * new Vec3( 0, 0, 0 ), transform * new Vec3( 1, 0, 0 ), transform * new Vec3( 0, 1, 0 ) );

						// The ray must start on the front side and a point 1000 units along it
						// must be behind, so panels seen from behind are ignored.
						if( plane.GetSide( ray.Origin ) == Plane.Side.Positive )
						{
							if( plane.GetSide( ray.Origin + ray.Direction.GetNormalize() * 1000 ) == Plane.Side.Negative )
							{
								float scale2;
								if( plane.RayIntersection( ray, out scale2 ) )
								{
									Vec3 point = ray.GetPointOnRay( scale2 );
									if( ( point - ray.Origin ).LengthFast() <= distance )
									{
										// Maps the hit into panel space: the offset from the pivot
										// is rotated back and divided by half the scale, giving
										// roughly -1..1; X is then mirrored and both are remapped
										// by /2 + 0.5. A hit on the pivot gives (0.5, 0.5).
										Vec2 pos2 = ( ( pos - point ) * rot.GetInverse() / ( scl * 0.5f ) ).ToVec2();
										pos2 = new Vec2( -pos2.X, pos2.Y ) / 2 + new Vec2( 0.5f, 0.5f );

										// Hits outside the unit square lie on the plane but off
										// the panel.
										if( new Rect( 0, 0, 1, 1 ).IsContainsPoint( pos2 ) )
										{
											retAttachedGuiObject = attachedObject2;
											screenPos = pos2;
											return false;
										}
									}
								}
							}
						}
					}
				}

				return true;
			}

			// The local function converts to the ray delegate and runs the unfiltered ray query.
			GetObjects( ray, ProcessObject );

			attachedGuiObject = retAttachedGuiObject;
			screenPosition = screenPos;
			return attachedGuiObject != null;
		}

		/// <summary>
		/// The shadow technique of the current <see cref="Map"/>.
		/// </summary>
		[DefaultValue( ShadowTechniques.StencilAdditive )]
		public ShadowTechniques ShadowTechnique
		{
			get { return shadowTechnique; }
			// Equal values return early. A change requests a shadow update with a texture reset,
			// and it warns when an orthographic camera is combined with a split-shadow technique;
			// the value is kept either way.
			set
			{
				if( shadowTechnique == value )
					return;
				shadowTechnique = value;

				//update scene manager
				ShadowSettingsNeedUpdate( true );

				if( cameraProjectionType == ProjectionTypes.Orthographic )
				{
					if( shadowTechnique == Engine.Renderer.ShadowTechniques.ParallelSplit ||
						shadowTechnique == Engine.Renderer.ShadowTechniques.PSSMMultiDirectionalLights ||
						shadowTechnique == Engine.Renderer.ShadowTechniques.PSSMMaterialSchemeSetup )
					{
						Log.Warning( "Orthographic camera type is not supported for Parallel-Split Shadow Map." );
					}
				}
			}
		}

		/// <summary>
		/// The shadow color.
		/// </summary>
		[Description( "The shadow color." )]
		[DefaultValue( typeof( ColorValue ), "255 255 255" )]
		public ColorValue ShadowColor
		{
			get { return shadowColor; }
			// Colour, far distance and split changes mark settings dirty without a texture reset.
			set
			{
				if( shadowColor == value )
					return;
				shadowColor = value;
				ShadowSettingsNeedUpdate( false );
			}
		}

		/// <summary>
		/// The shadow far distance.
		/// </summary>
		[Description( "The shadow far distance." )]
		[DefaultValue( 30.0f )]
		[Editor( typeof( SingleValueEditor ), typeof( System.Drawing.Design.UITypeEditor ) )]
		[EditorLimitsRange( 20, 500 )]
		public float ShadowFarDistance
		{
			get { return shadowFarDistance; }
			set
			{
				if( shadowFarDistance == value )
					return;
				shadowFarDistance = value;
				ShadowSettingsNeedUpdate( false );
			}
		}

		/// <summary>
		/// The shadow PSSM split factors. Used by PSSM shadows.
		/// </summary>
		[DefaultValue( typeof( Vec2 ), "0.1 0.4" )]
		[Editor( typeof( Vec2ValueEditor ), typeof( System.Drawing.Design.UITypeEditor ) )]
		[EditorLimitsRange( 0, 1 )]
		public Vec2 ShadowPSSMSplitFactors
		{
			get { return shadowPSSMSplitFactors; }
			set
			{
				// Each component must lie in 0..1 inclusive: (0.1, 1.2) is rejected with a warning
				// and leaves the value unchanged.
				if( value[ 0 ] < 0 || value[ 1 ] < 0 || value[ 0 ] > 1 || value[ 1 ] > 1 )
				{
					Log.Warning( "Invalid value." );
					return;
				}

				if( shadowPSSMSplitFactors == value )
					return;
				shadowPSSMSplitFactors = value;
				ShadowSettingsNeedUpdate( false );
			}
		}

		/////////////////////////////////////////

		[Browsable( false )]
		public Vec2 InitialShadowPSSMSplitFactors
		{
			// Values as they were at OnPostCreate, unaffected by later edits.
			get { return walkShadowNewPSSMSplitFactors; }
		}

		[Browsable( false )]
		public float InitialShadowFarDistance
		{
			get { return walkShadowNewFarDistance; }
		}

		[Browsable( false )]
		public ColorValue InitialShadowColor
		{
			get { return walkShadowNewColor; }
		}

		[Browsable( false )]
		[EditorBrowsable( EditorBrowsableState.Never )]
		public bool _EnableShadowManagement
		{
			// Turns ApplyShadowSettings into a no-op while false.
			get { return enableShadowManagement; }
			set { enableShadowManagement = value; }
		}

		/// <summary>
		/// The shadow texture size for directional lights.
		/// </summary>
		[Description( "The shadow texture size for directional lights. The larger the shadow texture, the better the detail on texture based shadows, but obviously this takes more memory." )]
		[DefaultValue( ShadowTextureSizes.Size1024x1024 )]
		public ShadowTextureSizes ShadowDirectionalLightTextureSize
		{
			// Reads convert the stored pixel count to the enum; writes convert back and request a
			// texture reset only when the size really changes.
			get { return ShadowTextureSizeIntToEnum( shadowDirectionalLightTextureSize ); }
			set
			{
				int newValue = ShadowTextureSizeEnumToInt( value );
				if( shadowDirectionalLightTextureSize == newValue )
					return;
				shadowDirectionalLightTextureSize = newValue;
				ShadowSettingsNeedUpdate( true );
			}
		}

		/// <summary>
		/// Raw stored pixel count, without the enum conversion.
		/// </summary>
		public int GetShadowDirectionalLightTextureSizeAsInteger()
		{
			return shadowDirectionalLightTextureSize;
		}

		public int GetShadowSpotLightTextureSizeAsInteger()
		{
			return shadowSpotLightTextureSize;
		}

		public int GetShadowPointLightTextureSizeAsInteger()
		{
			return shadowPointLightTextureSize;
		}

		/// <summary>
		/// The number of textures assigned to directional lights to deal with texture based shadows.
		/// </summary>
		[Description( "The shadow max texture count for directional lights. The default number of textures assigned to deal with texture based shadows is 1; however this means you can only have one light casting shadows at the same time. You can increase this number in order to make this more flexible, but be aware of the texture memory it will use." )]
		[DefaultValue( 1 )]
		public int ShadowDirectionalLightMaxTextureCount
		{
			get { return shadowDirectionalLightMaxTextureCount; }
			set
			{
				// Zero or negative counts are rejected with a warning.
				if( value <= 0 )
				{
					Log.Warning( "Invalid value." );
					return;
				}

				// In the editor, more than 3 asks for confirmation, and any answer other than Yes
				// keeps the old count.
				if( EntitySystemWorld.Instance.WorldSimulationType == WorldSimulationTypes.Editor && value > 3 )
				{
					string message = "Warning!\n\nLarge amount of shadow maps ( more than 3 ) can work slowly or even cause a crash on low end machines.\nContinue?";
					var result = Engine.Utils.EditorMessageBox.Show( message, "Map Editor",
						Engine.Utils.EditorMessageBox.Buttons.YesNo,
						Engine.Utils.EditorMessageBox.Icon.Question );

					if( result != Engine.Utils.EditorMessageBox.Result.Yes )
						return;
				}

				if( shadowDirectionalLightMaxTextureCount == value )
					return;
				shadowDirectionalLightMaxTextureCount = value;
				// Count changes reset shadow textures, like size changes.
				ShadowSettingsNeedUpdate( true );
			}
		}

		/// <summary>
		/// The shadow texture size for spot lights.
		/// </summary>
		[Description( "The shadow texture size for spot lights. The larger the shadow texture, the better the detail on texture based shadows, but obviously this takes more memory." )]
		[DefaultValue( ShadowTextureSizes.Size1024x1024 )]
		public ShadowTextureSizes ShadowSpotLightTextureSize
		{
			// Same conversion and reset rules as the directional light size.
			get { return ShadowTextureSizeIntToEnum( shadowSpotLightTextureSize ); }
			set
			{
				int newValue = ShadowTextureSizeEnumToInt( value );
				if( shadowSpotLightTextureSize == newValue )
					return;
				shadowSpotLightTextureSize = newValue;
				ShadowSettingsNeedUpdate( true );
			}
		}

		/// <summary>
		/// The number of textures assigned to spot lights to deal with texture based shadows.
		/// </summary>
		[Description( "The shadow max texture count for spot lights. The default number of textures assigned to deal with texture based shadows is 2; however this means you can only have two light casting shadows at the same time. You can increase this number in order to make this more flexible, but be aware of the texture memory it will use." )]
		[DefaultValue( 2 )]
		public int ShadowSpotLightMaxTextureCount
		{
			get { return shadowSpotLightMaxTextureCount; }
			set
			{
				// Same validation, editor confirmation and reset as the directional light count.
				if( value <= 0 )
				{
					Log.Warning( "Invalid value." );
					return;
				}

				if( EntitySystemWorld.Instance.WorldSimulationType == WorldSimulationTypes.Editor && value > 3 )
				{
					string message = "Warning!\n\nLarge amount of shadow maps ( more than 3 ) can work slowly or even cause a crash on low end machines.\nContinue?";
					var result = Engine.Utils.EditorMessageBox.Show( message, "Map Editor",
						Engine.Utils.EditorMessageBox.Buttons.YesNo,
						Engine.Utils.EditorMessageBox.Icon.Question );

					if( result != Engine.Utils.EditorMessageBox.Result.Yes )
						return;
				}

				if( shadowSpotLightMaxTextureCount == value )
					return;
				shadowSpotLightMaxTextureCount = value;
				ShadowSettingsNeedUpdate( true );
			}
		}

		/// <summary>
		/// The shadow texture size for point lights.
		/// </summary>
		[Description( "The shadow texture size for point lights. The larger the shadow texture, the better the detail on texture based shadows, but obviously this takes more memory." )]
		[DefaultValue( ShadowTextureSizes.Size512x512 )]
		public ShadowTextureSizes ShadowPointLightTextureSize
		{
			// Same conversion and reset rules as the directional light size.
			get { return ShadowTextureSizeIntToEnum( shadowPointLightTextureSize ); }
			set
			{
				int newValue = ShadowTextureSizeEnumToInt( value );
				if( shadowPointLightTextureSize == newValue )
					return;
				shadowPointLightTextureSize = newValue;
				ShadowSettingsNeedUpdate( true );
			}
		}

		/// <summary>
		/// The number of textures assigned to point lights to deal with texture based shadows.
		/// </summary>
		[Description( "The shadow max texture count for point lights. The default number of textures assigned to deal with texture based shadows is 2; however this means you can only have two light casting shadows at the same time. You can increase this number in order to make this more flexible, but be aware of the texture memory it will use." )]
		[DefaultValue( 2 )]
		public int ShadowPointLightMaxTextureCount
		{
			get { return shadowPointLightMaxTextureCount; }
			set
			{
				// Same validation, editor confirmation and reset as the directional light count.
				if( value <= 0 )
				{
					Log.Warning( "Invalid value." );
					return;
				}

				if( EntitySystemWorld.Instance.WorldSimulationType == WorldSimulationTypes.Editor && value > 3 )
				{
					string message = "Warning!\n\nLarge amount of shadow maps ( more than 3 ) can work slowly or even cause a crash on low end machines.\nContinue?";
					var result = Engine.Utils.EditorMessageBox.Show( message, "Map Editor",
						Engine.Utils.EditorMessageBox.Buttons.YesNo,
						Engine.Utils.EditorMessageBox.Icon.Question );

					if( result != Engine.Utils.EditorMessageBox.Result.Yes )
						return;
				}

				if( shadowPointLightMaxTextureCount == value )
					return;
				shadowPointLightMaxTextureCount = value;
				ShadowSettingsNeedUpdate( true );
			}
		}

		/////////////////////////////////////////

		public SceneNode CreateAutoDeleteParticleSystem( string particleSystemName, Vec3 position, Quat rotation, Vec3 scale )
		{
			// Returns null when the particle system cannot be created. Otherwise the new node is
			// returned while the map keeps ownership and disposes both node and system later.
			ParticleSystem particleSystem = SceneManager.Instance.CreateParticleSystem( particleSystemName );
			if( particleSystem == null )
				return null;

			SceneNode sceneNode = new SceneNode();
			sceneNode.Attach( particleSystem );
			sceneNode.Position = position;
			sceneNode.Rotation = rotation;
			sceneNode.Scale = scale;

			// Lifetime 0 means emission stops on the first tick, and the system is removed about a
			// second later once no particles remain.
			AddAutoDeleteParticleSystem( particleSystem, sceneNode, 0 );

			return sceneNode;
		}

		public SceneNode CreateAutoDeleteParticleSystem( string particleSystemName, Vec3 position )
		{
			// Identity rotation and unit scale.
			return CreateAutoDeleteParticleSystem( particleSystemName, position, Quat.Identity, new Vec3( 1, 1, 1 ) );
		}

		/// <summary>
		/// Hands ownership of both objects to the map; callers must not dispose them themselves.
		/// </summary>
		public void AddAutoDeleteParticleSystem( ParticleSystem particleSystem, SceneNode sceneNode, float lifeTime )
		{
			AutoDeleteParticleSystemItem item;
			item.particleSystem = particleSystem;
			item.sceneNode = sceneNode;
			item.remainingTime = lifeTime;
			autoDeleteParticleSystemItems.Add( item );
		}

		/// <summary>
		/// sceneNode is the node the trail follows and sceneNode2 the node that holds it; both are
		/// disposed with the trail.
		/// </summary>
		internal void AddAutoDeleteRibbonTrail( RibbonTrail ribbonTrail, SceneNode sceneNode, SceneNode sceneNode2, float lifeTime )
		{
			AutoDeleteRibbonTrailItem item;
			item.ribbonTrail = ribbonTrail;
			item.sceneNode = sceneNode;
			item.sceneNode2 = sceneNode2;
			item.remainingTime = lifeTime;
			autoDeleteRibbonTrailItems.Add( item );
		}

		internal void AddAutoDeleteLight( RenderLight light, float lifeTime )
		{
			AutoDeleteLightItem item;
			item.renderLight = light;
			item.remainingTime = lifeTime;
			autoDeleteLightItems.Add( item );
		}

		internal void AddAutoDeleteBillboardSet( BillboardSet billboardSet, SceneNode sceneNode, float lifeTime )
		{
			AutoDeleteBillboardItem item;
			item.billboardSet = billboardSet;
			item.sceneNode = sceneNode;
			item.remainingTime = lifeTime;
			autoDeleteBillboardItems.Add( item );
		}

		internal void AddAutoDeleteMeshObject( MeshObject meshObject, SceneNode sceneNode, float lifeTime )
		{
			AutoDeleteMeshItem item;
			item.meshObject = meshObject;
			item.sceneNode = sceneNode;
			item.remainingTime = lifeTime;
			autoDeleteMeshItems.Add( item );
		}

		///////////

		/// <summary>
		/// The ambient light color.
		/// </summary>
		[DefaultValue( typeof( ColorValue ), "51 51 51" )]
		[ColorValueNoAlphaChannelAttribute]
		[Description( "The ambient light color." )]
		public ColorValue AmbientLight
		{
			get { return ambientLight; }
			// Stored and pushed to the scene manager straight away; unlike the shadow settings
			// there is no deferred update.
			set
			{
				ambientLight = value;
				//update scene manager
				SceneManager.Instance.AmbientLight = value;
			}
		}

		[Browsable( false )]
		[EditorBrowsable( EditorBrowsableState.Never )]
		public LogicSystemManager LogicSystemManager
		{
			get { return logicSystemManager; }
		}

		/// <summary>
		/// Returns the file's own write time when it exists on disk, or the write time of the
		/// archive holding it. A file found in neither place throws.
		/// </summary>
		static DateTime GetVirtualFileTimeIncludingCheckingInsideArchive( string virtualFile )
		{
			string real = VirtualFileSystem.GetRealPathByVirtual( virtualFile );
			if( File.Exists( real ) )
				return File.GetLastWriteTime( real );
			else
			{
				Engine.FileSystem.Archives.ArchiveManager.FileInfo fileInfo;
				if( Engine.FileSystem.Archives.ArchiveManager.Instance.GetFileInfo( virtualFile, out fileInfo ) )
					return File.GetLastWriteTime( fileInfo.Archive.FileName );
			}

			throw new Exception( "Map: GetVirtualFileTimeIncludingCheckingInsideArchive: Internal error." );
		}

		/// <summary>
		/// Ensures a logic system manager exists. For a map loaded from file outside the editor, it
		/// also loads or rebuilds the compiled script assembly cached beside the source map and
		/// installs it on the entity world. Compile failure is reported through Log.Fatal and
		/// returns false; every other path returns true.
		/// </summary>
		bool LoadLogicSystemManager( bool checkCompile )
		{
			//create LogicSystemManager
			if( logicSystemManager == null && !EntitySystemWorld.Instance.IsClientOnly() )
			{
				// Created as a child of the map and finished immediately with PostCreate.
				logicSystemManager = (LogicSystemManager)Entities.Instance.Create( "LogicSystemManager", this );
				logicSystemManager.PostCreate();
			}

			if( logicSystemManager != null )
			{
				// The assembly is handled only on load, in Map serialization, and outside the
				// editor.
				if( checkCompile &&
					EntitySystemWorld.Instance.SerializationMode == SerializationModes.Map &&
					!EntitySystemWorld.Instance.IsEditor() )
				{
					//compiled logic system scripts assembly

					//prepare directory for cache
					string originalDirectory = Path.GetDirectoryName( sourceMapVirtualFileName );
					// Cache path is the source map's directory plus LogicSystemCache.
					string logicSystemCacheVirtual = originalDirectory + "\\LogicSystemCache";
					string logicSystemCacheReal = VirtualFileSystem.GetRealPathByVirtual( logicSystemCacheVirtual );

					//detect need create cache
					bool needCreateCache = logicSystemManager.IsExistsScriptsForCompiling();

					// Maps without scripts to compile get no assembly, and an existing cache
					// directory is deleted unless the package is deployed.
					if( needCreateCache )
					{
						//get file name
						string realCacheFileName = logicSystemCacheVirtual + "\\" + originalDirectory.Replace(
							'/', '_' ).Replace( '\\', '_' ) + "_LogicSystem.dll";
						// For a source map in Maps\\Demo the assembly is
						// Maps\\Demo\\LogicSystemCache\\Maps_Demo_LogicSystem.dll, with both slash
						// kinds in the directory name turned into underscores.
						string realCacheFileName2 = VirtualFileSystem.GetRealPathByVirtual( realCacheFileName );

						//try load assembly from cache
						Assembly assembly = null;
						// A cached assembly that loads is used as is, and no staleness checks run.
						if( VirtualFile.Exists( realCacheFileName ) )
						{
							assembly = MapSystemWorld.LoadAssemblyFromVirtualFile( realCacheFileName );
						}

						if( assembly == null )
						{
							//detect need compile scripts
							bool needCompile = false;
							// Undeployed packages recompile when the dll is missing or older than
							// the map, archive times included; deployed packages skip the
							// timestamp check.
							if( !VirtualFileSystem.Deployed )
							{
								//check exists resulting .dll
								if( VirtualFile.Exists( realCacheFileName ) )
								{
									//check time that map file is older 
									DateTime mapTime = GetVirtualFileTimeIncludingCheckingInsideArchive( sourceMapVirtualFileName );
									DateTime assemblyTime = GetVirtualFileTimeIncludingCheckingInsideArchive( realCacheFileName );
									if( mapTime > assemblyTime )
										needCompile = true;
								}
								else
									needCompile = true;
							}

							//check cache info time and engine version
							if( !needCompile )
							{
								// Recompiles also when the cache info file is missing, was written
								// for another engine version, or records a checksum that differs
								// from the map's current one, compared case-insensitively as hex.
								string mapInfoFile = Path.Combine( logicSystemCacheVirtual, "MapInfo.block" );
								string realFile;
								TextBlock block = TextBlockUtils.LoadFromVirtualFile( mapInfoFile, out realFile );
								if( block != null )
								{
									//check engineVersion attribute
									string engineVersion = block.GetAttribute( "engineVersion" );
									if( engineVersion != EngineVersionInformation.Version )
										needCompile = true;

									//check mapFileChecksum attribute
									string mapFileChecksumString = block.GetAttribute( "mapFileChecksum" );
									uint mapFileChecksum = FileChecksum.CalculateVirtualFileChecksum( sourceMapVirtualFileName );
									if( string.Compare( mapFileChecksumString, mapFileChecksum.ToString( "X" ), true ) != 0 )
										needCompile = true;
								}
								else
									needCompile = true;
							}

							if( needCompile )
							{
								// Compiling is impossible in a deployed package or on Mono, and
								// either case is reported through Log.Fatal.
								if( VirtualFileSystem.Deployed )
									Log.Fatal( "Map: Compile logic system code: Compiling of scripts are impossible for deployed package. You must compile it before deployment. Map name: \"{0}\".", sourceMapVirtualFileName );

								if( RuntimeFramework.Runtime == RuntimeFramework.RuntimeType.Mono )
									Log.Fatal( "Map: Compile logic system code: Compiling of scripts are impossible on the Mono Runtime. You must compile it on the .NET Framework. You need just load map on the .NET Framework. Map name: \"{0}\".", sourceMapVirtualFileName );

								//prepare directory
								if( !Directory.Exists( logicSystemCacheReal ) )
									Directory.CreateDirectory( logicSystemCacheReal );

								//compile scripts
								System.CodeDom.Compiler.CompilerResults results;
								// The error text lists each compiler message and ends with an
								// error and warning summary.
								if( !logicSystemManager.CompileScripts( logicSystemCacheReal, realCacheFileName2, out results ) )
								{
									string text = "Cannot compile logic code.\n";

									int errors = 0;
									int warnings = 0;
									if( results != null )
									{
										foreach( System.CodeDom.Compiler.CompilerError error in results.Errors )
										{
											if( error.IsWarning )
												warnings++;
											else
												errors++;
											if( string.IsNullOrEmpty( error.FileName ) )
												text += "(!! FileName is empty !!)";
											text += error.ToString() + "\n";
										}
									}

									string summary = string.Format( "Compile complete -- {0} errors, {1} warnings", errors, warnings );
									text += summary + "\n";

									Log.Fatal( text );
									return false;
								}

								//generate cache map info file
								_GenerateLogicSystemCacheMapInfoFile( realCacheFileName2 );
							}

							// The second loader is used after the compile branch; the assembly is
							// installed only when a load succeeds.
							if( VirtualFile.Exists( realCacheFileName ) )
								assembly = MapSystemWorld.LoadAssemblyFromVirtualFile2( realCacheFileName );
						}

						if( assembly != null )
							EntitySystemWorld.Instance._LogicSystemScriptsAssembly = assembly;
					}
					else
					{
						//delete cache directory, if generated not required
						if( !VirtualFileSystem.Deployed && Directory.Exists( logicSystemCacheReal ) )
							Directory.Delete( logicSystemCacheReal, true );
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Writes MapInfo.block with the engine version and the source map's checksum in hex when
		/// the assembly file exists, and otherwise deletes a stale info file, so the info never
		/// describes a missing assembly.
		/// </summary>
		[EditorBrowsable( EditorBrowsableState.Never )]
		public void _GenerateLogicSystemCacheMapInfoFile( string realAssemblyFileName )
		{
			string directory = Path.GetDirectoryName( sourceMapVirtualFileName );
			string logicSystemCacheReal = VirtualFileSystem.GetRealPathByVirtual( directory + "\\LogicSystemCache" );
			string cacheInfoFile = Path.Combine( logicSystemCacheReal, "MapInfo.block" );

			if( File.Exists( realAssemblyFileName ) )
			{
				//mapChecksum
				uint mapChecksum = FileChecksum.CalculateVirtualFileChecksum( sourceMapVirtualFileName );

				//engineVersion
				string engineVersion = EngineVersionInformation.Version;

				//create file
				TextBlock block = new TextBlock();
				block.SetAttribute( "engineVersion", engineVersion );
				block.SetAttribute( "mapFileChecksum", mapChecksum.ToString( "X" ) );

				using( StreamWriter writer = new StreamWriter( cacheInfoFile ) )
				{
					writer.WriteLine( "//Generated by the RenneTor Map Editor " + engineVersion );
					writer.WriteLine( "" );
					writer.Write( block.DumpToString() );
				}
			}
			else if( File.Exists( cacheInfoFile ) )
			{
				File.Delete( cacheInfoFile );
			}
		}

		/// <summary>
		/// The camera field of view measured in degrees along the Y axis.
		/// </summary>
		[Description( "The camera FOV. Default value: 80." )]
		[DefaultValue( typeof( Degree ), "80" )]
		[Editor( typeof( SingleValueEditor ), typeof( System.Drawing.Design.UITypeEditor ) )]
		[EditorLimitsRange( 10, 150 )]
		public Degree Fov
		{
			get { return fov; }
			set { fov = value; }
		}

		/// <summary>
		/// The camera near far clip distance range.
		/// </summary>
		[Description( "The camera near far clip distance range. Default value: 0.1 1000." )]
		[DefaultValue( typeof( Range ), "0.1 1000" )]
		public Range NearFarClipDistance
		{
			get { return nearFarClipDistance; }
			// Equal values return early. Non-positive ends are rejected with a warning, and after
			// a change the sky box and sky dome, when present, are told to update.
			set
			{
				if( nearFarClipDistance == value )
					return;

				if( value.Minimum <= 0 || value.Maximum <= 0 )
				{
					Log.Warning( "Invalid value." );
					return;
				}

				nearFarClipDistance = value;

				if( SkyBox.Instance != null )
					SkyBox.Instance._OnSetFracturedObjectMode();
				if( SkyDome.Instance != null )
					SkyDome.Instance._ForceUpdate();
			}
		}

		[Browsable( false )]
		public EditorLayer RootEditorLayer
		{
			get { return rootEditorLayer; }
		}

		/// <summary>
		/// Resolves a path made by GetFullPath. The first segment, the root's name, is skipped and
		/// each later one is looked up among the current layer's children. Any missing segment
		/// falls back to the root, not the deepest match: with A present but B missing, A\\B gives
		/// the root.
		/// </summary>
		internal EditorLayer GetEditorLayerByName( string name )
		{
			string[] parts = name.Split( '\\' );
			EditorLayer currentLayer = rootEditorLayer;

			for( int n = 1; n < parts.Length; n++ )
			{
				currentLayer = currentLayer.Find( parts[ n ] );
				if( currentLayer == null )
					break;
			}

			if( currentLayer == null )
				currentLayer = rootEditorLayer;

			return currentLayer;
		}

		[Browsable( false )]
		[EditorBrowsable( EditorBrowsableState.Never )]
		public List<Zone> Zones
		{
			get { return zones; }
		}

		[Browsable( false )]
		[EditorBrowsable( EditorBrowsableState.Never )]
		public List<Portal> Portals
		{
			get { return portals; }
		}

		/// <summary>
		/// Routes the scene manager's visibility and stencil-caster queries to this map; undone in
		/// OnDestroy.
		/// </summary>
		void SetSceneManagerSettingsHandlers()
		{
			SceneManager.Instance._FindVisibleObjects = FindVisibleObjects;
			SceneManager.Instance._FindStencilShadowCastersForLight = FindStencilShadowCastersForLight;
		}

		void SetSceneManagerSettingsHandlersDestroy()
		{
			SceneManager.Instance._FindVisibleObjects = null;
			SceneManager.Instance._FindStencilShadowCastersForLight = null;
		}

		/// <summary>
		/// Frustum query; accurateCheck is passed through to the scene graph, and the filter
		/// mapping is as in the bounds overload.
		/// </summary>
		public void GetObjects( Frustum frustum, bool accurateCheck, FilterGroups filterGroups,
			GetObjectsDelegate callback )
		{
			Engine.Renderer._SceneObjectGroups groups = (Engine.Renderer._SceneObjectGroups)( (int)filterGroups * 8 );
			if( filterGroups == 0 )
				groups = Engine.Renderer._SceneObjectGroups.MapObject;

			getObjectsCallback = callback;
			SceneManager.Instance._SceneGraph.GetObjects( ref frustum, accurateCheck, groups,
				getObjectsProcessSceneObjectDelegate );

			getObjectsCallback = null;
		}

		public void GetObjects( Frustum frustum, bool accurateCheck, GetObjectsDelegate callback )
		{
			GetObjects( frustum, accurateCheck, 0, callback );
		}

		/// <summary>
		/// Queries objects inside the region bounded by the given planes, with the same filter
		/// mapping and callback handling.
		/// </summary>
		public void GetObjects( Plane[] clipPlanes, FilterGroups filterGroups, GetObjectsDelegate callback )
		{
			Engine.Renderer._SceneObjectGroups groups = (Engine.Renderer._SceneObjectGroups)( (int)filterGroups * 8 );
			if( filterGroups == 0 )
				groups = Engine.Renderer._SceneObjectGroups.MapObject;

			getObjectsCallback = callback;
			SceneManager.Instance._SceneGraph.GetObjects( clipPlanes, groups,
				getObjectsProcessSceneObjectDelegate );

			getObjectsCallback = null;
		}

		public void GetObjects( Plane[] clipPlanes, GetObjectsDelegate callback )
		{
			GetObjects( clipPlanes, 0, callback );
		}

		/// <summary>
		/// Draws light gizmos: volume and centre sphere only with the DrawLights debug switch, and
		/// direction arrows for directional and spot lights also in the map editor. Shadow-map
		/// cameras draw nothing.
		/// </summary>
		void DoRenderLights( Camera camera )
		{
			if( camera.IsForShadowMapGeneration() )
				return;

			// Outside the map editor nothing is drawn unless DrawLights is on.
			if( !EngineDebugSettings.DrawLights && EngineApp.Instance.ApplicationType != EngineApp.ApplicationTypes.MapEditor )
				return;

			foreach( MovableObject movable in SceneManager.Instance.MovableObjects )
			{
				if( movable.MovableType == MovableObject.MovableTypes.Light )
				{
					RenderLight light = (RenderLight)movable;
					if( light.Visible )
					{
						if( EngineDebugSettings.DrawLights )
							_LightUtils.DebugRenderLight( camera, light, new ColorValue( 0, 1, 0, 0.3f ), new ColorValue( 0, 1, 0 ) );

						if( EngineDebugSettings.DrawLights )
						{
							camera.DebugGeometry.Color = new ColorValue( 0, 1, 0 );
							camera.DebugGeometry.AddSphere( new Sphere( light.Position, .2f ) );
						}

						if( EngineDebugSettings.DrawLights || EngineApp.Instance.ApplicationType == EngineApp.ApplicationTypes.MapEditor )
						{
							//draw directional and spot lights direction
							if( light.Type == RenderLightType.Directional || light.Type == RenderLightType.Spot )
							{
								camera.DebugGeometry.Color = new ColorValue( 0, 1, 0 );
								camera.DebugGeometry.AddArrow( light.Position, light.Position + light.Direction );
							}
						}
					}
				}
			}
		}

		[DefaultValue( 10.0f )]
		public float SoundDistanceFactor
		{
			get { return soundDistanceFactor; }
			// Equal values return early; a change is applied to the sound world straight away.
			set
			{
				if( soundDistanceFactor == value )
					return;
				soundDistanceFactor = value;
				ApplySoundSettings();
			}
		}

		/// <summary>
		/// Does nothing when no sound world exists; the second argument is always 1.
		/// </summary>
		void ApplySoundSettings()
		{
			if( SoundWorld.Instance != null )
				SoundWorld.Instance.Set3DSettings( soundDistanceFactor, 1 );
		}

		/// <summary>
		/// Copies the level's Fog object into the scene manager, or resets scene fog when the level
		/// has none.
		/// </summary>
		void ApplyFogSettings()
		{
			//update fog settings
			if( Fog.Instance != null )
			{
				Fog fog = Fog.Instance;
				SceneManager.Instance._SetFog( fog.Mode, fog.Color, fog.ExpDensity, fog.LinearStart, fog.LinearEnd );
			}
			else
				SceneManager.Instance._ResetFog();
		}

		/// <summary>
		/// Applies pending shadow changes once they are allowed. A lost device leaves the request
		/// pending. During a texture reset the next three calls apply disabled shadows with
		/// technique None; the following call runs the low-level update and clears the dirty flag.
		/// </summary>
		void ApplyShadowSettings()
		{
			if( !enableShadowManagement )
				return;

			// The before-update callback runs on every call while management is enabled, even when
			// nothing is pending.
			EngineApp.Instance._CallBeforeUpdateShadowSettings();

			//when device has been lost, fail settings change
			if( RenderSystem.Instance.IsDeviceLost() )
				return;

			if( !shadowSettingsNeedUpdate )
				return;

			// The countdown only advances while an update is pending, so the blackout lasts three
			// pending calls, not three frames.
			if( shadowsDisabledFrameCounter > 0 )
			{
				shadowsDisabledFrameCounter--;
				//disable shadows
				SceneManager.Instance.SetShadowTextureSettings(
					PixelFormat.L8, 8, 0,
					0, new float[ 0 ],
					PixelFormat.L8, 8, 0,
					PixelFormat.L8, 8, 0 );
				SceneManager.Instance.ShadowTechnique = Engine.Renderer.ShadowTechniques.None;

				return;
			}

			RenderingLowLevelMethods lowLevelMethods = RendererWorld.Instance.LowLevelMethods;
			if( lowLevelMethods == null )
				Log.Fatal( "Map: Low level methods \"RendererWorld.LowLevelMethods\" are not initialized." );

			lowLevelMethods.OnSceneManagementUpdateShadowSettings();

			// Cleared only after the low-level update runs, so any earlier return leaves the
			// request pending.
			shadowSettingsNeedUpdate = false;
		}

		/// <summary>
		/// Updating fog and shadow settings in the scene manager. Usually is called automatically.
		/// </summary>
		public void UpdateSceneManagerFogAndShadowSettings()
		{
			// Change notifications are suppressed while fog and shadows are applied, and the
			// finally block re-enables them even if applying throws.
			try
			{
				SceneManager.Instance.SetPreventFogAndShadowSettingsChangedEvent( true );

				ApplyFogSettings();
				ApplyShadowSettings();
			}
			finally
			{
				SceneManager.Instance.SetPreventFogAndShadowSettingsChangedEvent( false );
			}
		}

		[DefaultValue( false )]
		public bool SceneGraphDynamicTree
		{
			get { return sceneGraphDynamicTree; }
			// Equal values return early. The editor keeps its forced dynamic tree, so a change
			// only reaches the scene graph outside the editor.
			set
			{
				if( sceneGraphDynamicTree == value )
					return;
				sceneGraphDynamicTree = value;

				if( !EntitySystemWorld.Instance.IsEditor() )
					_SceneGraph.DynamicTree = sceneGraphDynamicTree;
			}
		}

		[DefaultValue( SceneGraphTypes.Octree )]
		public SceneGraphTypes SceneGraphType
		{
			get { return sceneGraphType; }
			// A type change swaps the scene graph and rebuilds it immediately.
			set
			{
				if( sceneGraphType == value )
					return;
				sceneGraphType = value;

				SceneManager.Instance._ChangeSceneGraphType( sceneGraphType );
				SceneManager.Instance._SceneGraph.RebuildTree();
			}
		}

		/// <summary>
		/// Snapshot taken at post-create; objects added later are not included.
		/// </summary>
		[Browsable( false )]
		public Bounds InitialSceneObjectsBounds
		{
			get { return sceneObjectBounds; }
		}

		[Browsable( false )]
		public Bounds InitialCollisionBounds
		{
			get { return collisionBounds; }
		}

		/////////////////////////////////////////////
		//Client/Server

		enum NetworkMessages
		{
			VirtualFileNameToClient,
		}

		/// <summary>
		/// Sends the map's file name to one client so that it can load the same map.
		/// </summary>
		void NetworkSend_VirtualFileNameToClient( RemoteEntityWorld remoteEntityWorld )
		{
			var writer = BeginNetworkMessage( remoteEntityWorld, typeof( Map ), (ushort)NetworkMessages.VirtualFileNameToClient );
			writer.Write( VirtualFileName );
			EndNetworkMessage();
		}

		/// <summary>
		/// The client announces the load, loads the named map and announces the end; a truncated
		/// message is ignored and triggers neither event.
		/// </summary>
		[NetworkReceive( NetworkDirections.ToClient, (ushort)NetworkMessages.VirtualFileNameToClient )]
		void NetworkReceive_VirtualFileNameToClient( RemoteEntityWorld sender, ReceiveDataReader reader )
		{
			string virtualFileName = reader.ReadString();

			if( !reader.Complete() )
				return;

			if( Client_MapLoadingBegin != null )
				Client_MapLoadingBegin();

			// Both events fire around this call, so subscribers should not assume the load is
			// finished when the end event fires.
			MapSystemWorld.LoadMapAsync( virtualFileName );

			if( Client_MapLoadingEnd != null )
				Client_MapLoadingEnd();
		}

		public delegate void Client_MapLoadingDelegate();

		public static event Client_MapLoadingDelegate Client_MapLoadingBegin;
		public static event Client_MapLoadingDelegate Client_MapLoadingEnd;

		/// <summary>
		/// Only maps that have a file name are announced to connecting clients.
		/// </summary>
		protected override void Server_OnClientConnectedBeforePostCreate( RemoteEntityWorld remoteEntityWorld )
		{
			base.Server_OnClientConnectedBeforePostCreate( remoteEntityWorld );

			if( !string.IsNullOrEmpty( VirtualFileName ) )
			{
				NetworkSend_VirtualFileNameToClient( remoteEntityWorld );
			}
		}

		/////////////////////////////

		/// <summary>
		/// The camera projection type. The default value is Perspective.
		/// </summary>
		[DefaultValue( ProjectionTypes.Perspective )]
		public ProjectionTypes CameraProjectionType
		{
			get { return cameraProjectionType; }
			// Equal values return early. Switching to orthographic warns when a split-shadow
			// technique is active; Map_BeginRenderFrame applies the value to the default camera.
			set
			{
				if( cameraProjectionType == value )
					return;
				cameraProjectionType = value;

				if( cameraProjectionType == ProjectionTypes.Orthographic )
				{
					if( shadowTechnique == Engine.Renderer.ShadowTechniques.ParallelSplit ||
						shadowTechnique == Engine.Renderer.ShadowTechniques.PSSMMultiDirectionalLights ||
						shadowTechnique == Engine.Renderer.ShadowTechniques.PSSMMaterialSchemeSetup )
					{
						Log.Warning( "Orthographic camera type is not supported for Parallel-Split Shadow Map." );
					}
				}
			}
		}

		/// <summary>
		/// The camera orthographic window height range.
		/// </summary>
		[Editor( typeof( SingleValueEditor ), typeof( System.Drawing.Design.UITypeEditor ) )]
		[DefaultValue( 100.0f )]
		[EditorLimitsRange( 1, 1000 )]
		public float CameraOrthoWindowHeight
		{
			get { return cameraOrthoWindowHeight; }
			// Stored only; Map_BeginRenderFrame copies it to the default camera.
			set
			{
				if( cameraOrthoWindowHeight == value )
					return;
				cameraOrthoWindowHeight = value;
			}
		}

		/// <summary>
		/// Every call marks settings dirty. A texture reset additionally starts the three-call
		/// blackout, but only once the application is created, so changes made during startup apply
		/// without it.
		/// </summary>
		void ShadowSettingsNeedUpdate( bool resetShadowTextures )
		{
			shadowSettingsNeedUpdate = true;
			if( resetShadowTextures && EngineApp.Instance.IsCreated )
				shadowsDisabledFrameCounter = 3;
		}

		/// <summary>
		/// Maps stored pixel counts to the enum; any other count, such as 300, reads as
		/// Size512x512.
		/// </summary>
		static ShadowTextureSizes ShadowTextureSizeIntToEnum( int value )
		{
			switch( value )
			{
			case 256:
				return ShadowTextureSizes.Size256x256;
			case 512:
				return ShadowTextureSizes.Size512x512;
			case 1024:
				return ShadowTextureSizes.Size1024x1024;
			case 2048:
				return ShadowTextureSizes.Size2048x2048;
			default:
				return ShadowTextureSizes.Size512x512;
			}
		}

		/// <summary>
		/// Inverse mapping; a value outside the four sizes is reported through Log.Fatal and yields
		/// 0.
		/// </summary>
		static int ShadowTextureSizeEnumToInt( ShadowTextureSizes value )
		{
			switch( value )
			{
			case ShadowTextureSizes.Size256x256:
				return 256;
			case ShadowTextureSizes.Size512x512:
				return 512;
			case ShadowTextureSizes.Size1024x1024:
				return 1024;
			case ShadowTextureSizes.Size2048x2048:
				return 2048;
			default:
				Log.Fatal( "Map: Invalid value." );
				return 0;
			}
		}

		/// <summary>
		/// Square shadow texture sizes; the enum order matches increasing resolution.
		/// </summary>
		public enum ShadowTextureSizes
		{
			Size256x256,
			Size512x512,
			Size1024x1024,
			Size2048x2048,
		}

		/// <summary>
		/// Visibility test for billboards. The position must pass the camera's fast test, and then
		/// a physics ray from just in front of the camera to the billboard must hit nothing;
		/// contact group 6 is the group passed to the ray cast.
		/// </summary>
		protected internal virtual bool OnIsBillboardVisibleByCamera( Camera camera, float cameraVisibleStartOffset,
			Vec3 billboardPosition, object billboardOwner )
		{
			bool visible = camera.IsIntersectsFast( billboardPosition );
			if( visible )
			{
				Vec3 cameraPosition = camera.Position;
				// Reflected cameras cast from the mirrored camera position.
				if( camera.IsReflected() )
					cameraPosition = camera.GetReflectionMatrix() * cameraPosition;

				Vec3 direction = ( billboardPosition - cameraPosition ).GetNormalizeFast();
				// The offset start skips geometry right at the camera, such as the camera's own
				// body.
				Vec3 start = cameraPosition + direction * cameraVisibleStartOffset;

				RayCastResult result = PhysicsWorld.Instance.RayCast( new Ray( start, billboardPosition - start ), 6 );
				visible = result.Shape == null;
			}
			return visible;
		}

		/// <summary>
		/// Static meshes store themselves as the collision body's user data, so other bodies return
		/// null.
		/// </summary>
		public StaticMesh GetStaticMeshByBody( Body body )
		{
			return body._InternalUserData as StaticMesh;
		}

		///////////////////////////////////////////////////
		//static mesh cache

		string GetStaticMeshCacheVirtualDirectory()
		{
			// Maps stored in a user directory keep the cache beside the map; other maps use a
			// mirrored path under user:Caches, for example
			// user:Caches\\Maps\\Demo\\StaticMeshCache.
			if( VirtualFileSystem.IsUserDirectoryPath( GetVirtualFileDirectory() ) )
				return GetVirtualFileDirectory() + "\\StaticMeshCache";
			return "user:Caches\\" + GetVirtualFileDirectory() + "\\StaticMeshCache";
		}

		/// <summary>
		/// Loads the cache at most once per map. A successful load clears the need to save, and the
		/// attempt is remembered even when it fails.
		/// </summary>
		internal void LoadStaticMeshCacheIfNeed()
		{
			if( staticMeshCacheNeedLoad )
			{
				if( LoadStaticMeshCache() )
					staticMeshCacheNeedSave = false;
				staticMeshCacheNeedLoad = false;
			}
		}

		/// <summary>
		/// After load, the cache is read and then rewritten only if it was missing or stale; the
		/// web player never writes it.
		/// </summary>
		void LoadStaticMeshCacheAndSaveIfNeed( bool loaded )
		{
			if( loaded )
			{
				LoadStaticMeshCacheIfNeed();
				if( staticMeshCacheNeedSave && !EngineApp.Instance.WebPlayerMode && SaveStaticMeshCache() )
					staticMeshCacheNeedSave = false;
			}
		}

		/// <summary>
		/// Rewrites the cache when the map has moved since load or the cache directory is gone, as
		/// well as when geometry was split; the flag is cleared only after a successful save.
		/// </summary>
		void SaveUpdateStaticMeshCache( TextBlock block )
		{
			if( loadedRealFileDirectory != GetRealFileDirectory() )
				staticMeshCacheNeedSave = true;

			string cacheDirectory = GetStaticMeshCacheVirtualDirectory();
			if( !VirtualDirectory.Exists( cacheDirectory ) )
				staticMeshCacheNeedSave = true;

			if( staticMeshCacheNeedSave && !EngineApp.Instance.WebPlayerMode && SaveStaticMeshCache() )
				staticMeshCacheNeedSave = false;
		}

		/// <summary>
		/// Reads the cache index and attaches cached tiles to matching static mesh items. It fails
		/// when the file is missing, unreadable, or from another engine version. Tiles are accepted
		/// only for items whose mesh name, transform text, piece size and mesh checksum all match.
		/// </summary>
		bool LoadStaticMeshCache()
		{
			string virtualDirectory = GetStaticMeshCacheVirtualDirectory();
			string realDirectory = VirtualFileSystem.GetRealPathByVirtual( virtualDirectory );
			string cacheFileName = virtualDirectory + "\\StaticMeshCache.block";

			if( !VirtualFile.Exists( cacheFileName ) )
				return false;

			TextBlock block = TextBlockUtils.LoadFromVirtualFile( cacheFileName );
			if( block == null )
				return false;

			if( block.GetAttribute( "engineVersion" ) != EngineVersionInformation.Version )
				return false;

			// Tile files newer than this index time are treated as stale.
			DateTime cacheFileTime = File.GetLastWriteTime( VirtualFileSystem.GetRealPathByVirtual( cacheFileName ) );

			List<StaticMeshItem> items = GetStaticMeshItems();

			foreach( TextBlock itemBlock in block.Children )
			{
				string meshName = itemBlock.GetAttribute( "meshName" );
				string meshChecksum = itemBlock.GetAttribute( "meshChecksum" );
				string position = itemBlock.GetAttribute( "position" );
				string rotation = itemBlock.GetAttribute( "rotation" );
				string scale = itemBlock.GetAttribute( "scale" );
				string splitGeometryPieceSize = itemBlock.GetAttribute( "splitGeometryPieceSize" );

				StaticMeshItem foundItem = null;
				foreach( StaticMeshItem item in items )
				{
					// Transforms are compared as formatted strings, the same format
					// SaveStaticMeshCache writes, so any formatting difference means no match.
					if( item.MeshName == meshName &&
						item.Position.ToString() == position &&
						item.Rotation.ToString() == rotation &&
						item.Scale.ToString() == scale &&
						item.SplitGeometryPieceSize.ToString() == splitGeometryPieceSize )
					{
						// A checksum failure leaves 0, which matches only an index entry written
						// with the same failure.
						uint checksum = 0;
						try
						{
							checksum = FileChecksum.CalculateVirtualFileChecksum( item.MeshName );
						}
						catch { }

						if( meshChecksum == checksum.ToString( "X" ) )
						{
							foundItem = item;
							break;
						}
					}
				}

				if( foundItem != null )
				{
					// Non-tile child blocks are ignored.
					foreach( TextBlock tileBlock in itemBlock.Children )
					{
						if( tileBlock.Name != "tile" )
							continue;

						int sourceSubMeshIndex = int.Parse( tileBlock.GetAttribute( "sourceSubMeshIndex" ) );
						Bounds bounds = Bounds.Parse( tileBlock.GetAttribute( "bounds" ) );
						string fileName = tileBlock.GetAttribute( "fileName" );
						string realFileName = Path.Combine( realDirectory, fileName );

						DateTime fileTime;
						try
						{
							// An unreadable or newer tile file drops every tile of this item
							// already collected and stops, so the item falls back to splitting.
							fileTime = File.GetLastWriteTime( realFileName );
						}
						catch
						{
							foundItem.ClearCacheTiles();
							break;
						}

						if( fileTime > cacheFileTime )
						{
							foundItem.ClearCacheTiles();
							break;
						}

						foundItem.cacheTiles.Add( new StaticMeshItem.CacheTile( sourceSubMeshIndex, bounds, fileName ) );
					}
				}
			}

			// Returns true whenever the index itself is valid, even if no item matched.
			return true;
		}

		/// <summary>
		/// Collects the mesh items of the map's direct StaticMesh children in child order; tile
		/// numbering in the cache follows this order.
		/// </summary>
		List<StaticMeshItem> GetStaticMeshItems()
		{
			List<StaticMeshItem> result = new List<StaticMeshItem>();
			foreach( Entity entity in Children )
			{
				StaticMesh staticMesh = entity as StaticMesh;
				if( staticMesh != null )
					result.Add( staticMesh.meshItem );
			}
			return result;
		}

		/// <summary>
		/// Rebuilds the cache from scratch: the old directory is always deleted first. Each split
		/// item is written as one mesh file per tile plus an index block with the item's identity
		/// and the tile bounds. Returns false on the first failed write, leaving a partial
		/// directory.
		/// </summary>
		bool SaveStaticMeshCache()
		{
			DeleteStaticMeshCache();

			List<StaticMeshItem> items = GetStaticMeshItems();

			bool anySplitGeometry = false;
			foreach( StaticMeshItem item in items )
			{
				if( item.splitGeometryCreated )
					anySplitGeometry = true;
			}
			// With nothing split, the deleted cache counts as a successful save.
			if( !anySplitGeometry )
				return true;

			Log.InvisibleInfo( "StaticMesh: Saving cache." );

			string virtualDirectory = GetStaticMeshCacheVirtualDirectory();
			string realDirectory = VirtualFileSystem.GetRealPathByVirtual( virtualDirectory );
			if( !Directory.Exists( realDirectory ) )
				Directory.CreateDirectory( realDirectory );

			TextBlock block = new TextBlock();
			block.SetAttribute( "engineVersion", EngineVersionInformation.Version );

			// Runs across all items, so tile file names are unique within the directory.
			int tileCounter = 0;
			foreach( StaticMeshItem item in items )
			{
				if( !item.splitGeometryCreated )
					continue;

				TextBlock itemBlock = block.AddChild( "item" );

				uint checksum = 0;
				try
				{
					checksum = FileChecksum.CalculateVirtualFileChecksum( item.MeshName );
				}
				catch { }

				itemBlock.SetAttribute( "meshName", item.MeshName );
				itemBlock.SetAttribute( "position", item.Position.ToString() );
				itemBlock.SetAttribute( "rotation", item.Rotation.ToString() );
				itemBlock.SetAttribute( "scale", item.Scale.ToString() );
				itemBlock.SetAttribute( "splitGeometryPieceSize", item.SplitGeometryPieceSize.ToString() );
				itemBlock.SetAttribute( "meshChecksum", checksum.ToString( "X" ) );

				foreach( StaticMesh.StaticMeshObjectItem objectItem in item.staticMeshObjects )
				{
					TextBlock tileBlock = itemBlock.AddChild( "tile" );

					// D05 pads to five digits: TileItem00000.mesh, TileItem00001.mesh, and so on.
					string fileName = string.Format( "TileItem{0}.mesh", tileCounter.ToString( "D05" ) );
					tileCounter++;
					string virtualFileName = string.Format( "{0}\\{1}", virtualDirectory, fileName );

					// Any loaded mesh under the same name is disposed first, so the file can be
					// replaced.
					MeshManager.Instance._DisposeIfLoaded( virtualFileName );

					// A temporary manual mesh with one sub-mesh holds cloned tile data, so saving
					// does not alter the live static mesh object.
					string meshName = MeshManager.Instance.GetUniqueName( "_TempMeshName" );
					Mesh mesh = MeshManager.Instance.CreateManual( meshName );
					SubMesh subMesh = mesh.CreateSubMesh();
					subMesh.UseSharedVertices = false;
					subMesh.VertexData = objectItem.StaticMeshObject.VertexData.Clone();
					subMesh.IndexData = objectItem.StaticMeshObject.IndexData.Clone();
					subMesh.MaterialName = objectItem.SourceSubMesh.MaterialName;
					subMesh.UnwrappedTexCoordIndex = objectItem.SourceSubMesh.UnwrappedTexCoordIndex;
					// Bounds are taken from the tile object; the index also stores them for reuse
					// on load.
					mesh.SetBoundsAndRadius( objectItem.StaticMeshObject.Bounds, 1 );

					string realFileName = VirtualFileSystem.GetRealPathByVirtual( virtualFileName );

					// Internal renderer log messages are muted during the save and always turned
					// back on afterwards, and the temporary mesh is always released.
					RendererWorld.Instance._EnableInternalLogMessages = false;
					try
					{
						try
						{
							if( !MeshManager.Instance.SaveToFile( mesh, realFileName ) )
							{
								Log.Error( "StaticMesh: Mesh save failed ({0}).", realFileName );
								return false;
							}
						}
						catch( Exception e )
						{
							Log.Error( "StaticMesh: Mesh save failed ({0}) ({1}).", realFileName, e.Message );
							return false;
						}
					}
					finally
					{
						RendererWorld.Instance._EnableInternalLogMessages = true;
						mesh.Dispose();
					}

					// Each tile records its source sub-mesh index, so a reload can find the
					// original sub-mesh for lightmap data.
					SubMesh sourceSubMesh = objectItem.SourceSubMesh;
					tileBlock.SetAttribute( "sourceSubMeshIndex", sourceSubMesh.ParentIndex.ToString() );
					tileBlock.SetAttribute( "fileName", fileName );
					tileBlock.SetAttribute( "bounds", objectItem.StaticMeshObject.Bounds.ToString() );
				}
			}

			// The index is written last, so a failed tile write leaves no index for the next load
			// to trust.
			string cacheFileName = Path.Combine( realDirectory, "StaticMeshCache.block" );
			try
			{
				using( StreamWriter writer = new StreamWriter( cacheFileName ) )
				{
					writer.WriteLine( "//Generated by the RenneTor Map Editor " + EngineVersionInformation.Version );
					writer.WriteLine( "" );
					writer.Write( block.DumpToString() );
				}
			}
			catch
			{
				Log.Error( "StaticMesh: Unable to save file ({0}).", cacheFileName );
				return false;
			}

			Log.InvisibleInfo( "StaticMesh: Saving cache finished." );
			return true;
		}

		/// <summary>
		/// Deletes the whole cache directory recursively when it exists.
		/// </summary>
		void DeleteStaticMeshCache()
		{
			string virtualDirectory = GetStaticMeshCacheVirtualDirectory();
			string realDirectory = VirtualFileSystem.GetRealPathByVirtual( virtualDirectory );
			if( Directory.Exists( realDirectory ) )
				Directory.Delete( realDirectory, true );
		}

		/// <summary>
		/// Per-static-mesh state: placement, render and collision options, lightmap data, the
		/// render objects built from the mesh and the cache tiles used to rebuild split geometry
		/// quickly. CreateStaticMeshObjects and UpdateCollisionBody turn this state into scene and
		/// physics objects.
		/// </summary>
		internal class StaticMeshItem
		{
			StaticMesh owner;
			bool created;
			Vec3 position;
			bool splitGeometry;
			StaticMesh.DecalTypes allowDecals;
			bool castDynamicShadows;
			bool receiveStaticShadows;
			float renderingDistance;
			float renderingDistanceForShadows;
			/// <summary>
			/// Null unless the loaded block had lightmap data; the lightmap methods treat null as
			/// no data.
			/// </summary>
			internal List<LightmapSubMeshItem> lightmapData;
			internal ReadOnlyCollection<StaticMesh.StaticMeshObjectItem> staticMeshObjectsReadOnly;
			/// <summary>
			/// True only while the current render objects come from a split, which means there are
			/// tiles that the cache can save.
			/// </summary>
			internal bool splitGeometryCreated;
			Body collisionBody;
			Quat rotation = Quat.Identity;
			Vec3 scale = new Vec3( 1, 1, 1 );
			string meshName = "";
			bool collision = true;
			string collisionMaterialName = "Default";
			string collisionSpecialMeshName = "";
			RenderQueueGroups renderQueueGroup = RenderQueueGroups.Main;
			string forceMaterial = "";
			Vec3 splitGeometryPieceSize = new Vec3( 50, 50, 50 );
			bool castStaticShadows = true;
			/// <summary>
			/// Filled by LoadStaticMeshCache and cleared whenever splitting settings change or a
			/// cached tile fails to load.
			/// </summary>
			internal List<CacheTile> cacheTiles = new List<CacheTile>();
			internal List<StaticMesh.StaticMeshObjectItem> staticMeshObjects = new List<StaticMesh.StaticMeshObjectItem>();

			//

			internal class CacheTile
			{
				/// <summary>
				/// One cached tile: the source sub-mesh it came from, its world bounds and its file
				/// name relative to the cache directory.
				/// </summary>
				public int sourceSubMeshIndex;
				public Bounds bounds;
				public string fileName;

				public CacheTile( int sourceSubMeshIndex, Bounds bounds, string fileName )
				{
					this.sourceSubMeshIndex = sourceSubMeshIndex;
					this.bounds = bounds;
					this.fileName = fileName;
				}
			}

			//

			public StaticMeshItem( StaticMesh owner )
			{
				// The owning static mesh is stored as user data on render objects and the
				// collision body.
				this.owner = owner;
			}

			/// <summary>
			/// Only stores the values; already created objects are not moved.
			/// </summary>
			internal void SetTransform( Vec3 position, Quat rotation, Vec3 scale )
			{
				this.position = position;
				this.rotation = rotation;
				this.scale = scale;
			}

			public Vec3 Position
			{
				get { return position; }
			}

			public Quat Rotation
			{
				get { return rotation; }
			}

			public Vec3 Scale
			{
				get { return scale; }
			}

			public string MeshName
			{
				get { return meshName; }
				// Null is stored as an empty string.
				set
				{
					if( value == null )
						value = "";
					meshName = value;
				}
			}

			public bool Collision
			{
				get { return collision; }
				set { collision = value; }
			}

			public string CollisionMaterialName
			{
				get { return collisionMaterialName; }
				// Pushes the new material to every shape of an existing collision body.
				set
				{
					if( collisionMaterialName == value )
						return;
					collisionMaterialName = value;

					if( collisionBody != null )
					{
						foreach( Shape shape in collisionBody.Shapes )
							shape.MaterialName = collisionMaterialName;
					}
				}
			}

			public string CollisionSpecialMeshName
			{
				get { return collisionSpecialMeshName; }
				set { collisionSpecialMeshName = value; }
			}

			/// <summary>
			/// Applied to every existing render object at once.
			/// </summary>
			public RenderQueueGroups RenderQueueGroup
			{
				get { return renderQueueGroup; }
				set
				{
					if( renderQueueGroup == value )
						return;
					renderQueueGroup = value;

					foreach( StaticMesh.StaticMeshObjectItem item in staticMeshObjects )
						item.StaticMeshObject.RenderQueueGroup = RenderQueueGroup;
				}
			}

			/// <summary>
			/// Used only the next time render objects are created.
			/// </summary>
			public string ForceMaterial
			{
				get { return forceMaterial; }
				set
				{
					if( forceMaterial == value )
						return;
					forceMaterial = value;
				}
			}

			public bool SplitGeometry
			{
				get { return splitGeometry; }
				// Changing split mode discards cached tiles and rebuilds objects that already
				// exist, without noScene management culling.
				set
				{
					if( splitGeometry == value )
						return;
					splitGeometry = value;

					cacheTiles.Clear();
					if( Created )
						CreateStaticMeshObjects( false );
				}
			}

			/// <summary>
			/// A new piece size invalidates the tiles just like a split mode change.
			/// </summary>
			public Vec3 SplitGeometryPieceSize
			{
				get { return splitGeometryPieceSize; }
				set
				{
					if( splitGeometryPieceSize == value )
						return;
					splitGeometryPieceSize = value;

					cacheTiles.Clear();
					if( Created )
						CreateStaticMeshObjects( false );
				}
			}

			public StaticMesh.DecalTypes AllowDecals
			{
				get { return allowDecals; }
				set { allowDecals = value; }
			}

			/// <summary>
			/// Applied to every existing render object at once.
			/// </summary>
			public bool CastDynamicShadows
			{
				get { return castDynamicShadows; }
				set
				{
					if( castDynamicShadows == value )
						return;
					castDynamicShadows = value;

					foreach( StaticMesh.StaticMeshObjectItem item in staticMeshObjects )
						item.StaticMeshObject.CastShadows = castDynamicShadows;
				}
			}

			public bool CastStaticShadows
			{
				get { return castStaticShadows; }
				set { castStaticShadows = value; }
			}

			public bool ReceiveStaticShadows
			{
				get { return receiveStaticShadows; }
				set { receiveStaticShadows = value; }
			}

			internal bool Created
			{
				get { return created; }
				set { created = value; }
			}

			/// <summary>
			/// Both rendering distances are copied to every existing object on each assignment,
			/// changed or not.
			/// </summary>
			public float RenderingDistance
			{
				get { return renderingDistance; }
				set
				{
					renderingDistance = value;
					foreach( StaticMesh.StaticMeshObjectItem item in staticMeshObjects )
						item.StaticMeshObject.RenderingDistance = renderingDistance;
				}
			}

			public float RenderingDistanceForShadows
			{
				get { return renderingDistanceForShadows; }
				set
				{
					renderingDistanceForShadows = value;
					foreach( StaticMesh.StaticMeshObjectItem item in staticMeshObjects )
						item.StaticMeshObject.RenderingDistanceForShadows = renderingDistanceForShadows;
				}
			}

			/// <summary>
			/// Reads settings from a static mesh block and leaves defaults for missing attributes.
			/// Transform is read only when asked. An invalid enum, bool or number throws from its
			/// parse call rather than failing the load.
			/// </summary>
			internal bool Load( TextBlock block, bool loadTransform )
			{
				if( loadTransform )
				{
					if( block.IsAttributeExist( "position" ) )
						position = Vec3.Parse( block.GetAttribute( "position" ) );
					if( block.IsAttributeExist( "rotation" ) )
						rotation = Quat.Parse( block.GetAttribute( "rotation" ) );
					if( block.IsAttributeExist( "scale" ) )
						scale = Vec3.Parse( block.GetAttribute( "scale" ) );
				}

				if( block.IsAttributeExist( "meshName" ) )
					meshName = block.GetAttribute( "meshName" );
				if( block.IsAttributeExist( "collision" ) )
					collision = bool.Parse( block.GetAttribute( "collision" ) );
				if( block.IsAttributeExist( "collisionMaterialName" ) )
					collisionMaterialName = block.GetAttribute( "collisionMaterialName" );
				if( block.IsAttributeExist( "collisionSpecialMeshName" ) )
					collisionSpecialMeshName = block.GetAttribute( "collisionSpecialMeshName" );
				if( block.IsAttributeExist( "renderQueueGroup" ) )
				{
					renderQueueGroup = (RenderQueueGroups)Enum.Parse( typeof( RenderQueueGroups ),
						block.GetAttribute( "renderQueueGroup" ) );
				}
				if( block.IsAttributeExist( "forceMaterial" ) )
					forceMaterial = block.GetAttribute( "forceMaterial" );

				// A present attribute resets the flag and turns it on only for yes or true in any
				// case, so no or 1 both mean off.
				if( block.IsAttributeExist( "splitGeometry" ) )
				{
					string value = block.GetAttribute( "splitGeometry" );
					splitGeometry = false;
					if( string.Compare( value, "yes", true ) == 0 )
						splitGeometry = true;
					if( string.Compare( value, "true", true ) == 0 )
						splitGeometry = true;
				}

				// A nodeSize on the parent block gives a shared default piece size, which the
				// item's own attribute overrides.
				if( block.Parent.IsAttributeExist( "nodeSize" ) )
					splitGeometryPieceSize = Vec3.Parse( block.Parent.GetAttribute( "nodeSize" ) );
				if( block.IsAttributeExist( "splitGeometryPieceSize" ) )
					splitGeometryPieceSize = Vec3.Parse( block.GetAttribute( "splitGeometryPieceSize" ) );

				if( block.IsAttributeExist( "allowDecals" ) )
				{
					allowDecals = (StaticMesh.DecalTypes)Enum.Parse( typeof( StaticMesh.DecalTypes ),
						block.GetAttribute( "allowDecals" ) );
				}
				if( block.IsAttributeExist( "castDynamicShadows" ) )
					castDynamicShadows = bool.Parse( block.GetAttribute( "castDynamicShadows" ) );
				if( block.IsAttributeExist( "castStaticShadows" ) )
					castStaticShadows = bool.Parse( block.GetAttribute( "castStaticShadows" ) );
				if( block.IsAttributeExist( "receiveStaticShadows" ) )
					receiveStaticShadows = bool.Parse( block.GetAttribute( "receiveStaticShadows" ) );
				if( block.IsAttributeExist( "renderingDistance" ) )
					renderingDistance = float.Parse( block.GetAttribute( "renderingDistance" ) );
				if( block.IsAttributeExist( "renderingDistanceForShadows" ) )
					renderingDistanceForShadows = float.Parse( block.GetAttribute( "renderingDistanceForShadows" ) );

				// Lightmap data is read from a lightmapData block, or from lightmapDataBlock when
				// that is absent.
				TextBlock lightmapDataBlock = block.FindChild( "lightmapData" );
				if( lightmapDataBlock == null )
					lightmapDataBlock = block.FindChild( "lightmapDataBlock" );
				if( lightmapDataBlock != null )
				{
					lightmapData = new List<LightmapSubMeshItem>();
					foreach( TextBlock itemBlock in lightmapDataBlock.Children )
					{
						LightmapSubMeshItem item = new LightmapSubMeshItem();
						// Missing item attributes default to zero values.
						item.subMeshIndex = int.Parse( itemBlock.GetAttribute( "subMeshIndex", "0" ) );
						item.textureNumber = int.Parse( itemBlock.GetAttribute( "textureNumber", "0" ) );
						item.texCoordScroll = Vec2.Parse( itemBlock.GetAttribute( "texCoordScroll", "0 0" ) );
						item.texCoordScale = Vec2.Parse( itemBlock.GetAttribute( "texCoordScale", "0 0" ) );
						lightmapData.Add( item );
					}
				}

				return true;
			}

			/// <summary>
			/// Writes only values that differ from the defaults, except the mesh name and, when
			/// saving the transform, the position, which are always written.
			/// </summary>
			internal void Save( TextBlock block, bool saveTransform )
			{
				if( saveTransform )
				{
					block.SetAttribute( "position", position.ToString() );
					if( rotation != Quat.Identity )
						block.SetAttribute( "rotation", rotation.ToString() );
					if( scale != new Vec3( 1, 1, 1 ) )
						block.SetAttribute( "scale", scale.ToString() );
				}

				block.SetAttribute( "meshName", meshName );
				if( !collision )
					block.SetAttribute( "collision", collision.ToString() );
				if( collisionMaterialName != "Default" )
					block.SetAttribute( "collisionMaterialName", collisionMaterialName );
				if( !string.IsNullOrEmpty( collisionSpecialMeshName ) )
					block.SetAttribute( "collisionSpecialMeshName", collisionSpecialMeshName );
				if( renderQueueGroup != RenderQueueGroups.Main )
					block.SetAttribute( "renderQueueGroup", renderQueueGroup.ToString() );
				if( !string.IsNullOrEmpty( forceMaterial ) )
					block.SetAttribute( "forceMaterial", forceMaterial );
				if( splitGeometry )
					block.SetAttribute( "splitGeometry", splitGeometry.ToString() );
				if( splitGeometryPieceSize != new Vec3( 50, 50, 50 ) )
					block.SetAttribute( "splitGeometryPieceSize", splitGeometryPieceSize.ToString() );
				if( allowDecals != default( StaticMesh.DecalTypes ) )
					block.SetAttribute( "allowDecals", allowDecals.ToString() );
				if( castDynamicShadows )
					block.SetAttribute( "castDynamicShadows", castDynamicShadows.ToString() );
				if( !castStaticShadows )
					block.SetAttribute( "castStaticShadows", castStaticShadows.ToString() );
				if( receiveStaticShadows )
					block.SetAttribute( "receiveStaticShadows", receiveStaticShadows.ToString() );
				if( renderingDistance != 0 )
					block.SetAttribute( "renderingDistance", renderingDistance.ToString() );
				if( renderingDistanceForShadows != 0 )
					block.SetAttribute( "renderingDistanceForShadows", renderingDistanceForShadows.ToString() );

				// Lightmap data is always saved under the lightmapData block name.
				if( lightmapData != null )
				{
					TextBlock lightmapDataBlock = block.AddChild( "lightmapData" );
					foreach( LightmapSubMeshItem item in lightmapData )
					{
						TextBlock itemBlock = lightmapDataBlock.AddChild( "item" );
						itemBlock.SetAttribute( "subMeshIndex", item.subMeshIndex.ToString() );
						itemBlock.SetAttribute( "textureNumber", item.textureNumber.ToString() );
						itemBlock.SetAttribute( "texCoordScroll", item.texCoordScroll.ToString() );
						itemBlock.SetAttribute( "texCoordScale", item.texCoordScale.ToString() );
					}
				}
			}

			/// <summary>
			/// Rebuilds the render objects for this mesh. Without splitting, there is one object
			/// per sub-mesh with the full transform. With splitting, objects come from cached tiles
			/// when all of them load, and otherwise the mesh is split into tiles in world space,
			/// after which the map is told to save the cache. Shared settings are applied to all
			/// objects at the end.
			/// </summary>
			internal void CreateStaticMeshObjects( bool noSceneManagementCulling )
			{
				DestroyStaticMeshObjects();

				// In the editor a missing mesh is replaced by a placeholder mesh; elsewhere
				// nothing is created.
				Mesh mesh = MeshManager.Instance.Load( meshName );
				bool meshLoaded = mesh != null;
				if( mesh == null && EntitySystemWorld.Instance.IsEditor() )
					mesh = MeshManager.Instance.Load( "Utils\\StaticGeometry\\InvalidMesh.mesh" );
				if( mesh == null )
					return;

				// The placeholder is never split, and objects created without scene-management
				// culling are never split either.
				splitGeometryCreated = false;
				if( meshLoaded )
					splitGeometryCreated = splitGeometry;
				if( noSceneManagementCulling )
					splitGeometryCreated = false;

				if( !splitGeometryCreated )
				{
					// Unsplit objects keep local geometry and get the full transform; the bounds
					// of every sub-mesh object are those of the whole transformed mesh.
					Mat4 transform = new Mat4( Rotation.ToMat3() * Mat3.FromScale( Scale ), Position );

					IntPtr edgeListData = IntPtr.Zero;
					// Edge list data is passed only for single sub-mesh meshes; multi sub-mesh
					// objects get none.
					if( mesh.SubMeshes.Length == 1 )
						edgeListData = mesh._GetEdgeListData();

					foreach( SubMesh subMesh in mesh.SubMeshes )
					{
						Box box = new Box( mesh.Bounds ) * transform;
						Bounds bounds = box.ToBounds();

						VertexData vertexData = subMesh.UseSharedVertices ? mesh.SharedVertexData : subMesh.VertexData;
						IndexData indexData = subMesh.IndexData;

						Material material = MaterialManager.Instance.GetByName( subMesh.MaterialName );
						// ForceMaterial overrides sub-mesh materials only on the real mesh, so the
						// placeholder keeps its own material.
						if( !string.IsNullOrEmpty( ForceMaterial ) && meshLoaded )
							material = MaterialManager.Instance.GetByName( ForceMaterial );

						StaticMeshObject staticMeshObject = SceneManager.Instance.CreateStaticMeshObject( bounds, Position,
							Rotation, Scale, material, vertexData, indexData, false, edgeListData );

						Map.Instance.SetSplitStaticMeshLightmapData( subMesh, lightmapData, staticMeshObject );

						staticMeshObjects.Add( new StaticMesh.StaticMeshObjectItem( subMesh, staticMeshObject ) );
					}
				}
				else
				{
					//create from cache
					if( cacheTiles.Count != 0 )
					{
						// Tiles are loaded from the same directory SaveStaticMeshCache wrote to.
						string cacheDirectory = Map.Instance.GetStaticMeshCacheVirtualDirectory();

						foreach( CacheTile tile in cacheTiles )
						{
							string tileFileName = Path.Combine( cacheDirectory, tile.fileName );
							Mesh tileMesh = MeshManager.Instance.Load( tileFileName );
							// One missing tile invalidates all of them: objects made so far are
							// disposed and tiles cleared, so the split branch below rebuilds
							// everything.
							if( tileMesh == null )
							{
								foreach( StaticMesh.StaticMeshObjectItem item in staticMeshObjects )
									item.StaticMeshObject.Dispose();
								staticMeshObjects.Clear();
								cacheTiles.Clear();
								break;
							}

							// Each cached tile file must hold exactly one sub-mesh.
							if( tileMesh.SubMeshes.Length != 1 )
								Log.Fatal( "StaticMesh.CreateStaticMeshObjects: tileMesh.SubMeshes.Length != 1" );

							SubMesh tileSubMesh = tileMesh.SubMeshes[ 0 ];

							// Vertex and index data are cloned, so the tile mesh can be disposed
							// after the object is created.
							VertexData vertexData = ( tileSubMesh.UseSharedVertices ? mesh.SharedVertexData : tileSubMesh.VertexData ).Clone();
							IndexData indexData = tileSubMesh.IndexData.Clone();

							Material material = MaterialManager.Instance.GetByName( tileSubMesh.MaterialName );
							// In split mode ForceMaterial applies without checking for the
							// placeholder, which never reaches this branch.
							if( !string.IsNullOrEmpty( ForceMaterial ) )
								material = MaterialManager.Instance.GetByName( ForceMaterial );

							// Cached bounds were saved with the 0.0001 margin from the split step and
							// are used as saved, like the bounds of a fresh split.
							Bounds bounds = tile.bounds;

							StaticMeshObject staticMeshObject = SceneManager.Instance.CreateStaticMeshObject( bounds, Vec3.Zero,
								Quat.Identity, new Vec3( 1, 1, 1 ), material, vertexData, indexData, true );

							// The recorded sub-mesh index links each tile back to its source
							// sub-mesh for lightmap data.
							SubMesh sourceSubMesh = mesh.SubMeshes[ tile.sourceSubMeshIndex ];
							Map.Instance.SetSplitStaticMeshLightmapData( sourceSubMesh, lightmapData, staticMeshObject );

							staticMeshObjects.Add( new StaticMesh.StaticMeshObjectItem( sourceSubMesh, staticMeshObject ) );

							tileMesh.Dispose();
						}
					}

					//split geometry
					if( cacheTiles.Count == 0 )
					{
						// Split tiles are built in world space, so each object gets identity
						// placement.
						foreach( SubMesh subMesh in mesh.SubMeshes )
						{
							VertexData vertexData = subMesh.UseSharedVertices ? mesh.SharedVertexData : subMesh.VertexData;
							IndexData indexData = subMesh.IndexData;

							Material material = MaterialManager.Instance.GetByName( subMesh.MaterialName );
							if( !string.IsNullOrEmpty( ForceMaterial ) )
								material = MaterialManager.Instance.GetByName( ForceMaterial );

							// Splits each sub-mesh's geometry into world-space tiles of
							// splitGeometryPieceSize, using this item's position, rotation and
							// scale.
							List<MapGeometryMeshSplitter.TileItem> tiles = MapGeometryMeshSplitter.SplitStaticMesh(
								vertexData, indexData, position, rotation, scale, splitGeometryPieceSize );

							foreach( MapGeometryMeshSplitter.TileItem tile in tiles )
							{
								Bounds bounds = tile.Bounds;
								// Each tile's bounds grow by 0.0001 on every side before the
								// object is created.
								bounds.Minimum -= new Vec3( .0001f, .0001f, .0001f );
								bounds.Maximum += new Vec3( .0001f, .0001f, .0001f );

								StaticMeshObject staticMeshObject = SceneManager.Instance.CreateStaticMeshObject( bounds, Vec3.Zero,
									Quat.Identity, new Vec3( 1, 1, 1 ), material, tile.VertexData, tile.IndexData, true );

								Map.Instance.SetSplitStaticMeshLightmapData( subMesh, lightmapData, staticMeshObject );

								staticMeshObjects.Add( new StaticMesh.StaticMeshObjectItem( subMesh, staticMeshObject ) );
							}
						}

						// Fresh tiles are not yet on disk, so the map must save the cache.
						Map.Instance.staticMeshCacheNeedSave = true;
					}
				}

				// Shared settings apply to every object whichever branch built it, including owner
				// visibility and the owner as user data.
				foreach( StaticMesh.StaticMeshObjectItem item in staticMeshObjects )
				{
					StaticMeshObject staticMeshObject = item.StaticMeshObject;
					staticMeshObject._InternalUserData = owner;
					staticMeshObject.RenderQueueGroup = RenderQueueGroup;
					staticMeshObject.CastShadows = castDynamicShadows;
					staticMeshObject.RenderingDistance = RenderingDistance;
					staticMeshObject.RenderingDistanceForShadows = RenderingDistanceForShadows;
					staticMeshObject.Visible = owner.Visible;
				}

				// Objects created this way are excluded from culling; Walk then adds them directly
				// from the scene manager's no-culling lists.
				if( noSceneManagementCulling )
				{
					foreach( StaticMesh.StaticMeshObjectItem item in staticMeshObjects )
						item.StaticMeshObject.AllowSceneManagementCulling = false;
				}
			}

			/// <summary>
			/// Disposes all render objects and clears the split marker, leaving cached tiles
			/// intact.
			/// </summary>
			internal void DestroyStaticMeshObjects()
			{
				foreach( StaticMesh.StaticMeshObjectItem item in staticMeshObjects )
					item.StaticMeshObject.Dispose();
				staticMeshObjects.Clear();
				splitGeometryCreated = false;
			}

			/// <summary>
			/// Keeps a static collision body in line with current settings. Collision is removed
			/// when disabled, when the mesh is missing, or when no sub-mesh allows collision. A
			/// body with a different mesh is rebuilt, and an existing body is moved and rescaled in
			/// place.
			/// </summary>
			internal void UpdateCollisionBody()
			{
				if( !Collision )
				{
					DestroyCollisionBody();
					return;
				}

				// A special collision mesh name, when set, replaces the render mesh for collision.
				string collisionMeshName = !string.IsNullOrEmpty( CollisionSpecialMeshName ) ?
					CollisionSpecialMeshName : MeshName;
				// With no mesh name at all, the existing body, if any, is left as it is.
				if( string.IsNullOrEmpty( collisionMeshName ) )
					return;

				Mesh mesh = MeshManager.Instance.Load( collisionMeshName );
				if( mesh == null )
				{
					DestroyCollisionBody();
					return;
				}

				MeshShape shape = null;
				if( collisionBody != null )
				{
					shape = (MeshShape)collisionBody.Shapes[ 0 ];
					// Mesh names are compared case-insensitively; a different mesh means the body
					// is rebuilt from scratch.
					if( string.Compare( shape.MeshName, collisionMeshName, true ) != 0 )
					{
						DestroyCollisionBody();
						shape = null;
					}
				}

				// The body exists only if at least one sub-mesh allows collision.
				bool allowCollision = false;
				foreach( SubMesh subMesh in mesh.SubMeshes )
				{
					if( subMesh.AllowCollision )
						allowCollision = true;
				}
				if( !allowCollision )
				{
					DestroyCollisionBody();
					return;
				}

				if( collisionBody == null )
				{
					collisionBody = PhysicsWorld.Instance.CreateBody();
					collisionBody._InternalUserData = owner;
					collisionBody.Static = true;
					collisionBody.Position = Position;
					collisionBody.Rotation = Rotation;

					shape = collisionBody.CreateMeshShape();
					shape.MeshName = collisionMeshName;
					shape.MeshScale = Scale;
					shape.MaterialName = CollisionMaterialName;
					// Contact group 1 marks static mesh collision; OnPostCreate collects exactly
					// this group into InitialCollisionBounds.
					shape.ContactGroup = 1;

					collisionBody.PushedToWorld = true;
					return;
				}

				collisionBody.Position = Position;
				collisionBody.Rotation = Rotation;
				// The body is taken out of the world while its shape scale changes and then pushed
				// back; position and rotation are set without that step.
				if( shape.MeshScale != Scale )
				{
					collisionBody.PushedToWorld = false;
					shape.MeshScale = Scale;
					collisionBody.PushedToWorld = true;
				}
			}

			/// <summary>
			/// Safe to call repeatedly; it does nothing when there is no body.
			/// </summary>
			internal void DestroyCollisionBody()
			{
				if( collisionBody != null )
				{
					collisionBody.Dispose();
					collisionBody = null;
				}
			}

			public Body CollisionBody
			{
				get { return collisionBody; }
			}

			internal void ClearCacheTiles()
			{
				cacheTiles.Clear();
			}
		}

		///////////////////////////////////////////////////

		public delegate void ObjectToNodesDelegate( MapObject obj );

		/// <summary>
		/// Synchronized accessors serialise subscription changes; raising the events goes through
		/// the backing fields in the Node*Call methods.
		/// </summary>
		public event ObjectToNodesDelegate AddObjectToNodesEvent
		{
			[System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
			add { addObjectToNodesEvent += value; }

			[System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
			remove { addObjectToNodesEvent -= value; }
		}

		public event ObjectToNodesDelegate RemoveObjectFromNodesEvent
		{
			[System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
			add { removeObjectFromNodesEvent += value; }

			[System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
			remove { removeObjectFromNodesEvent -= value; }
		}

		/// <summary>
		/// The object enters the scene graph before add subscribers run, so they see it already
		/// registered.
		/// </summary>
		internal void NodeAddedCall( MapObject obj )
		{
			SceneManager.Instance._SceneGraph.AddObject( obj, obj.MapBounds );

			if( addObjectToNodesEvent != null )
				addObjectToNodesEvent( obj );
		}

		/// <summary>
		/// Remove subscribers run while the object is still in the scene graph; it is removed
		/// afterwards.
		/// </summary>
		internal void NodeRemovedCall( MapObject obj )
		{
			if( removeObjectFromNodesEvent != null )
				removeObjectFromNodesEvent( obj );

			SceneManager.Instance._SceneGraph.RemoveObject( obj );
		}

		/// <summary>
		/// A change is reported as a remove before the graph update and an add after it, so
		/// subscribers see the old and the new placement.
		/// </summary>
		internal void NodeChangedCall( MapObject obj )
		{
			if( removeObjectFromNodesEvent != null )
				removeObjectFromNodesEvent( obj );

			SceneManager.Instance._SceneGraph.UpdateObject( obj, obj.MapBounds );

			if( addObjectToNodesEvent != null )
				addObjectToNodesEvent( obj );
		}
	}
}
