/*
 * A point on a MapCurve that carries a time and its owning curve. Changing its time or transform
 * makes the owner rebuild the curve at once. Editor creation and destruction instead flag the
 * owner to rebuild on its next render. The Owner setter moves the point between curves through
 * their internal add and remove methods.
 */
using System;
using System.ComponentModel;
using Engine;
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.Utils;
using Engine.Renderer;

namespace Engine.MapSystem
{
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class MapCurvePointType : MapObjectType
	{
	}

	[Utils.ExtendedFunctionalityDescriptor("Engine.MapSystem.Editor.MapCurvePointExtendedFunctionalityDescriptor, MapSystem.Editor")]
	public class MapCurvePoint : MapObject
	{
		[FieldSerialize( "owner" )]
		internal MapCurve owner;

		[FieldSerialize( "time" )]
		float time;

		[TypeField]
		new public MapCurvePointType Type
		{
			get { return (MapCurvePointType)base.Type; }
		}

		protected override void OnPostCreate( bool loaded )
		{
			base.OnPostCreate( loaded );

			// Skipped during whole-world deletion, when rebuilding would be wasted.
			if( EntitySystemWorld.Instance.IsEditor() && !World.Instance.IsSetDeleted )
			{
				if( Owner != null )
					Owner.updateCurveOnRenderFrame = true;
			}
		}

		protected override void OnDestroy()
		{
			if( EntitySystemWorld.Instance.IsEditor() && !World.Instance.IsSetDeleted )
			{
				if( Owner != null )
					Owner.updateCurveOnRenderFrame = true;
			}

			base.OnDestroy();
		}

		/// <summary>
		/// The Owner of this curve point.
		/// </summary>
		[Description( "The owner curve." )]
		public MapCurve Owner
		{
			get { return owner; }
			set
			{
				// A curve is its own owner, and reassigning would remove it from its own point
				// list.
				if( this is MapCurve )
					return;

				if( owner != null )
					owner.RemovePointInternal( this );

				owner = value;

				if( owner != null )
					owner.AddPointInternal( this );
			}
		}

		/// <summary>
		/// The time on curve of this point.
		/// </summary>
		[Description( "The time on curve of this point." )]
		public float Time
		{
			get { return time; }
			set
			{
				// When the owner's AutomaticTimeStep is nonzero, the rebuild reassigns times by
				// list order and overwrites the value set here.
				time = value;
				if( Owner != null )
					Owner.UpdateCache();
			}
		}

		protected override void OnSetTransform( ref Vec3 pos, ref Quat rot, ref Vec3 scl )
		{
			base.OnSetTransform( ref pos, ref rot, ref scl );

			if( Owner != null )
				Owner.UpdateCache();
		}

		protected override void OnRelatedEntityDelete( Entity entity )
		{
			base.OnRelatedEntityDelete( entity );

			// Deleting the owning curve deletes its points too.
			if( entity == Owner )
				SetDeleted();
		}
	}
}
