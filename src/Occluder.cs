/*
 * Places an invisible box that the renderer uses as an occluder. The box adds itself to the map's
 * occluder list when it is created and removes itself when it is destroyed. Each transform change
 * stores its world-space box for the renderer. Debug drawing shows a red outline and a faint
 * filled cube. That cube is built once from a unit-cube mesh shared by every instance. Editor
 * picking tests a ray against the same box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.FileSystem;
using Engine.Renderer;
using Engine.MapSystem;
using Engine;
using Engine.PhysicsSystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Defines an occluder object in the map.
	/// </summary>
	public class Occluder : MapObject
	{
		/// <summary>
		/// Saved under the name "active" and true by default; read and written only through the
		/// Active property, which is hidden from the property grid.
		/// </summary>
		[FieldSerialize( "active" )]
		bool active = true;

		//type
		[TypeField]
		OccluderType type;

		//fields for rendering occluders
		internal bool walkSceneManagementProcessed;

		//for renderer
		internal List<Map.PortalFrustum> data = new List<Map.PortalFrustum>();
		/// <summary>
		/// Refreshed only in OnSetTransform, so it holds the box from the last transform that was
		/// applied.
		/// </summary>
		internal Box worldSpaceBounds;

		/// <summary>
		/// Shared by every occluder and null until InitDebugRender first runs; they hold the eight
		/// corners of a unit cube centered on the origin, which GetTransform() later scales and
		/// places.
		/// </summary>
		static List<Vec3> debugPositions;
		static List<int> debugIndices;

		public Occluder()
			: base()
		{
		}

		public OccluderType Type
		{
			get { return type; }
		}

		protected override void OnPostCreate( bool loaded )
		{
			base.OnPostCreate( loaded );

			//register
			Map.Instance.occluders.Add( this );
		}

		protected override void OnDestroy()
		{
			//unregister
			Map.Instance.occluders.Remove( this );

			base.OnDestroy();
		}

		internal void DebugRenderQueue( Camera camera )
		{
			//render occluder
			{
				bool render;
				// In the editor the editor layer's visibility decides; in a running game a global
				// debug setting does.
				if( EntitySystemWorld.Instance.IsEditor() )
					render = EditorLayer.Visible;
				else
					render = EngineDebugSettings.DrawZonesPortalsOccluders;

				if( render )
				{
					ColorValue color = new ColorValue( 1, 0, 0 );
					camera.DebugGeometry.Color = color;
					camera.DebugGeometry.AddBox( GetBox() );

					// The mesh is built lazily on the first draw and reused after that.
					if( debugPositions == null )
						InitDebugRender();

					//render geometry
					color.Alpha = .2f;
					camera.DebugGeometry.Color = color;
					camera.DebugGeometry.AddVertexIndexBuffer(
						debugPositions, debugIndices, GetTransform(), false, false );
				}
			}
		}

		private static void InitDebugRender()
		{
			debugPositions = new List<Vec3>( new Vec3[] 
			{
				new Vec3(-.5f, -.5f, -.5f), 
				new Vec3(.5f, -.5f, -.5f), 
				new Vec3(.5f, .5f, -.5f), 
				new Vec3(-.5f, .5f, -.5f), 

				new Vec3(-.5f, -.5f, .5f), 
				new Vec3(.5f, -.5f, .5f), 
				new Vec3(.5f, .5f, .5f), 
				new Vec3(-.5f, .5f, .5f)
			} );
			// Twelve triangles, two for each face: the first two pairs close the z = -.5 and z =
			// .5 faces, and the remaining four pairs close the sides.
			debugIndices = new List<int>( new int[] 
			{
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
				4, 7, 3
			} );
		}

		protected override void OnSetTransform( ref Vec3 pos, ref Quat rot, ref Vec3 scl )
		{
			base.OnSetTransform( ref pos, ref rot, ref scl );

			// Runs after the base call so that GetBox() reflects the new position, rotation and
			// scale.
			worldSpaceBounds = GetBox();
		}

		protected override void OnCalculateMapBounds( ref Bounds bounds )
		{
			base.OnCalculateMapBounds( ref bounds );

			// Replaces whatever the base call computed with the axis-aligned bounds of the
			// occluder's own box.
			bounds = GetBox().ToBounds();
		}

		protected override bool OnGetEditorSelectionByRay( Ray ray, out Vec3 pos, ref float priority )
		{
			Box localBox = GetBox();
			// A ray that starts inside the box reports no hit, so clicking from inside an occluder
			// does not select it.
			if( localBox.IsContainsPoint( ray.Origin ) )
			{
				pos = Vec3.Zero;
				return false;
			}
			float lift1, lift2;
			bool ret = GetBox().RayIntersection( ray, out lift1, out lift2 );
			if( ret )
				pos = ray.GetPointOnRay( Math.Min( lift1, lift2 ) );
			else
				pos = Vec3.Zero;
			priority = .6f;
			return ret;
		}

		protected override void OnEditorSelectionDebugRender( Camera camera, bool bigBorder, bool simpleGeometry )
		{
			Box localBox = GetBox();
			// With a big border the outline grows by .1 on each side.
			if( bigBorder )
				localBox.Expand( .1f );

			camera.DebugGeometry.AddBox( localBox );
		}

		/// <summary>
		/// A value indicating whether to use occluder.
		/// </summary>
		[DefaultValue( true )]
		[Browsable( false )]
		public bool Active
		{
			get { return active; }
			set { active = value; }
		}
	}
}
