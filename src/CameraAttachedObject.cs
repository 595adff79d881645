/*
 * Keeps a set of items (mesh, particle system or billboard settings) copied from the object's
 * type, and gives every camera that renders the object its own group of scene objects for those
 * items. OnRender finds or lazily creates the group for the rendering camera, unless it is a
 * shadow map camera. It then walks every group, rebuilding the scene objects of items whose
 * creation settings changed. Each data is updated with visible true only in the current camera's
 * group. Items and groups are kept in step: CreateItem adds data to each existing group, and
 * CreateCameraDataGroup builds data for each existing item. Teardown removes data before items,
 * and OnRenderFrame drops groups whose camera has been disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using Engine.EntitySystem;
using Engine.FileSystem;
using Engine.MathEx;
using Engine.Utils;
using Engine.Renderer;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents an attached to camera generic objects (such as a particle systems, mesh objects, etc).
	/// </summary>
	public class CameraAttachedObject : MapGeneralObject
	{
		/// <summary>
		/// Type descriptor read by OnPostCreate to build the items, and exposed through the Type
		/// property.
		/// </summary>
		[Entity.TypeField()]
		CameraAttachedObjectType _type;

		/// <summary>
		/// Every item made by CreateItem, in creation order; each camera group holds one data entry
		/// per item, in the same order.
		/// </summary>
		List<Item> items = new List<Item>();

		/// <summary>
		/// One group per camera that has rendered this object; shadow map cameras never get one.
		/// </summary>
		List<CameraItemDataGroup> cameraItemDatas = new List<CameraItemDataGroup>();
		/// <summary>
		/// Read-only wrapper over cameraItemDatas, returned by GetAllDataGroups; it sees later
		/// additions and removals because it wraps the live list.
		/// </summary>
		ReadOnlyCollection<CameraItemDataGroup> cameraItemDatasReadOnly;

		/// <summary>Represents a base class of item of <see cref="CameraAttachedObject"/>.</summary>
		public abstract class Item
		{
			Vec3 position;
			/// <summary>
			/// Set by ApplyAttachedRendering when a setting used only at creation changes. OnRender
			/// then destroys and recreates this item's objects in every group, and clears the flag
			/// after the pass.
			/// </summary>
			internal bool renderAtLeastOnce;

			protected Item()
			{
			}

			/// <summary>Gets or sets the position of item.</summary>
			public Vec3 Position
			{
				get { return position; }
				set { position = value; }
			}

			/// <summary>
			/// Copies the type item's settings. Subclasses call this first and then cast to their
			/// matching type item, so a mismatched type item throws an InvalidCastException.
			/// </summary>
			internal virtual void SetFromType( CameraAttachedObjectType.Item i )
			{
				Position = i.Position;
			}

			/// <summary>
			/// Only setters whose values are read in CreateObjects call this (mesh name, forced
			/// material, render queue group, particle name). Other properties are read on every
			/// update and need no rebuild.
			/// </summary>
			internal void ApplyAttachedRendering()
			{
				renderAtLeastOnce = true;
			}
		}

		/// <summary>Represents a mesh item of <see cref="CameraAttachedObject"/>.</summary>
		public class MeshItem : Item
		{
			Quat rotation = Quat.Identity;
			Vec3 scale = new Vec3( 1, 1, 1 );
			bool allowFrustumGlobalClipPlanes = true;
			/// <summary>
			/// When true, UpdateObject scales the node by the camera's average clip distance and
			/// marks the mesh object as sky geometry.
			/// </summary>
			bool thisIsSkyGeometry;

			//mesh item
			string meshName = "";
			string forceMaterial = "";
			RenderQueueGroups renderQueueGroup = RenderQueueGroups.Main;

			public MeshItem()
			{
			}

			/// <summary>Gets or sets the rotation of mesh.</summary>
			public Quat Rotation
			{
				get { return rotation; }
				set { rotation = value; }
			}

			/// <summary>Gets or sets the scale of mesh.</summary>
			public Vec3 Scale
			{
				get { return scale; }
				set { scale = value; }
			}

			/// <summary>Gets or sets a value whether to use global clip planes of camera frustum.</summary>
			public bool AllowFrustumGlobalClipPlanes
			{
				get { return allowFrustumGlobalClipPlanes; }
				set { allowFrustumGlobalClipPlanes = value; }
			}

			//mesh item

			/// <summary>
			/// Gets or sets the name of mesh.
			/// </summary>
			public string MeshName
			{
				get { return meshName; }
				// The mesh object is created from this name, so a change needs its objects
				// recreated.
				set
				{
					meshName = value;
					ApplyAttachedRendering();
				}
			}

			/// <summary>
			/// Empty means keep the mesh's own materials; CreateObjects replaces materials only
			/// when this is non-empty.
			/// </summary>
			[DefaultValue( "" )]
			public string ForceMaterial
			{
				get { return forceMaterial; }
				set
				{
					forceMaterial = value;
					ApplyAttachedRendering();
				}
			}

			/// <summary>
			/// Assigned to the mesh object only when it is created, hence the rebuild flag.
			/// </summary>
			public RenderQueueGroups RenderQueueGroup
			{
				get { return renderQueueGroup; }
				set
				{
					renderQueueGroup = value;
					ApplyAttachedRendering();
				}
			}

			/// <summary>
			/// Gets or sets a value whether this geometry is part of any background object of skybox and skydome.
			/// </summary>
			public bool ThisIsSkyGeometry
			{
				get { return thisIsSkyGeometry; }
				set { thisIsSkyGeometry = value; }
			}

			/// <summary>
			/// Because the copy goes through the properties, it also raises renderAtLeastOnce. The
			/// next OnRender therefore rebuilds this item's objects in every group once.
			/// </summary>
			internal override void SetFromType( CameraAttachedObjectType.Item i )
			{
				base.SetFromType( i );

				CameraAttachedObjectType.MeshItem type = (CameraAttachedObjectType.MeshItem)i;

				Rotation = type.Rotation;
				Scale = type.Scale;
				AllowFrustumGlobalClipPlanes = type.AllowFrustumGlobalClipPlanes;

				//mesh item
				MeshName = type.MeshName;
				ForceMaterial = type.ForceMaterial;
				RenderQueueGroup = type.RenderQueueGroup;
				ThisIsSkyGeometry = type.ThisIsSkyGeometry;
			}
		}

		/// <summary>Represents a particle item of <see cref="CameraAttachedObject"/>.</summary>
		public class ParticleItem : Item
		{
			Quat rotation = Quat.Identity;
			Vec3 scale = new Vec3( 1, 1, 1 );

			//particle item
			string particleName = "";

			public ParticleItem()
			{
			}

			/// <summary>Gets or sets the rotation of particle system.</summary>
			public Quat Rotation
			{
				get { return rotation; }
				set { rotation = value; }
			}

			/// <summary>Gets or sets the scale of particle system.</summary>
			public Vec3 Scale
			{
				get { return scale; }
				set { scale = value; }
			}

			//particle item

			/// <summary>
			/// Gets or sets the name of particle system.
			/// </summary>
			public string ParticleName
			{
				get { return particleName; }
				set
				{
					particleName = value;
					ApplyAttachedRendering();
				}
			}

			/// <summary>
			/// Setting ParticleName through its property raises renderAtLeastOnce, as the mesh item
			/// does.
			/// </summary>
			internal override void SetFromType( CameraAttachedObjectType.Item i )
			{
				base.SetFromType( i );

				CameraAttachedObjectType.ParticleItem type = (CameraAttachedObjectType.ParticleItem)i;

				Rotation = type.Rotation;
				Scale = type.Scale;

				//particle item
				ParticleName = type.ParticleName;
			}
		}

		/// <summary>Represents a billboard item of <see cref="CameraAttachedObject"/>.</summary>
		public class BillboardItem : Item
		{
			ColorValue color = new ColorValue( 1, 1, 1 );
			Vec2 size = new Vec2( 1, 1 );
			string material = "";
			/// <summary>
			/// Zero disables fading. Otherwise the alpha value moves toward 1 or 0 by
			/// FrameRenderTimeStep * FadeVelocity on each step.
			/// </summary>
			float fadeVelocity;

			/// <summary>
			/// When true, each camera's data decides visibility through
			/// Map.Instance.OnIsBillboardVisibleByCamera and fades its own alphaFade; the shared
			/// Alpha is then not used.
			/// </summary>
			bool cameraVisibleCheck;
			/// <summary>
			/// Passed unchanged to Map.Instance.OnIsBillboardVisibleByCamera.
			/// </summary>
			float cameraVisibleStartOffset = 1;

			/// <summary>
			/// Shared by the data of all cameras for this item; it is used when CameraVisibleCheck
			/// is false.
			/// </summary>
			float alpha = 1;

			/// <summary>
			/// Frame time of the last update that stepped Alpha, so the shared fade advances once
			/// per frame however many cameras render the item.
			/// </summary>
			internal float prevTimeCameraVisibleCheck;

			public BillboardItem()
			{
			}

			public ColorValue Color
			{
				get { return color; }
				set { color = value; }
			}

			public Vec2 Size
			{
				get { return size; }
				set { size = value; }
			}

			/// <summary>
			/// No rebuild flag here; CameraBillboardItemData.UpdateObject compares and reassigns
			/// the material on each update.
			/// </summary>
			public string MaterialName
			{
				get { return material; }
				set { material = value; }
			}

			/// <summary>
			/// Defines how much fast the billboard will fade out and fade in when render.
			/// </summary>
			public float FadeVelocity
			{
				get { return fadeVelocity; }
				set { fadeVelocity = value; }
			}

			public bool CameraVisibleCheck
			{
				get { return cameraVisibleCheck; }
				set { cameraVisibleCheck = value; }
			}

			public float CameraVisibleStartOffset
			{
				get { return cameraVisibleStartOffset; }
				set { cameraVisibleStartOffset = value; }
			}

			public float Alpha
			{
				get { return alpha; }
				set { alpha = value; }
			}

			internal override void SetFromType( CameraAttachedObjectType.Item i )
			{
				base.SetFromType( i );

				CameraAttachedObjectType.BillboardItem type = (CameraAttachedObjectType.BillboardItem)i;

				Color = type.Color;
				Size = type.Size;
				MaterialName = type.MaterialName;
				FadeVelocity = type.FadeVelocity;
				CameraVisibleCheck = type.CameraVisibleCheck;
				CameraVisibleStartOffset = type.CameraVisibleStartOffset;

				// With fading enabled the billboard starts fully transparent and fades in. The
				// field is set directly, after the copied FadeVelocity is known.
				if( FadeVelocity != 0 )
					alpha = 0;
			}
		}

		/// <summary>Represents a descriptor of rendering pair <see cref="Item"/> and <see cref="Camera"/>.</summary>
		public abstract class CameraItemData
		{
			/// <summary>
			/// Supplies the Camera through Owner when positioning objects.
			/// </summary>
			CameraItemDataGroup parentGroup;

			Item item;

			internal CameraItemData( CameraItemDataGroup parentGroup, Item item )
			{
				this.parentGroup = parentGroup;
				this.item = item;
			}

			/// <summary>Gets the parent group.</summary>
			public CameraItemDataGroup Owner
			{
				get { return parentGroup; }
			}

			/// <summary>Gets the <see cref="Item"/> of holded data.</summary>
			public Item Item
			{
				get { return item; }
			}

			/// <summary>
			/// Lifecycle: CreateItemData calls CreateObjects once after construction, and OnRender
			/// calls UpdateObject on every render. DestroyObjects runs before removal, and OnRender
			/// may call DestroyObjects then CreateObjects again to rebuild a changed item.
			/// </summary>
			internal virtual void CreateObjects()
			{
			}

			internal virtual void UpdateObject( bool visible )
			{
			}

			internal virtual void DestroyObjects()
			{
			}
		}

		/// <summary>Represents a mesh descriptor of rendering pair <see cref="Camera"/> and <see cref="MeshItem"/>.</summary>
		public class CameraMeshItemData : CameraItemData
		{
			MeshObject meshObject;
			SceneNode sceneNode;

			internal CameraMeshItemData( CameraItemDataGroup owner, Item item )
				: base( owner, item )
			{
			}

			/// <summary>Gets the mesh of attached mesh object.</summary>
			public MeshObject MeshObject
			{
				get { return meshObject; }
			}

			/// <summary>Gets the scene node of attached mesh object.</summary>
			public SceneNode SceneNode
			{
				get { return sceneNode; }
			}

			/// <summary>
			/// If CreateMeshObject returns null, no scene node is made. UpdateObject and
			/// DestroyObjects then do nothing, since both test sceneNode.
			/// </summary>
			internal override void CreateObjects()
			{
				base.CreateObjects();

				MeshItem meshItem = (MeshItem)Item;

				meshObject = SceneManager.Instance.CreateMeshObject( meshItem.MeshName );
				if( meshObject != null )
				{
					meshObject.CastShadows = false;
					meshObject.RenderQueueGroup = meshItem.RenderQueueGroup;

					//replace material if need
					if( !string.IsNullOrEmpty( meshItem.ForceMaterial ) )
					{
						// Manual LOD levels carry their own sub objects, so the forced material is
						// also written into each of them.
						meshObject.SetMaterialNameForAllSubObjects( meshItem.ForceMaterial );

						foreach( var manualLod in meshObject.ManualLodLevels )
						{
							foreach( var subObject in manualLod.SubObjects )
								subObject.MaterialName = meshItem.ForceMaterial;
						}
					}

					sceneNode = new SceneNode();
					// Culling is turned off for the node, so its visibility is set only by
					// UpdateObject.
					sceneNode.AllowSceneManagementCulling = false;
					sceneNode.Attach( meshObject );
				}
			}

			/// <summary>
			/// visible is true only for the group of the camera now rendering. Copies belonging to
			/// other cameras are hidden, so each camera sees just its own.
			/// </summary>
			internal override void UpdateObject( bool visible )
			{
				base.UpdateObject( visible );

				if( sceneNode != null )
				{
					sceneNode.Visible = visible;

					if( visible )
					{
						MeshItem meshItem = (MeshItem)Item;

						//set position / rotation
						Camera camera = Owner.Camera;
						Vec3 cameraPosition = camera.Position;
						// For a reflected camera, the position is mirrored through the reflection
						// matrix, so the object is placed relative to the mirrored viewpoint.
						if( camera.IsReflected() )
							cameraPosition = camera.GetReflectionMatrix() * cameraPosition;
						// The position is an offset from the camera, while the rotation is used as
						// is, not relative to the camera.
						sceneNode.Position = cameraPosition + meshItem.Position;
						sceneNode.Rotation = meshItem.Rotation;

						//set scale
						sceneNode.Scale = meshItem.Scale;
						if( meshItem.ThisIsSkyGeometry )
						{
							//update scaling
							float averageDistance = ( camera.NearClipDistance + camera.FarClipDistance ) / 2;
							sceneNode.Scale = meshItem.Scale * averageDistance;
						}

						//update sky geometry setting
						meshObject.ThisIsSkyGeometry = meshItem.ThisIsSkyGeometry;

						//update AllowFrustumGlobalClipPlanes
						foreach( var subObject in meshObject.SubObjects )
						{
							subObject.AllowFrustumGlobalClipPlanes =
								meshItem.AllowFrustumGlobalClipPlanes;
						}
					}
				}

			}

			/// <summary>
			/// The node exists only when the mesh object was created, so meshObject is non-null
			/// here. It is detached before either object is disposed.
			/// </summary>
			internal override void DestroyObjects()
			{
				if( sceneNode != null )
				{
					sceneNode.Detach( meshObject );

					meshObject.Dispose();
					meshObject = null;

					sceneNode.Dispose();
					sceneNode = null;
				}

				base.DestroyObjects();
			}
		}

		/// <summary>Represents a particle descriptor of rendering pair <see cref="Camera"/> and <see cref="ParticleItem"/>.</summary>
		public class CameraParticleItemData : CameraItemData
		{
			ParticleSystem particleSystem;
			SceneNode sceneNode;

			internal CameraParticleItemData( CameraItemDataGroup owner, Item item )
				: base( owner, item )
			{
			}

			/// <summary>Gets the particle system of attached particle item.</summary>
			public ParticleSystem ParticleSystem
			{
				get { return particleSystem; }
			}

			/// <summary>Gets the scene node of attached particle item.</summary>
			public SceneNode SceneNode
			{
				get { return sceneNode; }
			}

			internal override void CreateObjects()
			{
				base.CreateObjects();

				ParticleItem particleItem = (ParticleItem)Item;

				// A null result leaves sceneNode null, which makes UpdateObject and DestroyObjects
				// no-ops.
				particleSystem = SceneManager.Instance.CreateParticleSystem( particleItem.ParticleName );

				if( particleSystem != null )
				{
					particleSystem.CastShadows = false;

					sceneNode = new SceneNode();
					sceneNode.AllowSceneManagementCulling = false;
					sceneNode.Attach( particleSystem );
				}
			}

			internal override void UpdateObject( bool visible )
			{
				base.UpdateObject( visible );

				//update particle

				if( sceneNode != null )
				{
					sceneNode.Visible = visible;

					if( visible )
					{
						ParticleItem particleItem = (ParticleItem)Item;

						Camera camera = Owner.Camera;
						Vec3 cameraPosition = camera.Position;
						if( camera.IsReflected() )
							cameraPosition = camera.GetReflectionMatrix() * cameraPosition;
						sceneNode.Position = cameraPosition + particleItem.Position;
						sceneNode.Rotation = particleItem.Rotation;
						sceneNode.Scale = particleItem.Scale;
					}
				}

			}

			/// <summary>
			/// Same teardown order as the mesh data: detach, dispose the particle system, then
			/// dispose the node.
			/// </summary>
			internal override void DestroyObjects()
			{
				if( sceneNode != null )
				{
					sceneNode.Detach( particleSystem );

					particleSystem.Dispose();
					particleSystem = null;

					sceneNode.Dispose();
					sceneNode = null;
				}

				base.DestroyObjects();
			}
		}

		/// <summary>Represents a billboard descriptor of rendering pair <see cref="Camera"/> and <see cref="BillboardItem"/>.</summary>
		public class CameraBillboardItemData : CameraItemData
		{
			BillboardSet billboardSet;
			SceneNode sceneNode;

			float alphaFade;

			internal CameraBillboardItemData( CameraItemDataGroup owner, Item item )
				: base( owner, item )
			{
			}

			/// <summary>Gets the billboard set attached to this object.</summary>
			public BillboardSet BillboardSet
			{
				get { return billboardSet; }
			}

			/// <summary>Gets the scene node of attached billboard item.</summary>
			public SceneNode SceneNode
			{
				get { return sceneNode; }
			}

			/// <summary>
			/// Creates a set holding one billboard at the node origin in the item's colour;
			/// UpdateObject refers to it as Billboards[0].
			/// </summary>
			internal override void CreateObjects()
			{
				base.CreateObjects();

				var billboardItem = (BillboardItem)Item;

				billboardSet = SceneManager.Instance.CreateBillboardSet( 1 );
				billboardSet.CreateBillboard( Vec3.Zero, billboardItem.Color );
				billboardSet.DefaultSize = billboardItem.Size;
				billboardSet.MaterialName = billboardItem.MaterialName;

				sceneNode = new SceneNode();
				sceneNode.AllowSceneManagementCulling = false;
				sceneNode.Attach( billboardSet );
			}

			/// <summary>
			/// Material and size are synced here because their setters do not flag a rebuild. The
			/// node follows the camera position without rotation, and visibility and colour are
			/// then chosen by one of the paths below.
			/// </summary>
			internal override void UpdateObject( bool visible )
			{
				base.UpdateObject( visible );

				if( sceneNode != null )
				{
					var billboardItem = (BillboardItem)Item;

					//update material
					if( billboardSet.MaterialName != billboardItem.MaterialName )
						billboardSet.MaterialName = billboardItem.MaterialName;

					//update size
					if( billboardSet.DefaultSize != billboardItem.Size )
						billboardSet.DefaultSize = billboardItem.Size;

					//set position / rotation
					var camera = Owner.Camera;
					var cameraPosition = camera.Position;
					if( camera.IsReflected() )
						cameraPosition = camera.GetReflectionMatrix() * cameraPosition;
					var position = cameraPosition + billboardItem.Position;
					sceneNode.Position = position;

					// Runs only for the first data of this item updated in a frame, across all
					// groups, and steps the shared Alpha. The fade direction follows the visible
					// value of that first call.
					if( !billboardItem.CameraVisibleCheck &&
						billboardItem.prevTimeCameraVisibleCheck != RendererWorld.Instance.FrameRenderTime )
					{
						billboardItem.prevTimeCameraVisibleCheck = RendererWorld.Instance.FrameRenderTime;

						if( billboardItem.FadeVelocity != 0 )
						{
							if( visible )
							{
								//fade in
								if( billboardItem.Alpha < 1 )
								{
									// For example, Alpha 0.9, step 0.1 and velocity 2 give 1.1,
									// which is clamped to 1.
									billboardItem.Alpha += RendererWorld.Instance.FrameRenderTimeStep * billboardItem.FadeVelocity;
									if( billboardItem.Alpha > 1 )
										billboardItem.Alpha = 1;
								}
							}
							else
							{
								//fade out
								if( billboardItem.Alpha > 0 )
								{
									billboardItem.Alpha -= RendererWorld.Instance.FrameRenderTimeStep * billboardItem.FadeVelocity;
									if( billboardItem.Alpha < 0 )
										billboardItem.Alpha = 0;
								}
							}

							//update visible status
							var finalVisible = ( billboardItem.Alpha == 0 ) ? false : true;
							sceneNode.Visible = finalVisible;

							//update color
							if( finalVisible )
							{
								var billboard = billboardSet.Billboards[ 0 ];
								if( billboardItem.Alpha != 1 )
									billboard.Color = billboardItem.Color * billboardItem.Alpha;
								else
									billboard.Color = billboardItem.Color;
							}
						}
						else
						{
							//update visible status
							bool finalVisible = ( visible && billboardItem.Alpha != 0 ) ? true : false;
							sceneNode.Visible = finalVisible;

							//update color
							if( finalVisible )
							{
								var billboard = billboardSet.Billboards[ 0 ];
								if( billboardItem.Alpha != 1 )
									billboard.Color = billboardItem.Color * billboardItem.Alpha;
								else
									billboard.Color = billboardItem.Color;
							}
						}
					}
					// Later calls in the frame show only the copy of the camera being rendered, in
					// the item's current colour.
					else if( !billboardItem.CameraVisibleCheck )
					{
						// Alpha has already been stepped for this frame by the first call, so it
						// is only applied here.
						sceneNode.Visible = visible && billboardItem.Alpha != 0;
						if( sceneNode.Visible )
							billboardSet.Billboards[ 0 ].Color = billboardItem.Color * billboardItem.Alpha;
					}

					// Each data keeps its own alphaFade, so different cameras fade the same
					// billboard independently.
					if( billboardItem.CameraVisibleCheck )
					{
						bool visibleByCamera = visible;

						// The map is asked only when the camera is the current one and a map
						// exists; otherwise the visible flag decides.
						if( visibleByCamera && Map.Instance != null )
							visibleByCamera = Map.Instance.OnIsBillboardVisibleByCamera( camera, billboardItem.CameraVisibleStartOffset, position, this );

						if( billboardItem.FadeVelocity != 0 )
						{
							if( visibleByCamera )
							{
								//fade in
								if( alphaFade < 1 )
								{
									alphaFade += RendererWorld.Instance.FrameRenderTimeStep * billboardItem.FadeVelocity;
									if( alphaFade > 1 )
										alphaFade = 1;
								}
							}
							else
							{
								//fade out
								if( alphaFade > 0 )
								{
									alphaFade -= RendererWorld.Instance.FrameRenderTimeStep * billboardItem.FadeVelocity;
									if( alphaFade < 0 )
										alphaFade = 0;
								}
							}

							//update visible status
							var finalVisible = ( alphaFade == 0 ) ? false : true;
							sceneNode.Visible = finalVisible;

							//update color
							if( finalVisible )
							{
								var billboard = billboardSet.Billboards[ 0 ];
								if( alphaFade != 1 )
									billboard.Color = billboardItem.Color * alphaFade;
								else
									billboard.Color = billboardItem.Color;
							}
						}
						else
						{
							// With no fading, alphaFade snaps to 1 or 0, so the colour is used
							// unscaled whenever the billboard is shown.
							alphaFade = visibleByCamera ? 1 : 0;

							//update visible status
							sceneNode.Visible = visibleByCamera;

							//update color
							if( visibleByCamera )
							{
								var billboard = billboardSet.Billboards[ 0 ];
								if( alphaFade != 1 )
									billboard.Color = billboardItem.Color * alphaFade;
								else
									billboard.Color = billboardItem.Color;
							}
						}
					}

				}
			}

			/// <summary>
			/// The set always exists when the node does, because both are made together in
			/// CreateObjects.
			/// </summary>
			internal override void DestroyObjects()
			{
				if( sceneNode != null )
				{
					sceneNode.Detach( billboardSet );

					sceneNode.Dispose();
					sceneNode = null;

					billboardSet.Dispose();
					billboardSet = null;
				}

				base.DestroyObjects();
			}


		}

		/// <summary>
		/// Holds the data of every item for one camera, one entry per item in the owner's item
		/// order.
		/// </summary>
		public class CameraItemDataGroup
		{
			CameraAttachedObject owner;

			Camera camera;
			ReadOnlyCollection<CameraItemData> cameraItemDatasReadOnly;

			List<CameraItemData> cameraItemDatas = new List<CameraItemData>();

			internal CameraItemDataGroup( CameraAttachedObject owner, Camera camera )
			{
				this.owner = owner;
				this.camera = camera;
				// The wrapper reads the live list, so ItemDatas reflects later adds and removes.
				cameraItemDatasReadOnly = new ReadOnlyCollection<CameraItemData>( cameraItemDatas );
			}

			/// <summary>Gets a parent object.</summary>
			public CameraAttachedObject Owner
			{
				get { return owner; }
			}

			/// <summary>Gets a camera for holding data.</summary>
			public Camera Camera
			{
				get { return camera; }
			}

			/// <summary>Gets a list of data items.</summary>
			public ReadOnlyCollection<CameraItemData> ItemDatas
			{
				get { return cameraItemDatasReadOnly; }
			}

			/// <summary>
			/// The data class is chosen by exact runtime type, so a subclass of MeshItem,
			/// ParticleItem or BillboardItem is not matched and reaches Log.Fatal. The objects are
			/// created before the data is listed, and the owner's hook runs last.
			/// </summary>
			internal CameraItemData CreateItemData( Item item )
			{
				Type wrapperType = null;
				if( item.GetType() == typeof( MeshItem ) )
					wrapperType = typeof( CameraMeshItemData );
				else if( item.GetType() == typeof( ParticleItem ) )
					wrapperType = typeof( CameraParticleItemData );
				else if( item.GetType() == typeof( BillboardItem ) )
					wrapperType = typeof( CameraBillboardItemData );
				else
					Log.Fatal( "CameraAttachedObject: CameraItemDataGroup: CreateItemData: Unknown item type \"{0}\".", item.GetType().Name );

				// NonPublic is needed because the data constructors are internal; the arguments
				// match their (group, item) signature.
				CameraItemData itemData = (CameraItemData)wrapperType.InvokeMember( "", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance, null, null, new object[] { this, item } );

				itemData.CreateObjects();
				cameraItemDatas.Add( itemData );

				owner.OnCreateCameraItemData( itemData );

				return itemData;
			}

			/// <summary>
			/// The hook runs while the data still holds its scene objects; then they are destroyed
			/// and the data is removed from the list.
			/// </summary>
			internal void DestroyItemData( CameraItemData itemData )
			{
				owner.OnDestroyCameraItemData( itemData );

				itemData.DestroyObjects();

				if( !cameraItemDatas.Remove( itemData ) )
					Log.Fatal( "CameraAttachedObject: CameraItemDataGroup: DestroyItemData: Item data is not exists." );
			}
		}

		public CameraAttachedObject()
		{
			cameraItemDatasReadOnly = new ReadOnlyCollection<CameraItemDataGroup>( cameraItemDatas );
		}

		public CameraAttachedObjectType Type
		{
			get { return _type; }
		}

		/// <summary>
		/// Maps each type item to the runtime item class by exact type, creates it through
		/// CreateItem so any existing groups get data, and then copies its settings.
		/// </summary>
		protected override void OnPostCreate( bool loaded )
		{
			base.OnPostCreate( loaded );

			//create items
			foreach( var typeItem in Type.Items )
			{
				Type itemType = null;
				if( typeItem.GetType() == typeof( CameraAttachedObjectType.MeshItem ) )
					itemType = typeof( MeshItem );
				else if( typeItem.GetType() == typeof( CameraAttachedObjectType.ParticleItem ) )
					itemType = typeof( ParticleItem );
				else if( typeItem.GetType() == typeof( CameraAttachedObjectType.BillboardItem ) )
					itemType = typeof( BillboardItem );
				else
					Log.Fatal( "CameraAttachedObject: OnPostCreate: Unknown item type \"{0}\".", typeItem.GetType().Name );

				var item = CreateItem( itemType );
				// Any data made inside CreateItem used default settings. The flags raised by
				// SetFromType make the next OnRender rebuild it.
				item.SetFromType( typeItem );
			}
		}

		/// <summary>
		/// Groups go first, so scene objects are disposed while their items still exist. Both loops
		/// remove from the end until the list is empty.
		/// </summary>
		protected override void OnDestroy()
		{
			//destroy all cameras
			while( cameraItemDatas.Count != 0 )
				DestroyCameraDataGroup( cameraItemDatas[ cameraItemDatas.Count - 1 ] );

			//destroy all items
			while( items.Count != 0 )
				DestroyItem( items[ items.Count - 1 ] );

			base.OnDestroy();
		}

		/// <summary>Creates a item of attached object.</summary>
		/// <param name="itemType">Type of the <see cref="Item"/> to create.</param>
		/// <returns>Created item.</returns>
		public Item CreateItem( Type itemType )
		{
			if( !typeof( Item ).IsAssignableFrom( itemType ) )
				Log.Fatal( "CameraAttachedObject: CreateItem: itemType is not \"CameraAttachedObject.Item\" type." );

			Item item = (Item)itemType.InvokeMember( "", BindingFlags.Instance |
				BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance,
				null, null, null );

			items.Add( item );

			for( int n = 0; n < cameraItemDatas.Count; n++ )
			{
				var cameraItemData = cameraItemDatas[ n ];
				cameraItemData.CreateItemData( item );
			}

			return item;
		}

		/// <summary>Destroys an item of attached object.</summary>
		/// <param name="item">Object of <see cref="Item"/> to destroy.</param>
		public void DestroyItem( Item item )
		{
			for( int n = 0; n < cameraItemDatas.Count; n++ )
			{
				var cameraItemData = cameraItemDatas[ n ];

				//find item data
				for( int n2 = 0; n2 < cameraItemData.ItemDatas.Count; n2++ )
				{
					var itemData = cameraItemData.ItemDatas[ n2 ];
					if( itemData.Item == item )
					{
						cameraItemData.DestroyItemData( itemData );
						break;
					}
				}
			}

			items.Remove( item );
		}

		/// <summary>
		/// After each removal the scan restarts from the start, because removal shifts the list.
		/// The loop ends when a full pass removes nothing.
		/// </summary>
		protected internal override void OnRenderFrame()
		{
			base.OnRenderFrame();

			//destroy inexistent cameras
			bool removed;
			do
			{
				removed = false;
				for( int n = 0; n < cameraItemDatas.Count; n++ )
				{
					var cameraItemData = cameraItemDatas[ n ];

					if( cameraItemData.Camera.IsDisposed() )
					{
						DestroyCameraDataGroup( cameraItemData );
						removed = true;
						break;
					}
				}
			}
			while( removed );
		}

		/// <summary>
		/// Callers get the read-only wrapper, so they cannot add or remove groups but do see later
		/// changes.
		/// </summary>
		public IList<CameraItemDataGroup> GetAllDataGroups()
		{
			return cameraItemDatasReadOnly;
		}

		/// <summary>
		/// Linear search by reference; null means the camera has no group yet, and OnRender then
		/// creates one.
		/// </summary>
		public CameraItemDataGroup GetGroupByCamera( Camera camera )
		{
			for( int n = 0; n < cameraItemDatas.Count; n++ )
			{
				var cameraItemData = cameraItemDatas[ n ];
				if( cameraItemData.Camera == camera )
					return cameraItemData;
			}
			return null;
		}

		/// <summary>
		/// Data is built for each existing item before the group is listed.
		/// </summary>
		CameraItemDataGroup CreateCameraDataGroup( Camera camera )
		{
			var cameraItemData = new CameraItemDataGroup( this, camera );

			//create item datas
			for( int n = 0; n < items.Count; n++ )
			{
				var item = items[ n ];
				cameraItemData.CreateItemData( item );
			}

			cameraItemDatas.Add( cameraItemData );

			return cameraItemData;
		}

		/// <summary>
		/// Data is removed from the end until the group is empty, and then the group itself is
		/// dropped.
		/// </summary>
		void DestroyCameraDataGroup( CameraItemDataGroup cameraItemData )
		{
			//destroy item datas
			while( cameraItemData.ItemDatas.Count != 0 )
				cameraItemData.DestroyItemData( cameraItemData.ItemDatas[ cameraItemData.ItemDatas.Count - 1 ] );

			cameraItemDatas.Remove( cameraItemData );
		}

		/// <summary>
		/// Called after the data's objects exist; OnDestroyCameraItemData is called before they are
		/// destroyed.
		/// </summary>
		protected virtual void OnCreateCameraItemData( CameraItemData itemData )
		{
		}

		protected virtual void OnDestroyCameraItemData( CameraItemData itemData )
		{
		}

		/// <summary>
		/// A shadow map camera gets no group, so currentCameraItemDataGroup stays null. Every group
		/// is then updated with visible false, which hides all copies during that pass.
		/// </summary>
		protected internal override void OnRender( Camera camera )
		{
			base.OnRender( camera );

			List<Item> renderedAtLeastOnceItems = null;

			CameraItemDataGroup currentCameraItemDataGroup = null;

			if( !camera.IsForShadowMapGeneration() )
			{
				currentCameraItemDataGroup = GetGroupByCamera( camera );
				if( currentCameraItemDataGroup == null )
				{
					//create item datas for camera.
					currentCameraItemDataGroup = CreateCameraDataGroup( camera );
				}
			}

			//update rendering
			for( int n = 0; n < cameraItemDatas.Count; n++ )
			{
				var cameraItemData = cameraItemDatas[ n ];

				bool currentCamera = cameraItemData == currentCameraItemDataGroup;

				//update item datas
				for( int n2 = 0; n2 < cameraItemData.ItemDatas.Count; n2++ )
				{
					var itemData = cameraItemData.ItemDatas[ n2 ];
					var item = itemData.Item;

					//recreate objects of changed items
					if( item.renderAtLeastOnce )
					{
						itemData.DestroyObjects();
						itemData.CreateObjects();

						// The list is allocated only when needed. An item is added once per group,
						// so duplicates are harmless since each just resets the flag.
						if( renderedAtLeastOnceItems == null )
							renderedAtLeastOnceItems = new List<Item>();
						renderedAtLeastOnceItems.Add( itemData.Item );
					}

					itemData.UpdateObject( currentCamera );
				}
			}

			if( renderedAtLeastOnceItems != null )
			{
				foreach( var item in renderedAtLeastOnceItems )
					item.renderAtLeastOnce = false;
			}
		}
	}
}
