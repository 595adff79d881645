/*
 * Keeps a map object's position, rotation and scale, plus the previous-tick copies that rendering
 * blends from, and pushes each transform change to the physics model, the attached objects, the
 * map bounds and the map's spatial index. Before post-create the setters only store values. After
 * OnPostCreate sets __postCreated, changes go through OnSetTransform, which snapshots the old
 * transform once per tick, notifies attached objects, recomputes bounds and raises
 * TransformChange. Attached objects live in a pooled array. Those the type declares are built
 * during post-create, using per-object settings that OnLoad read and, on clients, network UINs the
 * server sent. Each tick pulls the transform back from moving physics bodies and ticks the
 * attached objects; the rest of the class supports editor layers, picking and selection outlines.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing.Design;
using System.Reflection;
using Engine;
using Engine.MathEx;
using Engine.EntitySystem;
using Engine.PhysicsSystem;
using Engine.Renderer;
using Engine.Utils;

#endregion

namespace Engine.MapSystem
{
	public class MapObject : MapGeneralObject, _ISceneObject
	{
		/// <summary>
		/// One allocator shared by every instance; attachedObjects starts as its ZeroArray, and
		/// AddElement/RemoveElementAt replace the array through the ref parameter rather than
		/// resizing it in place.
		/// </summary>
		static ArrayAllocator<MapObjectAttachedObject> attachedObjectsAllocator = new ArrayAllocator<MapObjectAttachedObject>( 32, true, 16 );

		//network messages
		enum NetworkMessages
		{
			/// <summary>
			/// Carries (network UIN, type attached object index) pairs, written by
			/// Server_SendAttachedMapObjectsInfoToClients and read by
			/// Client_ReceiveAttachedMapObjectsInfo.
			/// </summary>
			AttachedMapObjectsInfoToClient,//server->client
		}

		////

		[FieldSerialize( "position" )]
		Vec3 position;

		[DefaultValue( typeof( Quat ), "0 0 0 1" )]
		[FieldSerialize( "rotation" )]
		Quat rotation = Quat.Identity;

		[DefaultValue( typeof( Vec3 ), "1 1 1" )]
		[FieldSerialize( "scale" )]
		Vec3 scale = new Vec3( 1, 1, 1 );

		/// <summary>
		/// Transform as it stood at the start of the current tick; the GetInterpolated methods
		/// blend from these values toward the current ones.
		/// </summary>
		Vec3 oldPosition;
		Quat oldRotation = Quat.Identity;
		Vec3 oldScale = new Vec3( 1, 1, 1 );

		[DefaultValue( true )]
		[FieldSerialize( "visible" )]
		bool visible = true;

		/// <summary>
		/// Starts as the allocator's empty array rather than null, so every foreach over it works
		/// before anything is attached.
		/// </summary>
		MapObjectAttachedObject[] attachedObjects = attachedObjectsAllocator.ZeroArray;

		/// <summary>
		/// World-space bounds of the physics model widened by each attached object;
		/// InternalCalculateMapBounds leaves it untouched until post-create.
		/// </summary>
		Bounds mapBounds;
		/// <summary>
		/// Tick time of the last old-transform snapshot; comparing it with
		/// Entities.Instance.TickTime limits the snapshot to once per tick.
		/// </summary>
		float lastTickTime;

		PhysicsModel physicsModel;
		/// <summary>
		/// Set by _SetEditorForcePhysicsModel. While true, LoadPhysicsModel, CreatePhysicsModel and
		/// DestroyPhysicsModel refuse to replace the model, the transform setters do not move its
		/// bodies, and OnDestroy does not dispose it.
		/// </summary>
		bool physicsModelDynamic;

		/// <summary>
		/// Selects the setter path: false means assignments only store fields, true means they move
		/// physics and go through OnSetTransform.
		/// </summary>
		bool __postCreated;
		/// <summary>
		/// True from just before NodeAddedCall until OnDestroy; NodeChangedCall and NodeRemovedCall
		/// are only made while it is set.
		/// </summary>
		bool __mapRegistered;

		/// <summary>
		/// Tracks whether the model is currently pushed into the physics world, so PushToWorld and
		/// PopFromWorld stay paired.
		/// </summary>
		bool physicsModelInWorld;

		/// <summary>
		/// Makes CreateDieObjects run at most once per object.
		/// </summary>
		bool diePerformed;

		/// <summary>
		/// Set when this object sits in another object's attached list; OnDestroy uses it to remove
		/// itself from that parent.
		/// </summary>
		internal MapObject attachedMapObjectParent;
		internal Joint attachedMapObjectParentJoint;

		/// <summary>
		/// Settings read by OnLoad, indexed like Type.AttachedObjects;
		/// InternalCreateAttachedTypeObjects uses them and then drops the array.
		/// </summary>
		MapGeometry.TextBlockFilter[] typeAttachedObjectsFromMap;

		static MapObjectAttachedMesh.MeshBoneSlot[] emptyMeshBoneSlotsArray = new MapObjectAttachedMesh.MeshBoneSlot[ 0 ];
		/// <summary>
		/// Stays null until bone slots are registered; both bone-slot accessors handle null by
		/// returning empty or null.
		/// </summary>
		internal Dictionary<string, MapObjectAttachedMesh.MeshBoneSlot> attachedMeshesBoneSlots;

		////

		Map.FilterGroups filterGroups;

		/// <summary>
		/// Each selectable post-created object adds one to its layer's mapObjectCount, so every
		/// change of layer or selectability must move that count with it.
		/// </summary>
		Map.EditorLayer editorLayer;

		/// <summary>
		/// True between a begin and a commit or cancel; the Do... wrappers check it so each call
		/// happens only once per session.
		/// </summary>
		internal bool editorTransformModifying;

		[FieldSerialize( "editorAlignmentMethod" )]
		[DefaultValue( EditorAlignmentMethods.None )]
		EditorAlignmentMethods editorAlignmentMethod = EditorAlignmentMethods.None;

		/// <summary>
		/// Its Groups value is rebuilt by the FilterGroups setter.
		/// </summary>
		_SceneObjectData sceneData = new _SceneObjectData( _SceneObjectGroups.MapObject );

		//Client->Server
		internal uint[] typeAttachedObjectsNetworkUIN;

		////

		[TypeField]
		MapObjectType type;

		TransformChangeDelegate transformChange;
		public delegate void TransformChangeDelegate( MapObject entity );

		RenderDelegate render;
		public delegate void RenderDelegate( MapObject entity, Camera camera );

		IsAllowToCreateDieObjectDelegate isAllowToCreateDieObject;
		/// <summary>
		/// allow is passed by reference so each handler can change the caller's decision before it
		/// is read.
		/// </summary>
		public delegate void IsAllowToCreateDieObjectDelegate( MapObject owner, MapObjectCreateObject createObject, ref bool allow );

		/// <summary>
		/// A plain public delegate field, raised by OnDieObjectCreate, rather than a field behind
		/// event accessors like the others.
		/// </summary>
		public DieObjectCreateDelegate DieObjectCreate;
		public delegate void DieObjectCreateDelegate( MapObject owner, MapObjectCreateObject createObject, object objectCreated );

		AttachDetachDelegate attach;
		AttachDetachDelegate detach;
		public delegate void AttachDetachDelegate( MapObject entity, MapObjectAttachedObject attachedObject );

		AttachDetachToMapObjectDelegate attachToMapObject;
		AttachDetachToMapObjectDelegate detachFromMapObject;
		public delegate void AttachDetachToMapObjectDelegate( MapObject entity );

		VisibleChangeDelegate visibleChange;
		public delegate void VisibleChangeDelegate( MapObject entity );

		//

		public enum EditorAlignmentMethods
		{
			/// <summary>
			/// Only stored and serialized in this class; nothing here branches on the chosen
			/// method.
			/// </summary>
			None,
			ByBounds,
			ByBoundsWithRotation,
			ByCenter,
		}

		//

		static List<Vec3> tempList0 = new List<Vec3>();
		/// <summary>
		/// Scratch buffers for mesh vertices (tempList0) and triangle indices (tempList1) in the
		/// two editor selection methods; being static, every instance shares them.
		/// </summary>
		static List<int> tempList1 = new List<int>();

		//

		public MapObject()
		{
			// New objects start in the root layer; OnPostCreate may replace it from a saved
			// "editorLayer" attribute, and OnSave writes that attribute only for non-root layers.
			editorLayer = Map.Instance.RootEditorLayer;
		}

		public MapObjectType Type
		{
			get { return type; }
		}

		/// <summary>
		/// Child n of "typeAttachedObjects" pairs with Type.AttachedObjects[n] purely by position;
		/// extra children are ignored and missing ones leave that slot null. A filter that rejects
		/// its block makes the whole load return false.
		/// </summary>
		protected override bool OnLoad( TextBlock block )
		{
			if( !base.OnLoad( block ) )
				return false;

			//type attached objects
			TextBlock tao = block.FindChild( "typeAttachedObjects" );
			if( tao != null )
			{
				// Sized by the type's list, not by the number of saved children, so indexes line
				// up when objects are created later.
				typeAttachedObjectsFromMap = new MapGeometry.TextBlockFilter[ Type.AttachedObjects.Length ];

				for( int n = 0; n < typeAttachedObjectsFromMap.Length; n++ )
				{
					MapObjectTypeAttachedObject typeObject = Type.AttachedObjects[ n ];
					TextBlock typeBlock = null;
					if( n < tao.Children.Count )
						typeBlock = tao.Children[ n ];

					if( typeBlock != null )
					{
						MapGeometry.TextBlockFilter value = null;
						// Type entries without a property value constructor keep a null slot, and
						// their saved block is skipped.
						ConstructorInfo ctor = typeObject.ClassItem.propertyValueConstructor;
						if( ctor != null )
							value = (MapGeometry.TextBlockFilter)ctor.Invoke( null );

						if( value != null )
						{
							typeAttachedObjectsFromMap[ n ] = value;

							if( !value.Accept( typeBlock ) )
								return false;
						}
					}
				}
			}

			return true;
		}

		protected override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			if( editorLayer != Map.Instance.RootEditorLayer )
				block.SetAttribute( "editorLayer", editorLayer.GetFullPath() );

			//type attachedObject
			bool saveTypeAttachedObjectsToMap = false;
			// The section is written only if some type object needs saving, but then every entry
			// of Type.AttachedObjects gets an item (empty for a part not created here) so the
			// positions line up with Type.AttachedObjects on load.
			foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
			{
				// Only objects created from the type are checked, and NeedSaveToMap decides
				// whether they carry anything worth writing.
				if( attachedObject.TypeObject != null && attachedObject.NeedSaveToMap() )
				{
					saveTypeAttachedObjectsToMap = true;
					break;
				}
			}
			if( saveTypeAttachedObjectsToMap )
			{
				TextBlock tao = block.AddChild( "typeAttachedObjects" );

				foreach( MapObjectTypeAttachedObject typeObject in Type.AttachedObjects )
				{
					TextBlock itemBlock = tao.AddChild( "item" );
					foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
					{
						// If several attached objects share one type entry, they all write into
						// the same item block.
						if( attachedObject.TypeObject == typeObject )
							attachedObject.OnSave( itemBlock );
					}
				}
			}

			//physics
			if( EntitySystemWorld.Instance.SerializationMode == SerializationModes.World )
			{
				// Physics state is written only for models built from a declaration, matching the
				// restore in OnPostCreate.
				if( physicsModel != null && physicsModel.ModelDeclaration != null )
					physicsModel.SaveWorldSerialization( block );
			}
		}

		[LogicSystemBrowsable( true )]
		[DefaultValue( typeof( Vec3 ), "0 0 0" )]
		[Description( "The object position." )]
		public Vec3 Position
		{
			get { return position; }
			set
			{
				// Assigning an equal value does nothing: no physics move, no event, no editor
				// old-value update.
				if( position == value )
					return;

				// The position field is not assigned here; OnSetTransform does it after the
				// physics bodies have moved.
				if( __postCreated )
				{
					if( physicsModel != null && !physicsModelDynamic )
					{
						// A model with joints or motors is taken out of the world before its
						// bodies move and pushed back afterwards; a model without them stays in
						// the world while its bodies are repositioned.
						bool exists = physicsModel.Joints.Length != 0 || physicsModel.Motors.Length != 0;

						if( physicsModelInWorld )
						{
							if( exists )
							{
								physicsModel.PopFromWorld();
								physicsModelInWorld = false;
							}
						}

						// With a declaration, the whole model is reset relative to it using the
						// new position and current rotation; without one, every body is placed
						// directly at the object position.
						PhysicsModel model = physicsModel.ModelDeclaration;
						if( model != null )
						{
							physicsModel.ResetTransformFromModelDeclaration( ref value, ref rotation );
						}
						else
						{
							foreach( Body body in physicsModel.Bodies )
							{
								body.Position = value;
							}
						}

						// Also pushes a model that was never in the world, so the first transform
						// change after creating an empty model puts it there.
						if( !physicsModelInWorld )
						{
							physicsModel.PushToWorld();
							physicsModelInWorld = true;
						}
					}

					OnSetTransform( ref value, ref rotation, ref scale );
				}
				else
				{
					// Old and current are set together so the first rendered frames do not blend
					// from a stale value.
					position = value;
					oldPosition = position;
				}

				// In the editor the old value equals the new one, so moved objects snap instead of
				// interpolating, and the OldPosition setter refreshes the attached objects.
				if( EntitySystemWorld.Instance.IsEditor() )
					OldPosition = Position;
			}
		}

		[DefaultValue( typeof( Quat ), "0 0 0" )]
		[LogicSystemBrowsable( true )]
		[Description( "The object rotation." )]
		public Quat Rotation
		{
			get { return rotation; }
			set
			{
				if( rotation == value )
					return;

				if( __postCreated )
				{
					if( physicsModel != null && !physicsModelDynamic )
					{
						// Same pop-move-push sequence as the Position setter, with the new
						// rotation and the current position.
						bool exists = physicsModel.Joints.Length != 0 || physicsModel.Motors.Length != 0;

						if( physicsModelInWorld )
						{
							if( exists )
							{
								physicsModel.PopFromWorld();
								physicsModelInWorld = false;
							}
						}

						PhysicsModel model = physicsModel.ModelDeclaration;
						if( model != null )
						{
							physicsModel.ResetTransformFromModelDeclaration( ref position, ref value );
						}
						else
						{
							foreach( Body body in physicsModel.Bodies )
							{
								body.Rotation = value;
							}
						}

						if( !physicsModelInWorld )
						{
							physicsModel.PushToWorld();
							physicsModelInWorld = true;
						}
					}

					OnSetTransform( ref position, ref value, ref scale );
				}
				else
				{
					rotation = value;
					oldRotation = rotation;
				}

				if( EntitySystemWorld.Instance.IsEditor() )
					OldRotation = Rotation;
			}
		}

		[DefaultValue( typeof( Vec3 ), "1 1 1" )]
		[LogicSystemBrowsable( true )]
		[Description( "The object scale." )]
		public Vec3 Scale
		{
			get { return scale; }
			set
			{
				if( scale == value )
					return;

				string error;
				// Resetting to (1,1,1) is always accepted; any other scale is silently dropped
				// when IsAllowToChangeScale refuses, and the reason string is discarded.
				if( value != new Vec3( 1, 1, 1 ) && !IsAllowToChangeScale( out error ) )
					return;


				// Scale does not reach the physics model; only OnSetTransform and the attached
				// objects see it.
				if( __postCreated )
					OnSetTransform( ref position, ref rotation, ref value );
				else
				{
					scale = value;
					oldScale = scale;
				}

				if( EntitySystemWorld.Instance.IsEditor() )
					OldScale = Scale;
			}
		}

		public void SetTransform( Vec3 pos, Quat rot, Vec3 scl )
		{
			SetTransform( ref pos, ref rot, ref scl );
		}

		/// <summary>
		/// Applies all three values in one pass, so the physics move, the bounds update and the
		/// TransformChange event each happen once instead of three times.
		/// </summary>
		internal void SetTransform( ref Vec3 pos, ref Quat rot, ref Vec3 scl )
		{
			if( __postCreated )
			{
				if( physicsModel != null && !physicsModelDynamic )
				{
					bool exists = physicsModel.Joints.Length != 0 || physicsModel.Motors.Length != 0;

					if( physicsModelInWorld )
					{
						if( exists )
						{
							physicsModel.PopFromWorld();
							physicsModelInWorld = false;
						}
					}

					PhysicsModel model = physicsModel.ModelDeclaration;
					if( model != null )
					{
						physicsModel.ResetTransformFromModelDeclaration( ref pos, ref rot );
					}
					else
					{
						foreach( Body body in physicsModel.Bodies )
						{
							body.Position = pos;
							body.Rotation = rot;
						}
					}

					if( !physicsModelInWorld )
					{
						physicsModel.PushToWorld();
						physicsModelInWorld = true;
					}
				}

				OnSetTransform( ref pos, ref rot, ref scl );
			}
			else
			{
				position = pos;
				rotation = rot;
				scale = scl;
			}

			// Before post-create, stored values also become the old ones, as in the single-value
			// setters.
			if( !__postCreated )
			{
				oldPosition = position;
				oldRotation = rotation;
				oldScale = scale;
			}

			if( EntitySystemWorld.Instance.IsEditor() )
			{
				OldPosition = Position;
				OldRotation = Rotation;
				OldScale = Scale;
			}
		}

		[LogicSystemBrowsable( true )]
		public event TransformChangeDelegate TransformChange
		{
			add { transformChange += value; }
			remove { transformChange -= value; }
		}

		/// <summary>
		/// The snapshot comes first, so several changes within one tick all blend from the
		/// tick-start transform. Then the fields are assigned, attached objects follow, bounds are
		/// rebuilt from the new values, the map is told, and handlers run last with everything
		/// updated.
		/// </summary>
		protected virtual void OnSetTransform( ref Vec3 pos, ref Quat rot, ref Vec3 scl )
		{
			if( lastTickTime != Entities.Instance.TickTime )
				InternalUpdateLastTickTimeAndOldTransform();

			position = pos;
			rotation = rot;
			scale = scl;

			foreach( MapObjectAttachedObject o in attachedObjects )
				o.TransformChanged();

			InternalCalculateMapBounds();

			if( __mapRegistered )
				Map.Instance.NodeChangedCall( this );

			if( transformChange != null )
				transformChange( this );
		}

		[Browsable( false )]
		public Vec3 OldPosition
		{
			get { return oldPosition; }
			set
			{
				// After post-create, each attached object's "before" state is refreshed to match.
				oldPosition = value;

				if( __postCreated )
				{
					foreach( MapObjectAttachedObject attachedObject in attachedObjects )
						attachedObject.UpdateAttachedObjectsBefore();
				}
			}
		}

		[Browsable( false )]
		public Quat OldRotation
		{
			get { return oldRotation; }
			set
			{
				oldRotation = value;

				if( __postCreated )
				{
					foreach( MapObjectAttachedObject attachedObject in attachedObjects )
						attachedObject.UpdateAttachedObjectsBefore();
				}
			}
		}

		[Browsable( false )]
		public Vec3 OldScale
		{
			get { return oldScale; }
			set
			{
				oldScale = value;

				if( __postCreated )
				{
					foreach( MapObjectAttachedObject attachedObject in attachedObjects )
						attachedObject.UpdateAttachedObjectsBefore();
				}
			}
		}

		public void SetOldTransform( Vec3 pos, Quat rot, Vec3 scl )
		{
			SetOldTransform( ref pos, ref rot, ref scl );
		}

		/// <summary>
		/// Sets all three old values and refreshes attached objects once, instead of three times as
		/// the separate setters would.
		/// </summary>
		internal void SetOldTransform( ref Vec3 pos, ref Quat rot, ref Vec3 scl )
		{
			oldPosition = pos;
			oldRotation = rot;
			oldScale = scl;

			if( __postCreated )
			{
				foreach( MapObjectAttachedObject attachedObject in attachedObjects )
					attachedObject.UpdateAttachedObjectsBefore();
			}
		}

		[LogicSystemBrowsable( true )]
		public void CopyTransform( MapObject from )
		{
			OnCopyTransform( from );
		}

		/// <summary>
		/// Goes through the public setters, so a scale change may be refused. Copying the old
		/// values last overwrites the old-equals-new values the setters write in the editor, so the
		/// copy interpolates like its source.
		/// </summary>
		protected virtual void OnCopyTransform( MapObject from )
		{
			Position = from.Position;
			Rotation = from.Rotation;
			Scale = from.Scale;
			OldPosition = from.OldPosition;
			OldRotation = from.OldRotation;
			OldScale = from.OldScale;
		}

		[Browsable( false )]
		public Bounds MapBounds
		{
			get { return mapBounds; }
		}

		/// <summary>
		/// Called from OnSetTransform, OnTick, Client_OnTick and post-create; each call records the
		/// tick time so later calls in the same tick skip it.
		/// </summary>
		void InternalUpdateLastTickTimeAndOldTransform()
		{
			lastTickTime = Entities.Instance.TickTime;

			oldPosition = position;
			oldRotation = rotation;
			oldScale = scale;

			foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
				attachedObject.UpdateAttachedObjectsBefore();
		}

		/// <summary>
		/// Starts from the physics model's global bounds, or a zero-size box at Position when there
		/// is no model, then lets each attached object widen it and finally the subclass hook
		/// adjust it.
		/// </summary>
		void InternalCalculateMapBounds()
		{
			if( !__postCreated )
				return;

			if( physicsModel != null )
				physicsModel.GetGlobalBounds( ref mapBounds );
			else
				mapBounds = new Bounds( Position );

			foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
				attachedObject.SetWorldBoundsToOverallBounds( ref mapBounds );

			OnCalculateMapBounds( ref mapBounds );
		}

		/// <summary>
		/// Recomputes bounds and tells the map without changing the transform or raising
		/// TransformChange.
		/// </summary>
		public void RecalculateMapBounds()
		{
			InternalCalculateMapBounds();
			if( __mapRegistered )
				Map.Instance.NodeChangedCall( this );
		}

		protected virtual void OnCalculateMapBounds( ref Bounds bounds )
		{
		}

		public void LoadPhysicsModel( string fileName )
		{
			// Ignored while the model is supplied externally.
			if( physicsModelDynamic )
				return;

			if( physicsModel != null )
			{
				physicsModel.Dispose();
				physicsModel = null;
			}

			physicsModelInWorld = false;

			physicsModel = PhysicsWorld.Instance.LoadPhysicsModel( fileName );

			if( physicsModel == null )
			{
				// On failure physicsModel stays null, and the object simply has no physics.
				Log.Warning( "Physics Model \"{0}\" load failed.", fileName );
				return;
			}

			//validate body shapes
			foreach( Body body in physicsModel.Bodies )
			{
				foreach( Shape shape in body.Shapes )
				{
					int contactGroup = shape.ContactGroup;
					// Shapes left in contact group 0 are moved to group 2; any other group is
					// kept.
					if( contactGroup == 0 )
						shape.ContactGroup = 2;
				}
			}

			// Back-reference from the model to this object.
			physicsModel._ChildrenInternalUserData = this;

			// On an already post-created object the new model is placed at the current transform
			// and pushed at once; otherwise the SetTransform in OnPostCreate places it.
			if( IsPostCreated )
			{
				PhysicsModel model = physicsModel.ModelDeclaration;
				if( model != null )
				{
					physicsModel.ResetTransformFromModelDeclaration( ref position, ref rotation );
				}
				else
				{
					foreach( Body body in physicsModel.Bodies )
					{
						body.Position = position;
						body.Rotation = rotation;
					}
				}

				if( !physicsModelInWorld )
				{
					physicsModel.PushToWorld();
					physicsModelInWorld = true;
				}
			}
		}

		protected override void OnPostCreate( bool loaded )
		{
			base.OnPostCreate( loaded );

			//editorLayer
			if( loaded && LoadingTextBlock.IsAttributeExist( "editorLayer" ) )
			{
				string pathname = LoadingTextBlock.GetAttribute( "editorLayer" );
				editorLayer = Map.Instance.GetEditorLayerByName( pathname );
			}

			// Loading the model first lets the SetTransform below place its bodies and push it
			// into the world.
			if( !physicsModelDynamic )
			{
				if( !string.IsNullOrEmpty( Type.PhysicsModel ) )
					LoadPhysicsModel( Type.PhysicsModel );
			}

			// Set before SetTransform so that call takes the post-create path; re-setting the
			// stored values then moves physics, attached objects and bounds.
			__postCreated = true;

			//transform
			SetTransform( ref position, ref rotation, ref scale );
			// Makes old equal current so the first frame does not interpolate.
			SetOldTransform( ref position, ref rotation, ref scale );

			InternalCreateAttachedTypeObjects();//after SetTransform, after base.OnPostCreate


			if( loaded )
			{
				// Saved physics state is applied after placement; the model is popped while
				// loading and pushed back, so the world sees the restored state.
				if( physicsModel != null && physicsModel.ModelDeclaration != null )
				{
					if( physicsModelInWorld )
						physicsModel.PopFromWorld();
					physicsModel.LoadWorldSerialization( LoadingTextBlock );
					if( physicsModelInWorld )
						physicsModel.PushToWorld();
				}
			}

			// Computed again now that the type's attached objects exist and can widen the bounds.
			InternalCalculateMapBounds();

			// The flag is set before NodeAddedCall so that later transform changes update the
			// map's bounds index.
			__mapRegistered = true;
			Map.Instance.NodeAddedCall( this );

			InternalInitLastTickTime();

			//editorSelectable increase
			if( EditorSelectable )
			{
				// Counts toward the layer only once post-create has finished; OnDestroy undoes
				// this.
				editorLayer.mapObjectCount++;

				// In the editor, visibility follows the layer's visibility.
				if( EntitySystemWorld.Instance.IsEditor() )
					Visible = editorLayer.Visible;
			}


			if( physicsModel != null )
			{
				foreach( Body body in physicsModel.Bodies )
				{
					// A timer is added once if any body is not static; objects with only static
					// bodies get none here.
					if( !body.Static )
					{
						AddTimer();
						break;
					}
				}

			}

			//send attached mapObjects to clients
			if( EntitySystemWorld.Instance.IsServer() && Type.NetworkType == EntityNetworkTypes.Synchronized )
				Server_SendAttachedMapObjectsInfoToClients( EntitySystemWorld.Instance.RemoteEntityWorlds );

			// The server-sent UIN table is only needed while attached objects are created, so it
			// is dropped here.
			typeAttachedObjectsNetworkUIN = null;
		}

		protected override void OnPostCreate2( bool loaded )
		{
			base.OnPostCreate2( loaded );

			//call Spawn for attached objects
			foreach( MapObjectAttachedObject attachedObject in attachedObjects )
				attachedObject.Spawn();
		}

		protected override void OnDestroy()
		{
			// Undoes the layer count added in OnPostCreate or by the EditorSelectable and
			// EditorLayer setters.
			if( EditorSelectable )
				editorLayer.mapObjectCount--;

			//destroy all attached objects
			while( attachedObjects.Length != 0 )
				InternalDetach( attachedObjects[ attachedObjects.Length - 1 ], true );

			if( attachedMapObjectParent != null )
			{
				// The parent's entry for this object is the attached map object whose MapObject is
				// this; only the first match is detached.
				foreach( MapObjectAttachedObject attachedObject in attachedMapObjectParent.AttachedObjects )
				{
					MapObjectAttachedMapObject attachedMapObject = attachedObject as MapObjectAttachedMapObject;
					if( attachedMapObject != null && attachedMapObject.MapObject == this )
					{
						attachedMapObjectParent.Detach( attachedMapObject );
						break;
					}
				}
			}

			// Leaves the map index before the physics model is disposed.
			if( __mapRegistered )
				Map.Instance.NodeRemovedCall( this );

			// An externally supplied model is left alive for its owner.
			if( !physicsModelDynamic )
			{
				if( physicsModel != null )
				{
					physicsModel.Dispose();
					physicsModel = null;
				}
			}

			// Cleared so later property assignments neither touch physics nor notify the map.
			__postCreated = false;
			__mapRegistered = false;
			physicsModelInWorld = false;

			base.OnDestroy();
		}

		public void UpdatePositionAndRotationByPhysics( bool forceUpdate )
		{
			// The first body alone drives the object's transform; the other bodies only mark
			// whether anything changed.
			bool transformChanged = false;
			Body forSetTransform = null;
			if( physicsModel != null && physicsModel.Bodies != null )
			{
				Body[] bodies = physicsModel.Bodies;
				if( bodies.Length != 0 )
					forSetTransform = bodies[ 0 ];

				// Without forceUpdate, the transform is pulled only when some body reports a
				// change made by the physics library.
				if( !forceUpdate )
				{
					foreach( Body body in bodies )
					{
						if( body._TransformHasChangedByLibrary )
						{
							transformChanged = true;
							break;
						}
					}
				}
				else
					transformChanged = true;
			}

			if( transformChanged )
			{
				Vec3 pos;
				Quat rot;

				if( forSetTransform != null )
				{
					PhysicsModel model = physicsModel.ModelDeclaration;
					if( model != null )
					{
						Body modelBody = null;
						if( model.Bodies.Length != 0 )
							modelBody = model.Bodies[ 0 ];
						if( modelBody != null )
						{
							Vec3 p = modelBody.Position;
							Quat r = modelBody.Rotation;
							// Worked example: the declared first body at p (0,0,1) with identity
							// rotation, now at (5,0,1) unrotated, gives rot identity and pos
							// (5,0,1) - (0,0,1) = (5,0,0).
							if( p != Vec3.Zero || r != Quat.Identity )
							{
								// The first body carries the model declaration's local offset, so
								// that offset is removed to recover the object origin: rotation
								// times the inverse of the declared rotation, and position minus
								// the offset rotated by that object rotation.
								rot = forSetTransform.Rotation * r.GetInverse();
								pos = forSetTransform.Position - p * rot;
							}
							else
							{
								pos = forSetTransform.Position;
								rot = forSetTransform.Rotation;
							}
						}
						else
						{
							pos = forSetTransform.Position;
							rot = forSetTransform.Rotation;
						}
					}
					else
					{
						pos = forSetTransform.Position;
						rot = forSetTransform.Rotation;
					}
				}
				else
				{
					// A forced update on a model with no bodies sets the object to the origin with
					// identity rotation.
					pos = Vec3.Zero;
					rot = Quat.Identity;
				}

				// Physics never scales bodies, so the object keeps its own scale.
				OnSetTransform( ref pos, ref rot, ref scale );

				// Flags are cleared so the same physics motion is not applied again on the next
				// tick.
				foreach( Body body in physicsModel.Bodies )
					body._TransformHasChangedByLibrary = false;
			}
		}

		/// <summary>
		/// The snapshot comes before the physics pull, so the move this tick blends from last
		/// tick's transform.
		/// </summary>
		protected override void OnTick()
		{
			base.OnTick();

			if( lastTickTime != Entities.Instance.TickTime )
				InternalUpdateLastTickTimeAndOldTransform();

			UpdatePositionAndRotationByPhysics( false );

			InternalProcessModifyCommandsAndDetachRemovedObjects();
		}

		/// <summary>
		/// Clients skip the physics pull; they only snapshot and service attached objects.
		/// </summary>
		protected override void Client_OnTick()
		{
			base.Client_OnTick();

			if( lastTickTime != Entities.Instance.TickTime )
				InternalUpdateLastTickTimeAndOldTransform();

			//removed objects
			InternalProcessModifyCommandsAndDetachRemovedObjects();
		}

		/// <summary>
		/// Each attached object ticks, and expired ones are collected and detached after the loop,
		/// so the array is not changed while it is being walked. Detach keeps their resources.
		/// </summary>
		void InternalProcessModifyCommandsAndDetachRemovedObjects()
		{
			List<MapObjectAttachedObject> removedObjects = null;

			foreach( MapObjectAttachedObject attachedObject in attachedObjects )
			{
				//process custom modify commands
				attachedObject.Tick();

				//detach removed objects
				if( attachedObject.DestroyByTimeReceived() )
				{
					if( removedObjects == null )
						removedObjects = new List<MapObjectAttachedObject>();
					removedObjects.Add( attachedObject );
				}
			}

			//detach removed objects
			if( removedObjects != null )
			{
				for( int n = 0; n < removedObjects.Count; n++ )
				{
					MapObjectAttachedObject attachedObject = removedObjects[ n ];
					Detach( attachedObject );
				}
			}
		}

		/// <summary>
		/// factor is the fraction of a tick elapsed since lastTickTime. Example: GameFPS 30 and a
		/// frame 1/60 s after the tick give 0.5, the midpoint; negative values clamp to 0, and 1 or
		/// more returns the current value.
		/// </summary>
		public Vec3 GetInterpolatedPosition()
		{
			if( position == oldPosition )
				return position;

			Vec3 result;

			float time = RendererWorld.Instance.FrameRenderTime;
			float factor = ( time - lastTickTime ) * EntitySystemWorld.Instance.GameFPS;
			if( factor < 0 )
				factor = 0;

			if( factor < 1 )
				Vec3.Lerp( ref oldPosition, ref position, factor, out result );
			else
				result = position;

			return result;
		}

		/// <summary>
		/// Same factor as GetInterpolatedPosition, blended with Slerp for rotation.
		/// </summary>
		public Quat GetInterpolatedRotation()
		{
			if( rotation == oldRotation )
				return rotation;

			Quat result;

			float time = RendererWorld.Instance.FrameRenderTime;
			float factor = ( time - lastTickTime ) * EntitySystemWorld.Instance.GameFPS;
			if( factor < 0 )
				factor = 0;

			if( factor < 1 )
				Quat.Slerp( ref oldRotation, ref rotation, factor, out result );
			else
				result = rotation;

			return result;
		}

		public Vec3 GetInterpolatedScale()
		{
			if( scale == oldScale )
				return scale;

			Vec3 result;

			float time = RendererWorld.Instance.FrameRenderTime;
			float factor = ( time - lastTickTime ) * EntitySystemWorld.Instance.GameFPS;
			if( factor < 0 )
				factor = 0;

			if( factor < 1 )
				Vec3.Lerp( ref oldScale, ref scale, factor, out result );
			else
				result = scale;

			return result;
		}

		/// <summary>
		/// Has no shortcut for an unchanged transform; all three parts are always blended with one
		/// factor.
		/// </summary>
		public void GetInterpolatedTransform( out Vec3 pos, out Quat rot, out Vec3 scl )
		{
			float time = RendererWorld.Instance.FrameRenderTime;
			float factor = ( time - lastTickTime ) * EntitySystemWorld.Instance.GameFPS;
			if( factor < 0 )
				factor = 0;

			if( factor < 1 )
			{
				Vec3.Lerp( ref oldPosition, ref position, factor, out pos );
				Quat.Slerp( ref oldRotation, ref rotation, factor, out rot );
				Vec3.Lerp( ref oldScale, ref scale, factor, out scl );
			}
			else
			{
				pos = position;
				rot = rotation;
				scl = scale;
			}
		}

		[LogicSystemBrowsable( true )]
		public event RenderDelegate Render
		{
			add { render += value; }
			remove { render -= value; }
		}

		protected internal override void OnRenderFrame()
		{
			base.OnRenderFrame();

			//call rendering for attached objects
			foreach( MapObjectAttachedObject attachedObject in attachedObjects )
				attachedObject.UpdatePosition();
		}

		protected internal override void OnRender( Camera camera )
		{
			base.OnRender( camera );

			//call rendering for attached objects
			foreach( MapObjectAttachedObject attachedObject in attachedObjects )
				attachedObject.NotifyBeforeRendering( camera );

			// Debug physics and bounds are drawn only for the main camera; the Render event fires
			// for every camera.
			if( camera.Purpose == Camera.Purposes.MainCamera )
			{
				//show static physics model state
				if( EngineDebugSettings.DrawStaticPhysics )
				{
					camera.DebugGeometry.SetSpecialDepthSettings( false, true );
					foreach( MapObjectAttachedObject attachedObject in attachedObjects )
					{
						MapObjectAttachedMesh attachedMesh = attachedObject as MapObjectAttachedMesh;
						if( attachedMesh != null )
						{
							if( attachedMesh.CollisionBody != null )
								attachedMesh.CollisionBody.DebugRender( camera.DebugGeometry, 0, 0.5f, true );
						}
					}
					camera.DebugGeometry.RestoreDefaultDepthSettings();
				}

				//show dynamic physics model state
				if( EngineDebugSettings.DrawDynamicPhysics && physicsModel != null )
				{
					float frameTime = RendererWorld.Instance.FrameRenderTime;
					// Measured from the global tick time rather than this object's lastTickTime,
					// and clamped to the range 0 to 1.
					float factorCurrent = ( frameTime - Entities.Instance.TickTime ) * EntitySystemWorld.Instance.GameFPS;
					MathFunctions.Clamp( ref factorCurrent, 0.0f, 1.0f );

					camera.DebugGeometry.SetSpecialDepthSettings( false, true );
					foreach( Body body in physicsModel.Bodies )
						body.DebugRender( camera.DebugGeometry, factorCurrent, 0.5f, true );
					foreach( Joint joint in physicsModel.Joints )
						joint.DebugRender( camera.DebugGeometry, factorCurrent, 0.5f, true );
					camera.DebugGeometry.RestoreDefaultDepthSettings();
				}

				//show map object bounds
				if( EngineDebugSettings.DrawMapObjectBounds )
				{
					camera.DebugGeometry.Color = new ColorValue( 1, 1, 0 );
					// The bounds box is shifted by the interpolated-minus-current offset so it
					// follows the drawn position; rotation is not applied.
					camera.DebugGeometry.AddBounds( MapBounds + ( GetInterpolatedPosition() - Position ) );
				}
			}

			if( render != null )
				render( this, camera );
		}

		/// <summary>
		/// No duplicate check: attaching the same object twice adds it twice. The owner, transform,
		/// old state and visibility are set before OnAttach, so handlers see a fully placed object.
		/// </summary>
		public void Attach( MapObjectAttachedObject attachedObject )
		{
			attachedObjectsAllocator.AddElement( ref attachedObjects, attachedObject );
			attachedObject.SetOwner( this );
			attachedObject.TransformChanged();
			attachedObject.UpdateAttachedObjectsBefore();
			attachedObject.UpdateVisibility();

			OnAttach( attachedObject );
		}

		/// <summary>
		/// OnDetach fires while the object is still in the array and owned; an object not found in
		/// the array is just released.
		/// </summary>
		void InternalDetach( MapObjectAttachedObject att, bool freeResources )
		{
			OnDetach( att );

			//free resources
			att.RemoveOwner( freeResources );

			//remove from array
			int index = Array.IndexOf<MapObjectAttachedObject>( attachedObjects, att );
			if( index != -1 )
				attachedObjectsAllocator.RemoveElementAt( ref attachedObjects, index );
		}

		public void Detach( MapObjectAttachedObject attachedObject )
		{
			// Log.Fatal on a foreign object; the detach itself keeps the object's resources
			// (freeResources false).
			if( attachedObject.Owner != this )
				Log.Fatal( "MapObject.Detach: Invalid attachedObject." );

			InternalDetach( attachedObject, false );
		}

		protected override bool OnShouldDelete()
		{
			// Detaches from the front, freeing resources, before die objects are created.
			while( attachedObjects.Length != 0 )
				InternalDetach( attachedObjects[ 0 ], true );

			//create die objects
			CreateDieObjects();

			return base.OnShouldDelete();
		}

		void CreateDieObjects()
		{
			if( diePerformed )
				return;
			diePerformed = true;

			// Die objects come from the type's list, and their creation goes through
			// OnIsAllowToCreateDieObject and OnDieObjectCreate.
			type.DieObjects.CreateObjects( this, true );
		}

		public event IsAllowToCreateDieObjectDelegate IsAllowToCreateDieObject
		{
			add { isAllowToCreateDieObject += value; }
			remove { isAllowToCreateDieObject -= value; }
		}
		protected internal virtual void OnIsAllowToCreateDieObject( MapObjectCreateObject createObject, ref bool allow )
		{
			if( isAllowToCreateDieObject != null )
				isAllowToCreateDieObject( this, createObject, ref allow );
		}
		protected internal virtual void OnDieObjectCreate( MapObjectCreateObject createObject, object objectCreated )
		{
			if( DieObjectCreate != null )
				DieObjectCreate( this, createObject, objectCreated );
		}

		public void CreatePhysicsModel()
		{
			if( physicsModelDynamic )
			{
				Log.Error( "MapObject: CreatePhysicsModel: The editor establishes physical model" );
				return;
			}

			DestroyPhysicsModel();

			// The new model is empty and not yet in the world; the next transform change pushes
			// it, because physicsModelInWorld was cleared by DestroyPhysicsModel.
			physicsModel = new PhysicsModel();
			physicsModel._ChildrenInternalUserData = this;
		}

		public void DestroyPhysicsModel()
		{
			if( physicsModelDynamic )
			{
				Log.Error( "MapObject: DestroyPhysicsModel: The editor establishes physical model" );
				return;
			}

			if( physicsModel != null )
			{
				physicsModel.Dispose();
				physicsModel = null;
			}
			physicsModelInWorld = false;
		}

		protected virtual bool OnIsNeedToAttachObjectFromType( MapObjectTypeAttachedObject typeObject )
		{
			// On a client-only world of a synchronized type, a synchronized attached map object is
			// created only when the server sent a non-zero UIN for its slot and that entity
			// already exists locally; every other case returns true.
			if( EntitySystemWorld.Instance.IsClientOnly() && Type.NetworkType == EntityNetworkTypes.Synchronized )
			{
				MapObjectTypeAttachedMapObject typeAttachedMapObject = typeObject as MapObjectTypeAttachedMapObject;
				if( typeAttachedMapObject != null && typeAttachedMapObject.Type.NetworkType == EntityNetworkTypes.Synchronized )
				{
					//no info from server
					int attachedObjectIndex = Array.IndexOf<MapObjectTypeAttachedObject>( Type.AttachedObjects, typeObject );
					if( typeAttachedObjectsNetworkUIN == null )
						return false;
					uint roNetworkUIN = typeAttachedObjectsNetworkUIN[ attachedObjectIndex ];
					if( roNetworkUIN == 0 )
						return false;

					//remote object not found
					if( Entities.Instance.GetByNetworkUIN( roNetworkUIN ) == null )
						return false;
				}
			}

			return true;
		}

		void InternalCreateAttachedTypeObjects()
		{
			if( Type.AttachedObjects == null )
				return;

			for( int n = 0; n < Type.AttachedObjects.Length; n++ )
			{
				MapObjectTypeAttachedObject typeObject = Type.AttachedObjects[ n ];

				// Entries that fail their own check are skipped entirely, so that slot gets no
				// object.
				if( !typeObject.OnCreateObjectChecking() )
					continue;

				if( OnIsNeedToAttachObjectFromType( typeObject ) )
				{
					ConstructorInfo ctor = typeObject.ClassItem.constructor;

					MapGeometry.TextBlockFilter value = null;
					// The settings saved in the map for slot n, or null if none were loaded.
					if( typeAttachedObjectsFromMap != null )
						value = typeAttachedObjectsFromMap[ n ];

					MapObjectAttachedObject ao = (MapObjectAttachedObject)ctor.Invoke( new object[] { false } );
					ao.Attach( typeObject, value, this );
					Attach( ao );
				}
			}

			// Bone slots are resolved only after every type object is attached.
			foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
				attachedObject.SetBoneSlotAccordingToReferencedType();

			typeAttachedObjectsFromMap = null;
		}

		public event AttachDetachDelegate AttachEvent
		{
			add { attach += value; }
			remove { attach -= value; }
		}

		public event AttachDetachDelegate DetachEvent
		{
			add { detach += value; }
			remove { detach -= value; }
		}

		protected virtual void OnAttach( MapObjectAttachedObject attachedObject )
		{
			if( attach != null )
				attach( this, attachedObject );
		}

		protected virtual void OnDetach( MapObjectAttachedObject attachedObject )
		{
			if( detach != null )
				detach( this, attachedObject );
		}

		void InternalInitLastTickTime()
		{
			// Snapshots immediately, so lastTickTime and the old transform are valid from the end
			// of post-create.
			InternalUpdateLastTickTimeAndOldTransform();
		}

		[Browsable( false )]
		public MapObjectAttachedObject[] AttachedObjects
		{
			get { return attachedObjects; }
		}

		[Browsable( false )]
		public PhysicsModel PhysicsModel
		{
			get { return physicsModel; }
		}

		[Browsable( false )]
		public MapObject AttachedMapObjectParent
		{
			get { return attachedMapObjectParent; }
		}

		public event AttachDetachToMapObjectDelegate AttachToMapObject
		{
			add { attachToMapObject += value; }
			remove { attachToMapObject -= value; }
		}

		public event AttachDetachToMapObjectDelegate DetachFromMapObject
		{
			add { detachFromMapObject += value; }
			remove { detachFromMapObject -= value; }
		}

		protected internal virtual void OnAttachToMapObject()
		{
			if( attachToMapObject != null )
				attachToMapObject( this );
		}

		protected internal virtual void OnDetachFromMapObject()
		{
			if( detachFromMapObject != null )
				detachFromMapObject( this );
		}

		public Box GetBox()
		{
			Mat3 rotationMat;
			rotation.ToMat3( out rotationMat );

			// Scale is the box's full size, so half extents are half of it; example: scale (2,4,6)
			// gives half extents (1,2,3).
			return new Box( position, new Vec3( scale.X * .5f, scale.Y * .5f, scale.Z * .5f ), rotationMat );
		}

		public Mat4 GetTransform()
		{
			Mat3 rotation2;
			rotation.ToMat3( out rotation2 );

			Mat3 scale2;
			Mat3.FromScale( ref scale, out scale2 );

			Mat3 localMat3;
			Mat3.Multiply( ref rotation2, ref scale2, out localMat3 );

			// Scale is applied in local axes, then rotation, then translation by position.
			return new Mat4( localMat3, position );
		}


		[Browsable( false )]
		public float LastTickTime
		{
			get { return lastTickTime; }
		}

		[LogicSystemBrowsable( true )]
		[Browsable( false )]
		public bool Visible
		{
			get { return visible; }
			set
			{
				// No equality check: every assignment re-applies visibility to attached objects
				// and raises VisibleChange.
				visible = value;

				InternalOnVisibleChange();

				if( visibleChange != null )
					visibleChange( this );
			}
		}

		internal virtual void InternalOnVisibleChange()
		{
			foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
				attachedObject.UpdateVisibility();
		}

		public event VisibleChangeDelegate VisibleChange
		{
			add { visibleChange += value; }
			remove { visibleChange -= value; }
		}

		[Browsable( false )]
		public Map.FilterGroups FilterGroups
		{
			get { return filterGroups; }
			set
			{
				// FilterGroups throws once post-create has run.
				if( IsPostCreated )
					throw new Exception( "MapObject: Set FilterGroup after PostCreate" );

				filterGroups = value;

				// Each filter group bit is shifted up by 3 bits (times 8, as Map's queries do), then
				// combined with the MapObject group. It may only be set before post-create.
				sceneData.Groups = (_SceneObjectGroups)( (int)_SceneObjectGroups.MapObject | (int)filterGroups * 8 );
			}
		}

		public MapObjectAttachedObject GetAttachedObjectByAlias( string alias )
		{
			foreach( MapObjectAttachedObject attachedObject in attachedObjects )
			{
				// Returns the first match; objects with a null alias are skipped.
				if( attachedObject.Alias != null && attachedObject.Alias == alias )
					return attachedObject;
			}

			return null;
		}

		[Browsable( false )]
		public ICollection<MapObjectAttachedMesh.MeshBoneSlot> AttachedMeshesBoneSlots
		{
			get
			{
				// A shared empty array stands in when no bone slots have been registered.
				if( attachedMeshesBoneSlots == null )
					return emptyMeshBoneSlotsArray;
				return attachedMeshesBoneSlots.Values;
			}
		}

		public MapObjectAttachedMesh.MeshBoneSlot GetBoneSlotFromAttachedMeshes( string boneSlotName )
		{
			MapObjectAttachedMesh.MeshBoneSlot result;
			if( attachedMeshesBoneSlots != null && attachedMeshesBoneSlots.TryGetValue( boneSlotName, out result ) )
				return result;
			return null;
		}

		[EditorBrowsable( EditorBrowsableState.Never )]
		public void _SetEditorForcePhysicsModel( PhysicsModel physicsModel )
		{
			// Replaces the reference without disposing the old model or pushing the new one, and
			// the flag is not cleared anywhere here.
			this.physicsModel = physicsModel;
			physicsModelDynamic = true;
		}

		[Category( "Map Editor" )]
		[Editor( typeof( EditorLayerEditor ), typeof( UITypeEditor ) )]
		[DisplayName( "Layer" )]
		[Description( "The editor layer." )]
		public Map.EditorLayer EditorLayer
		{
			get { return editorLayer; }
			set
			{
				// Non-selectable objects keep their layer; otherwise the count moves from the old
				// layer to the new one once post-created.
				if( !EditorSelectable )
					return;

				if( IsPostCreated )
					editorLayer.mapObjectCount--;
				editorLayer = value;
				if( IsPostCreated )
					editorLayer.mapObjectCount++;

				if( EntitySystemWorld.Instance.IsEditor() )
					Visible = editorLayer.Visible;
			}
		}

		/// <summary>
		/// Picks by triangles only when every attached mesh has collision (two meshes, one with
		/// collision, falls back to bounds). The mesh path returns false on a miss, while the
		/// bounds path always returns true, using Position when the ray misses.
		/// </summary>
		protected virtual bool OnGetEditorSelectionByRay( Ray ray, out Vec3 pos, ref float priority )
		{
			//check there are attached meshes without physics
			int attachedMeshesCount = 0;
			int attachedMeshesCollisionCount = 0;
			foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
			{
				MapObjectAttachedMesh attachedMesh = attachedObject as MapObjectAttachedMesh;
				if( attachedMesh != null )
				{
					attachedMeshesCount++;

					MapObjectTypeAttachedMesh typeAttachedMesh = (MapObjectTypeAttachedMesh)attachedMesh.TypeObject;
					if( typeAttachedMesh != null )
					{
						if( typeAttachedMesh.Collision )
							attachedMeshesCollisionCount++;
					}
				}
			}

			//pick object using attached meshes
			if( attachedMeshesCount != 0 && attachedMeshesCount == attachedMeshesCollisionCount )
			{
				foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
				{
					MapObjectAttachedMesh attachedMesh = attachedObject as MapObjectAttachedMesh;
					if( attachedMesh != null && attachedMesh.MeshObject != null )
					{
						attachedMesh.MeshObject.Mesh.GetSomeGeometry( ref tempList0, ref tempList1 );

						SceneNode node = attachedMesh.SceneNode;

						Mat4 transform = new Mat4( node.Rotation.ToMat3() * Mat3.FromScale( node.Scale ), node.Position );
						// The ray is taken into mesh-local space so the stored vertices can be
						// tested without transforming each one.
						Ray localRay = transform.GetInverse() * ray;

						// Indices come in triples, one triangle each; the first hit ends the
						// search.
						for( int n = 0; n < tempList1.Count; n += 3 )
						{
							Vec3 v0 = tempList0[ tempList1[ n ] ];
							Vec3 v1 = tempList0[ tempList1[ n + 1 ] ];
							Vec3 v2 = tempList0[ tempList1[ n + 2 ] ];

							if( MathUtils.IntersectTriangleRay( v0, v1, v2, localRay ) )
							{
								// The hit point reported is the triangle's centroid in world space,
								// not the exact intersection.
								pos = transform * ( ( v0 + v1 + v2 ) * ( 1.0f / 3 ) );
								return true;
							}
						}
					}
				}

				pos = Vec3.Zero;
				return false;
			}

			//use only map bounds
			float rayInfoIntersectionDistance;
			if( MapBounds.RayIntersection( ray, out rayInfoIntersectionDistance ) )
			{
				pos = ray.GetPointOnRay( rayInfoIntersectionDistance );
			}
			else
				pos = Position;

			return true;
		}

		[EditorBrowsable( EditorBrowsableState.Never )]
		public bool _DoGetEditorSelectionByRay( Ray ray, out Vec3 pos, ref float priority )
		{
			return OnGetEditorSelectionByRay( ray, out pos, ref priority );
		}

		protected virtual void OnEditorSelectionDebugRender( Camera camera, bool bigBorder, bool simpleGeometry )
		{
			if( !simpleGeometry )
			{
				//check there are attached meshes without physics
				int attachedMeshesCount = 0;
				int attachedMeshesCollisionCount = 0;
				foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
				{
					MapObjectAttachedMesh attachedMesh = attachedObject as MapObjectAttachedMesh;
					if( attachedMesh != null )
					{
						attachedMeshesCount++;

						MapObjectTypeAttachedMesh typeAttachedMesh = (MapObjectTypeAttachedMesh)attachedMesh.TypeObject;
						if( typeAttachedMesh != null )
						{
							if( typeAttachedMesh.Collision )
								attachedMeshesCollisionCount++;
						}
					}
				}

				if( attachedMeshesCount != 0 && attachedMeshesCount == attachedMeshesCollisionCount )
				{
					foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
					{
						MapObjectAttachedMesh attachedMesh = attachedObject as MapObjectAttachedMesh;
						if( attachedMesh != null && attachedMesh.MeshObject != null )
						{
							attachedMesh.MeshObject.Mesh.GetSomeGeometry( ref tempList0, ref tempList1 );

							SceneNode node = attachedMesh.SceneNode;

							float bigTransformCoefficient;
							// The outline mesh is drawn slightly enlarged so it shows around the
							// object; big borders and render systems without shader model 2 get
							// more enlargement.
							if( RenderSystem.Instance.HasShaderModel2() )
								bigTransformCoefficient = bigBorder ? 1.02f : 1.0f;
							else
								bigTransformCoefficient = bigBorder ? 1.03f : 1.01f;

							Mat4 transform = new Mat4( node.Rotation.ToMat3() * Mat3.FromScale( node.Scale * bigTransformCoefficient ), node.Position );

							camera.DebugGeometry.AddVertexIndexBuffer( tempList0, tempList1, transform, true, false );
						}
					}

					return;
				}
			}

			Bounds bounds = MapBounds;

			// The fallback outline is the map bounds, grown by 0.2 for big borders and 0.1
			// otherwise.
			bounds.Expand( bigBorder ? .2f : .1f );
			camera.DebugGeometry.AddBounds( bounds );
		}

		public void DoEditorSelectionDebugRender( Camera camera, bool bigBorder, bool simpleGeometry )
		{
			OnEditorSelectionDebugRender( camera, bigBorder, simpleGeometry );
		}

		[Browsable( false )]
		public override bool EditorSelectable
		{
			get { return base.EditorSelectable; }
			set
			{
				if( EditorSelectable == value )
					return;

				base.EditorSelectable = value;

				// Before post-create nothing is counted; OnPostCreate adds the count then.
				if( IsPostCreated )
				{
					if( EditorSelectable )
						editorLayer.mapObjectCount++;
					else
						editorLayer.mapObjectCount--;
				}
			}
		}

		protected virtual void OnEditorBeginTransformModifying()
		{
			editorTransformModifying = true;
			foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
				attachedObject.OnEditorBeginTransformModifying();
		}

		public void DoEditorBeginTransformModifying()
		{
			// Repeated begins are ignored until a commit or cancel ends the session.
			if( !editorTransformModifying )
				OnEditorBeginTransformModifying();
		}

		protected virtual void OnEditorCommitTransformModifying()
		{
			editorTransformModifying = false;
			foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
				attachedObject.OnEditorCommitTransformModifying();
		}

		public void DoEditorCommitTransformModifying()
		{
			if( editorTransformModifying )
				OnEditorCommitTransformModifying();
		}

		protected virtual void OnEditorCancelTransformModifying()
		{
			editorTransformModifying = false;
			foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
				attachedObject.OnEditorCancelTransformModifying();
		}

		public void DoEditorCancelTransformModifying()
		{
			if( editorTransformModifying )
				OnEditorCancelTransformModifying();
		}

		public bool IsEditorTransformModifying()
		{
			return editorTransformModifying;
		}

		[Category( "Map Editor" )]
		[DisplayName( "AlignmentMethod" )]
		[DefaultValue( EditorAlignmentMethods.None )]
		public EditorAlignmentMethods EditorAlignmentMethod
		{
			get { return editorAlignmentMethod; }
			set
			{
				if( editorAlignmentMethod == value )
					return;
				editorAlignmentMethod = value;
			}
		}

		protected internal override void _OnEditorGetDataForStaticLighting( List<StaticLightingManager.CalculationInputMesh> meshes, List<StaticLightingManager.CalculationInputMeshObject> meshObjects, List<string> errors )
		{
			base._OnEditorGetDataForStaticLighting( meshes, meshObjects, errors );

			// Each attached object adds its own meshes to the static lighting input.
			foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
				attachedObject.ProcessLightingAndShadows( meshes, meshObjects, errors );
		}

		protected internal override void _OnEditorApplyDataAfterStaticLightingCalculation( List<StaticLightingManager.CalculationOutputMeshObject> meshObjects )
		{
			base._OnEditorApplyDataAfterStaticLightingCalculation( meshObjects );

			foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
				attachedObject.ApplyStaticLightingAndShadows( meshObjects );
		}

		protected internal override void _OnEditorStaticLightingEnableChange()
		{
			base._OnEditorStaticLightingEnableChange();

			foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
				attachedObject._OnEditorStaticLightingEnableChange();
		}

		[Browsable( false )]
		[EditorBrowsable( EditorBrowsableState.Never )]
		public _SceneObjectData _SceneData
		{
			get { return sceneData; }
		}

		protected override void Server_OnClientConnectedBeforePostCreate( RemoteEntityWorld remoteEntityWorld )
		{
			base.Server_OnClientConnectedBeforePostCreate( remoteEntityWorld );

			//send attached mapObjects info to clients
			Server_SendAttachedMapObjectsInfoToClients( new RemoteEntityWorld[] { remoteEntityWorld } );
		}

		void Server_SendAttachedMapObjectsInfoToClients( IList<RemoteEntityWorld> remoteEntityWorlds )
		{
			// The message is opened lazily, so nothing is sent when there is no synchronized
			// attached map object created from the type.
			SendDataWriter writer = null;

			foreach( MapObjectAttachedObject attachedObject in AttachedObjects )
			{
				MapObjectAttachedMapObject attachedMapObject = attachedObject as MapObjectAttachedMapObject;
				if( attachedMapObject != null && attachedMapObject.TypeObject != null )
				{
					MapObject obj = attachedMapObject.MapObject;
					if( obj.Type.NetworkType == EntityNetworkTypes.Synchronized )
					{
						int attachedObjectIndex = Array.IndexOf<MapObjectTypeAttachedObject>( Type.AttachedObjects, attachedMapObject.TypeObject );
						// Only type-created entries are sent, so the index is expected to be
						// found; -1 is treated as fatal.
						if( attachedObjectIndex == -1 )
							Log.Fatal( "MapObject: Server_SendAttachedMapObjectsInfoToClients: index == -1." );

						if( writer == null )
							writer = BeginNetworkMessage( remoteEntityWorlds, typeof( MapObject ), (ushort)NetworkMessages.AttachedMapObjectsInfoToClient );
						writer.WriteVariableUInt32( obj.NetworkUIN );
						writer.WriteVariableUInt32( (uint)attachedObjectIndex );
					}
				}
			}

			if( writer != null )
				EndNetworkMessage();
		}

		[NetworkReceive( NetworkDirections.ToClient, (ushort)NetworkMessages.AttachedMapObjectsInfoToClient )]
		void Client_ReceiveAttachedMapObjectsInfo( RemoteEntityWorld sender, ReceiveDataReader reader )
		{
			//read network uins
			typeAttachedObjectsNetworkUIN = new uint[ Type.AttachedObjects.Length ];
			// A fresh table is built on each message; slots with no pair stay 0, which
			// OnIsNeedToAttachObjectFromType treats as no info.
			while( reader.BitPosition < reader.EndBitPosition )
			{
				uint roNetworkUIN = reader.ReadVariableUInt32();
				int attachedObjectIndex = (int)reader.ReadVariableUInt32();
				// A truncated pair stops reading; an out-of-range index skips only that pair.
				if( reader.Overflow )
					break;

				if( attachedObjectIndex < 0 || attachedObjectIndex >= typeAttachedObjectsNetworkUIN.Length )
					continue;

				typeAttachedObjectsNetworkUIN[ attachedObjectIndex ] = roNetworkUIN;
			}
		}

		protected internal virtual Body OnAttachedMeshLinkBoneToBody( MapObjectAttachedMesh attachedMesh, Bone bone )
		{
			// By default the bone is linked to the body closest to it; subclasses may choose
			// another.
			return attachedMesh.GetClosestBodyByBone( bone );
		}

		public static MapObject GetMapObjectBySceneNode( SceneNode sceneNode )
		{
			// Reverse lookup through the scene node's user data, set by
			// AssociateSceneNodeWithMapObject; it yields null for nodes holding something else.
			return sceneNode._InternalUserData as MapObject;
		}

		public static void AssociateSceneNodeWithMapObject( SceneNode sceneNode, MapObject mapObject )
		{
			sceneNode._InternalUserData = mapObject;
		}

		public virtual bool IsAllowToChangeScale( out string reason )
		{
			// Refused only when a model exists and the type names a physics model file; a model
			// made with CreatePhysicsModel on a type without one does not block scaling.
			if( physicsModel != null && !string.IsNullOrEmpty( Type.PhysicsModel ) )
			{
				reason = "Objects with loaded physics model do not support scaling. Bodies cannot be scaled during runtime.";
				return false;
			}

			reason = null;
			return true;
		}
	}
}
