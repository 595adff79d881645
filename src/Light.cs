/*
 * Wraps a renderer light as a map object. The render light is created in OnPostCreate and disposed
 * in OnDestroy. Every public setter stores its serialized field and then pushes all parameters to
 * the render light through _UpdateRenderLightParameters, which does nothing while no render light
 * exists; OnPostCreate therefore pushes everything once right after creating it. Position and
 * direction are copied from the interpolated transform whenever the transform is set and again on
 * every render. Visibility changes push the parameters again, so the render light is shown only
 * when the object is visible and dynamic lighting is allowed.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Drawing.Design;

using Engine.EntitySystem;
using Engine.FileSystem;
using Engine.MathEx;
using Engine.Renderer;
using Engine.Utils;

namespace Engine.MapSystem
{
	/// <summary>
	/// Class representing the light object in the loaded map.
	/// </summary>
	public class Light : MapObject
	{
		[DefaultValue( RenderLightType.Spot )]
		[Description( "The light type." )]
		[RefreshProperties( RefreshProperties.Repaint )]
		public RenderLightType LightType
		{
			get { return typeValue; }
			// Before OnPostCreate, for example while fields are being loaded, renderLight is null,
			// so this only stores the value and the later full push in OnPostCreate applies it.
			set { typeValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "lightType" )]
		RenderLightType typeValue = RenderLightType.Spot;

		[LogicSystemBrowsable( true )]
		[DefaultValue( typeof( ColorValue ), "255 255 255" )]
		[Description( "The color of the diffuse light given off by this source." )]
		[ColorValueNoAlphaChannel]
		[RefreshProperties( RefreshProperties.Repaint )]
		public ColorValue DiffuseColor
		{
			get { return diffuseColorValue; }
			// Kept unscaled here. The render light receives this color multiplied by DiffusePower,
			// so (1, 0.5, 0) at power 2 becomes (2, 1, 0). Changing either property re-sends the
			// product.
			set { diffuseColorValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "diffuseColor" )]
		ColorValue diffuseColorValue = new ColorValue( 1, 1, 1 );

		[DefaultValue( 1.0f )]
		[Description( "The power of the diffuse light given off by this source." )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[EditorLimitsRange( 0, 10 )]
		[Editor( typeof( Engine.MathEx.SingleValueEditor ), typeof( UITypeEditor ) )]
		[LogicSystemBrowsable( true )]
		public float DiffusePower
		{
			get { return diffusePowerValue; }
			set { diffusePowerValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "diffusePower" )]
		float diffusePowerValue = 1;

		[LogicSystemBrowsable( true )]
		[DefaultValue( typeof( ColorValue ), "0 0 0" )]
		[Description( "The color of the specular light given off by this source." )]
		[ColorValueNoAlphaChannel]
		[RefreshProperties( RefreshProperties.Repaint )]
		public ColorValue SpecularColor
		{
			get { return specularColorValue; }
			// With the default black color, any SpecularPower still yields (0, 0, 0), so the light
			// gives no specular contribution until a color is set.
			set { specularColorValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "specularColor" )]
		ColorValue specularColorValue = new ColorValue( 0, 0, 0 );

		[DefaultValue( 1.0f )]
		[Description( "The power of the specular light given off by this source." )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[EditorLimitsRange( 0, 10 )]
		[Editor( typeof( Engine.MathEx.SingleValueEditor ), typeof( UITypeEditor ) )]
		[LogicSystemBrowsable( true )]
		public float SpecularPower
		{
			get { return specularPowerValue; }
			set { specularPowerValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "specularPower" )]
		float specularPowerValue = 1;

		[DefaultValue( 0.0f )]
		[Description( "The distance in which gradual loss in intensity begins take effect. This property only applies in programmable pipeline." )]
		[EditorLimitsRange( 0, 100 )]
		[Editor( typeof( Engine.MathEx.SingleValueEditor ), typeof( UITypeEditor ) )]
		[LogicSystemBrowsable( true )]
		public float AttenuationNear
		{
			get { return attenuationNearValue; }
			set { attenuationNearValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "attenuationNear" )]
		float attenuationNearValue = 0;

		/// <summary>
		/// The setter does not clamp. EditorLimitsRange only bounds the editor control, so code can
		/// still assign values outside 1 to 100.
		/// </summary>
		[DefaultValue( 10.0f )]
		[Description( "The distance in which intensity is reduced to zero. This property applies in both the fixed function and the programmable pipeline." )]
		[EditorLimitsRange( 1, 100 )]
		[Editor( typeof( Engine.MathEx.SingleValueEditor ), typeof( UITypeEditor ) )]
		[LogicSystemBrowsable( true )]
		public float AttenuationFar
		{
			get { return attenuationFarValue; }
			set { attenuationFarValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "attenuationFar" )]
		float attenuationFarValue = 10.0f;

		[DefaultValue( 2.0f )]
		[Description( "The curvature of the light attenuation. This property only applies in programmable pipeline." )]
		[EditorLimitsRange( .1f, 10 )]
		[Editor( typeof( Engine.MathEx.SingleValueEditor ), typeof( UITypeEditor ) )]
		[LogicSystemBrowsable( true )]
		public float AttenuationPower
		{
			get { return attenuationPowerValue; }
			set { attenuationPowerValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "attenuationPower" )]
		float attenuationPowerValue = 2.0f;

		[DefaultValue( 1.0f )]
		[Description( "The attenuation constant parameter of the light source ie how it diminishes with distance. This property only applies in fixed function pipeline." )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[EditorLimitsRange( 0, 1 )]
		[Editor( typeof( Engine.MathEx.SingleValueEditor ), typeof( UITypeEditor ) )]
		[LogicSystemBrowsable( true )]
		public float FFPAttenuationConstant
		{
			get { return ffpAttenuationConstantValue; }
			set { ffpAttenuationConstantValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "ffpAttenuationConstant" )]
		float ffpAttenuationConstantValue = 1;

		[DefaultValue( 0.0f )]
		[Description( "The attenuation linear parameter of the light source ie how it diminishes with distance. This property only applies in fixed function pipeline." )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[EditorLimitsRange( 0, 1 )]
		[Editor( typeof( Engine.MathEx.SingleValueEditor ), typeof( UITypeEditor ) )]
		[LogicSystemBrowsable( true )]
		public float FFPAttenuationLinear
		{
			get { return ffpAttenuationLinearValue; }
			set { ffpAttenuationLinearValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "ffpAttenuationLinear" )]
		float ffpAttenuationLinearValue = 0;

		[DefaultValue( 0.0f )]
		[Description( "The attenuation Quadric parameter of the light source ie how it diminishes with distance. This property only applies in fixed function pipeline." )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[EditorLimitsRange( 0, 1 )]
		[Editor( typeof( Engine.MathEx.SingleValueEditor ), typeof( UITypeEditor ) )]
		[LogicSystemBrowsable( true )]
		public float FFPAttenuationQuadric
		{
			get { return ffpAttenuationQuadricValue; }
			set { ffpAttenuationQuadricValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "ffpAttenuationQuadric" )]
		float ffpAttenuationQuadricValue = 0;

		[DefaultValue( typeof( Degree ), "30" )]
		[Description( "The angle covered by the spotlights inner cone." )]
		[EditorLimitsRange( 0, 180 )]
		[Editor( typeof( Engine.MathEx.SingleValueEditor ), typeof( UITypeEditor ) )]
		public Degree SpotlightInnerAngle
		{
			get { return spotlightInnerAngleValue; }
			// Sent to the render light exactly as set. Nothing in this class compares it with
			// SpotlightOuterAngle.
			set { spotlightInnerAngleValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "spotlightInnerAngle" )]
		Degree spotlightInnerAngleValue = new Degree( 30 );

		[DefaultValue( typeof( Degree ), "40" )]
		[Description( "The angle covered by the spotlights outer cone." )]
		[EditorLimitsRange( 0, 180 )]
		[Editor( typeof( Engine.MathEx.SingleValueEditor ), typeof( UITypeEditor ) )]
		public Degree SpotlightOuterAngle
		{
			get { return spotlightOuterAngleValue; }
			set { spotlightOuterAngleValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "spotlightOuterAngle" )]
		Degree spotlightOuterAngleValue = new Degree( 40 );

		[DefaultValue( 1.0f )]
		[Description( "The falloff between the inner and outer cones of the spotlight." )]
		[EditorLimitsRange( 0.01f, 1 )]
		[Editor( typeof( Engine.MathEx.SingleValueEditor ), typeof( UITypeEditor ) )]
		[LogicSystemBrowsable( true )]
		public float SpotlightFalloff
		{
			get { return spotlightFalloffValue; }
			set { spotlightFalloffValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "spotlightFalloff" )]
		float spotlightFalloffValue = 1;

		[DefaultValue( true )]
		[Description( "Whether or not this object will cast shadows." )]
		[LogicSystemBrowsable( true )]
		public bool CastShadows
		{
			get { return castShadowsValue; }
			set { castShadowsValue = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "castShadows" )]
		bool castShadowsValue = true;

		[DefaultValue( false )]
		public bool AllowStaticLighting
		{
			get { return allowStaticLighting; }
			// Forwarded to the render light, but unlike AllowDynamicLighting it plays no part in
			// the render light's visibility.
			set { allowStaticLighting = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "allowStaticLighting" )]
		bool allowStaticLighting = false;

		[DefaultValue( true )]
		public bool AllowDynamicLighting
		{
			get { return allowDynamicLighting; }
			// Combined with Visible in _UpdateRenderLightParameters. When false, the render light
			// is hidden even while the map object is visible.
			set { allowDynamicLighting = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "allowDynamicLighting" )]
		bool allowDynamicLighting = true;

		[DefaultValue( typeof( Vec4 ), "0 0 0 0" )]
		public Vec4 CustomShaderParameter
		{
			get { return customShaderParameter; }
			set { customShaderParameter = value; _UpdateRenderLightParameters(); }
		}
		[FieldSerialize( "customShaderParameter" )]
		Vec4 customShaderParameter = Vec4.Zero;

		//properties

		[TypeField]
		LightType _type = null; public new LightType Type { get { return _type; } }

		/// <summary>
		/// Owned by this object. It is null before OnPostCreate and after OnDestroy, and every
		/// method that uses it checks for null first.
		/// </summary>
		RenderLight renderLight;

		public Light()
		{
		}

		protected override void OnPostCreate( bool loaded )
		{
			// The render light is created only after base.OnPostCreate returns. Any setter or
			// transform change made during base creation only updates fields, and the two pushes
			// below catch up.
			base.OnPostCreate( loaded );

			renderLight = SceneManager.Instance.CreateLight();
			_UpdateRenderLightParameters();
			// Parameters and transform are separate pushes. Both are needed because neither method
			// sets what the other does.
			_UpdateRenderLightPosition();
			// Without this subscription, hiding or showing the map object would leave
			// renderLight.Visible stale, because visibility is only recomputed inside
			// _UpdateRenderLightParameters.
			VisibleChange += Light_VisibleChange;
		}

		protected override void OnDestroy()
		{
			// Unsubscribed before disposal so no visibility change reaches a disposed light. The
			// null check below lets destruction proceed when OnPostCreate never created one.
			VisibleChange -= Light_VisibleChange;

			if( renderLight != null )
			{
				renderLight.Dispose();
				renderLight = null;
			}

			base.OnDestroy();
		}

		/// <summary>
		/// Older files store the fixed function terms under "attenuationConstant",
		/// "attenuationLinear" and "attenuationQuadric"; when present they overwrite the values
		/// read by base.OnLoad. They are written with a point, whatever the culture; float.Parse
		/// throws on malformed text, which aborts the load.
		/// </summary>
		protected override bool OnLoad( TextBlock block )
		{
			// If base loading fails, the legacy attributes are not read and the failure is passed
			// on unchanged.
			if( !base.OnLoad( block ) )
				return false;

			//when old light format (Ogre)
			if( block.IsAttributeExist( "attenuationConstant" ) )
				ffpAttenuationConstantValue = float.Parse( block.GetAttribute( "attenuationConstant" ), CultureInfo.InvariantCulture );
			if( block.IsAttributeExist( "attenuationLinear" ) )
				ffpAttenuationLinearValue = float.Parse( block.GetAttribute( "attenuationLinear" ), CultureInfo.InvariantCulture );
			if( block.IsAttributeExist( "attenuationQuadric" ) )
				ffpAttenuationQuadricValue = float.Parse( block.GetAttribute( "attenuationQuadric" ), CultureInfo.InvariantCulture );

			return true;
		}

		void _UpdateRenderLightParameters()
		{
			if( renderLight == null )
				return;

			// Visibility is derived from two flags: the render light is visible only if the map
			// object is visible and AllowDynamicLighting is true.
			renderLight.Visible = Visible && AllowDynamicLighting;

			renderLight.Type = typeValue;
			// Color and power are merged here, so the render light never sees the separate power
			// values.
			renderLight.DiffuseColor = diffuseColorValue * diffusePowerValue;
			renderLight.SpecularColor = specularColorValue * specularPowerValue;

			// Both the near/far/power terms and the fixed function constant/linear/quadric terms
			// are always sent, whatever the light type or pipeline.
			renderLight.AttenuationNear = attenuationNearValue;
			renderLight.AttenuationFar = attenuationFarValue;
			renderLight.AttenuationPower = attenuationPowerValue;
			renderLight.FFPAttenuationConstant = ffpAttenuationConstantValue;
			renderLight.FFPAttenuationLinear = ffpAttenuationLinearValue;
			renderLight.FFPAttenuationQuadric = ffpAttenuationQuadricValue;
			renderLight.SpotlightInnerAngle = spotlightInnerAngleValue;
			renderLight.SpotlightOuterAngle = spotlightOuterAngleValue;
			renderLight.SpotlightFalloff = spotlightFalloffValue;
			renderLight.CastShadows = castShadowsValue;

			renderLight.AllowStaticLighting = allowStaticLighting;
			renderLight.CustomShaderParameter = customShaderParameter;
		}

		void _UpdateRenderLightPosition()
		{
			if( renderLight == null )
				return;

			// Uses the interpolated transform rather than the raw position. The direction is the
			// forward vector of the interpolated rotation, so rotating the object aims the light.
			renderLight.Position = GetInterpolatedPosition();
			renderLight.Direction = GetInterpolatedRotation().GetForward();
		}

		protected override void OnSetTransform( ref Vec3 pos, ref Quat rot, ref Vec3 scl )
		{
			base.OnSetTransform( ref pos, ref rot, ref scl );
			// Runs after base has applied the new transform, so the interpolated position read
			// inside reflects it.
			_UpdateRenderLightPosition();
		}

		protected internal override void OnRender( Camera camera )
		{
			base.OnRender( camera );

			// Refreshed on every render as well as on transform changes, so the render light keeps
			// following the interpolated position and rotation between transform updates.
			_UpdateRenderLightPosition();

			//debug render
			if( camera == RendererWorld.Instance.DefaultCamera &&
				EntitySystemWorld.Instance.IsEditor() && MapEditorInterface.Instance != null &&
				MapEditorInterface.Instance.GetSelectedEntities().Contains( this ) )
			{
				// The debug shape is drawn only for the default camera in the editor, only while
				// this light is among the selected entities, and only when
				// EngineDebugSettings.DrawLights is off. It uses two green colors, the first with
				// alpha 0.3.
				if( !EngineDebugSettings.DrawLights )
				{
					_LightUtils.DebugRenderLight( camera, renderLight, new ColorValue( 0, 1, 0, 0.3f ), new ColorValue( 0, 1, 0 ) );
				}
			}
		}

		protected override void OnCalculateMapBounds( ref Bounds bounds )
		{
			base.OnCalculateMapBounds( ref bounds );
			// Replaces whatever base computed with a small box around Position grown by 0.25. The
			// light's reach, such as AttenuationFar, does not enter the map bounds.
			bounds = new Bounds( Position );
			bounds.Expand( .25f );
		}

		void Light_VisibleChange( MapObject obj )
		{
			_UpdateRenderLightParameters();
		}

		/// <summary>
		/// Returns null before OnPostCreate and after OnDestroy, so callers must check for null.
		/// </summary>
		public RenderLight _GetRenderLight()
		{
			return renderLight;
		}

		protected override string OnGetEditorShowInformation()
		{
			// The warning applies only to shadow-casting point lights, under one of the six
			// stencil or texture shadow techniques listed, when depth shadowmaps are unsupported.
			// In every other case the base information is returned.
			if( typeValue == RenderLightType.Point && CastShadows )
			{
				if( Map.Instance.ShadowTechnique == ShadowTechniques.StencilAdditive ||
					Map.Instance.ShadowTechnique == ShadowTechniques.StencilModular ||
					Map.Instance.ShadowTechnique == ShadowTechniques.TextureModular ||
					Map.Instance.ShadowTechnique == ShadowTechniques.TextureModularAdvanced ||
					Map.Instance.ShadowTechnique == ShadowTechniques.TextureAdditive ||
					Map.Instance.ShadowTechnique == ShadowTechniques.TextureAdditiveAdvanced )
				{
					if( !RenderSystem.Instance.IsDepthShadowmapSupported() )
						return "Point light texture based shadows are not supported with fixed pipeline mode. Use spot lights for fixed pipeline mode.";
				}
			}

			return base.OnGetEditorShowInformation();
		}

		public override bool IsAllowToChangeScale( out string reason )
		{
			// Scaling is always refused, with a null reason.
			reason = null;
			return false;
		}
	}
}
