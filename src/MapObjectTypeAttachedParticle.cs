/*
 * Describes a particle system attached to a map object type, adding its name, start time and
 * update and rendering settings to the shared attachment data. OnLoad and OnSave wrap the base
 * versions and write only non-default values. OnPreloadResources creates a temporary particle
 * system just to find and preload its material.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.Renderer;
using Engine.UISystem;
using Engine.Utils;
using Engine.MathEx;

namespace Engine.MapSystem
{
	public sealed class MapObjectTypeAttachedParticle : MapObjectTypeAttachedObject
	{
		string particleName = "";
		bool ownerRotation;
		float startTime;
		/// <summary>
		/// True by default, so OnSave writes it only when it is false.
		/// </summary>
		bool updateWhenItNotInView = true;
		/// <summary>
		/// Zero is the initial value, and OnSave omits the attribute while it stays zero.
		/// </summary>
		float renderingDistance = 0.0f;
		float renderingDistanceForShadows = 0.0f;
		RenderQueueGroups renderQueueGroup = RenderQueueGroups.Main;

		////////////////////////////////////////////////////////////////////////////////////////////////////

		public MapObjectTypeAttachedParticle( MapSystemWorld.MapObjectAttachedObjectClassItem classItem,
			MapObjectType owner )
			: base( classItem, owner )
		{
		}

		[Category( "Particle" )]
		[Description( "The particle system name." )]
		[Editor( typeof( EditorParticleUITypeEditor ), typeof( UITypeEditor ) )]
		public string ParticleName
		{
			get { return particleName; }
			set { particleName = value; }
		}

		[Category( "Particle" )]
		[DefaultValue( false )]
		[Description( "A value whether indicates he will consider rotation of the parent, at calculation of the rotation." )]
		public bool OwnerRotation
		{
			get { return ownerRotation; }
			set { ownerRotation = value; }
		}

		[Category( "Particle" )]
		[DefaultValue( 0.0f )]
		[Description( "The time from which will start to work particle system after creation." )]
		public float StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}

		[Category( "Particle" )]
		[DefaultValue( true )]
		public bool UpdateWhenItNotInView
		{
			get { return updateWhenItNotInView; }
			set { updateWhenItNotInView = value; }
		}

		[Category( "Particle" )]
		[DefaultValue( 0.0f )]
		public float RenderingDistance
		{
			get { return renderingDistance; }
			set { renderingDistance = value; }
		}

		[Category( "Particle" )]
		[DefaultValue( 0.0f )]
		public float RenderingDistanceForShadows
		{
			get { return renderingDistanceForShadows; }
			set { renderingDistanceForShadows = value; }
		}

		[Category( "Particle" )]
		[DefaultValue( RenderQueueGroups.Main )]
		public RenderQueueGroups RenderQueueGroup
		{
			get { return renderQueueGroup; }
			set { renderQueueGroup = value; }
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		internal override bool OnLoad( MapObjectType mapObjectType, Utils.TextBlock block )
		{
			if( !base.OnLoad( mapObjectType, block ) )
				return false;

			// Base attributes have already been read. The particle attributes fall back to the
			// defaults OnSave leaves out; for example, a missing startTime loads as 0.
			particleName = block.GetAttribute( "particleName" );
			ownerRotation = bool.Parse( block.GetAttribute( "ownerRotation", "false" ) );
			startTime = float.Parse( block.GetAttribute( "startTime", "0" ) );
			updateWhenItNotInView = bool.Parse( block.GetAttribute( "updateWhenItNotInView", "true" ) );

			if( block.IsAttributeExist( "renderingDistance" ) )
				renderingDistance = float.Parse( block.GetAttribute( "renderingDistance" ) );
			if( block.IsAttributeExist( "renderingDistanceForShadows" ) )
				renderingDistanceForShadows = float.Parse( block.GetAttribute( "renderingDistanceForShadows" ) );
			if( block.IsAttributeExist( "renderQueueGroup" ) )
				renderQueueGroup = (RenderQueueGroups)Enum.Parse( typeof( RenderQueueGroups ), block.GetAttribute( "renderQueueGroup" ) );

			return true;
		}

		internal override bool OnSave( Utils.TextBlock block )
		{
			// particleName is always written, and the other values only when they differ from
			// their initial defaults.
			block.SetAttribute( "particleName", particleName );
			if( ownerRotation )
				block.SetAttribute( "ownerRotation", ownerRotation.ToString() );
			if( startTime != 0 )
				block.SetAttribute( "startTime", startTime.ToString() );
			if( !updateWhenItNotInView )
				block.SetAttribute( "updateWhenItNotInView", updateWhenItNotInView.ToString() );
			if( renderingDistance != 0 )
				block.SetAttribute( "renderingDistance", renderingDistance.ToString() );
			if( renderingDistanceForShadows != 0 )
				block.SetAttribute( "renderingDistanceForShadows", renderingDistanceForShadows.ToString() );
			if( renderQueueGroup != RenderQueueGroups.Main )
				block.SetAttribute( "renderQueueGroup", renderQueueGroup.ToString() );

			// Base attributes go last, and the base result is returned.
			return base.OnSave( block );
		}

		public override string ToString()
		{
			// An empty name gives "Particle: (not initialized)"; the converter shows this text in
			// the property grid.
			return "Particle: " + ( ParticleName != "" ? ParticleName : "(not initialized)" );
		}

		internal override bool OnCreateObjectChecking()
		{
			// An empty or null particle name stops creation before the base editor-only check.
			if( string.IsNullOrEmpty( particleName ) )
				return false;

			return base.OnCreateObjectChecking();
		}

		internal override void OnPreloadResources()
		{
			base.OnPreloadResources();

			if( !string.IsNullOrEmpty( ParticleName ) )
			{
				// The particle system is created only to read its material name and is disposed
				// afterwards. If creation or the material lookup returns null, nothing is
				// preloaded.
				ParticleSystem particleSystem = SceneManager.Instance.CreateParticleSystem( ParticleName );
				if( particleSystem != null )
				{
					HighLevelMaterial material = HighLevelMaterialManager.Instance.GetMaterialByName( 
						particleSystem.MaterialName );
					if( material != null )
						material.PreloadResources();

					particleSystem.Dispose();
				}
			}
		}

	}
}
