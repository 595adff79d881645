// Stand-in for the engine's scene manager, scene nodes and movable objects: keeps what is set, draws nothing.
using System;
using System.Collections.Generic;
using Engine.MathEx;
using Engine.FileSystem;

namespace Engine.Renderer
{
	public enum RenderQueueGroups { SkiesEarly, Main, RenderQueue_50 }

	public enum ShadowTechniques
	{
		None, StencilModular, StencilAdditive, TextureModular, TextureAdditive, TextureModularAdvanced,
		TextureAdditiveAdvanced, ParallelSplit, PSSMMultiDirectionalLights, PSSMMaterialSchemeSetup
	}

	public enum FogMode { None, Exp, Exp2, Linear }

	public class SceneManager
	{
		public static readonly SceneManager Instance = new SceneManager();

		internal List<SceneNode> sceneNodes = new List<SceneNode>();
		internal List<StaticMeshObject> staticMeshObjects = new List<StaticMeshObject>();
		internal List<MovableObject> movableObjects = new List<MovableObject>();
		internal List<Camera> cameras = new List<Camera>();
		internal int transformChangedCount;
		int lastTransformChangedCount;
		int uniqueCounter;

		public delegate void FindVisibleObjectsDelegate( Camera camera, bool onlyShadowCasters );
		public delegate void FindStencilShadowCastersForLightDelegate( RenderLight light, Camera camera,
			List<SceneNode> outSceneNodes, List<StaticMeshObject> outStaticMeshObjects );

		// Set by the map: they choose what each camera draws.
		public FindVisibleObjectsDelegate _FindVisibleObjects;
		public FindStencilShadowCastersForLightDelegate _FindStencilShadowCastersForLight;

		public readonly _SceneGraph _SceneGraph = new _SceneGraph();

		public IList<SceneNode> SceneNodes { get { return sceneNodes.AsReadOnly(); } }
		public IList<StaticMeshObject> StaticMeshObjects { get { return staticMeshObjects.AsReadOnly(); } }
		public IList<MovableObject> MovableObjects { get { return movableObjects.AsReadOnly(); } }
		public IList<Camera> Cameras { get { return cameras.AsReadOnly(); } }

		public IList<SceneNode> _NoSceneManagementCullingSceneNodes
		{
			get { return sceneNodes.FindAll( delegate( SceneNode n ) { return !n.AllowSceneManagementCulling; } ); }
		}

		public IList<StaticMeshObject> _NoSceneManagementCullingStaticMeshObjects
		{
			get { return staticMeshObjects.FindAll( delegate( StaticMeshObject o ) { return !o.AllowSceneManagementCulling; } ); }
		}

		public ColorValue AmbientLight { get; set; }
		public ShadowTechniques ShadowTechnique { get; set; }
		public bool Enable3DSceneRendering { get; set; } = true;
		public bool DrawEffects { get; set; } = true;
		public Camera CurrentUpdatingCamera { get; private set; }
		public SceneGraphTypes SceneGraphType { get; private set; }

		public FogMode FogMode { get; private set; }
		public ColorValue FogColor { get; private set; }
		public float FogExpDensity { get; private set; }
		public float FogStart { get; private set; }
		public float FogEnd { get; private set; }

		public string[] SkyBoxMaterials { get; private set; }
		public string SkyBoxTextureName { get; private set; }
		public ColorValue SkyBoxColor { get; private set; }

		public void _SetFog( FogMode mode, ColorValue color, float expDensity, float linearStart, float linearEnd )
		{
			FogMode = mode;
			FogColor = color;
			FogExpDensity = expDensity;
			FogStart = linearStart;
			FogEnd = linearEnd;
		}

		public void _ResetFog()
		{
			_SetFog( FogMode.None, new ColorValue( 0, 0, 0 ), 0, 0, 0 );
		}

		public void _SetSkyBox( string[] materialNames, string textureName, ColorValue color )
		{
			SkyBoxMaterials = materialNames;
			SkyBoxTextureName = textureName;
			SkyBoxColor = color;
		}

		public void _ResetSkyBox()
		{
			_SetSkyBox( null, null, new ColorValue( 0, 0, 0 ) );
		}

		/// <summary>
		/// This stub ignores every argument and keeps no shadow texture settings, unlike the
		/// engine's scene manager, which applies them to its shadow textures.
		/// </summary>
		public void SetShadowTextureSettings( PixelFormat directionalFormat, int directionalSize, int directionalCount,
			int unused, float[] splitDistances, PixelFormat spotFormat, int spotSize, int spotCount,
			PixelFormat pointFormat, int pointSize, int pointCount )
		{
		}

		public void SetPreventFogAndShadowSettingsChangedEvent( bool prevent )
		{
		}

		public bool IsShadowTechniquePSSM()
		{
			return ShadowTechnique >= ShadowTechniques.ParallelSplit;
		}

		public bool IsShadowTechniqueShadowmapBased()
		{
			return ShadowTechnique >= ShadowTechniques.TextureModular;
		}

		public void _ChangeSceneGraphType( SceneGraphTypes type )
		{
			SceneGraphType = type;
		}

		// Nodes update the graph when they move, so this only closes the count of moved nodes.
		public void _UpdateSceneNodesIntoObjectManager()
		{
			lastTransformChangedCount = transformChangedCount;
			transformChangedCount = 0;
		}

		public int _GetLastTransformChangedSceneNodeCount()
		{
			return lastTransformChangedCount;
		}

		public RenderLight[] _GetLightsAffectingFrustum()
		{
			List<RenderLight> lights = new List<RenderLight>();
			foreach( MovableObject obj in movableObjects )
				if( obj is RenderLight && obj.Visible )
					lights.Add( (RenderLight)obj );
			return lights.ToArray();
		}

		public MeshObject CreateMeshObject( string meshName )
		{
			Mesh mesh = MeshManager.Instance.Load( meshName );
			return mesh != null ? new MeshObject( mesh ) : null;
		}

		public StaticMeshObject CreateStaticMeshObject( Bounds bounds, Vec3 position, Quat rotation, Vec3 scale,
			Material material, VertexData vertexData, IndexData indexData, bool worldSpaceGeometry, IntPtr edgeListData = default( IntPtr ) )
		{
			return new StaticMeshObject( bounds, position, rotation, scale, material, vertexData, indexData );
		}

		public RenderLight CreateLight()
		{
			return new RenderLight();
		}

		public BillboardSet CreateBillboardSet( int poolSize )
		{
			return new BillboardSet();
		}

		// A particle file that does not exist loads nothing.
		public ParticleSystem CreateParticleSystem( string name )
		{
			return !string.IsNullOrEmpty( name ) && VirtualFile.Exists( name ) ? new ParticleSystem( name ) : null;
		}

		public RibbonTrail CreateRibbonTrail()
		{
			return new RibbonTrail();
		}

		public DummyMovableObject CreateDummyMovableObject()
		{
			return new DummyMovableObject();
		}

		public Camera CreateCamera( string name )
		{
			return new Camera( name );
		}

		public string GetUniqueCameraName( string prefix )
		{
			return prefix + ( uniqueCounter++ ).ToString();
		}

		// Fills the camera's lists: through the map's hook when it is set, by standard culling otherwise.
		internal void RenderCamera( Camera camera )
		{
			CurrentUpdatingCamera = camera;
			camera.VisibleSceneNodes.Clear();
			camera.VisibleStaticMeshObjects.Clear();
			camera.DebugGeometry.Lines.Clear();
			if( _FindVisibleObjects != null )
				_FindVisibleObjects( camera, false );
			else
			{
				List<SceneNode> nodes = new List<SceneNode>();
				List<StaticMeshObject> meshes = new List<StaticMeshObject>();
				RendererWorld.Instance.LowLevelMethods.OnSceneManagementGetObjectsForCamera( camera, nodes, meshes );
				_IrradianceVolumeCellLightsInfo info = new _IrradianceVolumeCellLightsInfo();
				foreach( SceneNode node in nodes )
					node._AddToCurrentRenderQueue( camera, false, false, ref info, null );
				foreach( StaticMeshObject mesh in meshes )
					mesh._AddToCurrentRenderQueue( camera, false, false, ref info, null );
			}
			if( ShadowTechnique != ShadowTechniques.None && _FindStencilShadowCastersForLight != null )
			{
				foreach( RenderLight light in _GetLightsAffectingFrustum() )
					if( light.CastShadows )
						_FindStencilShadowCastersForLight( light, camera, new List<SceneNode>(), new List<StaticMeshObject>() );
			}
			CurrentUpdatingCamera = null;
		}
	}

	/// <summary>
	/// A transform with attached movable objects. Its world bounds (the attached objects' bounds
	/// moved by the transform) are kept in the scene graph while culling is allowed.
	/// </summary>
	public class SceneNode : _ISceneObject
	{
		Vec3 position;
		Quat rotation = Quat.Identity;
		Vec3 scale = new Vec3( 1, 1, 1 );
		bool allowSceneManagementCulling = true;
		bool disposed;
		List<MovableObject> movableObjects = new List<MovableObject>();
		_SceneObjectData sceneData = new _SceneObjectData( _SceneObjectGroups.SceneNode );

		public object _InternalUserData;
		public int _MapWalkGetSceneObjectsCounter;
		public bool Visible = true;
		// The irradiance volume cell the node was last drawn with (a copy of its lights and powers).
		public _IrradianceVolumeCellLightsInfo IrradianceVolumeLights;

		public SceneNode()
		{
			SceneManager.Instance.sceneNodes.Add( this );
			UpdateGraph();
		}

		public _SceneObjectData _SceneData { get { return sceneData; } }

		public IList<MovableObject> MovableObjects { get { return movableObjects.AsReadOnly(); } }

		public Vec3 Position
		{
			get { return position; }
			set { position = value; UpdateGraph(); }
		}

		public Quat Rotation
		{
			get { return rotation; }
			set { rotation = value; UpdateGraph(); }
		}

		public Vec3 Scale
		{
			get { return scale; }
			set { scale = value; UpdateGraph(); }
		}

		public bool AllowSceneManagementCulling
		{
			get { return allowSceneManagementCulling; }
			set { allowSceneManagementCulling = value; UpdateGraph(); }
		}

		public void _SetTransform( ref Vec3 position, ref Quat rotation, ref Vec3 scale )
		{
			this.position = position;
			this.rotation = rotation;
			this.scale = scale;
			UpdateGraph();
		}

		public void _SetForceUpdateTransform()
		{
			UpdateGraph();
		}

		internal void UpdateGraph()
		{
			SceneManager.Instance.transformChangedCount++;
			_SceneGraph graph = SceneManager.Instance._SceneGraph;
			bool inGraph = allowSceneManagementCulling && !disposed;
			if( sceneData.added && !inGraph )
				graph.RemoveObject( this );
			else if( !sceneData.added && inGraph )
				graph.AddObject( this, GetWorldBounds() );
			else if( inGraph )
				graph.UpdateObject( this, GetWorldBounds() );
		}

		public void Attach( MovableObject obj )
		{
			movableObjects.Add( obj );
			obj.ParentSceneNode = this;
			UpdateGraph();
		}

		public void Detach( MovableObject obj )
		{
			movableObjects.Remove( obj );
			obj.ParentSceneNode = null;
			UpdateGraph();
		}

		public Bounds GetWorldBounds()
		{
			if( movableObjects.Count == 0 )
				return new Bounds( position );
			Mat4 transform = new Mat4( rotation.ToMat3() * Mat3.FromScale( scale ), position );
			Bounds bounds = Bounds.Cleared;
			foreach( MovableObject obj in movableObjects )
				bounds.Add( ( new Box( obj.LocalBounds ) * transform ).ToBounds() );
			return bounds;
		}

		public void GetWorldBounds( out Bounds bounds )
		{
			bounds = GetWorldBounds();
		}

		// Puts the visible attached objects in the camera's lists; true when any went in.
		public bool _AddToCurrentRenderQueue( Camera camera, bool onlyShadowCasters, bool useIrradianceVolume,
			ref _IrradianceVolumeCellLightsInfo irradianceVolumeLights, RenderLight[] lightsAffectingFrustum )
		{
			if( !Visible )
				return false;
			bool added = false;
			Bounds bounds = GetWorldBounds();
			foreach( MovableObject obj in movableObjects.ToArray() )
			{
				if( !obj.Visible || ( onlyShadowCasters && !obj.CastShadows ) ||
					!obj.IsInRenderingDistance( camera, bounds, onlyShadowCasters ) )
					continue;
				if( !SceneManager.Instance.DrawEffects && ( obj is ParticleSystem || obj is RibbonTrail || obj is BillboardSet ) )
					continue;
				bool skip = false;
				obj.OnAddToRenderQueue( camera, ref skip );
				if( !skip )
					added = true;
			}
			if( added )
				camera.VisibleSceneNodes.Add( this );
			if( added && useIrradianceVolume )
			{
				IrradianceVolumeLights = irradianceVolumeLights;
				IrradianceVolumeLights.Lights = (IntPtr[])irradianceVolumeLights.Lights.Clone();
				IrradianceVolumeLights.Powers = (float[])irradianceVolumeLights.Powers.Clone();
			}
			return added;
		}

		public void Dispose()
		{
			foreach( MovableObject obj in movableObjects )
				obj.ParentSceneNode = null;
			movableObjects.Clear();
			disposed = true;
			SceneManager.Instance.sceneNodes.Remove( this );
			UpdateGraph();
		}
	}

	public class MovableObject
	{
		public enum MovableTypes { MeshObject, Light, Camera, BillboardSet, ParticleSystem, RibbonTrail, Dummy }

		bool disposed;

		public delegate void AddToRenderQueueDelegate( MovableObject obj, Camera camera, bool shadowMapCamera,
			ref bool skipThisObject );
		public event AddToRenderQueueDelegate AddToRenderQueue;

		public MovableTypes MovableType { get; private set; }
		public SceneNode ParentSceneNode { get; internal set; }
		public bool Visible { get; set; } = true;
		public bool CastShadows { get; set; } = true;
		public RenderQueueGroups RenderQueueGroup { get; set; } = RenderQueueGroups.Main;
		public float RenderingDistance { get; set; }
		public float RenderingDistanceForShadows { get; set; }
		public bool UseStaticLighting { get; set; }

		internal MovableObject( MovableTypes type )
		{
			MovableType = type;
			SceneManager.Instance.movableObjects.Add( this );
		}

		// Bounds in the node's space.
		internal virtual Bounds LocalBounds
		{
			get { return new Bounds( Vec3.Zero ); }
		}

		// A distance of 0 means no limit.
		internal bool IsInRenderingDistance( Camera camera, Bounds bounds, bool shadows )
		{
			float distance = shadows ? RenderingDistanceForShadows : RenderingDistance;
			return distance == 0 || bounds.GetPointDistance( camera.Position ) <= distance;
		}

		internal void OnAddToRenderQueue( Camera camera, ref bool skipThisObject )
		{
			if( AddToRenderQueue != null )
				AddToRenderQueue( this, camera, camera.IsForShadowMapGeneration(), ref skipThisObject );
		}

		public bool IsDisposed()
		{
			return disposed;
		}

		public virtual void Dispose()
		{
			if( ParentSceneNode != null )
				ParentSceneNode.Detach( this );
			SceneManager.Instance.movableObjects.Remove( this );
			disposed = true;
		}
	}

	// Draws nothing; its AddToRenderQueue event is a per-camera hook.
	public class DummyMovableObject : MovableObject
	{
		internal DummyMovableObject() : base( MovableTypes.Dummy ) { }
	}

	public enum RenderLightType { Point, Directional, Spot }

	public class RenderLight : MovableObject
	{
		static int realObjectCounter;
		IntPtr realObject = new IntPtr( ++realObjectCounter );

		internal RenderLight() : base( MovableTypes.Light ) { }

		public RenderLightType Type { get; set; }
		public Vec3 Position { get; set; }
		public Vec3 Direction { get; set; } = Vec3.XAxis;
		public ColorValue DiffuseColor { get; set; }
		public ColorValue SpecularColor { get; set; }
		public float AttenuationNear { get; set; }
		public float AttenuationFar { get; set; }
		public float AttenuationPower { get; set; }
		public float FFPAttenuationConstant { get; set; }
		public float FFPAttenuationLinear { get; set; }
		public float FFPAttenuationQuadric { get; set; }
		public Degree SpotlightInnerAngle { get; set; }
		public Degree SpotlightOuterAngle { get; set; }
		public float SpotlightFalloff { get; set; }
		public bool AllowStaticLighting { get; set; }
		public Vec4 CustomShaderParameter { get; set; }

		// An id of the light, distinct per light.
		public IntPtr _GetRealObject()
		{
			return realObject;
		}
	}

	public static class _LightUtils
	{
		public static void DebugRenderLight( Camera camera, RenderLight light, ColorValue color, ColorValue color2 )
		{
		}
	}

	// The lights of one irradiance volume cell, handed to the renderer per object.
	public struct _IrradianceVolumeCellLightsInfo
	{
		public Vec3 CellCenter;
		public int LightCount;
		public IntPtr[] Lights;
		public float[] Powers;

		public void SetLight( int index, IntPtr light, float power )
		{
			if( Lights == null || Lights.Length < LightCount )
			{
				Lights = new IntPtr[ LightCount ];
				Powers = new float[ LightCount ];
			}
			Lights[ index ] = light;
			Powers[ index ] = power;
		}
	}

	public class StaticMeshObject : _ISceneObject
	{
		_SceneObjectData sceneData = new _SceneObjectData( _SceneObjectGroups.StaticMeshObject );
		bool allowSceneManagementCulling = true;

		public object _InternalUserData;
		public int _MapWalkGetSceneObjectsCounter;
		public bool Visible = true;
		public bool CastShadows = true;
		public RenderQueueGroups RenderQueueGroup = RenderQueueGroups.Main;
		public float RenderingDistance;
		public float RenderingDistanceForShadows;
		public bool UseStaticLighting;
		public Material Material;

		internal StaticMeshObject( Bounds bounds, Vec3 position, Quat rotation, Vec3 scale, Material material,
			VertexData vertexData, IndexData indexData )
		{
			Bounds = bounds;
			Position = position;
			Rotation = rotation;
			Scale = scale;
			Material = material;
			VertexData = vertexData;
			IndexData = indexData;
			SceneManager.Instance.staticMeshObjects.Add( this );
			SceneManager.Instance._SceneGraph.AddObject( this, bounds );
		}

		public _SceneObjectData _SceneData { get { return sceneData; } }
		public Bounds Bounds { get; private set; }
		public Vec3 Position { get; private set; }
		public Quat Rotation { get; private set; }
		public Vec3 Scale { get; private set; }
		public VertexData VertexData { get; private set; }
		public IndexData IndexData { get; private set; }
		public Texture Lightmap { get; private set; }
		public Vec4 LightmapTexCoordTransform { get; private set; }

		public bool AllowSceneManagementCulling
		{
			get { return allowSceneManagementCulling; }
			set
			{
				allowSceneManagementCulling = value;
				if( value && !sceneData.added )
					SceneManager.Instance._SceneGraph.AddObject( this, Bounds );
				else if( !value )
					SceneManager.Instance._SceneGraph.RemoveObject( this );
			}
		}

		public void SetLightmap( Texture lightmap, Vec4 texCoordTransform )
		{
			Lightmap = lightmap;
			LightmapTexCoordTransform = texCoordTransform;
		}

		public bool _AddToCurrentRenderQueue( Camera camera, bool onlyShadowCasters, bool useIrradianceVolume,
			ref _IrradianceVolumeCellLightsInfo irradianceVolumeLights, RenderLight[] lightsAffectingFrustum )
		{
			float distance = onlyShadowCasters ? RenderingDistanceForShadows : RenderingDistance;
			if( !Visible || ( distance != 0 && Bounds.GetPointDistance( camera.Position ) > distance ) )
				return false;
			camera.VisibleStaticMeshObjects.Add( this );
			return true;
		}

		public void Dispose()
		{
			SceneManager.Instance.staticMeshObjects.Remove( this );
			SceneManager.Instance._SceneGraph.RemoveObject( this );
		}
	}
}
