/*
 * Describes a particle system to spawn for a map object: its name, rendering distance, render
 * queue group and whether the owner's rotation applies. Load reads the base class's shared fields
 * first, and Save writes them last. Save writes the particle name every time and writes the other
 * values only when they differ from their defaults. CreateObject either builds a free system on
 * its own scene node, which is given to the Map for deletion after LifeTime, or passes the
 * settings to a MapObjectAttachedParticle attached to the owner; it returns the scene node or
 * null. PreloadResources creates a temporary system only to reach its material.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Drawing.Design;

using Engine;
using Engine.Utils;
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.Renderer;

#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Create particle system object.
	/// </summary>
	public sealed class MapObjectCreateParticle : MapObjectCreateObject
	{
		/// <summary>
		/// For a free system this only decides whether the node takes the computed rotation. The
		/// attached object receives the flag as well.
		/// </summary>
		bool ownerRotation;
		string particleName = "";
		float renderingDistance;
		RenderQueueGroups renderQueueGroup = RenderQueueGroups.RenderQueue_50;

		///////////////////////////////////////////////

		/// <summary>
		/// Gets or sets the particle system name.
		/// </summary>
		[Category( "Particle" )]
		[Description( "The particle system name." )]
		[Editor( typeof( EditorParticleUITypeEditor ), typeof( UITypeEditor ) )]
		public string ParticleName
		{
			get { return particleName; }
			set { particleName = value; }
		}

		/// <summary>
		/// Gets or sets a value whether indicates he will consider rotation of the 
		/// parent, at calculation of the rotation.
		/// </summary>
		[Description( "A value whether indicates he will consider rotation of the parent, at calculation of the rotation." )]
		[Category( "Particle" )]
		[DefaultValue( false )]
		public bool OwnerRotation
		{
			get { return ownerRotation; }
			set { ownerRotation = value; }
		}

		/// <summary>
		/// Gets or sets the rendering distance.
		/// </summary>
		/// <remarks>
		/// Only if the distance to the camera is closer to or more than the distance, 
		/// this object will be rendered. If <b>0</b> the distance isn't used.
		/// </remarks>
		[DefaultValue( 0.0f )]
		[Category( "Particle" )]
		public float RenderingDistance
		{
			get { return renderingDistance; }
			set { renderingDistance = value; }
		}

		[Category( "Particle" )]
		[DefaultValue( RenderQueueGroups.RenderQueue_50 )]
		public RenderQueueGroups RenderQueueGroup
		{
			get { return renderQueueGroup; }
			set { renderQueueGroup = value; }
		}

		///////////////////////////////////////////////

		internal override bool Load( TextBlock block )
		{
			// A false result from the base fields stops loading before any particle attribute is
			// read.
			if( !base.Load( block ) )
				return false;

			//particleName
			particleName = block.GetAttribute( "particleName" );

			//ownerRotation
			ownerRotation = bool.Parse( block.GetAttribute( "ownerRotation", "false" ) );

			//renderingDistance
			if( block.IsAttributeExist( "renderingDistance" ) )
				renderingDistance = float.Parse( block.GetAttribute( "renderingDistance" ) );

			//renderQueueGroup
			if( block.IsAttributeExist( "renderQueueGroup" ) )
				renderQueueGroup = (RenderQueueGroups)Enum.Parse( typeof( RenderQueueGroups ), block.GetAttribute( "renderQueueGroup" ) );

			return true;
		}

		internal override bool Save( TextBlock block )
		{
			// particleName is written even when empty. The optional attributes below are written
			// only when they differ from the defaults that Load falls back to.
			block.SetAttribute( "particleName", particleName );

			if( ownerRotation )
				block.SetAttribute( "ownerRotation", ownerRotation.ToString() );

			if( renderingDistance != 0 )
				block.SetAttribute( "renderingDistance", renderingDistance.ToString() );

			if( renderQueueGroup != RenderQueueGroups.RenderQueue_50 )
				block.SetAttribute( "renderQueueGroup", renderQueueGroup.ToString() );

			return base.Save( block );
		}

		/// <summary>
		/// Return text which represents this object.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return "Particle: " + ( particleName != "" ? particleName : "(not initialized)" );
		}

		///////////////////////////////////////////////

		internal override string IsAllowCreateObjectType()
		{
			// This is the child block name the collection writes and later looks up to rebuild a
			// particle entry.
			return "particle";
		}

		internal override bool IsAllowCreateObject()
		{
			// Entries with no particle name are skipped by CreateObjects before any creation is
			// tried.
			if( string.IsNullOrEmpty( particleName ) )
				return false;
			return base.IsAllowCreateObject();
		}

		internal override object CreateObject( MapObject owner )
		{
			if( !AttachToOwner )
			{
				//create particle system

				ParticleSystem p = SceneManager.Instance.CreateParticleSystem( particleName );
				if( p == null )
				{
					// On a failed load a warning names the particle and the owner's type, and null
					// is returned, which the collection still passes to its handlers.
					Log.Warning( "Objects Creation Collection: Particle system load failed \"{0}\" ({1}).", particleName, owner.Type.Name );
					return null;
				}
				p.RenderingDistance = RenderingDistance;
				p.RenderQueueGroup = RenderQueueGroup;

				//scene node
				SceneNode sceneNode = new SceneNode();
				MapObject.AssociateSceneNodeWithMapObject( sceneNode, owner );
				Vec3 position;
				Quat rotation;
				Vec3 scale;
				// The offset is turned by the owner's rotation even when OwnerRotation is false;
				// the flag only controls whether the node gets that rotation.
				CalculatePositionRotationScale( owner, out position, out rotation, out scale );
				sceneNode.Position = position;
				if( ownerRotation )
					sceneNode.Rotation = rotation;
				sceneNode.Scale = scale;
				sceneNode.Attach( p );

				//add to the Map
				Map.Instance.AddAutoDeleteParticleSystem( p, sceneNode, LifeTime );

				return sceneNode;
			}
			else
			{
				//create as MapObjectAttachedParticle

				if( string.IsNullOrEmpty( ParticleName ) )
					return null;

				MapObjectAttachedParticle attachedObject = new MapObjectAttachedParticle();
				attachedObject.PositionOffset = Position;
				attachedObject.RotationOffset = Rotation;
				attachedObject.ScaleOffset = Scale;
				attachedObject.RemainingTime = LifeTime;
				attachedObject.OwnerRotation = OwnerRotation;
				attachedObject.RenderingDistance = RenderingDistance;

				attachedObject.RenderQueueGroup = RenderQueueGroup;
				attachedObject.ParticleName = ParticleName;

				// The scene node is read only after the object has been attached to the owner.
				owner.Attach( attachedObject );

				return attachedObject.SceneNode;
			}
		}

		internal override void PreloadResources()
		{
			base.PreloadResources();

			//preload materials
			if( !string.IsNullOrEmpty( ParticleName ) )
			{
				// A whole particle system is built just to read its material name and is disposed
				// right after, so only the material's resources stay preloaded.
				ParticleSystem ps = SceneManager.Instance.CreateParticleSystem( ParticleName );
				if( ps != null )
				{
					HighLevelMaterial m = HighLevelMaterialManager.Instance.GetMaterialByName( ps.MaterialName );
					if( m != null )
						m.PreloadResources();
					ps.Dispose();
				}
			}
		}
	}
}
