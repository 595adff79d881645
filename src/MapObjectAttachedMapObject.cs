/*
 * Ties another map object to the owner as a child that follows this attachment. On a client-only
 * world where both types are network-synchronized, Attach looks up the existing child by the
 * network UIN that the owner holds for this type entry. Otherwise it creates and post-creates the
 * child itself. SetOwner records the parent link, may weld a child body to the attachment's body
 * with a fixed joint, and notifies the child. RemoveOwner undoes these steps and deletes the child
 * unless DetachOnOwnerDestroy is set. The transform and visibility overrides copy the attachment's
 * state onto the child.
 */
using System;
using Engine.Renderer;
using Engine.MathEx;
using Engine.Utils;
using Engine.PhysicsSystem;
using Engine.EntitySystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents a map object atteched object in a map object.
	/// </summary>
	public sealed class MapObjectAttachedMapObject : MapObjectAttachedObject
	{
		MapObject mapObject;
		Body childBody;
		bool detachOnOwnerDestroy;

		public MapObjectAttachedMapObject()
		{
		}

		internal MapObjectAttachedMapObject( bool skipRegistration )
			: base( skipRegistration )
		{
		}

		internal override void Attach( MapObjectTypeAttachedObject typeAttachedObject, MapGeometry.TextBlockFilter context, MapObject owner )
		{
			base.Attach( typeAttachedObject, context, owner );

			MapObjectTypeAttachedMapObject type = (MapObjectTypeAttachedMapObject)typeAttachedObject;

			bool netTypeSync = EntitySystemWorld.Instance.IsClientOnly() && owner.Type.NetworkType == EntityNetworkTypes.Synchronized && type.Type.NetworkType == EntityNetworkTypes.Synchronized;

			if( netTypeSync )
			{
				// The position of this type entry in the owner type's attached-object list selects
				// the matching UIN in typeAttachedObjectsNetworkUIN.
				int mapObjectNetUINIndex = Array.IndexOf( owner.Type.AttachedObjects, typeAttachedObject );
				uint entityNetworkUIN = owner.typeAttachedObjectsNetworkUIN[ mapObjectNetUINIndex ];
				mapObject = (MapObject)Entities.Instance.GetByNetworkUIN( entityNetworkUIN );
			}
			else
				mapObject = (MapObject)Entities.Instance.Create( type.Type, Map.Instance );

			mapObject.Position = owner.Position;
			// The child is not saved with the map and cannot be picked in the editor, because it
			// exists only through this attachment.
			mapObject.AllowSave = false;
			mapObject.EditorSelectable = false;

			// A synchronized child already exists, so only a locally created child is post-created
			// here.
			if( !netTypeSync )
				mapObject.PostCreate();

			//body
			if( !string.IsNullOrEmpty( type.ChildBody ) && mapObject.PhysicsModel != null )
				childBody = mapObject.PhysicsModel.GetBody( type.ChildBody );

			DetachOnOwnerDestroy = type.DetachOnOwnerDestroy;
		}

		public MapObject MapObject
		{
			get { return mapObject; }
			set
			{
				// After attaching, changing the child is fatal, because SetOwner has already
				// linked it.
				if( Owner != null )
					Log.Fatal( "MapObjectAttachedMapObject: set MapObject: trying to change map object after attaching." );

				mapObject = value;
			}
		}

		public Body ChildBody
		{
			get { return childBody; }
			set
			{
				if( Owner != null )
					Log.Fatal( "MapObjectAttachedMapObject: set ChildBody: trying to change child body after attaching." );

				childBody = value;
			}
		}

		public bool DetachOnOwnerDestroy
		{
			get { return detachOnOwnerDestroy; }
			set { detachOnOwnerDestroy = value; }
		}

		internal override void SetOwner( MapObject owner )
		{
			base.SetOwner( owner );

			if( mapObject == null )
				Log.Fatal( "MapObjectAttachedMapObject: OnAttach: MapObject == null." );

			// A child may have only one parent at a time.
			if( mapObject.AttachedMapObjectParent != null )
				Log.Fatal( "MapObject: Attach: Entity already attached \"{0}\" to \"{1}\".", mapObject.Name, mapObject.AttachedMapObjectParent.Name );
			mapObject.attachedMapObjectParent = Owner;

			//setup the body
			if( Body != null && ChildBody != null )
			{
				Vec3 position;
				Quat rotation;
				Vec3 scale;
				GetGlobalTransform( out position, out rotation, out scale );

				MapObject.SetTransform( ref position, ref rotation, ref scale );

				FixedJoint joint = PhysicsWorld.Instance.CreateFixedJoint( Body, ChildBody );
				joint.PushedToWorld = true;

				mapObject.attachedMapObjectParentJoint = joint;
			}

			//attached notifications
			mapObject.OnAttachToMapObject();

			if( owner.IsPostCreated )
				owner.RecalculateMapBounds();
		}

		internal override void RemoveOwner( bool skipRegistrationCheck )
		{
			if( mapObject != null )
			{
				// In the editor the child is deleted at once. Elsewhere it is marked for deletion,
				// unless DetachOnOwnerDestroy is set, in which case it stays in the world on its
				// own.
				if( !EntitySystemWorld.Instance.IsEditor() )
				{
					if( !DetachOnOwnerDestroy )
						mapObject.SetShouldDelete();
				}
				else
					mapObject.SetDeleted();

				//detach notifications
				mapObject.OnDetachFromMapObject();

				if( mapObject.attachedMapObjectParentJoint != null )
				{
					mapObject.attachedMapObjectParentJoint.Dispose();
					mapObject.attachedMapObjectParentJoint = null;
				}

				mapObject.attachedMapObjectParent = null;

				// Wakes every body of the released child so that physics acts on it again right
				// away.
				if( mapObject.PhysicsModel != null )
				{
					foreach( Engine.PhysicsSystem.Body body in mapObject.PhysicsModel.Bodies )
						body.Sleeping = false;
				}
			}

			if( !skipRegistrationCheck && Owner.IsPostCreated )
				Owner.RecalculateMapBounds();

			base.RemoveOwner( skipRegistrationCheck );
		}

		internal override void UpdateAttachedObjectsBefore()
		{
			base.UpdateAttachedObjectsBefore();

			if( mapObject != null )
			{
				Vec3 position;
				Quat rotation;
				Vec3 scale;
				// The old transform is used here, while TransformChanged uses the current one.
				GetGlobalOldTransform( out position, out rotation, out scale );

				mapObject.SetOldTransform( ref position, ref rotation, ref scale );
			}
		}

		internal override void TransformChanged()
		{
			base.TransformChanged();

			if( mapObject != null )
			{
				Vec3 position;
				Quat rotation;
				Vec3 scale;
				GetGlobalTransform( out position, out rotation, out scale );

				mapObject.SetTransform( ref position, ref rotation, ref scale );
			}
		}

		internal override void SetWorldBoundsToOverallBounds( ref Bounds bounds )
		{
			base.SetWorldBoundsToOverallBounds( ref bounds );

			// The child's bounds are added only while it is still linked to a parent and has been
			// post-created.
			if( mapObject != null && mapObject.AttachedMapObjectParent != null )
			{
				if( mapObject.IsPostCreated )
					bounds.Add( mapObject.MapBounds );
			}
		}

		internal override void UpdateVisibility()
		{
			base.UpdateVisibility();

			if( mapObject != null )
				mapObject.Visible = Owner.Visible && Visible;
		}

		internal override void NotifyBeforeRendering( Camera camera )
		{
			base.NotifyBeforeRendering( camera );

			if( mapObject != null )
			{
				Vec3 position;
				Quat rotation;
				Vec3 scale;
				GetGlobalInterpolatedTransform( out position, out rotation, out scale );

				// Old and current transforms both get the same interpolated pose, so the child
				// shows no motion of its own between them for this frame.
				mapObject.SetOldTransform( ref position, ref rotation, ref scale );

				mapObject.SetTransform( ref position, ref rotation, ref scale );
			}
		}
	}
}
