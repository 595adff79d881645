/*
 * Keeps one billboard in a renderer billboard set, placed at this attachment's transform on the
 * owner, and fades its color in and out. Attach copies the settings from the type and builds the
 * set and its scene node. SetOwner builds them instead when there is no type object, and
 * RemoveOwner disposes them and gives back the owner's timer. Setters push changes into the live
 * set once it exists. Fading runs in one of two places, chosen by cameraVisibleCheck: Tick, which
 * uses the shared alpha, or NotifyBeforeRendering, which keeps a separate alpha for each camera in
 * cameraVisibleCheckItems.
 */
using System;
using System.Collections.Generic;
using Engine.Renderer;
using Engine.MathEx;
using Engine.EntitySystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents a billboard atteched object in a map object.
	/// </summary>
	public sealed class MapObjectAttachedBillboard : MapObjectAttachedObject
	{
		//don't need serialize
		BillboardSet billboardSet;

		//don't need serialize
		SceneNode sceneNode;

		/// <summary>
		/// Not pushed to the set by its setter; Tick and NotifyBeforeRendering write it, scaled by
		/// alpha, into the billboard whenever they show it.
		/// </summary>
		ColorValue color = new ColorValue( 1, 1, 1 );
		Vec2 size = new Vec2( 1, 1 );
		string materialName = "";
		float fadeVelocity;
		/// <summary>
		/// Shared opacity used only when the camera check is off. Attach sets it to 0 when fading
		/// is on, so the billboard starts hidden and fades in.
		/// </summary>
		float alpha = 1;

		bool cameraVisibleCheck = false;
		float cameraVisibleStartOffset = 1.0f;

		/// <summary>
		/// Holds the fade state for one camera, so cameras that see the billboard differently each
		/// get their own alpha.
		/// </summary>
		class CameraVisibleCheckItem
		{
			public Camera camera;
			public float alpha;
		}

		/// <summary>
		/// Entries are added on a camera's first frame and are removed in Tick once that camera
		/// is disposed.
		/// </summary>
		List<CameraVisibleCheckItem> cameraVisibleCheckItems = new List<CameraVisibleCheckItem>();

		float renderingDistance;
		Billboard.Type billboardType;
		Vec3 commonDirection = new Vec3( 0, 0, 1 );
		Vec3 commonUpVector = new Vec3( 0, 1, 0 );
		RenderQueueGroups renderQueueGroup = RenderQueueGroups.Main;

		public MapObjectAttachedBillboard()
		{
		}

		internal MapObjectAttachedBillboard( bool skipRegistration )
			: base( skipRegistration )
		{
		}

		internal override void Attach( MapObjectTypeAttachedObject typeAttachedObject, MapGeometry.TextBlockFilter context, MapObject owner )
		{
			base.Attach( typeAttachedObject, context, owner );

			MapObjectTypeAttachedBillboard type = (MapObjectTypeAttachedBillboard)typeAttachedObject;
			color = type.Color;
			size = type.Size;
			materialName = type.MaterialName;
			fadeVelocity = type.FadeVelocity;
			// A nonzero velocity makes the first ticks fade in from transparent instead of popping
			// in at full color.
			if( fadeVelocity != 0 )
				alpha = 0;
			cameraVisibleCheck = type.CameraVisibleCheck;
			cameraVisibleStartOffset = type.CameraVisibleStartOffset;
			renderingDistance = type.RenderingDistance;
			billboardType = type.BillboardType;
			commonDirection = type.CommonDirection;
			commonUpVector = type.CommonUpVector;
			renderQueueGroup = type.RenderQueueGroup;

			//create billboard set
			billboardSet = SceneManager.Instance.CreateBillboardSet( 1 );
			// Exactly one billboard, at the node's origin; the rest of the class reads it back as
			// Billboards[0].
			billboardSet.CreateBillboard( Vec3.Zero, color );
			billboardSet.RenderingDistance = RenderingDistance;
			billboardSet.DefaultSize = size;
			billboardSet.MaterialName = materialName;
			billboardSet.BillboardType = billboardType;
			billboardSet.CommonDirection = commonDirection;
			billboardSet.CommonUpVector = commonUpVector;
			billboardSet.RenderQueueGroup = renderQueueGroup;

			//create and connect to scene node
			sceneNode = new SceneNode();
			MapObject.AssociateSceneNodeWithMapObject( sceneNode, owner );
			sceneNode.Attach( billboardSet );
		}

		public BillboardSet BillboardSet
		{
			get { return billboardSet; }
		}

		public SceneNode SceneNode
		{
			get { return sceneNode; }
		}

		public ColorValue Color
		{
			get { return color; }
			set { color = value; }
		}

		public Vec2 Size
		{
			get { return size; }
			set
			{
				size = value;
				// Before the set exists, only the field changes; the value is applied when Attach
				// or SetOwner builds the set.
				if( billboardSet != null )
					billboardSet.DefaultSize = size;
			}
		}

		public string MaterialName
		{
			get { return materialName; }
			set
			{
				materialName = value;
				if( billboardSet != null )
					billboardSet.MaterialName = materialName;
			}
		}

		public float FadeVelocity
		{
			get { return fadeVelocity; }
			set
			{
				fadeVelocity = value;
			}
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

		/// <summary>
		/// Only Tick reads this. With fadeVelocity 0 it acts as a fixed opacity, and a value of 0
		/// hides the node. With the camera check on, each camera's own alpha is used instead.
		/// </summary>
		public float Alpha
		{
			get { return alpha; }
			set { alpha = value; }
		}

		public float RenderingDistance
		{
			get { return renderingDistance; }
			set
			{
				renderingDistance = value;
				if( billboardSet != null )
					billboardSet.RenderingDistance = renderingDistance;
			}
		}

		public Billboard.Type BillboardType
		{
			get { return billboardType; }
			set
			{
				billboardType = value;
				if( billboardSet != null )
					billboardSet.BillboardType = billboardType;
			}
		}

		public Vec3 CommonDirection
		{
			get { return commonDirection; }
			set
			{
				commonDirection = value;
				if( billboardSet != null )
					billboardSet.CommonDirection = commonDirection;
			}
		}

		public Vec3 CommonUpVector
		{
			get { return commonUpVector; }
			set
			{
				commonUpVector = value;
				if( billboardSet != null )
					billboardSet.CommonUpVector = commonUpVector;
			}
		}

		public RenderQueueGroups RenderQueueGroup
		{
			get { return renderQueueGroup; }
			set
			{
				renderQueueGroup = value;
				if( billboardSet != null )
					billboardSet.RenderQueueGroup = RenderQueueGroup;
			}
		}

		internal override void SetOwner( MapObject owner )
		{
			base.SetOwner( owner );

			// Asks the owner for timer ticks: Tick fades and shows or hides the billboard.
			owner.AddTimer();

			// When TypeObject is null, Attach did not build the billboard, so the same set and
			// node are created here from the current field values.
			if( TypeObject == null )
			{
				//create billboard set
				billboardSet = SceneManager.Instance.CreateBillboardSet( 1 );
				billboardSet.CreateBillboard( Vec3.Zero, color );
				billboardSet.RenderingDistance = RenderingDistance;
				billboardSet.DefaultSize = size;
				billboardSet.MaterialName = materialName;
				billboardSet.BillboardType = billboardType;
				billboardSet.CommonDirection = commonDirection;
				billboardSet.CommonUpVector = commonUpVector;
				billboardSet.RenderQueueGroup = renderQueueGroup;

				//create and connect to scene node
				sceneNode = new SceneNode();
				MapObject.AssociateSceneNodeWithMapObject( sceneNode, owner );
				sceneNode.Attach( billboardSet );
			}
		}

		internal override void RemoveOwner( bool skipRegistrationCheck )
		{
			// The node is detached from the set before either is disposed, and both references are
			// cleared so the null checks elsewhere skip the work.
			if( sceneNode != null )
			{
				//destroy scene node and billboard set objects
				sceneNode.Detach( billboardSet );
				sceneNode.Dispose();
				sceneNode = null;

				billboardSet.Dispose();
				billboardSet = null;
			}

			// Gives back the owner's timer that SetOwner asked for, as the base does for its own.
			if( !Owner.IsSetDeleted )
				Owner.RemoveTimer();

			base.RemoveOwner( skipRegistrationCheck );
		}

		internal override void UpdatePosition()
		{
			base.UpdatePosition();

			// Moves the node to the interpolated global transform; it is skipped when no node
			// exists, such as after RemoveOwner.
			if( sceneNode != null )
			{
				Vec3 position;
				Quat rotation;
				Vec3 scale;
				GetGlobalInterpolatedTransform( out position, out rotation, out scale );

				sceneNode.Position = position;
				sceneNode.Rotation = rotation;
				sceneNode.Scale = scale;
			}
		}

		internal override void Tick()
		{
			base.Tick();

			// Drops entries for disposed cameras. The n-- keeps the element that shifts into slot
			// n from being skipped.
			for( int n = 0; n < cameraVisibleCheckItems.Count; n++ )
			{
				CameraVisibleCheckItem item = cameraVisibleCheckItems[ n ];
				if( item.camera.IsDisposed() )
				{
					cameraVisibleCheckItems.RemoveAt( n );
					n--;
				}
			}

			// With the camera check on, the fade is handled for each camera in
			// NotifyBeforeRendering instead of here.
			if( sceneNode != null && !cameraVisibleCheck )
			{
				if( fadeVelocity != 0 )
				{
					// When the owner or the attachment is hidden, alpha runs down toward 0 at the
					// same rate instead of snapping off.
					if( Owner.Visible && Visible )
					{
						if( alpha < 1 )
						{
							// Alpha moves by the tick step times the velocity. For example, a
							// velocity of 3 with a step of 1/30 adds 0.1 per tick, so a full fade
							// takes ten ticks.
							alpha += Entity.TickDelta * fadeVelocity;
							if( alpha > 1 )
								alpha = 1;
						}
					}
					else
					{
						if( alpha > 0 )
						{
							alpha -= Entity.TickDelta * fadeVelocity;
							if( alpha < 0 )
								alpha = 0;
						}
					}

					// At alpha 0 the node is hidden outright rather than drawn fully transparent.
					bool visible = ( alpha != 0 );
					sceneNode.Visible = visible;
					if( visible )
					{
						Billboard billboard = billboardSet.Billboards[ 0 ];

						// Scales the color by alpha, e.g. alpha 0.5 gives color * 0.5; at exactly
						// 1 the stored color is used as is.
						if( alpha != 1 )
							billboard.Color = color * alpha;
						else
							billboard.Color = color;
					}
				}
				else
				{
					// Without fading, alpha is never changed here, so it works as a static
					// multiplier on the color.
					bool visible = ( Owner.Visible && Visible && alpha != 0 );
					sceneNode.Visible = visible;
					if( visible )
					{
						Billboard billboard = billboardSet.Billboards[ 0 ];

						if( alpha != 1 )
							billboard.Color = color * alpha;
						else
							billboard.Color = color;
					}
				}
			}
		}

		/// <summary>
		/// Linear search by camera reference. A camera not seen before gets a new entry with alpha
		/// 0, so it fades in from hidden; Tick later removes the entry once that camera is
		/// disposed.
		/// </summary>
		CameraVisibleCheckItem FindCameraVisibleCheckItem( Camera camera )
		{
			for( int n = 0; n < cameraVisibleCheckItems.Count; n++ )
			{
				CameraVisibleCheckItem item = cameraVisibleCheckItems[ n ];
				if( item.camera == camera )
					return item;
			}

			CameraVisibleCheckItem newItem = new CameraVisibleCheckItem();
			newItem.camera = camera;
			newItem.alpha = 0;
			cameraVisibleCheckItems.Add( newItem );
			return newItem;
		}

		internal override void NotifyBeforeRendering( Camera camera )
		{
			base.NotifyBeforeRendering( camera );

			// Shadow-map cameras are ignored, so shadow passes neither move the node nor advance
			// any camera's fade.
			if( sceneNode != null && !camera.IsForShadowMapGeneration() )
			{
				Vec3 position;
				Quat rotation;
				Vec3 scale;
				GetGlobalInterpolatedTransform( out position, out rotation, out scale );

				sceneNode.Position = position;
				sceneNode.Rotation = rotation;
				sceneNode.Scale = scale;


				// sceneNode.Visible and the billboard color are shared, so they are rewritten for
				// each camera just before it renders.
				if( cameraVisibleCheck )
				{
					CameraVisibleCheckItem item = FindCameraVisibleCheckItem( camera );

					bool visible = Owner.Visible && Visible;

					// Without a Map instance, visibility falls back to the owner and attachment
					// flags alone.
					if( visible && Map.Instance != null )
						visible = Map.Instance.OnIsBillboardVisibleByCamera( camera, CameraVisibleStartOffset, position, this );

					if( fadeVelocity != 0 )
					{
						if( visible )
						{
							if( item.alpha < 1 )
							{
								// Steps by the render frame time, not the tick time, so the fade
								// follows frames drawn for that camera. For example, velocity 2
								// with a 0.016 step adds 0.032 per frame, about 31 frames to full.
								item.alpha += RendererWorld.Instance.FrameRenderTimeStep * fadeVelocity;
								if( item.alpha > 1 )
									item.alpha = 1;
							}
						}
						else
						{
							if( item.alpha > 0 )
							{
								item.alpha -= RendererWorld.Instance.FrameRenderTimeStep * fadeVelocity;
								if( item.alpha < 0 )
									item.alpha = 0;
							}
						}

						bool booleanVisible = ( item.alpha != 0 );
						sceneNode.Visible = booleanVisible;
						if( booleanVisible )
						{
							Billboard billboard = billboardSet.Billboards[ 0 ];

							if( item.alpha != 1 )
								billboard.Color = color * item.alpha;
							else
								billboard.Color = color;
						}
					}
					else
					{
						// Without fading, the camera's alpha jumps straight to 1 or 0.
						item.alpha = visible ? 1 : 0;

						sceneNode.Visible = visible;
						if( visible )
						{
							Billboard billboard = billboardSet.Billboards[ 0 ];

							if( item.alpha != 1 )
								billboard.Color = color * item.alpha;
							else
								billboard.Color = color;
						}
					}
				}
			}
		}
	}
}
