// Stand-in for the engine's renderer world and render system: the host raises frames; nothing is drawn.
using System;
using System.Collections.Generic;
using Engine.MathEx;

namespace Engine.Renderer
{
	public class RendererWorld
	{
		public static readonly RendererWorld Instance = new RendererWorld();

		internal List<Viewport> viewports = new List<Viewport>();
		RenderTarget window = new RenderTarget();

		public delegate void BeginRenderFrameDelegate();
		public event BeginRenderFrameDelegate BeginRenderFrame;

		RendererWorld()
		{
			DefaultCamera = SceneManager.Instance.CreateCamera( "DefaultCamera" );
			DefaultViewport = new Viewport( window, DefaultCamera );
			window.viewports.Add( DefaultViewport );
			viewports.Add( DefaultViewport );
		}

		public Camera DefaultCamera { get; private set; }
		public Viewport DefaultViewport { get; private set; }
		public IList<Viewport> Viewports { get { return viewports.AsReadOnly(); } }
		public float FrameRenderTime { get; private set; }
		public float FrameRenderTimeStep { get; private set; }
		public RenderingLowLevelMethods LowLevelMethods { get; set; } = new RenderingLowLevelMethods();
		public RenderStatistics Statistics { get; } = new RenderStatistics();
		public bool _EnableInternalLogMessages { get; set; } = true;

		/// <summary>
		/// Called by the host for each frame: advances the frame time, raises BeginRenderFrame, steps
		/// the particle systems and renders the cameras of the viewports that update automatically.
		/// </summary>
		public void RenderFrame( float timeStep )
		{
			FrameRenderTimeStep = timeStep;
			FrameRenderTime += timeStep;
			if( BeginRenderFrame != null )
				BeginRenderFrame();
			foreach( MovableObject obj in SceneManager.Instance.MovableObjects )
			{
				if( obj is ParticleSystem )
					( (ParticleSystem)obj ).Update( timeStep );
			}
			foreach( Viewport viewport in viewports.ToArray() )
			{
				if( viewport.target.AutoUpdate && viewports.Contains( viewport ) )
					SceneManager.Instance.RenderCamera( viewport.ViewportCamera );
			}
		}
	}

	/// <summary>
	/// The renderer's own scene management, used by the map when it does not walk portals: standard
	/// culling by the camera frustum and shadow casters near the light.
	/// </summary>
	public class RenderingLowLevelMethods
	{
		public virtual bool OnSceneManagementIsAllowPortalSystem( Camera camera )
		{
			return true;
		}

		public virtual void OnSceneManagementGetObjectsForCamera( Camera camera, List<SceneNode> outSceneNodes,
			List<StaticMeshObject> outStaticMeshObjects )
		{
			Frustum frustum = camera.GetFrustum();
			SceneManager.Instance._SceneGraph.GetObjects( ref frustum, true,
				_SceneObjectGroups.SceneNode | _SceneObjectGroups.StaticMeshObject, delegate( _ISceneObject obj )
				{
					if( obj is SceneNode && ( (SceneNode)obj ).Visible )
						outSceneNodes.Add( (SceneNode)obj );
					if( obj is StaticMeshObject && ( (StaticMeshObject)obj ).Visible )
						outStaticMeshObjects.Add( (StaticMeshObject)obj );
				} );
		}

		// Casters within the light's range; a directional light reaches everything.
		public virtual void OnSceneManagementGetShadowCastersForLight( Camera camera, RenderLight light,
			int shadowTextureIndex, Vec3 shadowLightDirection, List<SceneNode> outSceneNodes,
			List<StaticMeshObject> outStaticMeshObjects )
		{
			float range = light.Type == RenderLightType.Directional ? float.MaxValue : light.AttenuationFar;
			foreach( SceneNode node in SceneManager.Instance.sceneNodes )
			{
				bool castShadows = false;
				foreach( MovableObject obj in node.MovableObjects )
					castShadows |= obj.CastShadows;
				if( node.Visible && castShadows && node.GetWorldBounds().GetPointDistance( light.Position ) <= range )
					outSceneNodes.Add( node );
			}
			foreach( StaticMeshObject obj in SceneManager.Instance.staticMeshObjects )
			{
				if( obj.Visible && obj.CastShadows && obj.Bounds.GetPointDistance( light.Position ) <= range )
					outStaticMeshObjects.Add( obj );
			}
		}

		public virtual void OnSceneManagementUpdateShadowSettings()
		{
		}
	}

	public class RenderStatistics
	{
		public void _AddPortalSystemInfo( bool enabled, int outdoorFrustumCount, int zoneFrustumCount,
			int passedThroughZoneCount )
		{
		}
	}

	public enum RenderSystemEvents { DeviceLost, DeviceRestored, ContextDestroyed }

	// A render system without shader support. The host loses and restores its device (as a window switch does).
	public class RenderSystem
	{
		public static readonly RenderSystem Instance = new RenderSystem();

		bool deviceLost;

		public delegate void RenderSystemEventDelegate( RenderSystemEvents e );
		public event RenderSystemEventDelegate RenderSystemEvent;

		public void _SetDeviceLost( bool lost )
		{
			deviceLost = lost;
			if( RenderSystemEvent != null )
				RenderSystemEvent( lost ? RenderSystemEvents.DeviceLost : RenderSystemEvents.DeviceRestored );
		}

		public bool HasShaderModel2() { return false; }
		public bool HasShaderModel3() { return false; }
		public bool IsDirect3D() { return false; }
		public bool IsDeviceLost() { return deviceLost; }
		public bool IsDepthShadowmapSupported() { return false; }
	}
}
