/*
 * Shows a tree of GUI controls in the 3D scene at this attachment's transform. SetOwner builds a
 * dummy movable object on a scene node, a GuiRenderer on that node, and an In3dControlManager that
 * draws through the renderer. The dummy's AddToRenderQueue event is where the controls are
 * actually rendered, for each non-shadow camera that passes the facing and distance tests. Tick
 * advances the controls. NotifyBeforeRendering and TransformChanged keep the manager and the node
 * on the attachment's transform. SetWorldBoundsToOverallBounds grows the owner's map bounds by the
 * area the controls cover. RemoveOwner tears everything down and gives back the owner's timer.
 */
using System;
using Engine.Renderer;
using Engine.MathEx;
using Engine.UISystem;
using Engine.EntitySystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents a gui atteched object in a map object.
	/// </summary>
	public sealed class MapObjectAttachedGui : MapObjectAttachedObject
	{
		//don't need serialize
		GuiRenderer guiRenderer;

		//don't need serialize
		In3dControlManager controlManager;

		//don't need serialize
		DummyMovableObject dummyMovableObject;

		//don't need serialize
		SceneNode sceneNode;

		bool drawFromBackSide;
		float renderingDistance;
		/// <summary>
		/// Passed to GuiRenderer in SetOwner; changes made after that are forwarded through the
		/// AspectRatio property.
		/// </summary>
		float aspectRatio = 1.333f;
		RenderQueueGroups renderQueueGroup = RenderQueueGroups.Main;

		public MapObjectAttachedGui()
		{
		}

		internal MapObjectAttachedGui( bool skipRegistration )
			: base( skipRegistration )
		{
		}

		internal override void Attach( MapObjectTypeAttachedObject typeAttachedObject, MapGeometry.TextBlockFilter context, MapObject owner )
		{
			base.Attach( typeAttachedObject, context, owner );

			MapObjectTypeAttachedGui type = (MapObjectTypeAttachedGui)typeAttachedObject;
			drawFromBackSide = type.DrawFromBackSide;
			renderingDistance = type.RenderingDistance;
			aspectRatio = type.AspectRatio;
			// Goes through the property; while dummyMovableObject is still null, only the field
			// changes, and SetOwner applies it later.
			RenderQueueGroup = type.RenderQueueGroup;
		}

		public In3dControlManager ControlManager
		{
			get { return controlManager; }
		}

		internal override void SetOwner( MapObject owner )
		{
			base.SetOwner( owner );

			dummyMovableObject = SceneManager.Instance.CreateDummyMovableObject();

			//create and connect to scene node
			sceneNode = new SceneNode();
			MapObject.AssociateSceneNodeWithMapObject( sceneNode, owner );
			sceneNode.Attach( dummyMovableObject );
			// Starts the node at the owner's transform; NotifyBeforeRendering later replaces this
			// with the attachment's interpolated transform.
			sceneNode.Position = owner.Position;
			sceneNode.Rotation = owner.Rotation;
			sceneNode.Scale = Owner.Scale;

			guiRenderer = new GuiRenderer( sceneNode );
			guiRenderer.AspectRatio = aspectRatio;

			controlManager = new In3dControlManager( guiRenderer );

			dummyMovableObject.RenderingDistance = renderingDistance;
			dummyMovableObject.AddToRenderQueue += dummyMovableObject_AddToRenderQueue;
			dummyMovableObject.RenderQueueGroup = RenderQueueGroup;

			// Asks the owner for timer ticks, so that Tick can drive controlManager.DoTick.
			Owner.AddTimer();

			// Bounds are recalculated only for an owner that is already post-created; before that
			// there are no map bounds to update.
			if( Owner.IsPostCreated )
				Owner.RecalculateMapBounds();
		}

		internal override void RemoveOwner( bool skipRegistrationCheck )
		{
			if( guiRenderer != null )
			{
				guiRenderer.Dispose();
				guiRenderer = null;
			}

			if( sceneNode != null )
			{
				if( dummyMovableObject != null )
				{
					// The handler is unhooked before the object is disposed, so it cannot fire
					// into a half-torn-down attachment.
					dummyMovableObject.AddToRenderQueue -= dummyMovableObject_AddToRenderQueue;

					sceneNode.Detach( dummyMovableObject );
					dummyMovableObject.Dispose();
					dummyMovableObject = null;
				}

				sceneNode.Dispose();
				sceneNode = null;
			}

			if( controlManager != null )
			{
				// Clearing the controls detaches the whole tree before the manager is dropped.
				controlManager.Controls.Clear();
				controlManager = null;
			}

			if( !skipRegistrationCheck && Owner.IsPostCreated )
				Owner.RecalculateMapBounds();

			// Gives back the owner's timer that SetOwner asked for, as the base does for its own.
			if( !Owner.IsSetDeleted )
				Owner.RemoveTimer();

			base.RemoveOwner( skipRegistrationCheck );
		}

		/// <summary>
		/// Runs each time the dummy object is queued for a camera, and only then draws the GUI, so
		/// hidden or culled attachments cost nothing.
		/// </summary>
		private void dummyMovableObject_AddToRenderQueue( MovableObject obj, Camera camera, bool shadowMapCamera, ref bool skipThisObject )
		{
			if( shadowMapCamera )
				return;

			if( controlManager != null )
			{
				if( EngineDebugSettings.DrawGui )
				{
					bool draw;
					if( !drawFromBackSide )
					{
						//draw from front side only

						Box box = new Box( sceneNode.Position, sceneNode.Scale * .5f, sceneNode.Rotation.ToMat3() );
						Vec3[] points = null;
						box.ToPoints( ref points );
						Plane plane = Plane.FromPoints( points[ 0 ], points[ 1 ], points[ 2 ] );

						draw = ( plane.GetSide( camera.Position ) == Plane.Side.Positive );
					}
					else
					{
						//draw from backside and front side
						draw = true;
					}

					//skip by distance
					if( draw && renderingDistance != 0 )
					{
						//get 3d scale
						Vec3 scale = sceneNode.Scale;
						// The largest scale axis is added to the distance, so large panels stay
						// drawn a bit farther out. For example, renderingDistance 50 with scale
						// (2,1,4) gives 54, drawn while the squared distance is at most 2916.
						float scaleNum = Math.Max( Math.Max( scale.X, scale.Y ), scale.Z );

						float distanceSqr = ( camera.Position - sceneNode.Position ).LengthSqr();
						float actualDistance = renderingDistance + scaleNum;
						if( distanceSqr > MathFunctions.Sqr( actualDistance ) )
							draw = false;
					}

					//draw
					if( draw )
					{
						// The controls first fill the renderer, which then pushes the result into
						// this camera's render queue group.
						controlManager.DoRenderUI( guiRenderer );
						guiRenderer._AddToRenderQueue( camera, RenderQueueGroup );
					}
				}
			}
		}

		/// <summary>
		/// Unites the screen rectangle of c and every descendant into r, depth first.
		/// </summary>
		static void RecursiveAddControlRectToRect( ref Rect r, Control c )
		{
			r.Add( c.GetScreenRectangle() );

			foreach( Control c2 in c.Controls )
				RecursiveAddControlRectToRect( ref r, c2 );
		}

		internal override void SetWorldBoundsToOverallBounds( ref Bounds bounds )
		{
			base.SetWorldBoundsToOverallBounds( ref bounds );

			if( controlManager != null )
			{
				Rect r = Rect.Cleared;

				// The manager's own rectangle counts only when it draws something: a background
				// color that is not fully transparent, or a texture.
				if( controlManager.BackColor != new ColorValue( 0, 0, 0, 0 ) || controlManager.BackTexture != null )
					r.Add( controlManager.GetScreenRectangle() );

				foreach( Control c in controlManager.Controls )
					RecursiveAddControlRectToRect( ref r, c );

				if( r.IsCleared() )
				{
					// With no visible area, a unit square centered on the origin is used.
					r = new Rect( -.5f, -.5f, .5f, .5f );
				}
				else
				{
					// Shifts screen space so 0.5 becomes the center. For example,
					// (0.2,0.1,0.9,0.6) becomes (-0.3,-0.4,0.4,0.1); the larger absolute values
					// per axis are (0.4,0.4), doubled to (0.8,0.8), which keeps the box symmetric
					// about the center.
					r -= new Vec2( .5f, .5f );
				}

				Vec2 v1 = new Vec2( Math.Abs( r.Left ), Math.Abs( r.Top ) );
				Vec2 v2 = new Vec2( Math.Abs( r.Right ), Math.Abs( r.Bottom ) );
				Vec2 v3 = new Vec2( Math.Max( v1.X, v2.X ), Math.Max( v1.Y, v2.Y ) );
				v3 *= 2;

				// The box has zero depth along its local z, so the bounds cover a flat panel.
				Box boxTemp = new Box( controlManager.Position3D, controlManager.Scale3D * .5f * new Vec3( v3.X, v3.Y, 0 ), controlManager.Rotation3D.ToMat3() );
				bounds.Add( boxTemp.ToBounds() );
			}
		}

		internal override void TransformChanged()
		{
			base.TransformChanged();

			if( controlManager != null )
			{
				Vec3 position;
				Quat rotation;
				Vec3 scale;
				// Uses the current, non-interpolated transform, unlike NotifyBeforeRendering.
				GetGlobalTransform( out position, out rotation, out scale );

				controlManager.Position3D = position;
				controlManager.Rotation3D = rotation;
				controlManager.Scale3D = scale;
			}
		}

		internal override void NotifyBeforeRendering( Camera camera )
		{
			base.NotifyBeforeRendering( camera );

			Vec3 position;
			Quat rotation;
			Vec3 scale;
			GetGlobalInterpolatedTransform( out position, out rotation, out scale );

			// controlManager and sceneNode are dereferenced without a check, so this method relies
			// on SetOwner having already run.
			controlManager.Position3D = position;
			controlManager.Rotation3D = rotation;
			controlManager.Scale3D = scale;

			sceneNode.Position = position;
			sceneNode.Rotation = rotation;
			sceneNode.Scale = scale;
		}

		internal override void Tick()
		{
			base.Tick();

			if( controlManager != null )
				controlManager.DoTick( Entity.TickDelta );
		}

		internal override void UpdateVisibility()
		{
			base.UpdateVisibility();

			// The node is shown only while both the owner and this attachment are visible.
			if( sceneNode != null )
				sceneNode.Visible = Owner.Visible && Visible;
		}

		public bool DrawFromBackSide
		{
			get { return drawFromBackSide; }
			set { drawFromBackSide = value; }
		}

		public float RenderingDistance
		{
			get { return renderingDistance; }
			set
			{
				renderingDistance = value;
				if( dummyMovableObject != null )
					dummyMovableObject.RenderingDistance = renderingDistance;
			}
		}

		public float AspectRatio
		{
			get { return aspectRatio; }
			set
			{
				aspectRatio = value;
				if( guiRenderer != null )
					guiRenderer.AspectRatio = aspectRatio;
			}
		}

		public RenderQueueGroups RenderQueueGroup
		{
			get { return renderQueueGroup; }
			set
			{
				renderQueueGroup = value;
				if( dummyMovableObject != null )
					dummyMovableObject.RenderQueueGroup = RenderQueueGroup;
			}
		}
	}
}
