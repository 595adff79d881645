/*
 * Defines a map region as an oriented box that adds itself to the map's zone list when created and
 * removes itself when destroyed. Creating, destroying or moving a zone each set the map's
 * zonesAndPortalsNeedUpdate flag. A move also refreshes the cached world-space box. Debug drawing
 * shows the box outline plus a translucent cube mesh that is built once and shared by all zones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Engine.MathEx;
using Engine.Renderer;
using Engine.EntitySystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents a zone of the map.
	/// </summary>
	public class Zone : MapObject
	{
		[FieldSerialize( "visibilityDistance" )]
		float visibilityDistance;

		[TypeField]
		ZoneType zoneType;
		
		/// <summary>
		/// Copy of GetBox(), refreshed only in OnSetTransform.
		/// </summary>
		internal Box worldSpaceBounds;

		internal List<Portal> portals = new List<Portal>();
		internal bool walkSceneManagementProcessed;
		internal bool walkOutdoorProcessed;
		internal List<Map.PortalFrustum> walkWalkPortalFrustums = new List<Map.PortalFrustum>();
		internal List<SceneNode> walkSceneManagementSceneNodes = new List<SceneNode>();
		internal List<StaticMeshObject> walkSceneManagementStaticMeshObjects = new List<StaticMeshObject>();
		internal List<Occluder> walkSceneManagementOccluders = new List<Occluder>();

		public Zone()
		{
		}

		public ZoneType Type
		{
			get { return zoneType; }
		}

		/// <summary>
		/// Visible distance. Zones which further from the camera than this distance, will not be processed. Default: 0.
		/// </summary>
		[Description( "Visible distance. Zones which further from the camera than this distance, will not be processed. Default: 0." )]
		[DefaultValue( 0.0f )]
		public float VisibilityDistance
		{
			get { return visibilityDistance; }
			set { visibilityDistance = value; }
		}

		protected override void OnPostCreate( bool loaded )
		{
			base.OnPostCreate( loaded );
			Map.Instance.zones.Add( this );
			// Marks the map's zone and portal data as stale after this zone joins.
			Map.Instance.zonesAndPortalsNeedUpdate = true;
		}

		protected override void OnDestroy()
		{
			Map.Instance.zones.Remove( this );
			// Marks the data stale again, before the base teardown runs.
			Map.Instance.zonesAndPortalsNeedUpdate = true;

			base.OnDestroy();
		}

		internal void DrawDebug( Camera camera )
		{
			bool show;
			// In the editor, visibility follows the editor layer; at run time it follows a global
			// debug setting.
			if( EntitySystemWorld.Instance.IsEditor() )
				show = EditorLayer.Visible;
			else
				show = EngineDebugSettings.DrawZonesPortalsOccluders;

			if( show )
			{
				ColorValue color = new ColorValue( 0, 0, 1 );
				camera.DebugGeometry.Color = color;
				camera.DebugGeometry.AddBox( GetBox() );

				// The cube mesh is static and is created on the first draw by any zone.
				if( vertices == null )
					CreateDebugGeometry();
				camera.DebugGeometry.Color = new ColorValue( color.Red, color.Green, color.Blue, 0.2f );
				// The unit cube is placed by the zone's transform and drawn at alpha 0.2 over the
				// blue outline.
				camera.DebugGeometry.AddVertexIndexBuffer( vertices, indices, GetTransform(),
					false, false );
			}
		}

		protected override void OnSetTransform( ref Vec3 pos, ref Quat rot, ref Vec3 scl )
		{
			base.OnSetTransform( ref pos, ref rot, ref scl );

			Map.Instance.zonesAndPortalsNeedUpdate = true;
			worldSpaceBounds = GetBox();
		}

		static List<Vec3> vertices;
		static List<int> indices;
		static void CreateDebugGeometry()
		{
			vertices = new List<Vec3>( new Vec3[] 
			{
				new Vec3(-.5f, -.5f, -.5f),
				new Vec3( .5f, -.5f, -.5f),
				new Vec3( .5f,  .5f, -.5f),
				new Vec3(-.5f,  .5f, -.5f),
				new Vec3(-.5f, -.5f,  .5f),
				new Vec3( .5f, -.5f,  .5f),
				new Vec3( .5f,  .5f,  .5f),
				new Vec3(-.5f,  .5f,  .5f)
			} );

			// Twelve triangles, two for each face; for example, 0,1,2 and 2,3,0 together cover the
			// z = -0.5 face.
			indices = new List<int>( new int[]{ 
				0, 1, 2, 
				2, 3, 0,
				4, 5, 6,
				6, 7, 4,
				0, 1, 5,
				5, 4, 0,
				1, 2, 6,
				6, 5, 1,
				2, 3, 7,
				7, 6, 2,
				3, 0, 4,
				4, 7, 3} );
		}

		protected override void OnCalculateMapBounds( ref Bounds bounds )
		{
			base.OnCalculateMapBounds( ref bounds );

			// Replaces the base result with the axis-aligned bounds of the zone's box.
			bounds = GetBox().ToBounds();
		}

		[Browsable( false )]
		internal List<Portal> Portals
		{
			get { return portals; }
		}

		protected override bool OnGetEditorSelectionByRay( Ray ray, out Vec3 pos, ref float priority )
		{
			Box abox = GetBox();
			// A ray that starts inside the box never selects the zone.
			if( abox.IsContainsPoint( ray.Origin ) )
			{
				pos = Vec3.Zero;
				return false;
			}

			float min, max;
			if( GetBox().RayIntersection( ray, out min, out max ) )
			{
				// The nearer of the two intersection distances gives the hit point.
				pos = ray.GetPointOnRay( Math.Min( min, max ) );
				return true;
			}
			else
			{
				pos = Vec3.Zero;
				return false;
			}
		}

		protected override void OnEditorSelectionDebugRender(
			Camera camera, bool bigBorder, bool simpleGeometry )
		{
			Box box = GetBox();
			if( bigBorder )
				box.Expand( .1f );
			camera.DebugGeometry.AddBox( box );
		}
	}
}
