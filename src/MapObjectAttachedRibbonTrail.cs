/*
 * Draws a ribbon trail that follows its owner. Two scene nodes are kept: realSceneNode carries the
 * trail geometry, while the hidden sceneNode is the point the trail tracks, moved on each update
 * and before each render to the interpolated transform. When the object leaves its owner, the
 * trail is either handed to the map to live on for LifeTimeAfterDestroy seconds or disposed at
 * once together with both nodes.
 */
using System;
using Engine.FileSystem;
using Engine.MathEx;
using Engine.PhysicsSystem;
using Engine.Renderer;
using Engine.EntitySystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// An attached ribbon trail object.
	/// </summary>
	public sealed class MapObjectAttachedRibbonTrail : MapObjectAttachedObject
	{
		RibbonTrail ribbonTrail;
		SceneNode sceneNode;
		SceneNode realSceneNode;

		/// <summary>
		/// Seconds the trail stays after removal from its owner; zero makes RemoveOwner dispose it
		/// immediately.
		/// </summary>
		float lifeTimeAfterDestroy;

		float renderingDistance;
		RenderQueueGroups renderQueueGroup = RenderQueueGroups.Main;

		/////////////////////////////////////////
		//Public IAttachedObject implementation.
		public MapObjectAttachedRibbonTrail() { Create( null ); }
		internal MapObjectAttachedRibbonTrail( bool isMapObjectSlave ) : base( isMapObjectSlave ) { }

		/////////////////////////////////////////
		/// INTERNAL DEPENDENCE METHODS
		/// 
		/// 

		//INITIALIZATION AND FINALIZE

		internal override void Attach( MapObjectTypeAttachedObject type, MapGeometry.TextBlockFilter map, MapObject owner )
		{
			base.Attach( type, map, owner );
			MapObjectTypeAttachedRibbonTrail typeRibbonTrail = (MapObjectTypeAttachedRibbonTrail)type;

			RenderingDistance = typeRibbonTrail.RenderingDistance;
			LifeTimeAfterDestroy = typeRibbonTrail.LifeTimeAfterDestroy;
			RenderQueueGroup = typeRibbonTrail.RenderQueueGroup;

			// Only a type with chains builds a trail here, with one trail chain per type chain;
			// otherwise the trail from the public constructor, if any, is kept, and the setters
			// above have already applied distance and queue group to it.
			if( typeRibbonTrail.Chains.Count != 0 )
				Create( typeRibbonTrail );
		}

		public RibbonTrail RibbonTrail
		{
			get { return ribbonTrail; }
		}

		public SceneNode SceneNode
		{
			get { return sceneNode; }
		}

		public float LifeTimeAfterDestroy
		{
			get { return lifeTimeAfterDestroy; }
			set { lifeTimeAfterDestroy = value; }
		}

		public float RenderingDistance
		{
			get { return renderingDistance; }
			set
			{
				renderingDistance = value;

				if( ribbonTrail != null )
					ribbonTrail.RenderingDistance = renderingDistance;
			}
		}

		public RenderQueueGroups RenderQueueGroup
		{
			get { return renderQueueGroup; }
			set
			{
				renderQueueGroup = value;

				if( ribbonTrail != null )
					ribbonTrail.RenderQueueGroup = renderQueueGroup;
			}
		}

		void Create( MapObjectTypeAttachedRibbonTrail typeRibbonTrail )
		{
			ribbonTrail = SceneManager.Instance.CreateRibbonTrail();

			// Reads the stored settings, so values set before Create still take effect.
			ribbonTrail.RenderingDistance = RenderingDistance;
			ribbonTrail.RenderQueueGroup = RenderQueueGroup;

			//configure trail
			if( typeRibbonTrail != null )
			{
				ribbonTrail.CastShadows = typeRibbonTrail.CastShadows;
				ribbonTrail.TrailLength = typeRibbonTrail.TrailLength;
				ribbonTrail.MaxChainElements = typeRibbonTrail.MaxChainElements;
				ribbonTrail.MaterialName = typeRibbonTrail.MaterialName;
				ribbonTrail.ChainCount = typeRibbonTrail.Chains.Count;
				for( int nChain = 0; nChain < typeRibbonTrail.Chains.Count; nChain++ )
				{
					MapObjectTypeAttachedRibbonTrail.Chain chain = typeRibbonTrail.Chains[ nChain ];
					RibbonTrail.Chain chain2 = ribbonTrail.Chains[ nChain ];

					chain2.InitialColor = chain.InitialColor;
					chain2.InitialWidth = chain.InitialWidth;
					chain2.ChangeColor = chain.ChangeColor;
					chain2.ChangeWidth = chain.ChangeWidth;
				}
			}

			//create scene node
			realSceneNode = new SceneNode();
			MapObject.AssociateSceneNodeWithMapObject( realSceneNode, Owner );

			sceneNode = new SceneNode();
			MapObject.AssociateSceneNodeWithMapObject( sceneNode, Owner );

			// The tracked node starts at the current transform, so the trail begins where the
			// object is rather than at the origin.
			if( Owner != null )
			{
				Vec3 pos;
				Quat q1;
				Vec3 sc;
				GetGlobalTransform( out pos, out q1, out sc );

				sceneNode.Position = pos;
				sceneNode.Rotation = q1;
				sceneNode.Scale = sc;
			}

			// The trail is attached to realSceneNode and tracks sceneNode; the tracked node has
			// nothing attached and is hidden.
			realSceneNode.Attach( ribbonTrail );
			ribbonTrail.AddNode( sceneNode );

			//hide
			sceneNode.Visible = false;
		}

		internal override void RemoveOwner( bool removeQuickly )
		{
			if( ribbonTrail != null )
			{
				// The tracked node is set to the owner position before the handover, and the
				// trail, both nodes and the fields stay as they are while the map keeps them for
				// lifeTimeAfterDestroy seconds.
				if( lifeTimeAfterDestroy != 0 )
				{
					sceneNode.Position = Owner.Position;
					Map.Instance.AddAutoDeleteRibbonTrail( ribbonTrail, sceneNode, realSceneNode, lifeTimeAfterDestroy );
				}
				else
				{
					realSceneNode.Detach( ribbonTrail );
					ribbonTrail.RemoveNode( sceneNode );

					ribbonTrail.Dispose();
					ribbonTrail = null;

					realSceneNode.Dispose();
					realSceneNode = null;

					sceneNode.Dispose();
					sceneNode = null;
				}
			}

			base.RemoveOwner( removeQuickly );
		}

		internal override void UpdatePosition()
		{
			base.UpdatePosition();

			if( sceneNode != null )
			{
				Vec3 v;
				Quat q1;
				Vec3 sc;
				GetGlobalInterpolatedTransform( out v, out q1, out sc );
				Vec3 oldPos = sceneNode.Position;

				// A change beyond a 0.001 tolerance in position, rotation or scale forces
				// realSceneNode to refresh its transform; smaller changes are still written to the
				// node but do not force the refresh.
				if( !oldPos.Equals( v, .001f ) || !sceneNode.Rotation.Equals( q1, .001f ) || !sceneNode.Scale.Equals( sc, .001f ) )
					realSceneNode._SetForceUpdateTransform();

				sceneNode.Position = v;
				sceneNode.Rotation = q1;
				sceneNode.Scale = sc;
			}
		}

		internal override void NotifyBeforeRendering( Camera camera )
		{
			base.NotifyBeforeRendering( camera );

			if( sceneNode != null )
			{
				Vec3 v;
				Quat q1;
				Vec3 sc;
				GetGlobalInterpolatedTransform( out v, out q1, out sc );
				Vec3 oldPos = sceneNode.Position;
				// The same check as in UpdatePosition, repeated before each render.
				if( !oldPos.Equals( v, .001f ) || !sceneNode.Rotation.Equals( q1, .001f ) || !sceneNode.Scale.Equals( sc, .001f ) )
					realSceneNode._SetForceUpdateTransform();

				sceneNode.Position = v;
				sceneNode.Rotation = q1;
				sceneNode.Scale = sc;
			}
		}

		internal override void UpdateVisibility()
		{
			base.UpdateVisibility();

			// Only the drawing node is shown or hidden; the tracked node stays hidden.
			if( realSceneNode != null )
				realSceneNode.Visible = Owner.Visible && Visible;
		}

	}
}
