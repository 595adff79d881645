// Stand-in for the engine's cameras, viewports and render targets: settings are kept, the frustum is computed from them.
using System;
using System.Collections.Generic;
using System.IO;
using Engine.MathEx;

namespace Engine.Renderer
{
	public enum PolygonMode { Solid, Wireframe }

	// The projection settings of a camera.
	public class RenderFrustum : MovableObject
	{
		internal RenderFrustum( MovableTypes type ) : base( type ) { }

		public Degree Fov { get; set; } = new Degree( 90 );
		public float AspectRatio { get; set; } = 1;
		public float NearClipDistance { get; set; } = .1f;
		public float FarClipDistance { get; set; } = 1000;
		public ProjectionTypes ProjectionType { get; set; }
		public float OrthoWindowHeight { get; set; } = 100;
	}

	public class Camera : RenderFrustum
	{
		public enum Purposes { MainCamera, RenderToTextureCamera }

		Vec3 direction = Vec3.XAxis;

		internal Camera( string name ) : base( MovableTypes.Camera )
		{
			Name = name;
			SceneManager.Instance.cameras.Add( this );
		}

		public string Name { get; private set; }
		public Vec3 Position { get; set; }
		public Vec3 FixedUp { get; set; } = Vec3.ZAxis;
		public Purposes Purpose { get; set; }
		public PolygonMode PolygonMode { get; set; }
		public bool AllowZonesAndPortalsSceneManagement { get; set; } = true;
		public bool AllowFrustumTestMode { get; set; } = true;
		public bool DrawStaticGeometry { get; set; } = true;
		public DebugGeometry DebugGeometry { get; } = new DebugGeometry();

		// What the last render of this camera drew.
		public List<SceneNode> VisibleSceneNodes { get; } = new List<SceneNode>();
		public List<StaticMeshObject> VisibleStaticMeshObjects { get; } = new List<StaticMeshObject>();

		public Vec3 Direction
		{
			get { return direction; }
			set { direction = value.GetNormalize(); }
		}

		public Vec3 Up
		{
			get { return Vec3.Cross( Vec3.Cross( direction, FixedUp ), direction ).GetNormalize(); }
		}

		// Half the view height at distance 1 (perspective) or half the view window (orthographic).
		float GetHalfHeight()
		{
			return ProjectionType == ProjectionTypes.Perspective ? MathFunctions.Tan( Fov.InRadians() * .5f ) :
				OrthoWindowHeight * .5f;
		}

		public Frustum GetFrustum()
		{
			return new Frustum( ProjectionType, Position, direction, Up, GetHalfHeight() * AspectRatio, GetHalfHeight(),
				NearClipDistance, FarClipDistance );
		}

		public bool IsIntersectsFast( Vec3 point )
		{
			return GetFrustum().IsContainsPoint( point );
		}

		public bool IsIntersectsFast( Bounds bounds )
		{
			return GetFrustum().IsIntersectsBounds( bounds );
		}

		// Screen coordinates run 0..1 from the left top; false for a point behind the camera.
		public bool ProjectToScreenCoordinates( Vec3 position, out Vec2 screenPosition )
		{
			Vec3 offset = position - Position;
			float depth = Vec3.Dot( offset, direction );
			bool perspective = ProjectionType == ProjectionTypes.Perspective;
			float halfHeight = GetHalfHeight() * ( perspective ? depth : 1 );
			screenPosition = new Vec2( .5f + Vec3.Dot( offset, Vec3.Cross( direction, Up ) ) / ( halfHeight * AspectRatio ) * .5f,
				.5f - Vec3.Dot( offset, Up ) / halfHeight * .5f );
			return !perspective || depth > 0;
		}

		public bool IsForShadowMapGeneration()
		{
			return false;
		}

		public RenderLight GetShadowMapGenerationLight()
		{
			return null;
		}

		public int GetDirectionalLightPSSMTextureIndex()
		{
			return 0;
		}

		public bool IsReflected()
		{
			return false;
		}

		public Mat4 GetReflectionMatrix()
		{
			return Mat4.Identity;
		}

		public override void Dispose()
		{
			SceneManager.Instance.cameras.Remove( this );
			base.Dispose();
		}
	}

	public static class FrustumUtils
	{
		public static Frustum GetFrustumByCamera( Camera camera )
		{
			return camera.GetFrustum();
		}
	}

	// Keeps the lines added during the camera's last render; draws nothing.
	public class DebugGeometry
	{
		public ColorValue Color { get; set; }
		public List<Line> Lines { get; } = new List<Line>();

		public void SetSpecialDepthSettings( bool depthTest, bool depthWrite ) { }
		public void RestoreDefaultDepthSettings() { }
		public void AddLine( Vec3 start, Vec3 end ) { Lines.Add( new Line( start, end ) ); }
		public void AddArrow( Vec3 from, Vec3 to ) { }
		public void AddBounds( Bounds bounds ) { }
		public void AddBox( Box box ) { }
		public void AddSphere( Sphere sphere ) { }
		public void AddCapsule( Capsule capsule, int segments ) { }
		public void AddVertexIndexBuffer( IList<Vec3> vertices, IList<int> indices, Mat4 transform, bool wireframe,
			bool depthTest ) { }
	}

	public class Viewport
	{
		internal RenderTarget target;

		internal Viewport( RenderTarget target, Camera camera )
		{
			this.target = target;
			ViewportCamera = camera;
		}

		public Camera ViewportCamera { get; private set; }
		public bool ShadowsEnabled { get; set; } = true;
		public string MaterialScheme { get; set; } = "";
		public List<CompositorInstance> CompositorInstances { get; } = new List<CompositorInstance>();

		public CompositorInstance GetCompositorInstance( string name )
		{
			return CompositorInstances.Find( delegate( CompositorInstance i ) { return i.Compositor.Name == name; } );
		}

		// A position of -1 appends.
		public CompositorInstance AddCompositor( string name, int position )
		{
			Compositor compositor = CompositorManager.Instance.GetByName( name );
			if( compositor == null || !compositor.IsSupported() )
				return null;
			CompositorInstance instance = new CompositorInstance( compositor );
			CompositorInstances.Insert( position == -1 ? CompositorInstances.Count : position, instance );
			return instance;
		}

		public void RemoveCompositor( string name )
		{
			CompositorInstances.Remove( GetCompositorInstance( name ) );
		}

		public void SetCompositorEnabled( string name, bool enabled )
		{
			GetCompositorInstance( name ).Enabled = enabled;
		}

		public void Dispose()
		{
			target.viewports.Remove( this );
			RendererWorld.Instance.viewports.Remove( this );
		}
	}

	public class RenderTarget
	{
		internal List<Viewport> viewports = new List<Viewport>();

		public bool AutoUpdate { get; set; } = true;

		public Viewport AddViewport( Camera camera )
		{
			Viewport viewport = new Viewport( this, camera );
			viewports.Add( viewport );
			RendererWorld.Instance.viewports.Add( viewport );
			return viewport;
		}

		// Renders each viewport's camera.
		public void Update( bool swapBuffers )
		{
			foreach( Viewport viewport in viewports.ToArray() )
				SceneManager.Instance.RenderCamera( viewport.ViewportCamera );
		}
	}

	public class RenderTexture : RenderTarget
	{
		HardwarePixelBuffer buffer;

		internal RenderTexture( HardwarePixelBuffer buffer )
		{
			this.buffer = buffer;
		}

		// Nothing is drawn, so the file holds the buffer's pixels as they are.
		public void WriteContentsToFile( string fileName )
		{
			File.WriteAllBytes( fileName, buffer.data );
		}
	}
}
