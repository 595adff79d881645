/*
 * Attaches a mesh to a map object and keeps its scene node, an optional static collision body,
 * skeleton bone slots, bone-to-physics-body links and an animation tree in step with the owner.
 * Attach copies settings from the type object and then sets MeshName. The MeshName setter builds
 * the mesh object and scene node, applies the stored rendering settings and refreshes collision;
 * later property changes go straight onto the live mesh. Transform and render callbacks copy the
 * owner transform (interpolated for rendering) onto the scene node, tick the animation tree during
 * simulation and drive linked bones from interpolated physics bodies. For static lighting, submesh
 * geometry and lightmap sizes are gathered, and the results become per-submesh atlas scroll and
 * scale that are applied to sub-objects and saved with the map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.MathEx;
using Engine.EntitySystem;
using Engine.Renderer;
using Engine.FileSystem;
using Engine.PhysicsSystem;
using Engine.Utils;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents a mesh object attached to the map object.
	/// </summary>
	public sealed class MapObjectAttachedMesh : MapObjectAttachedObject
	{
		/// <summary>
		/// Written only by the MeshName setter, which rebuilds the mesh object and scene node on
		/// every assignment.
		/// </summary>
		string meshName = "";

		/// <summary>
		/// Created together in the MeshName setter and released together in
		/// DestroyMeshAndSceneNode; both stay null while no mesh is loaded.
		/// </summary>
		SceneNode sceneNode;
		MeshObject meshObject;

		//collision
		string collisionMaterialName = "Default";
		/// <summary>
		/// These collision settings feed UpdateCollisionBody, which builds the body from the
		/// special collision mesh when that name is set, and from meshName otherwise.
		/// </summary>
		bool collision;
		string collisionSpecialMeshName = "";
		/// <summary>
		/// A static body with one mesh shape, owned by this object: created and moved in
		/// UpdateCollisionBody, disposed in DestroyCollisionBody.
		/// </summary>
		Body collisionBody;

		//lighting
		bool castDynamicShadows;
		/// <summary>
		/// Per-submesh lightmap placement, taken from the map's reader in Attach or rebuilt in
		/// ApplyStaticLightingAndShadows; it stays null when there is no lightmap data, and a
		/// non-null value makes NeedSaveToMap return true.
		/// </summary>
		List<Map.LightmapSubMeshItem> lightmapData;

		//simple
		class LinkBoneToBody
		{
			/// <summary>
			/// The offsets hold the bone's global transform expressed in the body's frame at link
			/// time, so LinkUpdate can rebuild the bone pose from the body's current transform.
			/// </summary>
			public Bone bone;
			public Body body;
			public Vec3 positionOffset;
			public Quat rotationOffset;

			public override string ToString()
			{
				return string.Format( "{0} {1} {2} {3}",
					bone.Name, body.Name, positionOffset, rotationOffset );
			}
		}
		/// <summary>
		/// Null means no bone is driven by physics; NotifyBeforeRendering calls LinkUpdate only
		/// while this list exists, and it is cleared whenever the mesh changes or the owner is
		/// removed.
		/// </summary>
		List<LinkBoneToBody> linkBonesToBodies;

		//rendering
		float renderingDistance;
		float renderingDistanceForShadows;
		RenderQueueGroups renderQueueGroup = RenderQueueGroups.Main;
		//bodies
		string animationTreeName = "";

		/// <summary>
		/// Loaded only when a tree name is set and the mesh has a skeleton; UpdatePosition ticks it
		/// each frame during simulation.
		/// </summary>
		AnimationTree animationTree;

		///////////////////////////////////////////

		/// <summary>
		/// Represents a bone slot (attachment point for map objects).
		/// </summary>
		public class MeshBoneSlot
		{
			MapObjectAttachedMesh owner;
			string name;
			Bone bone;
			Vec3 positionOffset;
			/// <summary>
			/// Frame render time of the last skeleton update from this slot, so that several
			/// queries in one frame trigger only one animation update.
			/// </summary>
			float lastAnimationUpdateTime;
			Quat rotationOffset = Quat.Identity;

			internal MeshBoneSlot( MapObjectAttachedMesh owner, string name, Bone bone )
			{
				this.owner = owner;
				this.name = name;
				this.bone = bone;
			}

			/// <summary>
			/// Gets the attached mesh which owns the slot.
			/// </summary>
			public MapObjectAttachedMesh Owner
			{
				get { return owner; }
			}

			/// <summary>
			/// Gets the name of the slot.
			/// </summary>
			public string Name
			{
				get { return name; }
			}

			/// <summary>
			/// Gets the bone of the slot.
			/// </summary>
			public Bone Bone
			{
				get { return bone; }
			}

			/// <summary>
			/// Gets or sets the position offset relative to the bone.
			/// </summary>
			public Vec3 PositionOffset
			{
				get { return positionOffset; }
				set { positionOffset = value; }
			}

			/// <summary>
			/// Gets or sets the rotation offset relative to the bone.
			/// </summary>
			public Quat RotationOffset
			{
				get { return rotationOffset; }
				set { rotationOffset = value; }
			}

			/// <summary>
			/// Gets the global transform of the slot.
			/// </summary>
			public void GetGlobalTransform( out Vec3 pos, out Quat rot, out Vec3 scl )
			{
				// Starts from the mesh's scene node transform, then adds the bone pose and the
				// slot offsets on top of it.
				SceneNode sn = Owner.meshObject.ParentSceneNode;
				pos = sn.Position;
				rot = sn.Rotation;
				scl = sn.Scale;

				//update skeleton animation once per frame
				float time = RendererWorld.Instance.FrameRenderTime;
				// On a dedicated server the time comparison is bypassed, so the animation is
				// updated on every call.
				if( time != lastAnimationUpdateTime || EntitySystemWorld.Instance.IsDedicatedServer() )
				{
					lastAnimationUpdateTime = time;
					owner.meshObject._UpdateAnimation( false );
				}

				// Bone position and rotation are derived in mesh space. The offset is rotated by
				// the bone and then placed through the node. Example: node at (10,0,0) with
				// identity rotation and scale (2,2,2), bone at (0,0,1), zero offset: localPos
				// (0,0,1) scales to (0,0,2), giving (10,0,2).
				Vec3 bonePos = bone.GetDerivedPosition();
				Quat boneRot = bone.GetDerivedRotation();
				Vec3 localPos = bonePos + boneRot * positionOffset;
				Quat localRot = boneRot * rotationOffset;
				pos = pos + rot * ( localPos * scl );
				rot = rot * localRot;
			}
		}

		///////////////////////////////////////////

		/// <summary>Initializes a new instance of the <see cref="MapObjectAttachedMesh"/> class.</summary>
		public MapObjectAttachedMesh()
		{
		}

		internal MapObjectAttachedMesh( bool preCreated )
			: base( preCreated )
		{
		}

		/// <summary>
		/// Scratch list shared by all instances; GetClosestBodyByPoint fills it with bodies at zero
		/// distance and clears it before returning.
		/// </summary>
		static List<Body> _tempBodies = new List<Body>();
		/// <summary>
		/// Copies the type settings in a fixed order. The rendering, shadow and animation values
		/// are set before MeshName, so the MeshName setter applies them to the freshly created mesh
		/// object. Bone slots, forced materials, bone links and static lighting come last because
		/// they need that mesh object.
		/// </summary>
		internal override void Attach( MapObjectTypeAttachedObject typeObject, MapGeometry.TextBlockFilter mapping, MapObject owner )
		{
			base.Attach( typeObject, mapping, owner );

			MapObjectTypeAttachedMesh typeObjectMesh = (MapObjectTypeAttachedMesh)typeObject;

			// A non-null mapping is expected to be the map's lightmap reader; its items are stored
			// before UseStaticLighting may read them at the end.
			if( mapping != null )
			{
				var m = (MapGeometry.LightmapDataReader)mapping;
				lightmapData = m.lightmapItems;
			}

			// The collision fields are assigned directly instead of through their setters, so the
			// collision body is rebuilt only once, by the MeshName setter that follows.
			collision = typeObjectMesh.Collision;
			collisionMaterialName = typeObjectMesh.CollisionMaterialName;
			collisionSpecialMeshName = typeObjectMesh.CollisionSpecialMeshName;
			UseOwnerScale = typeObjectMesh.UseOwnerScale;
			CastDynamicShadows = typeObjectMesh.CastDynamicShadows;
			RenderingDistance = typeObjectMesh.RenderingDistance;
			RenderingDistanceForShadows = typeObjectMesh.RenderingDistanceForShadows;
			RenderQueueGroup = typeObjectMesh.RenderQueueGroup;
			AnimationTreeName = typeObjectMesh.AnimationTree;
			MeshName = typeObjectMesh.MeshName;
			if( meshObject != null )
			{
				// Slots are created only when the mesh has a skeleton, since each slot binds to a
				// bone by name; slots whose name already exists or whose bone is missing are
				// skipped with a warning by CreateBoneSlot.
				if( typeObjectMesh.BoneSlots != null && meshObject.Skeleton != null )
				{
					for( int n = 0; n < typeObjectMesh.BoneSlots.Count; n++ )
					{
						var boneSlot = typeObjectMesh.BoneSlots[ n ];
						CreateBoneSlot( boneSlot.Name, boneSlot.BoneName, boneSlot.Position, boneSlot.Rotation );
					}
				}

				//set material
				if( !string.IsNullOrEmpty( typeObjectMesh.ForceMaterial ) )
				{
					// The forced material replaces the material on the main sub-objects and also
					// on every manual LOD level, so no LOD falls back to the mesh's own materials.
					meshObject.SetMaterialNameForAllSubObjects( typeObjectMesh.ForceMaterial );

					//lod materials
					foreach( MeshObject.ManualLodMeshObject manualLod in meshObject.ManualLodLevels )
					{
						foreach( MeshObject.SubObject subObject in manualLod.SubObjects )
							subObject.MaterialName = typeObjectMesh.ForceMaterial;
					}
				}

				// Linking needs the owner's physics model; UpdateLinksBonesToBodies returns
				// without links when there are no bones or no bodies.
				if( typeObjectMesh.LinkBonesToBodies )
					UpdateLinksBonesToBodies();

				//receive static shadows
				if( typeObjectMesh.ReceiveStaticShadows )
					UseStaticLighting();
			}
		}

		/// <summary>
		/// Gets or sets the name of mesh.
		/// </summary>
		public string MeshName
		{
			get { return meshName; }
			set
			{
				// Any assignment, even an unchanged name, destroys the current mesh, scene node,
				// animation tree and bone slots and builds them again.
				meshName = value;

				//destroy old
				if( meshObject != null )
					DestroyMeshAndSceneNode();
				// Bone links refer to bones of the old skeleton, so they are dropped; they have to
				// be rebuilt by calling UpdateLinksBonesToBodies again.
				linkBonesToBodies = null;

				//create new
				if( !string.IsNullOrEmpty( meshName ) )
				{
					meshObject = SceneManager.Instance.CreateMeshObject( meshName );

					// When loading fails, a warning naming the mesh and owner is logged and the
					// setter returns early, so the collision update at the end is skipped on this
					// path.
					if( meshObject == null )
					{
						string text = string.Format( "MapObject: Attached object: MeshObject loading failed \"{0}\".", meshName );
						if( Owner != null )
							text += string.Format( " ({0})", Owner.Name );
						Log.Warning( text );
						return;
					}

					//set user data
					meshObject.UserData = Owner;

					//create node
					sceneNode = new SceneNode();
					MapObject.AssociateSceneNodeWithMapObject( sceneNode, Owner );
					sceneNode.Attach( meshObject );

					//update transform
					Vec3 pos; Quat rot; Vec3 scl;
					// The node gets the non-interpolated global transform here; Spawn and
					// NotifyBeforeRendering later replace it with the interpolated one.
					GetGlobalTransform( out pos, out rot, out scl );
					sceneNode._SetTransform( ref pos, ref rot, ref scl );

					//cast shadows
					meshObject.CastShadows = CastDynamicShadows;

					//rendering distances
					meshObject.RenderingDistance = RenderingDistance;
					meshObject.RenderingDistanceForShadows = RenderingDistanceForShadows;
					meshObject.RenderQueueGroup = RenderQueueGroup;

					//anim tree
					if( !string.IsNullOrEmpty( animationTreeName ) && meshObject.Skeleton != null )
						AnimationTree_Create();
				}

				//update collision body
				if( Owner != null && !Owner.IsEditorTransformModifying() )
					UpdateCollisionBody();
			}
		}

		/// <summary>
		/// Gets the <see cref="MeshObject"/> object of the map object.
		/// </summary>
		public MeshObject MeshObject
		{
			get { return meshObject; }
		}

		/// <summary>
		/// Gets the <see cref="SceneNode"/> object of the map object.
		/// </summary>
		public SceneNode SceneNode
		{
			get { return sceneNode; }
		}

		/// <summary>
		/// Gets or sets whether the map object has the collision.
		/// </summary>
		public bool Collision
		{
			get { return collision; }
			set
			{
				// The body is built or destroyed immediately unless an editor transform is in
				// progress.
				collision = value;

				//update collision body
				if( Owner != null && !Owner.IsEditorTransformModifying() )
					UpdateCollisionBody();
			}
		}

		/// <summary>
		/// Gets or sets the name of the material of the collision body.
		/// </summary>
		public string CollisionMaterialName
		{
			get { return collisionMaterialName; }
			set
			{
				collisionMaterialName = value;

				// Material changes are pushed onto the existing shapes, so the body does not need
				// to be rebuilt.
				if( collisionBody != null )
				{
					foreach( Shape shape in collisionBody.Shapes )
						shape.MaterialName = collisionMaterialName;
				}
			}
		}

		/// <summary>
		/// Gets or sets the name of mesh for collision.
		/// </summary>
		public string CollisionSpecialMeshName
		{
			get { return collisionSpecialMeshName; }
			set
			{
				collisionSpecialMeshName = value;

				//update collision body
				if( Owner != null && !Owner.IsEditorTransformModifying() )
					UpdateCollisionBody();
			}
		}

		/// <summary>
		/// Gets or sets whether it is necessary to cast dynamic shadows.
		/// </summary>
		public bool CastDynamicShadows
		{
			get { return castDynamicShadows; }
			set
			{
				castDynamicShadows = value;
				if( meshObject != null )
					meshObject.CastShadows = castDynamicShadows;
			}
		}

		/// <summary>
		/// Gets or sets the rendering distance.
		/// </summary>
		public float RenderingDistance
		{
			get { return renderingDistance; }
			set
			{
				renderingDistance = value;
				if( meshObject != null )
					meshObject.RenderingDistance = renderingDistance;
			}
		}

		/// <summary>
		/// Gets or sets the rendering distance for shadows.
		/// </summary>
		public float RenderingDistanceForShadows
		{
			get { return renderingDistanceForShadows; }
			set
			{
				renderingDistanceForShadows = value;
				if( meshObject != null )
					meshObject.RenderingDistanceForShadows = renderingDistanceForShadows;
			}
		}

		/// <summary>
		/// Gets or sets the render queue group.
		/// </summary>
		public RenderQueueGroups RenderQueueGroup
		{
			get { return renderQueueGroup; }
			set
			{
				renderQueueGroup = value;
				if( meshObject != null )
					meshObject.RenderQueueGroup = renderQueueGroup;
			}
		}

		/// <summary>
		/// Gets or sets the animation tree name.
		/// </summary>
		public string AnimationTreeName
		{
			get { return animationTreeName; }
			set
			{
				// Returning on an equal name avoids reloading the tree and restarting its
				// animation states.
				if( animationTreeName == value )
					return;
				animationTreeName = value;

				//recreate anim tree
				if( !string.IsNullOrEmpty( animationTreeName ) && meshObject != null && meshObject.Skeleton != null )
					AnimationTree_Create();
				else
					AnimationTree_Destroy();
			}
		}

		internal override void SetOwner( MapObject newOwner )
		{
			base.SetOwner( newOwner );

			//update UserData
			if( meshObject != null )
			{
				meshObject.UserData = newOwner;
				MapObject.AssociateSceneNodeWithMapObject( sceneNode, newOwner );
			}

			// The collision body stores the owner as its user data, so it is refreshed for the new
			// owner. The next line reads newOwner, so newOwner must not be null.
			UpdateCollisionBody();

			if( newOwner.IsPostCreated )
				newOwner.RecalculateMapBounds();
		}

		void DestroySpawnedByBoneSlotAttachments()
		{
			// Bone slots live in a dictionary on the owner that is shared by all of its attached
			// meshes; only the slots created by this mesh are removed.
			if( Owner.attachedMeshesBoneSlots != null )
			{
				List<MeshBoneSlot> toDelete = null;
				foreach( MeshBoneSlot slot in Owner.attachedMeshesBoneSlots.Values )
				{
					if( slot.Owner == this )
					{
						if( toDelete == null )
							toDelete = new List<MeshBoneSlot>();
						toDelete.Add( slot );
					}
				}

				// Slots are collected first and destroyed afterwards, because DestroyBoneSlot
				// removes entries from the dictionary being enumerated, and a Dictionary throws if
				// it changes during enumeration.
				if( toDelete != null )
				{
					for( int n = 0; n < toDelete.Count; n++ )
					{
						MeshBoneSlot slot = toDelete[ n ];
						DestroyBoneSlot( slot );
					}
				}
			}
		}

		void DestroyMeshAndSceneNode()
		{
			// The animation tree is stopped first, while its mesh object still exists.
			AnimationTree_Destroy();

			if( sceneNode != null )
			{
				// Bone slots reference bones of this mesh's skeleton, so they are removed before
				// the mesh object is detached and disposed.
				if( meshObject != null )
				{
					//destroy spawned by bone slot attachments
					DestroySpawnedByBoneSlotAttachments();

					sceneNode.Detach( meshObject );
					meshObject.Dispose();
					meshObject = null;
				}

				sceneNode.Dispose();
				sceneNode = null;
			}
		}

		internal override void RemoveOwner( bool applicationExit )
		{
			linkBonesToBodies = null;
			DestroyCollisionBody();
			// Only destroy and delete (true) free the mesh; a plain detach keeps it for the next owner.
			if( applicationExit )
				DestroyMeshAndSceneNode();

			// Owner is read here, before the base call runs.
			if( !applicationExit && Owner.IsPostCreated )
				Owner.RecalculateMapBounds();

			base.RemoveOwner( applicationExit );
		}

		internal override void TransformChanged()
		{
			base.TransformChanged();

			//update relation
			if( sceneNode != null )
			{
				// The exact rather than interpolated transform is used, matching what
				// UpdateCollisionBody places the static body at. The collision refresh that
				// follows is skipped while an editor drag is in progress.
				Vec3 pos; Quat rot; Vec3 scl;
				GetGlobalTransform( out pos, out rot, out scl );
				sceneNode._SetTransform( ref pos, ref rot, ref scl );
			}

			//update collision
			if( collision && Owner != null && !Owner.IsEditorTransformModifying() )
				UpdateCollisionBody();
		}

		internal override void Spawn()
		{
			base.Spawn();

			//update relation
			if( sceneNode != null )
			{
				// Spawning snaps the node to the interpolated transform that rendering will use.
				Vec3 pos; Quat rot; Vec3 scl;
				GetGlobalInterpolatedTransform( out pos, out rot, out scl );
				sceneNode._SetTransform( ref pos, ref rot, ref scl );
			}
		}

		internal override void SetWorldBoundsToOverallBounds( ref Bounds bounds )
		{
			base.SetWorldBoundsToOverallBounds( ref bounds );

			//additional
			if( sceneNode != null )
			{
				// The scene node's world bounds are merged into the owner's overall bounds, so the
				// mesh extent counts toward map bounds.
				Bounds b;
				sceneNode.GetWorldBounds( out b );
				bounds.Add( ref b );
			}
		}

		internal override void UpdatePosition()
		{
			base.UpdatePosition();

			//update animation
			if( animationTree != null && meshObject != null && EntitySystemWorld.Instance.Simulation &&
				!EntitySystemWorld.Instance.SystemPauseOfSimulation )
			{
				// The tree is advanced by the frame render step, and only while simulation runs
				// and is not paused by the system.
				float frameTimeStep = RendererWorld.Instance.FrameRenderTimeStep;

				animationTree.DoTick( frameTimeStep );
				animationTree.UpdateMeshObjectAnimationStates( frameTimeStep );
			}
		}

		internal override void NotifyBeforeRendering( Camera camera )
		{
			base.NotifyBeforeRendering( camera );

			//update relation
			if( sceneNode != null )
			{
				// In the editor, scene culling is turned off while the owner is being transformed.
				if( EntitySystemWorld.Instance.IsEditor() )
					sceneNode.AllowSceneManagementCulling = !Owner.IsEditorTransformModifying();

				// Each frame the node takes the interpolated owner transform. This happens before
				// LinkUpdate, which reads the node transform to convert body poses into mesh
				// space.
				Vec3 pos; Quat rot; Vec3 scl;
				GetGlobalInterpolatedTransform( out pos, out rot, out scl );
				sceneNode._SetTransform( ref pos, ref rot, ref scl );

				sceneNode.Visible = Owner.Visible && Visible;

				//update bones to bodies
				if( linkBonesToBodies != null )
					LinkUpdate();
			}
		}

		internal override void UpdateVisibility()
		{
			base.UpdateVisibility();

			if( sceneNode != null )
				sceneNode.Visible = Owner.Visible && Visible;
		}

		/// <summary>
		/// Finds the body with the smallest surface distance to the point. Bodies that reach
		/// distance zero while being the current closest are collected; if two or more were
		/// collected, the one whose origin is nearest by squared length wins. Returns null when the
		/// owner has no bodies.
		/// </summary>
		Body GetClosestBodyByPoint( Vec3 point )
		{
			Body closeBody = null;
			float closeDist = 0;
			foreach( Body body in Owner.PhysicsModel.Bodies )
			{
				float d = body.GetPointDistance( point );
				if( closeBody == null || d <= closeDist )
				{
					closeBody = body;
					closeDist = d;

					// A zero distance is taken to mean the point lies on or inside the body, so
					// several bodies can tie at zero.
					if( closeDist == 0 )
						_tempBodies.Add( body );
				}
			}

			//select closest
			if( _tempBodies.Count > 1 )
			{
				// Only the tied zero-distance bodies are compared, by the distance of their
				// position to the point.
				closeBody = null;
				closeDist = 0;
				for( int n = 0; n < _tempBodies.Count; n++ )
				{
					Body body = _tempBodies[ n ];
					float d = ( body.Position - point ).LengthSqr();
					if( closeBody == null || d < closeDist )
					{
						closeBody = body;
						closeDist = d;
					}
				}
			}

			// The shared list is emptied before returning, so the next call starts without
			// leftovers.
			_tempBodies.Clear();

			return closeBody;
		}

		/// <summary>
		/// Places a bone in world space through the mesh's parent scene node: the derived bone
		/// position is scaled, rotated and offset by the node. This is the same composition as
		/// MeshBoneSlot.GetGlobalTransform without slot offsets.
		/// </summary>
		void GetBoneGlobalTransformBySceneNode( Bone bone, out Vec3 pos, out Quat rot )
		{
			SceneNode sn = meshObject.ParentSceneNode;

			Vec3 p = bone.GetDerivedPosition();
			Quat r = bone.GetDerivedRotation();
			pos = sn.Position + sn.Rotation * ( p * sn.Scale );
			rot = sn.Rotation * r;
		}

		internal Body GetClosestBodyByBone( Bone bone )
		{
			Vec3 pos;
			Quat rot;
			GetBoneGlobalTransformBySceneNode( bone, out pos, out rot );
			return GetClosestBodyByPoint( pos );
		}

		/// <summary>
		/// Update information for links bones to bodies.
		/// </summary>
		public void UpdateLinksBonesToBodies()
		{
			// The method reads meshObject without a null check, so a mesh must be loaded. When
			// there are no bones or no bodies it returns and leaves any existing links unchanged.
			Skeleton skeleton = meshObject.Skeleton;
			if( skeleton == null || skeleton.RootBones.Count == 0 )
				return;

			if( Owner.PhysicsModel == null || Owner.PhysicsModel.Bodies.Length == 0 )
				return;

			//create links
			linkBonesToBodies = new List<LinkBoneToBody>( skeleton.Bones.Count );
			// Every bone, linked or not, is switched to manual control.
			foreach( Bone bone in skeleton.Bones )
			{
				//make bone manually updated
				bone.ManuallyControlled = true;

				// The owner chooses the body for each bone; a null body leaves that bone without a
				// link.
				Body body = Owner.OnAttachedMeshLinkBoneToBody( this, bone );

				if( body != null )
				{
					// Log.Fatal is raised when the chosen body is not among the owner's physics
					// model bodies.
					if( Array.IndexOf( Owner.PhysicsModel.Bodies, body ) == -1 )
						Log.Fatal( "MapObjectAttachedMesh: LinkBonesToBodies: The body does not belong to the owner physics model." );

					Vec3 pos;
					Quat rot;
					GetBoneGlobalTransformBySceneNode( bone, out pos, out rot );

					LinkBoneToBody l = new LinkBoneToBody();
					l.bone = bone;
					l.body = body;
					// Stores the bone's world pose relative to the body at this moment. LinkUpdate
					// computes body pose plus rotated offset, which gives back this same bone pose
					// while the body has not moved.
					l.positionOffset = ( pos - body.Position ) * body.Rotation.GetInverse();
					l.rotationOffset = body.Rotation.GetInverse() * rot;
					linkBonesToBodies.Add( l );
				}
			}
		}

		/// <summary>
		/// Release links of bones to bodies.
		/// </summary>
		public void RemoveLinksBonesToBodies()
		{
			linkBonesToBodies = null;
		}

		/// <summary>
		/// Blends a body between its previous and current tick pose. fraction is the elapsed time
		/// since the owner's last tick, measured in ticks; it is clamped to zero below and treated
		/// as the current pose from one upward.
		/// </summary>
		void GetBodyGlobalInterpolatedTransform( Body body, out Vec3 pos, out Quat rot )
		{
			float time = RendererWorld.Instance.FrameRenderTime;
			// Example: GameFPS 30 and a frame 0.02 s after the last tick give fraction 0.6, so the
			// position lies 60% of the way from OldPosition to Position and the rotation is
			// slerped by 0.6.
			float fraction = ( time - Owner.LastTickTime ) * EntitySystemWorld.Instance.GameFPS;
			if( fraction < 0 )
				fraction = 0;
			if( fraction < 1 )
			{
				pos = body.OldPosition * ( 1.0f - fraction ) + body.Position * fraction;
				rot = Quat.Slerp( body.OldRotation, body.Rotation, fraction );
			}
			else
			{
				pos = body.Position;
				rot = body.Rotation;
			}
		}

		/// <summary>
		/// For each link, the body's interpolated world pose plus the stored offset gives the
		/// bone's world pose. That pose is converted into mesh space through the scene node, then
		/// into the parent bone's space, and written as the bone's local transform.
		/// </summary>
		void LinkUpdate()
		{
			foreach( var l in linkBonesToBodies )
			{
				Body body = l.body;
				Bone bone = l.bone;

				//get body transforms
				Vec3 pos;
				Quat rot;
				GetBodyGlobalInterpolatedTransform( body, out pos, out rot );

				//apply offset
				pos = pos + rot * l.positionOffset;
				rot = rot * l.rotationOffset;

				//transform to mesh local coordinates
				SceneNode sn = meshObject.ParentSceneNode;
				// This inverts the scene node transform from GetBoneGlobalTransformBySceneNode:
				// subtract the position, apply the inverse rotation, then divide by the scale.
				Vec3 outPos = ( pos - sn.Position ) * sn.Rotation.GetInverse() * ( 1.0f / sn.Scale );
				// Example: node at (10,0,0), identity rotation, scale (2,2,2), target (10,0,2):
				// subtracting gives (0,0,2) and dividing by the scale gives (0,0,1).
				Quat outRot = sn.Rotation.GetInverse() * rot;

				//set bone local
				Vec3 outPos2 = outPos;
				Quat outRot2 = outRot;
				// Root bones take mesh-space values directly; child bones are made relative to the
				// parent's derived pose. That pose must already reflect the parent's update for
				// the result to match.
				if( bone.Parent != null )
				{
					Vec3 parentPos = bone.Parent.GetDerivedPosition();
					Quat parentRot = bone.Parent.GetDerivedRotation();
					outPos2 = ( outPos - parentPos ) * parentRot.GetInverse();
					outRot2 = parentRot.GetInverse() * outRot;
				}
				bone.Position = outPos2;
				bone.Rotation = outRot2;
			}
		}

		/// <summary>
		/// Updates the collision body.
		/// </summary>
		public void UpdateCollisionBody()
		{
			// Keeps the static collision body matching the current settings. With collision off,
			// or with no mesh name to build from, the body is destroyed.
			if( !Collision )
			{
				DestroyCollisionBody();
				return;
			}

			string name = ( !string.IsNullOrEmpty( CollisionSpecialMeshName ) ) ? CollisionSpecialMeshName : meshName;
			// With neither a special collision mesh nor a visible mesh there is nothing to build,
			// and a body of the old mesh no longer matches.
			if( string.IsNullOrEmpty( name ) )
			{
				DestroyCollisionBody();
				return;
			}

			MeshShape shape = null;
			// An existing body is reused while its shape still refers to the same mesh; otherwise
			// it is destroyed and built again. Shapes[0] is the single mesh shape created below.
			if( collisionBody != null )
			{
				shape = (MeshShape)collisionBody.Shapes[ 0 ];
				if( shape.MeshName != name )
				{
					DestroyCollisionBody();
					shape = null;
				}
			}

			//get body transforms
			Vec3 pos;
			Quat rot;
			Vec3 scale;
			GetGlobalTransform( out pos, out rot, out scale );

			// A new body is set up completely (static, owner data, transform, mesh shape, scale,
			// material) before it is pushed to the world.
			if( collisionBody == null )
			{
				//create body
				collisionBody = PhysicsWorld.Instance.CreateBody();
				collisionBody.Static = true;
				collisionBody._InternalUserData = Owner;
				collisionBody.Position = pos;
				collisionBody.Rotation = rot;

				//create mesh shape
				shape = collisionBody.CreateMeshShape();
				shape.MeshName = name;
				shape.MeshScale = scale;
				shape.MaterialName = CollisionMaterialName;
				shape.ContactGroup = 1;

				//add to world
				collisionBody.PushedToWorld = true;
			}
			else
			{
				//Position and Rotation
				if( collisionBody.Position != pos || collisionBody.Rotation != rot ||
					shape.MeshScale != scale )
				{
					collisionBody.Position = pos;
					collisionBody.Rotation = rot;

					//change scale
					if( shape.MeshScale != scale )
					{
						// Only a scale change takes the body out of the world and pushes it back,
						// so the shape is added again with the new mesh scale; position and
						// rotation are set on the live body.
						collisionBody.PushedToWorld = false;
						shape.MeshScale = scale;
						collisionBody.PushedToWorld = true;
					}
				}
			}
		}

		/// <summary>
		/// Destroys the collision body.
		/// </summary>
		public void DestroyCollisionBody()
		{
			if( collisionBody != null )
			{
				collisionBody.Dispose();
				collisionBody = null;
			}
		}

		/// <summary>
		/// Gets the collision body.
		/// </summary>
		public Body CollisionBody
		{
			get { return collisionBody; }
		}

		/// <summary>
		/// Collision updates are skipped while the editor is transforming the owner, so the body is
		/// brought up to date once the change is committed.
		/// </summary>
		internal override void OnEditorCommitTransformModifying()
		{
			base.OnEditorCommitTransformModifying();

			//update collision
			if( collision )
				UpdateCollisionBody();
		}

		/// <summary>
		/// Adds geometry for the static lighting calculation when the type casts static shadows.
		/// Each submesh gives one input mesh, plus one input object placed at this attachment's
		/// global transform. When the type receives static shadows, the object also gets lightmap
		/// UVs and a lightmap size.
		/// </summary>
		internal override unsafe void ProcessLightingAndShadows( List<StaticLightingManager.CalculationInputMesh> meshes, List<StaticLightingManager.CalculationInputMeshObject> objects, List<string> warnings )
		{
			base.ProcessLightingAndShadows( meshes, objects, warnings );

			if( !( TypeObject is MapObjectTypeAttachedMesh ) )
				return;
			MapObjectTypeAttachedMesh typeMesh = (MapObjectTypeAttachedMesh)TypeObject;

			//check CastStaticShadows
			if( !typeMesh.CastStaticShadows )
				return;

			string meshFileAbsolutePath = typeMesh.MeshName;

			Vec3 pos; Quat rot; Vec3 scl;
			GetGlobalTransform( out pos, out rot, out scl );

			//create buffer for found meshes
			Dictionary<SubMesh, StaticLightingManager.CalculationInputMesh> foundMeshes =
				new Dictionary<SubMesh, StaticLightingManager.CalculationInputMesh>();

			//add data from mesh (if not yet)
			Mesh mesh = MeshManager.Instance.Load( meshFileAbsolutePath );
			// If the named mesh fails to load, a fallback mesh from the engine's utilities is used
			// so the calculation still has geometry.
			if( mesh == null )
				mesh = MeshManager.Instance.Load( "Utils\\StaticGeometry\\InvalidMesh.mesh" );

			Vec3[] subMeshPositions = null;
			Vec3[] subMeshNormals = null;
			int[] subMeshIndices = null;

			// The subMesh arrays are reused as buffers by GetSomeGeometry. foundMeshes lives only
			// for this call, so input meshes are not shared with other attached meshes.
			for( int n = 0; n < mesh.SubMeshes.Length; n++ )
			{
				SubMesh subMesh = mesh.SubMeshes[ n ];

				StaticLightingManager.CalculationInputMesh infoMesh;
				if( !foundMeshes.TryGetValue( subMesh, out infoMesh ) )
				{
					subMesh.GetSomeGeometry( ref subMeshPositions, ref subMeshNormals, ref subMeshIndices );

					infoMesh = new StaticLightingManager.CalculationInputMesh( subMeshPositions, subMeshNormals, subMeshIndices );
					foundMeshes.Add( subMesh, infoMesh );

					if( typeMesh.ReceiveStaticShadows )
					{
						// Lightmap UVs come from the vertex channel marked by
						// UnwrappedTexCoordIndex. Without such a channel, no UVs are taken and a
						// warning naming the submesh is added.
						if( subMesh.UnwrappedTexCoordIndex != -1 )
						{
							VertexData data = subMesh.UseSharedVertices ? mesh.SharedVertexData : subMesh.VertexData;

							int i = data.VertexDeclaration.FindElementBySemantic( VertexElementSemantic.TextureCoordinates, subMesh.UnwrappedTexCoordIndex );
							if( i != -1 )
							{
								Vec2[] infoMeshLightmapTexCoords = new Vec2[ subMeshPositions.Length ];

								VertexElement ve = data.VertexDeclaration.Elements[ i ];
								HardwareVertexBuffer vb = data.VertexBufferBinding.GetBuffer( ve.Source );

								// The vertex buffer is locked read-only, and one Vec2 is read per
								// vertex at the element offset, stepping by the vertex size. The
								// buffer is unlocked after the loop.
								byte* pBase = (byte*)vb.Lock( HardwareVertexBuffer.LockOptions.ReadOnly ).ToPointer();
								byte* pData = pBase + ve.Offset;

								for( int j = 0; j < data.VertexCount; j++ )
								{
									infoMeshLightmapTexCoords[ j ] = *(Vec2*)pData;
									pData += vb.VertexSizeInBytes;
								}

								vb.Unlock();

								infoMesh.LightmapTexCoords = infoMeshLightmapTexCoords;
							}
						}

						if( infoMesh.LightmapTexCoords == null )
						{
							string error = string.Format(
								"Not marked UV Unwrap channel for submesh {0} of \"{1}\".", n, mesh.Name );
							warnings.Add( error );
						}
					}

					meshes.Add( infoMesh );
				}

				string objectName = string.Format( "MapObjectAttachedMesh: {0}:{1}, {2}",
					meshFileAbsolutePath, n, pos );
				StaticLightingManager.CalculationInputMeshObject inputObject = new StaticLightingManager.CalculationInputMeshObject(
					pos, rot, scl, infoMesh, objectName );
				if( infoMesh.LightmapTexCoords != null )
				{
					//sum area for the 3D space, 2D space (in points of a UV-map)
					Mat4 transform = new Mat4( rot.ToMat3() * Mat3.FromScale( scl ), pos );
					// Texel density is estimated by comparing the object's total world-space
					// triangle area with its total UV area.
					float sum3DSpace = 0.0f;
					float sum2DSpace = 0.0f;

					Vec3[] triangle = new Vec3[ 3 ];
					Vec2[] triangleCoords = new Vec2[ 3 ];
					// Indices are read as a plain triangle list, three per triangle. A triangle is
					// skipped when its first vertex equals either of the other two.
					int numTriangles = infoMesh.Indices.Length / 3;
					for( int t = 0; t < numTriangles; t++ )
					{
						//get triangle
						for( int v = 0; v < 3; v++ )
						{
							int index = infoMesh.Indices[ t * 3 + v ];
							triangle[ v ] = transform * infoMesh.Positions[ index ];
							triangleCoords[ v ] = infoMesh.LightmapTexCoords[ index ];
						}

						//check for degenerate
						if( triangle[ 0 ] != triangle[ 1 ] && triangle[ 0 ] != triangle[ 2 ] )
						{
							//3D space				
							Vec3 ab3 = triangle[ 1 ] - triangle[ 0 ];
							Vec3 ac3 = triangle[ 2 ] - triangle[ 0 ];
							float sideAB3d = ab3.Length();
							float sideAC3d = ac3.Length();
							float angle3d = (float)MathUtils.GetVectorsAngle( ab3, ac3 );
							// Triangle area is half the product of two sides and the sine of their
							// angle. Example: sides 2 and 3 at a right angle give 0.5 × 2 × 3 × 1
							// = 3.
							float area3D = 0.5f * sideAB3d * sideAC3d * MathFunctions.Sin( angle3d );
							sum3DSpace += area3D;
						}

						//check for degenerate
						if( triangleCoords[ 0 ] != triangleCoords[ 1 ] &&
							triangleCoords[ 0 ] != triangleCoords[ 2 ] )
						{
							//2D space
							Vec2 ab2 = triangleCoords[ 1 ] - triangleCoords[ 0 ];
							Vec2 ac2 = triangleCoords[ 2 ] - triangleCoords[ 0 ];
							float sideAB2d = ab2.Length();
							float sideAC2d = ac2.Length();
							float angle2d = (float)MathUtils.GetVectorsAngle( ab2, ac2 );
							float area2D = 0.5f * sideAB2d * sideAC2d * MathFunctions.Sin( angle2d );
							sum2DSpace += area2D;
						}
					}

					//calculate lightmap size for this mesh object
					float size2 = MathFunctions.Sqrt( sum3DSpace / sum2DSpace ) * StaticLightingManager.Instance.PixelsPerUnit;
					// Side length is the square root of the world-to-UV area ratio times
					// PixelsPerUnit, rounded up and at least 1. Example: area 4, UV area 0.25 and
					// 16 pixels per unit give √16 × 16 = 64; 64.3 becomes 65.
					int lightmapSize = (int)( size2 + 0.9999f );//add 0.9999 for restore ceil
					if( lightmapSize < 1 )
						lightmapSize = 1;
					inputObject.LightmapSize = new Vec2i( lightmapSize, lightmapSize );
				}
				// The pair of this mesh and the submesh index lets ApplyStaticLightingAndShadows pick
				// out its own results from the shared list.
				inputObject.UserData = new Pair<MapObjectAttachedMesh, int>( this, n );

				objects.Add( inputObject );
			}
		}

		internal override void ApplyStaticLightingAndShadows( List<StaticLightingManager.CalculationOutputMeshObject> results )
		{
			base.ApplyStaticLightingAndShadows( results );

			// Atlas positions from the results are in pixels; dividing by the packed atlas size
			// turns them into 0–1 texture coordinates.
			Vec2i packedLightmaps = StaticLightingManager.Instance._GetPackedLightmapsSize();

			// Old data is discarded. If no result belongs to this mesh, lightmapData stays null
			// and the mesh is no longer saved for lightmaps.
			lightmapData = null;

			foreach( StaticLightingManager.CalculationOutputMeshObject outputMeshObject in results )
			{
				object obj = outputMeshObject.MeshObject.UserData;
				// Only results tagged by ProcessLightingAndShadows with this attachment are taken;
				// the second value of the pair is the submesh index.
				if( obj is Pair<MapObjectAttachedMesh, int> )
				{
					Pair<MapObjectAttachedMesh, int> p = (Pair<MapObjectAttachedMesh, int>)obj;
					if( p.First == this )
					{
						int subMeshIndex = p.Second;

						Map.LightmapSubMeshItem lightmapItem = new Map.LightmapSubMeshItem();
						lightmapItem.subMeshIndex = subMeshIndex;
						lightmapItem.textureNumber = outputMeshObject.TextureNumber;

						Vec2i texCoordPos = outputMeshObject.TexCoordPosition;
						Vec2i texCoordSize = outputMeshObject.TexCoordSize;
						// Example: position (256,0) and size (128,128) in a 1024×1024 atlas give
						// scroll (0.25,0) and scale (0.125,0.125).
						lightmapItem.texCoordScroll = texCoordPos.ToVec2() / packedLightmaps.ToVec2();
						lightmapItem.texCoordScale = texCoordSize.ToVec2() / packedLightmaps.ToVec2();

						if( lightmapData == null )
							lightmapData = new List<Map.LightmapSubMeshItem>();
						lightmapData.Add( lightmapItem );
					}
				}
			}

			UseStaticLighting();
		}

		internal override void _OnEditorStaticLightingEnableChange()
		{
			base._OnEditorStaticLightingEnableChange();
			UseStaticLighting();
		}

		/// <summary>
		/// Applies lightmap data to each sub-object of the mesh, using the forced material when one
		/// is set.
		/// </summary>
		void UseStaticLighting()
		{
			MapObjectTypeAttachedMesh typeMesh = TypeObject as MapObjectTypeAttachedMesh;
			if( typeMesh == null )
				return;

			if( !typeMesh.ReceiveStaticShadows )
				return;

			if( meshObject == null )
				return;

			//lightmap of the map object
			for( int nSubMesh = 0; nSubMesh < meshObject.SubObjects.Length; nSubMesh++ )
			{
				SubMesh subMesh = meshObject.Mesh.SubMeshes[ nSubMesh ];
				string nameMaterial = subMesh.MaterialName;
				if( !string.IsNullOrEmpty( typeMesh.ForceMaterial ) )
					nameMaterial = typeMesh.ForceMaterial;
				MeshObject.SubObject subObject = meshObject.SubObjects[ nSubMesh ];

				// When the map does not take the lightmap data for a sub-object, the plain
				// material is restored and static lighting is turned off for it.
				if( !Map.Instance.SetSplitMeshLightmapDataSubObjectList(
					subMesh, nameMaterial, lightmapData, subObject ) )
				{
					subObject.MaterialName = nameMaterial;
					subObject.Parent.UseStaticLighting = false;
				}
			}
		}

		internal override bool NeedSaveToMap()
		{
			// Lightmap data makes the object need saving to the map even when the base class says
			// otherwise.
			if( lightmapData != null )
				return true;
			return base.NeedSaveToMap();
		}

		/// <summary>
		/// Writes one "item" child per lightmap entry under "lightmapData", with the submesh index,
		/// texture number, scroll and scale stored as strings.
		/// </summary>
		internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			if( lightmapData != null )
			{
				TextBlock lightmapDataBlock = block.AddChild( "lightmapData" );

				foreach( Map.LightmapSubMeshItem item in lightmapData )
				{
					TextBlock c = lightmapDataBlock.AddChild( "item" );
					c.SetAttribute( "subMeshIndex", item.subMeshIndex.ToString() );
					c.SetAttribute( "textureNumber", item.textureNumber.ToString() );
					c.SetAttribute( "texCoordScroll", item.texCoordScroll.ToString() );
					c.SetAttribute( "texCoordScale", item.texCoordScale.ToString() );
				}
			}
		}

		/// <summary>
		/// Creates a bone slot (attachment point for MapObjects).
		/// </summary>
		public MeshBoneSlot CreateBoneSlot( string name, string boneName,
			Vec3 positionOffset, Quat rotationOffset )
		{
			// Slot names must be unique across all attached meshes of the owner, because they
			// share one dictionary. A duplicate name, a missing mesh, a missing skeleton or an
			// unknown bone each log a warning and return null.
			if( Owner.attachedMeshesBoneSlots != null && Owner.attachedMeshesBoneSlots.ContainsKey( name ) )
			{
				Log.Warning( "MapObjectAttachedMesh: AddBoneSlot: Bone slot with name \"{0}\" already exists.", name );
				return null;
			}

			if( MeshObject == null )
			{
				Log.Warning( "MapObjectAttachedMesh: AddBoneSlot: No mesh (MeshObject == null)." );
				return null;
			}

			Skeleton skeleton = MeshObject.Skeleton;
			if( skeleton == null )
			{
				Log.Warning( "MapObjectAttachedMesh: AddBoneSlot: Mesh are not contains skeleton (MeshObject.Skeleton == null)." );
				return null;
			}

			Bone bone = skeleton.GetBone( boneName );
			if( bone == null )
			{
				Log.Warning( "MapObjectAttachedMesh: AddBoneSlot: Not exists bone with name \"{0}\".", boneName );
				return null;
			}

			MeshBoneSlot slot = new MeshBoneSlot( this, name, bone );
			slot.PositionOffset = positionOffset;
			slot.RotationOffset = rotationOffset;

			//save
			if( Owner.attachedMeshesBoneSlots == null )
				Owner.attachedMeshesBoneSlots = new Dictionary<string, MeshBoneSlot>();
			// The dictionary is created on first use, so an owner without slots keeps it null.
			Owner.attachedMeshesBoneSlots.Add( slot.Name, slot );

			return slot;
		}

		/// <summary>
		/// Creates a bone slot (attachment point for MapObjects).
		/// </summary>
		public MeshBoneSlot CreateBoneSlot( string name, string boneName )
		{
			return CreateBoneSlot( name, boneName, Vec3.Zero, Quat.Identity );
		}

		/// <summary>
		/// Destroys a bone slot.
		/// </summary>
		public void DestroyBoneSlot( MeshBoneSlot boneSlot )
		{
			// Log.Fatal is raised when the slot belongs to another attached mesh.
			if( boneSlot.Owner != this )
				Log.Fatal( "MapObjectAttachedMesh: RemoveBoneSlot: Bone slot is not owned by this attached mesh." );

			//destroy links to removed slot
			foreach( MapObjectAttachedObject attachedObject in Owner.AttachedObjects )
			{
				// Attached objects that hang from this slot are detached from it before it is
				// removed, so none keeps referring to a slot that no longer exists.
				if( attachedObject.BoneSlot == boneSlot )
					attachedObject.BoneSlot = null;
			}

			Owner.attachedMeshesBoneSlots.Remove( boneSlot.Name );
		}

		/// <summary>
		/// Gets the animation tree. Default value is null. 
		/// </summary>
		public AnimationTree AnimationTree
		{
			get { return animationTree; }
		}

		void AnimationTree_Create()
		{
			AnimationTree_Destroy();

			bool looping = true;

			// In the map editor, animations are loaded without looping.
			if( EngineApp.Instance.ApplicationType == EngineApp.ApplicationTypes.MapEditor )
				looping = false;

			// Any previous tree was stopped by AnimationTree_Destroy above, so only one tree
			// drives the mesh at a time.
			animationTree = AnimationTreeManager.Instance.LoadForMeshObject( animationTreeName, meshObject, looping );
		}

		void AnimationTree_Destroy()
		{
			// All animation states are stopped before the tree is dropped.
			if( animationTree != null )
			{
				animationTree.StopAllAnimationStates();
				animationTree = null;
			}
		}
	}
}
