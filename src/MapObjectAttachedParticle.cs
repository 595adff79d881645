/*
 * Plays a named particle system at its owner's transform, creating it when first rendered while
 * visible and tearing it down again when hidden and empty. Create builds the system and its scene
 * node from the stored settings; UpdatePosition, TransformChanged and NotifyBeforeRendering all
 * move that node to the interpolated transform, and ApplyVisibility switches emitters on or off.
 * StartTime delays emission: Tick advances model_ParticleTime, and once it passes StartTime the
 * delay is cleared and the held emitters start. A particle with no type object is instead
 * destroyed through DestroyByTimeReceived once it has emptied.
 */
using Engine.FileSystem;
using Engine.MathEx;
using Engine.Renderer;
using Engine.PhysicsSystem;
using Engine.EntitySystem;
using Engine.UISystem;
using Engine.Utils;

namespace Engine.MapSystem
{
	/// <summary>
	/// An attached particle object.
	/// </summary>
	public sealed class MapObjectAttachedParticle : MapObjectAttachedObject
	{
		bool ownerRotation;
		float startTime;

		string particleName;
		bool updateWhenItNotInView = true;

		ParticleSystem sourceParticleSystem;
		SceneNode sceneNode;
		ParticleSystem particleSystem;

		float renderingDistance;
		float renderingDistanceForShadows;
		RenderQueueGroups renderQueueGroup = RenderQueueGroups.Main;

		/// <summary>
		/// Seconds of game time since the object began ticking, compared with StartTime for the
		/// delay and with 1 second for typeless destruction. emittersDelayed marks that Create
		/// disabled all emitters for the delay.
		/// </summary>
		float model_ParticleTime;
		bool emittersDelayed;

		/////////////////////////////////////////
		//Public IAttachedObject implementation.

		public MapObjectAttachedParticle() { OwnerRotation = false; }
		internal MapObjectAttachedParticle( bool isMapObjectSlave ) : base( isMapObjectSlave ) { }

		/////////////////////////////////////////
		/// INTERNAL DEPENDENCE METHODS
		/// 
		/// 

		//INITIALIZATION AND FINALIZE

		internal override void Attach( MapObjectTypeAttachedObject type, MapGeometry.TextBlockFilter map, MapObject owner )
		{
			base.Attach( type, map, owner );
			MapObjectTypeAttachedParticle typeParticle = (MapObjectTypeAttachedParticle)type;

			ownerRotation = typeParticle.OwnerRotation;
			StartTime = typeParticle.StartTime;
			ParticleName = typeParticle.ParticleName;
			UpdateWhenItNotInView = typeParticle.UpdateWhenItNotInView;

			RenderingDistance = typeParticle.RenderingDistance;
			RenderingDistanceForShadows = typeParticle.RenderingDistanceForShadows;
			RenderQueueGroup = typeParticle.RenderQueueGroup;
		}

		/// <summary>
		/// Gets or sets the name of the particle system.
		/// </summary>
		public string ParticleName
		{
			get { return particleName; }
			set
			{
				particleName = value;
				// Drops the current system and the cached source system, so the next visible
				// render creates one from the new name.
				_Destroy( true );
			}
		}

		/// <summary>
		/// Gets the effect.
		/// </summary>
		public ParticleSystem ParticleSystem
		{
			get { return particleSystem; }
		}

		/// <summary>
		/// Gets the scene node of the effect.
		/// </summary>
		public SceneNode SceneNode
		{
			get { return sceneNode; }
		}

		public bool OwnerRotation
		{
			get { return ownerRotation; }
			set { ownerRotation = value; }
		}

		public ParticleSystem SourceParticleSystem
		{
			get
			{
				// Created on first read and kept until _Destroy(true) disposes it; Create builds
				// its own system and does not use this one.
				if( sourceParticleSystem == null )
					sourceParticleSystem = SceneManager.Instance.CreateParticleSystem( particleName );
				return sourceParticleSystem;
			}
		}

		public float StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}

		public bool UpdateWhenItNotInView
		{
			get { return updateWhenItNotInView; }
			set { updateWhenItNotInView = value; }
		}

		void Create()
		{
			// An empty name leaves no system, so NotifyBeforeRendering calls Create again each
			// frame while visible.
			if( string.IsNullOrEmpty( particleName ) )
				return;

			particleSystem = SceneManager.Instance.CreateParticleSystem( particleName );

			if( particleSystem == null )
			{
				Log.Warning( "MapObject: Attached Particle: Particle system load failed \"{0}\" ({1})", particleName,
					Owner != null ? Owner.Name : "" );
				return;
			}

			particleSystem.UpdateWhenItNotInView = updateWhenItNotInView;

			//set rendering options
			particleSystem.RenderingDistance = renderingDistance;
			particleSystem.RenderingDistanceForShadows = renderingDistanceForShadows;
			particleSystem.RenderQueueGroup = renderQueueGroup;

			//create scene node
			sceneNode = new SceneNode();

			MapObject.AssociateSceneNodeWithMapObject( sceneNode, Owner );

			//attach particle system to the scene node
			sceneNode.Attach( particleSystem );

			// With a start delay all emitters begin disabled; ApplyVisibility enables them once
			// the delay has passed and the object is visible.
			if( StartTime != 0 )
			{
				particleSystem.SetEmittersEnable( false );
				emittersDelayed = true;
			}
		}

		void _Destroy( bool byUser )
		{
			if( byUser && sourceParticleSystem != null )
			{
				sourceParticleSystem.Dispose();
				sourceParticleSystem = null;
			}

			// sceneNode is set in Create only after particleSystem, so a non-null node implies a
			// live system. A system that still has particles is handed to the map's auto-delete
			// list instead of being disposed at once; an empty one is disposed with its node right
			// away.
			if( sceneNode != null )
			{
				//autodelete when particle count > 0
				if( particleSystem.ParticleCount != 0 )
				{
					Map.Instance.AddAutoDeleteParticleSystem( particleSystem, sceneNode, 0 );
				}
				else
				{
					particleSystem.Dispose();
					sceneNode.Dispose();
				}

				particleSystem = null;
				sceneNode = null;
			}
		}

		internal override void SetOwner( MapObject mapObj )
		{
			// Every particle also adds an owner timer, independent of RemainingTime; RemoveOwner
			// gives it back.
			base.SetOwner( mapObj );

			//add timer
			mapObj.AddTimer();
		}

		internal override void Tick()
		{
			base.Tick();

			model_ParticleTime += Entity.TickDelta;

			// Clearing StartTime ends the delay for the visibility check. Example: with StartTime
			// 2 and ticks of 0.5 s, model_ParticleTime first exceeds 2 on the fifth tick, which
			// sets StartTime to 0.
			if( StartTime != 0 && model_ParticleTime > StartTime )
				StartTime = 0;
		}

		internal override void RemoveOwner( bool removeQuickly )
		{
			_Destroy( true );
			// Gives back the owner's timer that SetOwner asked for, as the base does for its own.
			if( !Owner.IsSetDeleted )
				Owner.RemoveTimer();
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

				sceneNode.Position = v;
				// Without OwnerRotation the node follows position and scale but keeps its own
				// rotation.
				if( ownerRotation )
					sceneNode.Rotation = q1;
				sceneNode.Scale = sc;
			}
		}

		internal override void TransformChanged()
		{
			base.TransformChanged();

			if( sceneNode != null )
			{
				Vec3 v;
				Quat q1;
				Vec3 sc;
				GetGlobalInterpolatedTransform( out v, out q1, out sc );

				sceneNode.Position = v;
				if( ownerRotation )
					sceneNode.Rotation = q1;
				sceneNode.Scale = sc;

				ApplyVisibility();
			}
		}
		internal override void NotifyBeforeRendering( Camera camera )
		{
			base.NotifyBeforeRendering( camera );

			// A hidden system is torn down only once its particle count reaches zero, so live
			// particles stay until they run out; a typeless one is kept.
			bool visible = Owner.Visible && Visible;
			if( visible )
			{
				if( particleSystem == null )
					Create();
			}
			else
			{
				if( ( particleSystem != null ) && ( particleSystem.ParticleCount == 0 ) )
				{
					if( TypeObject != null )//for not destroy, when element come from map effect
						_Destroy( false );
				}
			}

			if( sceneNode != null )
			{
				Vec3 v;
				Quat q1;
				Vec3 sc;
				GetGlobalInterpolatedTransform( out v, out q1, out sc );

				sceneNode.Position = v;
				if( ownerRotation )
					sceneNode.Rotation = q1;
				sceneNode.Scale = sc;

				ApplyVisibility();
			}
		}


		void ApplyVisibility()
		{
			if( particleSystem == null )
				return;

			if( Owner == null )
				return;

			// Example: StartTime 2 with model_ParticleTime 1.5 keeps the emitters off even while
			// owner and object are visible.
			bool visible = Owner.Visible && Visible;

			//negative start time position
			if( StartTime != 0 && model_ParticleTime < StartTime )
				visible = false;

			// The emitters held back by the delay, bursts too, all start once it has passed.
			if( emittersDelayed && visible )
			{
				emittersDelayed = false;
				particleSystem.SetEmittersEnable( true );
			}

			// Only emitters that report IsAlwaysEmitted and have no repeat delay pending follow
			// visibility; the rest keep their current Enable state.
			foreach( ParticleEmitter emitter in particleSystem.Emitters )
			{
				if( emitter.Enable != visible )
				{
					if( emitter.IsAlwaysEmitted() && emitter.RepeatDelayRemain == 0 )
						emitter.Enable = visible;
				}
			}
		}

		internal override void UpdateVisibility()
		{
			base.UpdateVisibility();
			ApplyVisibility();
		}

		internal override bool DestroyByTimeReceived()
		{
			// A typeless particle asks to be destroyed when its system exists, more than 1 s has
			// passed, the start delay is over, no particles remain and it does not emit
			// continuously; otherwise the base remaining-time rule applies.
			if( TypeObject == null )
			{
				//wait when the time >1 sec, because item can be created by map-effect-element in the end of life.
				if( particleSystem != null && model_ParticleTime > 1 && model_ParticleTime > StartTime &&
					particleSystem.ParticleCount == 0 && !particleSystem.IsAlwaysEmitted() )
					return true;
			}

			return base.DestroyByTimeReceived();
		}

		/// <summary>
		/// Specify the maximum distance at which the object is still visible.
		/// </summary>
		public float RenderingDistance
		{
			get { return renderingDistance; }
			set
			{
				// Both distance setters return early on an unchanged value and forward a change to
				// a live system; otherwise Create applies the stored value later.
				if( renderingDistance == value )
					return;

				renderingDistance = value;

				if( particleSystem != null )
					particleSystem.RenderingDistance = renderingDistance;
			}
		}

		public float RenderingDistanceForShadows
		{
			get { return renderingDistanceForShadows; }
			set
			{
				if( renderingDistanceForShadows == value )
					return;

				renderingDistanceForShadows = value;

				if( particleSystem != null )
					particleSystem.RenderingDistanceForShadows = renderingDistanceForShadows;
			}
		}

		public RenderQueueGroups RenderQueueGroup
		{
			get { return renderQueueGroup; }
			set
			{
				renderQueueGroup = value;

				if( particleSystem != null )
					particleSystem.RenderQueueGroup = renderQueueGroup;
			}
		}
	}
}
