/*
 * Holds the settings of a light attached to a map object type and moves them between that type's
 * text block and the property editor. Each field starts at a default. OnLoad lets the base class
 * load first, then overwrites only the fields whose attributes appear in the block. OnSave writes
 * only the fields that differ from those defaults, plus the far attenuation, which it always
 * writes, and then hands the block to the base class. Older attenuation attribute names are still
 * accepted on load.
 */
#region Using directives
using System;
using System.ComponentModel;
using System.Globalization;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Drawing;

using Engine.Utils;
using Engine.FileSystem;
using Engine.MathEx;
using Engine.EntitySystem;
using Engine.Renderer;
using Engine.SoundSystem;
using Engine.MapSystem;
using Engine.UISystem;
#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents an attached 3D light object of the <see cref="MapObjectType"/> type.
	/// </summary>
	public sealed class MapObjectTypeAttachedLight : MapObjectTypeAttachedObject
	{
		/// <summary>
		/// Defaults to Point; OnSave leaves lightType out while it stays Point, and ToString
		/// reports this value.
		/// </summary>
		RenderLightType lightType = RenderLightType.Point;

		/// <summary>
		/// The initializers of this and the following fields act as the defaults in three places:
		/// OnSave skips a field equal to the literal it compares against, OnLoad keeps the
		/// initializer when an attribute is absent, and the DefaultValue attributes describe them
		/// to the property grid. Changing one default therefore means changing all three, or blocks
		/// saved earlier will load with different values.
		/// </summary>
		ColorValue diffuseColor = new ColorValue( 1, 1, 1 );
		float diffusePower = 1;
		ColorValue specularColor = new ColorValue( 0, 0, 0 );
		float specularPower = 1;

		float attenuationNear = 0;
		float attenuationFar = 10;
		float attenuationPower = 2;

		/// <summary>
		/// Fixed function coefficients default to 1, 0 and 0, which are the values OnSave treats as
		/// unchanged and leaves out of the block.
		/// </summary>
		float ffpAttenuationConstant = 1;
		float ffpAttenuationLinear = 0;
		float ffpAttenuationQuadric = 0;

		/// <summary>
		/// Inner 30 and outer 40 degrees by default; the setters store any value given, so neither
		/// the 0 to 180 editor range nor any ordering between the two angles is enforced by this
		/// class.
		/// </summary>
		Degree spotlightInnerAngle = new Degree( 30 );
		Degree spotlightOuterAngle = new Degree( 40 );
		float spotlightFalloff = 1;

		bool castShadows = true;

		/// <summary>
		/// These two have no description attribute; OnSave writes them only when they differ from
		/// false and Vec4.Zero.
		/// </summary>
		bool allowStaticLighting = false;
		Vec4 customShaderParameter = Vec4.Zero;

		////////////////////////////////////////////////////////////////////////////////////////////////

		public MapObjectTypeAttachedLight( MapSystemWorld.MapObjectAttachedObjectClassItem classItem, MapObjectType owner )
			: base( classItem, owner )
		{
		}

		/// <summary>
		/// RefreshProperties.Repaint makes the property grid redraw all properties after this one
		/// changes.
		/// </summary>
		[Description( "The light type." )]
		[DefaultValue( RenderLightType.Point )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[Category( "Light" )]
		public RenderLightType LightType
		{
			get { return lightType; }
			set { lightType = value; }
		}

		[Category( "Light" )]
		[DefaultValue( typeof( ColorValue ), "255 255 255" )]
		[ColorValueNoAlphaChannel]
		[Description( "The color of the diffuse light given off by this source." )]
		[RefreshProperties( RefreshProperties.Repaint )]
		public ColorValue DiffuseColor
		{
			get { return diffuseColor; }
			set
			{
				diffuseColor = value;
			}
		}

		/// <summary>
		/// The setter assigns without clamping, so values outside the 0 to 10 editor range, whether
		/// loaded from a block or set from code, are kept as they are.
		/// </summary>
		[DefaultValue( 1.0f )]
		[EditorLimitsRange( 0, 10 )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[Category( "Light" )]
		[Description( "The power of the diffuse light given off by this source." )]
		[RefreshProperties( RefreshProperties.Repaint )]
		public float DiffusePower
		{
			get { return diffusePower; }
			set { diffusePower = value; }
		}

		[Description( "The color of the specular light given off by this source." )]
		[DefaultValue( typeof( ColorValue ), "0 0 0" )]
		[Category( "Light" )]
		[ColorValueNoAlphaChannel]
		[RefreshProperties( RefreshProperties.Repaint )]
		public ColorValue SpecularColor
		{
			get { return specularColor; }
			set
			{
				specularColor = value;
			}

		}

		[DefaultValue( 1.0f )]
		[EditorLimitsRange( 0, 10 )]
		[Description( "The power of the specular light given off by this source." )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[Category( "Light" )]
		[RefreshProperties( RefreshProperties.Repaint )]
		public float SpecularPower
		{
			get { return specularPower; }
			set { specularPower = value; }
		}

		[DefaultValue( 0f )]
		[Description( "The distance in which gradual loss in intensity begins take effect. This property only applies in programmable pipeline." )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[Category( "Light" )]
		[EditorLimitsRange( 0.0f, 100.0f )]
		public float AttenuationNear
		{
			get { return attenuationNear; }
			set { attenuationNear = value; }
		}

		[DefaultValue( 10f )]
		[Description( "The distance in which intensity is reduced to zero. This property applies in both the fixed function and the programmable pipeline." )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[Category( "Light" )]
		[EditorLimitsRange( 1, 100 )]
		public float AttenuationFar
		{
			get { return attenuationFar; }
			set { attenuationFar = value; }
		}

		[DefaultValue( 2f )]
		[Description( "The curvature of the light attenuation. This property only applies in programmable pipeline." )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[Category( "Light" )]
		[EditorLimitsRange( 0.1f, 10.0f )]
		public float AttenuationPower
		{
			get { return attenuationPower; }
			set { attenuationPower = value; }
		}

		/// <summary>
		/// This field is loaded from both ffpAttenuationConstant and the older attenuationConstant
		/// name; see OnLoad for which one wins.
		/// </summary>
		[DefaultValue( 1f )]
		[Description( "The attenuation constant parameter of the light source ie how it diminishes with distance. This property only applies in fixed function pipeline." )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[Category( "Light" )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[EditorLimitsRange( 0, 1 )]
		public float FFPAttenuationConstant
		{
			get { return ffpAttenuationConstant; }
			set { ffpAttenuationConstant = value; }
		}

		[DefaultValue( 0f )]
		[Description( "The attenuation linear parameter of the light source ie how it diminishes with distance. This property only applies in fixed function pipeline." )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[Category( "Light" )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[EditorLimitsRange( 0, 1 )]
		public float FFPAttenuationLinear
		{
			get { return ffpAttenuationLinear; }
			set { ffpAttenuationLinear = value; }
		}

		[DefaultValue( 0f )]
		[Description( "The attenuation Quadric parameter of the light source ie how it diminishes with distance. This property only applies in fixed function pipeline." )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[Category( "Light" )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[EditorLimitsRange( 0.0f, 1.0f )]
		public float FFPAttenuationQuadric
		{
			get { return ffpAttenuationQuadric; }
			set { ffpAttenuationQuadric = value; }
		}

		[DefaultValue( typeof( Degree ), "30" )]
		[Description( "The angle covered by the spotlights inner cone." )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[Category( "Light" )]
		[EditorLimitsRange( 0, 180 )]
		public Degree SpotlightInnerAngle
		{
			get { return spotlightInnerAngle; }
			set { spotlightInnerAngle = value; }
		}

		[DefaultValue( typeof( Degree ), "40" )]
		[Description( "The angle covered by the spotlights outer cone." )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[Category( "Light" )]
		[EditorLimitsRange( 0, 180 )]
		public Degree SpotlightOuterAngle
		{
			get { return spotlightOuterAngle; }
			set { spotlightOuterAngle = value; }
		}

		[DefaultValue( 1.0f )]
		[Description( "The falloff between the inner and outer cones of the spotlight." )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[Category( "Light" )]
		[EditorLimitsRange( 0.01f, 1.0f )]
		public float SpotlightFalloff
		{
			get { return spotlightFalloff; }
			set { spotlightFalloff = value; }
		}

		[DefaultValue( true )]
		[Description( "Whether or not this object will cast shadows." )]
		[Category( "Light" )]
		public bool CastShadows
		{
			get { return castShadows; }
			set { castShadows = value; }
		}

		[DefaultValue( false )]
		[Category( "Light" )]
		public bool AllowStaticLighting
		{
			get { return allowStaticLighting; }
			set { allowStaticLighting = value; }
		}

		[DefaultValue( typeof( Vec4 ), "0 0 0 0" )]
		[Category( "Light" )]
		public Vec4 CustomShaderParameter
		{
			get { return customShaderParameter; }
			set { customShaderParameter = value; }
		}

		////////////////////////////////////////////////////////////////////////////////////////////////
		// Load/Save

		internal override bool OnLoad( MapObjectType type, TextBlock block )
		{
			// The base class loads first; if it reports failure, this method returns false without
			// reading any light attribute, leaving every field unchanged.
			if( !base.OnLoad( type, block ) )
				return false;

			// Each attribute is applied only when present, so a block written by OnSave, which
			// omits defaults, loads back to the initializers. A malformed value makes Enum.Parse,
			// float.Parse or bool.Parse throw rather than return false; Enum.Parse here is
			// case-sensitive, so "Point" loads and "point" throws.
			if( block.IsAttributeExist( "lightType" ) )
				lightType = (RenderLightType)Enum.Parse( typeof( RenderLightType ), block.GetAttribute( "lightType" ) );
			if( block.IsAttributeExist( "diffuseColor" ) )
				diffuseColor = ColorValue.Parse( block.GetAttribute( "diffuseColor" ) );
			if( block.IsAttributeExist( "diffusePower" ) )
				diffusePower = float.Parse( block.GetAttribute( "diffusePower" ) );
			if( block.IsAttributeExist( "specularColor" ) )
				specularColor = ColorValue.Parse( block.GetAttribute( "specularColor" ) );
			if( block.IsAttributeExist( "specularPower" ) )
				specularPower = float.Parse( block.GetAttribute( "specularPower" ) );

			if( block.IsAttributeExist( "attenuationNear" ) )
				attenuationNear = float.Parse( block.GetAttribute( "attenuationNear" ) );
			if( block.IsAttributeExist( "attenuationFar" ) )
				attenuationFar = float.Parse( block.GetAttribute( "attenuationFar" ) );
			if( block.IsAttributeExist( "attenuationPower" ) )
				attenuationPower = float.Parse( block.GetAttribute( "attenuationPower" ) );

			if( block.IsAttributeExist( "ffpAttenuationConstant" ) )
				ffpAttenuationConstant = float.Parse( block.GetAttribute( "ffpAttenuationConstant" ) );
			if( block.IsAttributeExist( "ffpAttenuationLinear" ) )
				ffpAttenuationLinear = float.Parse( block.GetAttribute( "ffpAttenuationLinear" ) );
			if( block.IsAttributeExist( "ffpAttenuationQuadric" ) )
				ffpAttenuationQuadric = float.Parse( block.GetAttribute( "ffpAttenuationQuadric" ) );

			if( block.IsAttributeExist( "spotlightInnerAngle" ) )
				spotlightInnerAngle = Degree.Parse( block.GetAttribute( "spotlightInnerAngle" ) );
			if( block.IsAttributeExist( "spotlightOuterAngle" ) )
				spotlightOuterAngle = Degree.Parse( block.GetAttribute( "spotlightOuterAngle" ) );
			if( block.IsAttributeExist( "spotlightFalloff" ) )
				spotlightFalloff = float.Parse( block.GetAttribute( "spotlightFalloff" ) );

			if( block.IsAttributeExist( "castShadows" ) )
				castShadows = bool.Parse( block.GetAttribute( "castShadows" ) );

			if( block.IsAttributeExist( "allowStaticLighting" ) )
				allowStaticLighting = bool.Parse( block.GetAttribute( "allowStaticLighting" ) );

			if( block.IsAttributeExist( "customShaderParameter" ) )
				customShaderParameter = Vec4.Parse( block.GetAttribute( "customShaderParameter" ) );

			//compatibility
			if( block.IsAttributeExist( "attenuationConstant" ) )
				ffpAttenuationConstant = float.Parse( block.GetAttribute( "attenuationConstant" ), CultureInfo.InvariantCulture );
			// The older names are read after the ffp-prefixed ones, so when a block holds both,
			// for example ffpAttenuationLinear 0.5 and attenuationLinear 0.2, the field ends at
			// 0.2. They parse with the invariant culture, so a dot is the decimal separator
			// whatever the locale.
			if( block.IsAttributeExist( "attenuationLinear" ) )
				ffpAttenuationLinear = float.Parse( block.GetAttribute( "attenuationLinear" ), CultureInfo.InvariantCulture );
			if( block.IsAttributeExist( "attenuationQuadric" ) )
				ffpAttenuationQuadric = float.Parse( block.GetAttribute( "attenuationQuadric" ), CultureInfo.InvariantCulture );

			// Reached only when every attribute present has parsed, since any parse failure throws
			// before this point.
			return true;
		}

		/// <summary>
		/// Writes only the values that differ from their defaults, then lets the base class add its
		/// attributes and returns the base result. The light attributes are therefore in the block
		/// before the base ones, the reverse of OnLoad's order.
		/// </summary>
		internal override bool OnSave( TextBlock block )
		{
			if( lightType != RenderLightType.Point )
				block.SetAttribute( "lightType", lightType.ToString() );
			if( diffuseColor != new ColorValue( 1, 1, 1 ) )
				block.SetAttribute( "diffuseColor", diffuseColor.ToString() );
			if( diffusePower != 1.0f )
				block.SetAttribute( "diffusePower", diffusePower.ToString() );
			if( specularColor != new ColorValue( 0, 0, 0 ) )
				block.SetAttribute( "specularColor", specularColor.ToString() );
			if( specularPower != 1.0f )
				block.SetAttribute( "specularPower", specularPower.ToString() );

			if( attenuationNear != 0f )
				block.SetAttribute( "attenuationNear", attenuationNear.ToString() );
			// Written unconditionally, so every saved block names the far distance even at 10;
			// OnLoad still falls back to 10 when a block lacks it.
			block.SetAttribute( "attenuationFar", attenuationFar.ToString() );
			if( attenuationPower != 2f )
				block.SetAttribute( "attenuationPower", attenuationPower.ToString() );

			if( ffpAttenuationConstant != 1f )
				block.SetAttribute( "ffpAttenuationConstant", ffpAttenuationConstant.ToString() );
			if( ffpAttenuationLinear != 0f )
				block.SetAttribute( "ffpAttenuationLinear", ffpAttenuationLinear.ToString() );
			if( ffpAttenuationQuadric != 0f )
				block.SetAttribute( "ffpAttenuationQuadric", ffpAttenuationQuadric.ToString() );

			if( spotlightInnerAngle != new Degree( 30 ) )
				block.SetAttribute( "spotlightInnerAngle", spotlightInnerAngle.ToString() );
			if( spotlightOuterAngle != new Degree( 40 ) )
				block.SetAttribute( "spotlightOuterAngle", spotlightOuterAngle.ToString() );
			if( spotlightFalloff != 1.0f )
				block.SetAttribute( "spotlightFalloff", spotlightFalloff.ToString() );

			// bool.ToString writes "False", which bool.Parse in OnLoad accepts because it ignores
			// case.
			if( castShadows != true )
				block.SetAttribute( "castShadows", castShadows.ToString() );

			if( allowStaticLighting != false )
				block.SetAttribute( "allowStaticLighting", allowStaticLighting.ToString() );

			if( customShaderParameter != Vec4.Zero )
				block.SetAttribute( "customShaderParameter", customShaderParameter.ToString() );

			return base.OnSave( block );
		}

		////////////////////////////////////////////////////////////////////////////////////////////////
		// Utils

		public override string ToString()
		{
			// For example, a light of type Point shows as "Light: Point".
			return "Light: " + lightType.ToString();
		}
	}
}
