/*
 * Base for objects hung on a map object, such as particles, trails and sounds, that work out where
 * they sit and when they expire. Attach copies the settings of a type entry and looks up a named
 * physics body, and the owner then drives the object through the internal virtual hooks, which
 * subclasses override. The world transform comes from the first available of body, bone slot,
 * owner or identity, and the stored offsets are then applied on top, in current, previous-tick or
 * interpolated form. A nonzero RemainingTime registers one owner timer, Tick counts it down and
 * DestroyByTimeReceived reports when it has run out.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.FileSystem;
using Engine.MathEx;
using Engine.EntitySystem;
using Engine.PhysicsSystem;
using Engine.Renderer;
using Engine.SoundSystem;
using Engine.UISystem;
using Engine.Utils;

namespace Engine.MapSystem
{
	/// <summary>
	/// An abstract class for all attached objects that are attached to the owner of the Map object.
	/// </summary>

	public abstract class MapObjectAttachedObject
	{
		MapObject mapObject;
		string alias = "";
		MapObjectTypeAttachedObject typeObject;

		Body body;
		Vec3 positionOffset = Vec3.Zero;
		Quat rotationOffset = Quat.Identity;
		Vec3 scaleOffset = new Vec3( 1, 1, 1 );
		/// <summary>
		/// Tells whether any offset differs from zero position, identity rotation and unit scale,
		/// so the transform methods can skip the offset math when none does. It starts true, so
		/// until UpdateOffsetFixedUp runs, the math is done with the identity offsets and leaves
		/// the transform as it is.
		/// </summary>
		bool offsetFixedUp = true;

		MapObjectAttachedMesh.MeshBoneSlot boneSlot;

		bool visible = true;

		/// <summary>
		/// Seconds left before the object asks to be destroyed; zero means no limit.
		/// remainingTimeTimer records that an owner timer was added for it, so AddTimer and
		/// RemoveTimer stay paired, and remainingTimeElapsed is set by Tick and read by
		/// DestroyByTimeReceived.
		/// </summary>
		float remainingTime;
		bool remainingTimeTimer;
		bool remainingTimeElapsed;

		/// <summary>
		/// Lets NotifyBeforeRendering try the type's bone slot name only on its first call.
		/// </summary>
		bool findBone = true;

		bool useOwnerScale = true;

		/// <summary>
		/// Bone slot transform cached by UpdateAttachedObjectsBefore, or when BoneSlot is set, for
		/// GetGlobalOldTransform to read.
		/// </summary>
		Vec3 oldBoneSlotPosition;
		Quat oldBoneSlotRotation;
		Vec3 oldBoneSlotScale;

		//

		public MapObjectAttachedObject() { }
		internal MapObjectAttachedObject( bool isMapObjectSlave ) { }

		/////////////////////////////////////////////////
		/// INTERNAL DEPENDENCE METHODS
		/// 
		/// 

		//INITIALIZATION AND FINALIZE

		internal virtual void Attach( MapObjectTypeAttachedObject type, MapGeometry.TextBlockFilter map, MapObject owner )
		{
			typeObject = type;
			mapObject = owner;
			alias = type.Alias;

			//set body
			if( !string.IsNullOrEmpty( type.Body ) )
			{
				// A missing physics model or body is only logged; the object then falls back to
				// the bone slot or owner transform.
				if( owner.PhysicsModel != null )
				{
					body = Owner.PhysicsModel.GetBody( type.Body );
					if( body == null )
						Log.Info( "MapObject: Attach: Body not exist \"{0}\" ({1})", type.Body, owner.Name );
				}
				else
					Log.Info( "MapObject: Attach: Body not exist \"{0}\" ({1})", type.Body, owner.Name );
			}

			//set offset
			positionOffset = type.Position;
			rotationOffset = type.Rotation;
			scaleOffset = type.Scale;
			// Must follow the three assignments above, which write the fields directly and so
			// bypass the setters that would otherwise refresh the flag.
			UpdateOffsetFixedUp();

			//set visibility
			Visible = type.Visible;
		}

		/// <summary>
		/// Gets the <see cref="TypeObject"/> property set in the map object type.
		/// </summary>
		public MapObjectTypeAttachedObject TypeObject
		{
			get { return typeObject; }
		}

		public string Alias
		{
			get { return alias; }
			set { alias = value; }
		}

		/// <summary>
		/// Gets the Map object.
		/// </summary>
		public MapObject Owner
		{
			get { return mapObject; }
		}

		[Browsable( false )
		]
		public bool UseOwnerScale
		{
			get { return useOwnerScale; }
			set { useOwnerScale = value; }
		}

		/// <summary>
		/// Each offset setter refreshes the skip flag and, once an owner is set, calls
		/// TransformChanged so subclasses can move their scene nodes or sound channels.
		/// </summary>
		public Vec3 PositionOffset
		{
			get { return positionOffset; }
			set
			{
				positionOffset = value;
				UpdateOffsetFixedUp();
				if( mapObject != null )
					TransformChanged();
			}
		}

		[DefaultValue( typeof ( Quat ), "0 0 0" )
		]
		public Quat RotationOffset
		{
			get { return rotationOffset; }
			set
			{
				rotationOffset = value;
				UpdateOffsetFixedUp();
				if( mapObject != null )
					TransformChanged();
			}
		}

		public Vec3 ScaleOffset
		{
			get { return scaleOffset; }
			set
			{
				scaleOffset = value;
				UpdateOffsetFixedUp();
				if( mapObject != null )
					TransformChanged();
			}
		}

		void UpdateOffsetFixedUp()
		{
			offsetFixedUp = positionOffset != Vec3.Zero || rotationOffset != Quat.Identity || scaleOffset != new Vec3( 1, 1, 1 );
		}

		/// <summary>
		/// Gets or sets the body of the object.
		/// </summary>
		public Body Body
		{
			get { return body; }
			set { body = value; }
		}

		/// <summary>
		/// Gets or sets a slot of the skeleton bone.
		/// </summary>
		public MapObjectAttachedMesh.MeshBoneSlot BoneSlot
		{
			get { return boneSlot; }
			set
			{
				if( boneSlot == value )
					return;

				boneSlot = value;

				// A slot whose Owner is this object is dropped, leaving no slot. Seeding the old
				// transform below gives GetGlobalOldTransform a value before the first
				// UpdateAttachedObjectsBefore.
				if( boneSlot != null && boneSlot.Owner == this )
					boneSlot = null;
				if( boneSlot != null )
					boneSlot.GetGlobalTransform( out oldBoneSlotPosition, out oldBoneSlotRotation, out oldBoneSlotScale );
			}
		}

		public void SetBoneSlot( string boneSlotName )
		{
			// Needs an owner, since the lookup goes through mapObject.
			BoneSlot = mapObject.GetBoneSlotFromAttachedMeshes( boneSlotName );
		}

		public bool Visible
		{
			get { return visible; }
			set
			{
				if( visible == value )
					return;
				visible = value;

				if( mapObject != null )
					UpdateVisibility();
			}
		}

		public float RemainingTime
		{
			get { return remainingTime; }
			set
			{
				remainingTime = value;
				// The timer is added here only when an owner exists; otherwise SetOwner adds it
				// later. The flag stops repeated sets from adding a second timer, and setting zero
				// does not remove it.
				if( ( remainingTime != 0 ) && ( mapObject != null ) && !remainingTimeTimer )
				{
					mapObject.AddTimer();
					remainingTimeTimer = true;
				}
			}
		}

		/// <summary>
		/// Subclasses add their own destruction conditions and fall back to this flag.
		/// </summary>
		internal virtual bool DestroyByTimeReceived()
		{
			return remainingTimeElapsed;
		}

		/// <summary>
		/// A body wins over a bone slot, which wins over the owner. A body always reports unit
		/// scale, while bone slot and owner scales are used only when UseOwnerScale is true.
		/// </summary>
		public void GetGlobalTransform( out Vec3 pos, out Quat rot, out Vec3 scl )
		{
			if( body != null )
			{
				pos = body.Position;
				rot = body.Rotation;
				scl = new Vec3( 1, 1, 1 );
			}
			else if( boneSlot != null )
			{
				boneSlot.GetGlobalTransform( out pos, out rot, out scl );
				if( !useOwnerScale )
					scl = new Vec3( 1, 1, 1 );
			}
			else if( mapObject != null )
			{
				pos = mapObject.Position;
				rot = mapObject.Rotation;
				scl = useOwnerScale ? mapObject.Scale : new Vec3( 1, 1, 1 );
			}
			else
			{
				pos = Vec3.Zero;
				rot = Quat.Identity;
				scl = new Vec3( 1, 1, 1 );
			}

			// The position offset is scaled, then rotated by the base rotation and added; rotation
			// is post-multiplied and scale multiplied per component. Example: base position
			// (10,0,0), identity rotation, scale (2,2,2) and offset (1,0,0) give p = (2,0,0) and a
			// position of (12,0,0).
			if( offsetFixedUp )
			{
				Vec3 p;
				Vec3.Multiply( ref positionOffset, ref scl, out p );
				Vec3 posOffsetRotated;
				Quat.Multiply( ref rot, ref p, out posOffsetRotated );
				Vec3.Add( ref pos, ref posOffsetRotated, out pos );
				rot = rot * rotationOffset;
				scl = scl * scaleOffset;
			}
		}

		/// <summary>
		/// Same rules as GetGlobalTransform but with previous-tick values: the Old properties of
		/// body and owner, and for a bone slot the cache refreshed in UpdateAttachedObjectsBefore.
		/// </summary>
		public void GetGlobalOldTransform( out Vec3 pos, out Quat rot, out Vec3 scl )
		{
			if( body != null )
			{
				pos = body.OldPosition;
				rot = body.OldRotation;
				scl = new Vec3( 1, 1, 1 );
			}
			else if( boneSlot != null )
			{
				pos = oldBoneSlotPosition;
				rot = oldBoneSlotRotation;
				scl = useOwnerScale ? oldBoneSlotScale : new Vec3( 1, 1, 1 );

			}
			else if( mapObject != null )
			{
				pos = mapObject.OldPosition;
				rot = mapObject.OldRotation;
				scl = useOwnerScale ? mapObject.OldScale : new Vec3( 1, 1, 1 );
			}
			else
			{
				pos = Vec3.Zero;
				rot = Quat.Identity;
				scl = new Vec3( 1, 1, 1 );
			}

			if( offsetFixedUp )
			{
				Vec3 p;
				Vec3.Multiply( ref positionOffset, ref scl, out p );
				Vec3 posOffsetRotated;
				Quat.Multiply( ref rot, ref p, out posOffsetRotated );
				Vec3.Add( ref pos, ref posOffsetRotated, out pos );
				rot = rot * rotationOffset;
				scl = scl * scaleOffset;
			}

		}

		public void GetGlobalInterpolatedTransform( out Vec3 pos, out Quat rot, out Vec3 scl )
		{
			if( body != null )
			{
				// The coefficient is the fraction of a game tick elapsed since the owner's last
				// tick: at 30 game FPS and 0.01 s after the tick it is 0.3, and the body transform
				// is interpolated that far. Negative values clamp to 0, and at 1 or more the
				// current body transform is used as is. This branch reads mapObject, so it needs
				// an owner.
				float renderTime = RendererWorld.Instance.FrameRenderTime;

				float coefficient = ( renderTime - mapObject.LastTickTime ) * EntitySystemWorld.Instance.GameFPS;
				if( coefficient < 0 )
					coefficient = 0;

				if( coefficient < 1 )
					body.GetInterpolatedTransform( coefficient, out pos, out rot );
				else
				{
					pos = body.Position;
					rot = body.Rotation;
				}

				scl = new Vec3( 1, 1, 1 );
			}
			else if( boneSlot != null )
			{
				// A bone slot is not interpolated here; its current transform is used.
				Vec3 _pos;
				Quat _rot;
				Vec3 _scl;
				boneSlot.GetGlobalTransform( out _pos, out _rot, out _scl );
				pos = _pos;
				rot = _rot;
				scl = useOwnerScale ? _scl : new Vec3( 1, 1, 1 );
			}
			else if( mapObject != null )
			{
				mapObject.GetInterpolatedTransform( out pos, out rot, out scl );
				if( !useOwnerScale )
					scl = new Vec3( 1, 1, 1 );
			}
			else
			{
				pos = Vec3.Zero;
				rot = Quat.Identity;
				scl = new Vec3( 1, 1, 1 );
			}

			if( offsetFixedUp )
			{
				Vec3 p;
				Vec3.Multiply( ref positionOffset, ref scl, out p );
				Vec3 posOffsetRotated;
				Quat.Multiply( ref rot, ref p, out posOffsetRotated );
				Vec3.Add( ref pos, ref posOffsetRotated, out pos );
				rot = rot * rotationOffset;
				scl = scl * scaleOffset;
			}
		}

		public Box GetBox()
		{
			Vec3 pos;
			Quat rot;
			Vec3 scl;
			GetGlobalTransform( out pos, out rot, out scl );

			// Half extents are half the scale, so scale (2,2,2) gives a box with extents (1,1,1)
			// around pos, turned by rot.
			return new Box( pos, scl * .5f, rot.ToMat3() );
		}

		internal virtual void SetOwner( MapObject mapObj )
		{
			mapObject = mapObj;
			// A bone slot must belong to a mesh on this same map object; a mismatch is logged as
			// fatal.
			if( boneSlot != null && boneSlot.Owner.mapObject != mapObj )
				Log.Fatal( "MapObjectAttachedObject: set BoneSlot: MapObject for this object is not equal to MapObject for bone slot." );
			// Adds the timer that the RemainingTime setter could not add while there was no owner.
			if( ( remainingTime != 0 ) && !remainingTimeTimer )
			{
				mapObj.AddTimer();
				remainingTimeTimer = true;
			}
		}

		internal void SetBoneSlotAccordingToReferencedType()
		{
			if( typeObject != null )
			{
				if( !string.IsNullOrEmpty( typeObject.BoneSlot ) )
					SetBoneSlot( typeObject.BoneSlot );
			}
		}

		internal virtual void RemoveOwner( bool removeQuickly )
		{
			// If the owner is already marked deleted its timer is left alone, but the flag is
			// still cleared so a later SetOwner can add one again.
			if( remainingTimeTimer )
			{
				if( !mapObject.IsSetDeleted )
					mapObject.RemoveTimer();

				remainingTimeTimer = false;
			}
		}

		internal virtual void UpdateAttachedObjectsBefore()
		{
			// The cache is refreshed only while owner and object are both visible, so after
			// hiding, GetGlobalOldTransform keeps the last visible bone pose.
			if( boneSlot != null && mapObject.Visible && Visible )
			{
				boneSlot.GetGlobalTransform( out oldBoneSlotPosition, out oldBoneSlotRotation, out oldBoneSlotScale );
			}
		}

		internal virtual void UpdatePosition() { }
		/// <summary>
		/// Empty hooks for subclasses; the offset setters call TransformChanged once an owner is
		/// set.
		/// </summary>
		internal virtual void TransformChanged() { }
		internal virtual void SetWorldBoundsToOverallBounds( ref Bounds bounds ) { }

		internal virtual void Tick()
		{
			//remaining timer
			if( remainingTime != 0 )
			{
				// Counts down by the entity tick length, and once at or below zero the elapsed
				// flag stays set while the value keeps falling. Example: 0.5 s at 0.25 s per tick
				// elapses on the second tick.
				remainingTime -= EntitySystem.Entity.TickDelta;
				if( remainingTime <= 0 )
					remainingTimeElapsed = true;
			}
		}

		internal virtual void _PerformPhysicsInteraction() { }

		internal virtual void NotifyBeforeRendering( Camera camera )
		{
			// Resolves the type's bone slot name on the first render if no slot was set by then;
			// findBone is cleared after this call whether or not a slot was found.
			if( findBone && typeObject != null && !string.IsNullOrEmpty( typeObject.BoneSlot ) && boneSlot == null )
				SetBoneSlot( typeObject.BoneSlot );
			findBone = false;
		}


		internal virtual void UpdateVisibility() { }
		internal virtual void Spawn() { }
		internal virtual void Kill() { }
		internal virtual void Despawn() { }
		internal virtual void BeforeAttachedObjectDelete() { }

		internal virtual void ProcessLightingAndShadows(
			List<StaticLightingManager.CalculationInputMesh> inputMeshes,
			List<StaticLightingManager.CalculationInputMeshObject> inputMeshObjects,
			List<string> notCalculatingLightingAttachedObjectMessages ) { }

		internal virtual void ApplyStaticLightingAndShadows(
			List<StaticLightingManager.CalculationOutputMeshObject> outputMeshObjects ) { }

		internal virtual void _OnEditorStaticLightingEnableChange() { }

		internal virtual void OnEditorBeginTransformModifying() { }
		internal virtual void OnEditorCommitTransformModifying() { }
		internal virtual void OnEditorCancelTransformModifying() { }

		internal virtual void BehaviorDllReload() { }
		internal virtual bool IsDecorationNeedRendering() { return false; }

		///////////////////////////////////////////
		internal virtual bool NeedSaveToMap() { return false; }
		internal virtual void OnSave( TextBlock block ) { }
	}
}
