/*
 * Drives one RenderLight from a set of lighting settings. Attach copies the settings from the type
 * and creates the light; SetOwner creates it instead when there is no type object. Every setter
 * stores its field and calls ApplySettingsToRenderingObject, which rewrites all of the light's
 * properties at once and does nothing while no light exists. UpdatePosition and
 * NotifyBeforeRendering place the light at the attachment's interpolated global transform, and
 * RemoveOwner disposes it.
 */
using System;
using Engine.Renderer;
using Engine.MathEx;
using Engine.EntitySystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents a light atteched object in a map object.
	/// </summary>
	public sealed class MapObjectAttachedLight : MapObjectAttachedObject
	{
		//don't need serialize
		RenderLight light;

		RenderLightType lightType;

		/// <summary>
		/// Colors are multiplied by their powers when applied. For example, diffuse (1,0.5,0) with
		/// power 2 reaches the light as (2,1,0).
		/// </summary>
		ColorValue diffuseColor = new ColorValue( 1, 1, 1 );
		ColorValue specularColor = new ColorValue( 0, 0, 0 );
		float diffusePower = 1;
		float specularPower = 1;
		float attenuationNear = 0;
		float attenuationFar = 10;
		float attenuationPower = 2;

		// fixed function attenuation
		float attenuationConstant = 1;
		float attenuationLinear = 0;
		float attenuationQuadric = 0;

		Degree spotlightInnerAngle = new Degree( 30 );
		Degree spotlightOuterAngle = new Degree( 40 );
		float spotlightFalloff = 1.0f;

		bool castShadows = true;
		bool allowStaticLighting = false;

		Vec4 customShaderParameter = new Vec4( 0, 0, 0, 0 );

		public MapObjectAttachedLight()
		{
		}

		internal MapObjectAttachedLight( bool skipRegistration )
			: base( skipRegistration )
		{
		}

		internal override void Attach( MapObjectTypeAttachedObject typeAttachedObject, MapGeometry.TextBlockFilter context, MapObject owner )
		{
			base.Attach( typeAttachedObject, context, owner );

			MapObjectTypeAttachedLight type = (MapObjectTypeAttachedLight)typeAttachedObject;
			lightType = type.LightType;
			diffuseColor = type.DiffuseColor;
			diffusePower = type.DiffusePower;
			specularColor = type.SpecularColor;
			specularPower = type.SpecularPower;
			attenuationNear = type.AttenuationNear;
			attenuationFar = type.AttenuationFar;
			attenuationPower = type.AttenuationPower;
			attenuationConstant = type.FFPAttenuationConstant;
			attenuationLinear = type.FFPAttenuationLinear;
			attenuationQuadric = type.FFPAttenuationQuadric;
			spotlightInnerAngle = type.SpotlightInnerAngle;
			spotlightOuterAngle = type.SpotlightOuterAngle;
			spotlightFalloff = type.SpotlightFalloff;
			castShadows = type.CastShadows;
			allowStaticLighting = type.AllowStaticLighting;
			customShaderParameter = type.CustomShaderParameter;

			//create light
			light = SceneManager.Instance.CreateLight();

			// Pushes every copied field into the new light in one pass.
			ApplySettingsToRenderingObject();
		}

		public RenderLight RenderLight
		{
			get { return light; }
		}

		public RenderLightType LightType
		{
			get { return lightType; }
			set
			{
				lightType = value;
				ApplySettingsToRenderingObject();
			}
		}

		public ColorValue DiffuseColor
		{
			get { return diffuseColor; }
			set
			{
				diffuseColor = value;
				ApplySettingsToRenderingObject();
			}
		}

		public float DiffusePower
		{
			get { return diffusePower; }
			set
			{
				diffusePower = value;
				ApplySettingsToRenderingObject();
			}
		}

		public ColorValue SpecularColor
		{
			get { return specularColor; }
			set
			{
				specularColor = value;
				ApplySettingsToRenderingObject();
			}
		}

		public float SpecularPower
		{
			get { return specularPower; }
			set
			{
				specularPower = value;
				ApplySettingsToRenderingObject();
			}
		}

		public float AttenuationNear
		{
			get { return attenuationNear; }
			set
			{
				attenuationNear = value;
				ApplySettingsToRenderingObject();
			}
		}

		public float AttenuationFar
		{
			get { return attenuationFar; }
			set
			{
				attenuationFar = value;
				ApplySettingsToRenderingObject();
			}
		}

		public float AttenuationPower
		{
			get { return attenuationPower; }
			set
			{
				attenuationPower = value;
				ApplySettingsToRenderingObject();
			}
		}

		public float FFPAttenuationConstant
		{
			get { return attenuationConstant; }
			set
			{
				attenuationConstant = value;
				ApplySettingsToRenderingObject();
			}
		}

		public float FFPAttenuationLinear
		{
			get { return attenuationLinear; }
			set
			{
				attenuationLinear = value;
				ApplySettingsToRenderingObject();
			}
		}

		public float FFPAttenuationQuadric
		{
			get { return attenuationQuadric; }
			set
			{
				attenuationQuadric = value;
				ApplySettingsToRenderingObject();
			}
		}

		public Degree SpotlightInnerAngle
		{
			get { return spotlightInnerAngle; }
			set
			{
				spotlightInnerAngle = value;
				ApplySettingsToRenderingObject();
			}
		}

		public Degree SpotlightOuterAngle
		{
			get { return spotlightOuterAngle; }
			set
			{
				spotlightOuterAngle = value;
				ApplySettingsToRenderingObject();
			}
		}

		public float SpotlightFalloff
		{
			get { return spotlightFalloff; }
			set
			{
				spotlightFalloff = value;
				ApplySettingsToRenderingObject();
			}
		}

		public bool CastShadows
		{
			get { return castShadows; }
			set
			{
				castShadows = value;
				ApplySettingsToRenderingObject();
			}
		}

		public bool AllowStaticLighting
		{
			get { return allowStaticLighting; }
			set
			{
				allowStaticLighting = value;
				ApplySettingsToRenderingObject();
			}
		}

		public Vec4 CustomShaderParameter
		{
			get { return customShaderParameter; }
			set
			{
				customShaderParameter = value;
				ApplySettingsToRenderingObject();
			}
		}

		/// <summary>
		/// Rewrites every property, so each single setter call costs a full update. Values set
		/// before the light exists are only stored, and they are applied once it is created.
		/// </summary>
		void ApplySettingsToRenderingObject()
		{
			if( light == null )
				return;

			// Visibility follows both the owner and this attachment; UpdateVisibility keeps it in
			// sync afterwards.
			light.Visible = Owner.Visible && Visible;

			light.Type = lightType;
			light.DiffuseColor = diffuseColor * diffusePower;
			light.SpecularColor = specularColor * specularPower;
			light.AttenuationNear = attenuationNear;
			light.AttenuationFar = attenuationFar;
			light.AttenuationPower = attenuationPower;
			light.FFPAttenuationConstant = attenuationConstant;
			light.FFPAttenuationLinear = attenuationLinear;
			light.FFPAttenuationQuadric = attenuationQuadric;
			light.SpotlightInnerAngle = spotlightInnerAngle;
			light.SpotlightOuterAngle = spotlightOuterAngle;
			light.SpotlightFalloff = spotlightFalloff;
			light.CastShadows = castShadows;
			light.AllowStaticLighting = allowStaticLighting;
			light.CustomShaderParameter = customShaderParameter;
		}

		internal override void SetOwner( MapObject owner )
		{
			base.SetOwner( owner );

			// Without a type object, Attach did not create the light, so it is created here from
			// the fields.
			if( TypeObject == null )
			{
				//create light
				light = SceneManager.Instance.CreateLight();

				ApplySettingsToRenderingObject();
			}
		}

		internal override void RemoveOwner( bool skipRegistrationCheck )
		{
			// Unlike the billboard and GUI attachments, no owner timer is involved here, so only
			// the light has to be released.
			if( light != null )
			{
				light.Dispose();
				light = null;
			}

			base.RemoveOwner( skipRegistrationCheck );
		}

		internal override void UpdatePosition()
		{
			base.UpdatePosition();

			if( light != null )
			{
				Vec3 position;
				Quat rotation;
				Vec3 scale;
				GetGlobalInterpolatedTransform( out position, out rotation, out scale );

				light.Position = position;
				// The direction is the rotation's forward vector; scale has no effect on the
				// light.
				light.Direction = rotation.GetForward();
			}
		}

		internal override void NotifyBeforeRendering( Camera camera )
		{
			base.NotifyBeforeRendering( camera );

			if( light != null )
			{
				Vec3 position;
				Quat rotation;
				Vec3 scale;
				GetGlobalInterpolatedTransform( out position, out rotation, out scale );

				light.Position = position;
				light.Direction = rotation.GetForward();
			}
		}

		internal override void UpdateVisibility()
		{
			base.UpdateVisibility();

			if( light != null )
				light.Visible = Owner.Visible && Visible;
		}
	}
}
