/*
 * Holds the type-level settings of a ribbon trail attached to a map object type: trail length,
 * chain element count, material, shadow casting, rendering distance, render queue group, lifetime
 * after destruction, and a list of per-chain color and width settings. OnLoad fills these from a
 * TextBlock after the base class has loaded its own data. OnSave writes them back before handing
 * the block to the base class, and writes most values only when they differ from their defaults,
 * so an absent attribute loads back to the same value. OnClone copies the chain list from another
 * instance, and OnPreloadResources loads the named material ahead of use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.Utils;
using Engine.MathEx;
using Engine.Renderer;

namespace Engine.MapSystem
{
	/// <summary>
	/// Defines a class representing an object attached based on <see cref="MapObjectTypeAttachedRibbonTrail"/>.
	/// </summary>
	public sealed class MapObjectTypeAttachedRibbonTrail : MapObjectTypeAttachedObject
	{
		/// <summary>
		/// Used by the field initializers and by the comparisons in OnSave; TrailLength's
		/// DefaultValue attribute also uses DefaultTrailLength, but MaxChainElements' attribute
		/// repeats the literal 1, so changing the element default means updating that attribute
		/// too.
		/// </summary>
		const float DefaultTrailLength = 1f;
		const int DefaultMaxChainElements = 1;

		float lifeTimeAfterDestroy;

		bool castShadows;

		float renderingDistance;

		float trailLength = DefaultTrailLength;
		int maxChainElements = DefaultMaxChainElements;
		string materialName = "";
		/// <summary>
		/// Exposed only through the get-only Chains property, so OnLoad, OnClone and the editor
		/// change this list in place rather than replace it.
		/// </summary>
		List<Chain> chains = new List<Chain>();

		RenderQueueGroups renderQueueGroup = RenderQueueGroups.Main;

		///////////////////////////////////////////////

		public MapObjectTypeAttachedRibbonTrail( MapSystemWorld.MapObjectAttachedObjectClassItem classItem,
			MapObjectType owner ) : base( classItem, owner )
		{
		}

		/// <summary>
		/// The length of the trail. This sets the length of the trail, in world units. It also sets how far apart each segment will be, ie length / max_elements.
		/// </summary>
		[Description( "The length of the trail. This sets the length of the trail, in world units. It also sets how far apart each segment will be, ie length / max_elements." )]
		[DefaultValue( DefaultTrailLength )]
		[Category( "RibbonTrail" )]
		public float TrailLength
		{
			get
			{
				return trailLength;
			}
			set
			{
				trailLength = value;
			}
		}

		/// <summary>
		/// The maximum number of chain elements per chain.
		/// </summary>
		[Description( "The maximum number of chain elements per chain." )]
		[DefaultValue( 1 )]
		[Category( "RibbonTrail" )]
		public int MaxChainElements
		{
			get
			{
				return maxChainElements;
			}
			set
			{
				maxChainElements = value;
			}
		}

		/// <summary>
		/// Name of the material to render the ribbon trail. Must be a <see cref="HighLevelMaterial"/>.
		/// </summary>
		[Description( "The material name." )]
		[Category( "RibbonTrail" )]
		[Editor( typeof( EditorMaterialUITypeEditor ), typeof( UITypeEditor ) )]
		public string MaterialName
		{
			get { return materialName; }
			set { materialName = value; }
		}

		[Description( "The chain list." )]
		[Category( "RibbonTrail" )]
		[TypeConverter( typeof( CollectionTypeConverter ) )]
		[Editor( "Engine.MapSystem.Editor.MapObjectTypeAttachedRibbonTrailChainsCollectionEditor, MapSystem.Editor", typeof( UITypeEditor ) )]
		public List<Chain> Chains
		{
			get { return chains; }
		}

		[Category( "RibbonTrail" )]
		[Description( "The time which will exist ribbon trail after destruction of the owner." )]
		[DefaultValue( 0.0f )]
		public float LifeTimeAfterDestroy
		{
			get { return lifeTimeAfterDestroy; }
			set { lifeTimeAfterDestroy = value; }
		}

		/// <summary>
		/// Whether or not this object will cast shadows.
		/// </summary>
		[DefaultValue( false )]
		[Category( "RibbonTrail" )]
		[Description( "Whether or not this object will cast shadows." )]
		public bool CastShadows
		{
			get { return castShadows; }
			set { castShadows = value; }
		}

		/// <summary>
		/// The maximum distance at which the this object will be rendered.
		/// </summary>
		[Category( "RibbonTrail" )]
		[DefaultValue( 0.0f )]
		public float RenderingDistance
		{
			get { return renderingDistance; }
			set { renderingDistance = value; }
		}

		[DefaultValue( RenderQueueGroups.Main )]
		[Category( "RibbonTrail" )]
		public RenderQueueGroups RenderQueueGroup
		{
			get { return renderQueueGroup; }
			set
			{
				renderQueueGroup = value;
			}
		}

		///////////////////////////////////////////////

		internal override bool OnLoad( MapObjectType owner, TextBlock block )
		{
			// Base data is loaded first; if that fails, nothing of this type is read and the
			// failure is passed on.
			if( !base.OnLoad( owner, block ) )
				return false;

			//load new properties
			if( block.IsAttributeExist( "trailLength" ) )
				trailLength = float.Parse( block.GetAttribute( "trailLength" ) );
			// An absent attribute leaves the field at its initializer value, which matches OnSave
			// leaving defaults out; a malformed number makes float.Parse or int.Parse throw
			// FormatException.
			if( block.IsAttributeExist( "maxChainElements" ) )
				maxChainElements = int.Parse( block.GetAttribute( "maxChainElements" ) );
			materialName = block.GetAttribute( "materialName" );

			// Unlike the attributes above, a missing value here parses the fallback "0", which is
			// exactly the value OnSave omits.
			lifeTimeAfterDestroy = float.Parse( block.GetAttribute( "lifeTimeAfterDestroy", "0" ) );

			if( block.IsAttributeExist( "castShadows" ) )
				castShadows = bool.Parse( block.GetAttribute( "castShadows" ) );

			//load Chains
			TextBlock chainsBlock = block.FindChild( "chains" );
			// With no chains block the list is left as it is; otherwise each child block, whatever
			// its name, becomes one Chain added in file order.
			if( chainsBlock != null )
			{
				foreach( TextBlock chainBlock in chainsBlock.Children )
				{
					Chain chain = new Chain();

					// These fallbacks equal the Chain field initializers, so a chain whose change
					// values OnSave skipped as zero reloads with zeros.
					chain.InitialColor = ColorValue.Parse( chainBlock.GetAttribute( "initialColor", "1 1 1" ) );
					chain.InitialWidth = float.Parse( chainBlock.GetAttribute( "initialWidth", "1" ) );

					chain.ChangeColor = ColorValue.Parse( chainBlock.GetAttribute( "changeColor", "0 0 0 0" ) );
					chain.ChangeWidth = float.Parse( chainBlock.GetAttribute( "changeWidth", "0" ) );

					chains.Add( chain );
				}
			}

			if( block.IsAttributeExist( "renderingDistance" ) )
				renderingDistance = float.Parse( block.GetAttribute( "renderingDistance" ) );

			// Enum.Parse expects a member name as written by ToString in OnSave; a name matching
			// no member throws ArgumentException.
			if( block.IsAttributeExist( "renderQueueGroup" ) )
				renderQueueGroup = (RenderQueueGroups)Enum.Parse( typeof( RenderQueueGroups ), block.GetAttribute( "renderQueueGroup" ) );

			return true;
		}

		internal override bool OnSave( TextBlock block )
		{
			//save new properties
			if( trailLength != DefaultTrailLength )
				block.SetAttribute( "trailLength", trailLength.ToString() );
			if( maxChainElements != DefaultMaxChainElements )
				block.SetAttribute( "maxChainElements", maxChainElements.ToString() );
			if( !string.IsNullOrEmpty( materialName ) )
				block.SetAttribute( "materialName", materialName );

			if( lifeTimeAfterDestroy != 0 )
				block.SetAttribute( "lifeTimeAfterDestroy", lifeTimeAfterDestroy.ToString() );

			if( castShadows )
				block.SetAttribute( "castShadows", castShadows.ToString() );

			//save Chains
			TextBlock chainsBlock = block.AddChild( "chains" );
			// The chains block above is added even for an empty list, and OnLoad reads an empty
			// block as no chains.
			foreach( Chain chain in chains )
			{
				TextBlock chainBlock = chainsBlock.AddChild( "chain" );

				// Initial color and width are always written; only the change values are skipped
				// when they are zero.
				chainBlock.SetAttribute( "initialColor", chain.InitialColor.ToString() );
				chainBlock.SetAttribute( "initialWidth", chain.InitialWidth.ToString() );

				if( chain.ChangeColor != new ColorValue( 0, 0, 0, 0 ) )
				{
					chainBlock.SetAttribute( "changeColor", chain.ChangeColor.ToString() );
				}
				if( chain.ChangeWidth != 0 )
				{
					chainBlock.SetAttribute( "changeWidth", chain.ChangeWidth.ToString() );
				}
			}

			if( renderingDistance != 0.0f )
				block.SetAttribute( "renderingDistance", renderingDistance.ToString() );

			if( renderQueueGroup != RenderQueueGroups.Main )
				block.SetAttribute( "renderQueueGroup", renderQueueGroup.ToString() );

			return base.OnSave( block );
		}

		/// <summary>
		/// Shows the chain count in editor lists; for example, two chains give "RibbonTrail: Chains
		/// 2".
		/// </summary>
		public override string ToString()
		{
			return "RibbonTrail: Chains " + chains.Count.ToString();
		}

		internal override void OnClone( MapObjectTypeAttachedObject obj )
		{
			base.OnClone( obj );

			// The cast throws InvalidCastException if obj is another attached-object type; chains
			// from obj are appended to this instance's Chains.
			MapObjectTypeAttachedRibbonTrail cObj = (MapObjectTypeAttachedRibbonTrail)obj;

			foreach( Chain from in cObj.Chains )
			{
				Chain to = new Chain();

				// Copies every public property of Chain by reflection, so a property later added
				// to Chain is carried over without changing this loop; each copy is a new Chain,
				// so the two lists don't share Chain instances.
				foreach( System.Reflection.PropertyInfo prop in to.GetType().GetProperties() )
				{
					object val = prop.GetValue( from, null );
					prop.SetValue( to, val, null );
				}

				Chains.Add( to );
			}
		}

		internal override void OnPreloadResources()
		{
			base.OnPreloadResources();

			// A name that matches no material gives null, and the preload is then skipped without
			// a warning.
			HighLevelMaterial material = HighLevelMaterialManager.Instance.GetMaterialByName( MaterialName );
			if( material != null )
				material.PreloadResources();
		}

		/////////////////////////////////////////////////

		public class Chain
		{
			/// <summary>
			/// These initial values match the fallbacks OnLoad uses when a chain block lacks the
			/// attribute.
			/// </summary>
			float initialWidth = 1.0f;
			ColorValue initialColor = new ColorValue( 1.0f, 1.0f, 1.0f );
			ColorValue changeColor = new ColorValue( 0.0f, 0.0f, 0.0f, 0.0f );
			float changeWidth;

			public Chain()
			{
			}

			[DefaultValue( typeof( ColorValue ), "255 255 255" )]
			[Description( "The starting ribbon colour for a given segment." )]
			public ColorValue InitialColor
			{
				get
				{
					return initialColor;
				}
				set
				{
					initialColor = value;
				}
			}

			[DefaultValue( 1f )]
			[Description( "The starting ribbon width in world units." )]
			public float InitialWidth
			{
				get
				{
					return initialWidth;
				}
				set
				{
					initialWidth = value;
				}
			}

			[DefaultValue( typeof( ColorValue ), "0 0 0 0" )]
			[Description( "The per-second fading amount." )]
			public ColorValue ChangeColor
			{
				get
				{
					return changeColor;
				}
				set
				{
					changeColor = value;
				}
			}

			[DefaultValue( 0f )]
			[Description( "The change in ribbon width per second." )]
			public float ChangeWidth
			{
				get
				{
					return changeWidth;
				}
				set
				{
					changeWidth = value;
				}
			}

			public override string ToString()
			{
				return "Chain";
			}
		}
	}
}
