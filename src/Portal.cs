/*
 * Builds a flat rectangular opening that joins zones. It registers in the map's portal list and
 * marks zone and portal links as stale when it is created, destroyed, moved or switched between
 * indoor and outdoor. On each transform it flattens the X scale and works out four corner points
 * and their plane. An outdoor portal also gets a second set of corners and a second plane, shifted
 * slightly along its local X axis. FindZones links the portal to the zones whose boxes hold all
 * its corners. IsValid then reports whether a zone was found, which also sets the debug colors.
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

namespace Engine.MapSystem
{
	/// <summary>
	/// Defines a portal object in the map.
	/// </summary>
	public class Portal : MapObject
	{
		[FieldSerialize( "active" )]
		bool active = true;

		[FieldSerialize( "outdoor" )]
		bool outdoor = false;

		/// <summary>
		/// Set only by FindZones: an indoor portal gets both zones or neither, and an outdoor
		/// portal gets only zone1.
		/// </summary>
		Zone zone1;
		Zone zone2;

		[TypeField]
		PortalType type;

		/// <summary>
		/// Used to widen the picking and selection box, and, plus .01, as the offset of the outdoor
		/// second corners.
		/// </summary>
		internal const float Thickness = .1f;

		/// <summary>
		/// Despite the name, these hold the corners after GetTransform() is applied; the second
		/// array is filled only for outdoor portals.
		/// </summary>
		Vec3[] localGabarite = new Vec3[ 4 ];
		Vec3[] localGabarite2 = new Vec3[ 4 ];
		internal Plane portalPlane;//plane for gabarite
		internal Plane portalPlane2;//plane for gabarite outdoor extended part
		internal Box worldSpaceBounds;

		static List<Vec3> debugPositions;
		static List<int> debugIndices;

		public Portal()
			: base()
		{
		}

		public PortalType Type
		{
			get { return type; }
		}

		protected override void OnPostCreate( bool loaded )
		{
			base.OnPostCreate( loaded );

			//register
			Map.Instance.portals.Add( this );
			// The zone and portal links now have to be rebuilt because a portal was added.
			Map.Instance.zonesAndPortalsNeedUpdate = true;
		}

		protected override void OnDestroy()
		{
			//unregister
			Map.Instance.portals.Remove( this );
			Map.Instance.zonesAndPortalsNeedUpdate = true;

			base.OnDestroy();
		}

		internal void DebugRenderQueue( Camera camera )
		{
			//render portal
			{
				bool render;
				if( EntitySystemWorld.Instance.IsEditor() )
					render = EditorLayer.Visible;
				else
					render = EngineDebugSettings.DrawZonesPortalsOccluders;

				if( render )
				{
					ColorValue color;
					// Green marks a portal linked to a zone; yellow marks one that is not linked.
					if( IsValid() )
						color = new ColorValue( 0, 1, 0 );
					else
						color = new ColorValue( 1, 1, 0 );

					camera.DebugGeometry.Color = color;
					camera.DebugGeometry.AddBox( GetBox() );

					//render geometry
					{
						if( debugPositions == null )
							InitDebugRender();

						color.Alpha = .5f;
						camera.DebugGeometry.Color = color;
						camera.DebugGeometry.AddVertexIndexBuffer(
							debugPositions, debugIndices, GetTransform(), false, false );
					}

					// An unlinked portal also gets a red cross drawn through corners 0–2 and 1–3.
					if( !IsValid() )
					{
						camera.DebugGeometry.Color = new ColorValue( 1, 0, 0 );
						camera.DebugGeometry.AddLine( localGabarite[ 0 ], localGabarite[ 2 ] );
						camera.DebugGeometry.AddLine( localGabarite[ 1 ], localGabarite[ 3 ] );
					}

					if( outdoor )
					{
						camera.DebugGeometry.Color = new ColorValue( 0, 1, 0 );
						// Each arrow runs one unit along the rotated +X axis, the same direction
						// in which the outdoor second corners are shifted.
						foreach( Vec3 point in localGabarite )
							camera.DebugGeometry.AddArrow( point, point + Rotation * new Vec3( 1, 0, 0 ) );
					}
				}
			}
		}

		private static void InitDebugRender()
		{
			// A unit square in the local YZ plane at x = 0. OnSetTransform also uses these four
			// points as the source of the portal's corners, not only for drawing.
			debugPositions = new List<Vec3>( new Vec3[] 
			{
				new Vec3(0, -.5f, -.5f), 
				new Vec3(0, -.5f, .5f), 
				new Vec3(0, .5f, .5f), 
				new Vec3(0, .5f, -.5f)
			} );
			debugIndices = new List<int>( new int[] 
			{
				0, 1, 2, 
				2, 3, 0
			} );
		}


		protected override void OnSetTransform( ref Vec3 pos, ref Quat rot, ref Vec3 scl )
		{
			//overwrite x scale
			Vec3 s = new Vec3( outdoor ? .2f : 0, scl.Y, scl.Z );

			base.OnSetTransform( ref pos, ref rot, ref s );

			// The corners below are computed from debugPositions, so the list must exist before
			// the first transform, even if nothing is ever drawn.
			if( debugPositions == null )
				InitDebugRender();

			//update local gabarite
			for( int n = 0; n < 4; n++ )
				localGabarite[ n ] = GetTransform() * debugPositions[ n ];

			// The plane comes from the first three corners, so its facing follows the corner order
			// of the square.
			portalPlane = Plane.FromPoints( localGabarite[ 0 ], localGabarite[ 1 ], localGabarite[ 2 ] );

			if( outdoor )
			{
				for( int n = 0; n < 4; n++ )
					localGabarite2[ n ] = localGabarite[ n ] + Rotation * new Vec3( Thickness + .01f, 0, 0 );
				portalPlane2 = Plane.FromPoints( localGabarite2[ 0 ], localGabarite2[ 1 ], localGabarite2[ 2 ] );
			}

			Map.Instance.zonesAndPortalsNeedUpdate = true;
			worldSpaceBounds = GetBox(); ;
		}

		protected override void OnCalculateMapBounds( ref Bounds bounds )
		{
			base.OnCalculateMapBounds( ref bounds );

			// The half-sizes are 5% larger than half the scale: a scale of (0, 2, 4) gives (0,
			// 1.05, 2.1).
			bounds = new Box( Position, Scale * 1.05f * .5f, Rotation.ToMat3() ).ToBounds();
		}

		internal void FindZones()
		{
			Zone newZone1 = null;
			Zone newZone2 = null;

			// Checks each object whose bounds overlap the portal's map bounds and keeps only
			// zones.
			Map.Instance.GetObjects( MapBounds, delegate( MapObject obj )
			{
				Zone zone = obj as Zone;
				if( zone == null )
					return;

				Box zoneBox = zone.worldSpaceBounds;

				//portal is inside zone?
				foreach( Vec3 point in localGabarite )
				{
					// A zone counts only if all four corners lie inside its box.
					if( !zoneBox.IsContainsPoint( point ) )
						return;
				}
				if( outdoor )
				{
					// An outdoor portal rejects any zone that holds one of its shifted corners, so
					// the zone found is the one on the other side of the shift.
					foreach( Vec3 point in localGabarite2 )
					{
						if( zoneBox.IsContainsPoint( point ) )
							return;
					}
				}

				// Only the first two zones that match are kept; any others are ignored.
				if( newZone1 == null )
					newZone1 = zone;
				else
				{
					if( newZone2 == null )
						newZone2 = zone;
				}
			} );

			zone1 = null;
			zone2 = null;

			if( !outdoor )
			{
				// An indoor portal is linked only if it found two different zones; otherwise both
				// links stay null and IsValid returns false.
				if( newZone1 != null && newZone2 != null && newZone1 != newZone2 )
				{
					zone1 = newZone1;
					zone1.portals.Add( this );

					zone2 = newZone2;
					zone2.portals.Add( this );
				}
			}
			else
			{
				if( newZone1 != null )
				{
					zone1 = newZone1;
					zone1.portals.Add( this );
				}
			}
		}

		[Browsable( false )]
		public Zone Zone1
		{
			get { return zone1; }
		}

		[Browsable( false )]
		public Zone Zone2
		{
			get { return zone2; }
		}

		protected override bool OnGetEditorSelectionByRay( Ray ray, out Vec3 pos, ref float priority )
		{
			Box localBox = GetBox();
			// Widening the box by Thickness makes it possible to hit a portal whose X scale is
			// zero.
			localBox.Expand( Thickness );

			float lift1, lift2;
			bool ret = localBox.RayIntersection( ray, out lift1, out lift2 );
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
			if( bigBorder )
				localBox.Expand( Thickness );

			camera.DebugGeometry.AddBox( localBox );
		}

		/// <summary>
		/// A value indicating whether a portal is an outdoor or indoor portal.
		/// </summary>
		[DefaultValue( false )]
		[Description( "A value which indicates what type a portal. Outdoor or indoor." )]
		public bool Outdoor
		{
			get { return outdoor; }
			set
			{
				// Setting the same value does nothing, so the map is not marked stale.
				if( outdoor == value )
					return;
				outdoor = value;

				Map.Instance.zonesAndPortalsNeedUpdate = true;

				// Setting Position to itself applies the transform again, so that OnSetTransform
				// rebuilds the X scale and corners for the new mode.
				Position = Position;
			}
		}

		/// <summary>
		/// A value indicating whether to use a portal.
		/// </summary>
		[DefaultValue( true )]
		[Browsable( false )]
		public bool Active
		{
			get { return active; }
			set { active = value; }
		}

		/// <summary>
		/// A value indicating whether a portal valid.
		/// </summary>
		public bool IsValid()
		{
			// Only zone1 is checked: an outdoor portal needs a single zone, and an indoor portal
			// has zone1 only when zone2 is set too.
			return zone1 != null;
		}

		public Vec3[] GetGabaritePoints()
		{
			// Returns the stored array itself, so callers see later transform updates and any
			// change they make alters the portal's corners.
			return localGabarite;
		}

		[Browsable( false )]
		internal Plane PortalPlane
		{
			get { return portalPlane; }
		}

		internal Vec3[] GetGabaritePoints2()
		{
			return localGabarite2;
		}

		[Browsable( false )]
		internal Plane PortalPlane2
		{
			get { return portalPlane2; }
		}
	}
}
