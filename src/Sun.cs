/*
 * Sun is a directional light that keeps a static registry of live suns and draws its own sky
 * billboard. The constructor and OnPostCreate add the object to the registry, and OnDestroy
 * removes it. OnPostCreate forces the directional light type and builds the billboard's material,
 * billboard set and scene node. Property setters only raise flags. OnRender acts on those flags:
 * it rebuilds the billboard or refreshes the material color, sizes the billboard from the camera
 * projection, and places it near the far clip plane along the sun's direction.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.Renderer;
using Engine.MathEx;
using Engine.EntitySystem;
using Engine.Utils;

#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// The sun in the scene.
	/// </summary>
	public class Sun : Light
	{
		/// <summary>
		/// Registry of suns, added to on construction and removed from in OnDestroy.
		/// </summary>
		static List<Sun> _instances = new List<Sun>();
		/// <summary>
		/// Built lazily on first access to Instances; it wraps the same list, so later adds and
		/// removes show through it.
		/// </summary>
		static ReadOnlyCollection<Sun> readOnlyInstances;

		[TypeField]
		SunType _type = null;

		///////////////////////////////////////////

		public Sun()
		{
			_instances.Add( this );
		}

		///////////////////////////////////////////

		protected override void OnCreate()
		{
			base.OnCreate();

			// Going through the setter also sets updateBillboard when the value changes, so the
			// first render rebuilds the billboard made in OnPostCreate.
			BillboardTexture = @"Types\Base\Sun\SunDefault.png";
		}

		///////////////////////////////////////////

		protected override void OnPostCreate( bool loaded )
		{
			// The constructor has usually added this object already, so the Contains check keeps
			// it from being listed twice.
			if( !_instances.Contains( this ) )
				_instances.Add( this );

			base.OnPostCreate( loaded );

			// Runs after base post-creation, so the directional type replaces whatever the base
			// set.
			LightType = RenderLightType.Directional;
			CreateBillboard();
		}

		///////////////////////////////////////////

		protected override void OnDestroy()
		{
			// The billboard objects are released before base teardown, and registry removal comes
			// last.
			DestroyBillboard();

			base.OnDestroy();

			_instances.Remove( this );
		}

		///////////////////////////////////////////

		public new SunType Type
		{
			get { return _type; }
		}

		///////////////////////////////////////////

		public static IList<Sun> Instances
		{
			get
			{
				if( readOnlyInstances == null )
					readOnlyInstances = new ReadOnlyCollection<Sun>( _instances );
				return readOnlyInstances;
			}
		}

		///////////////////////////////////////////

		[Browsable( false )]
		public new RenderLightType LightType
		{
			// The getter ignores the base value, and the setter discards its argument and always
			// writes Directional.
			get { return RenderLightType.Directional; }
			set { base.LightType = RenderLightType.Directional; }
		}

		/// <summary>
		/// This and the following hidden properties forward straight to the base; only their
		/// browsability changes.
		/// </summary>
		[Browsable( false )]
		public new float AttenuationNear
		{
			get { return base.AttenuationNear; }
			set { base.AttenuationNear = value; }
		}

		[Browsable( false )]
		public new float AttenuationFar
		{
			get { return base.AttenuationFar; }
			set { base.AttenuationFar = value; }
		}

		[Browsable( false )]
		public new float AttenuationPower
		{
			get { return base.AttenuationPower; }
			set { base.AttenuationPower = value; }
		}

		[Browsable( false )]
		public new float FFPAttenuationConstant
		{
			get { return base.FFPAttenuationConstant; }
			set { base.FFPAttenuationConstant = value; }
		}

		[Browsable( false )]
		public new float FFPAttenuationLinear
		{
			get { return base.FFPAttenuationLinear; }
			set { base.FFPAttenuationLinear = value; }
		}

		[Browsable( false )]
		public new float FFPAttenuationQuadric
		{
			get { return base.FFPAttenuationQuadric; }
			set { base.FFPAttenuationQuadric = value; }
		}

		[Browsable( false )]
		public new Degree SpotlightInnerAngle
		{
			get { return base.SpotlightInnerAngle; }
			set { base.SpotlightInnerAngle = value; }
		}

		[Browsable( false )]
		public new Degree SpotlightOuterAngle
		{
			get { return base.SpotlightOuterAngle; }
			set { base.SpotlightOuterAngle = value; }
		}

		[Browsable( false )]
		public new float SpotlightFalloff
		{
			get { return base.SpotlightFalloff; }
			set { base.SpotlightFalloff = value; }
		}

		#region Billboard

		BillboardSet billboard;
		SceneNode billboardSceneNode;
		_SunBillboardMaterial billboardMaterial;
		/// <summary>
		/// Requests a full destroy-and-create of the billboard at the next render.
		/// </summary>
		bool updateBillboard;
		/// <summary>
		/// Requests only a ColorScale refresh on the existing material, done during a visible
		/// render.
		/// </summary>
		bool updateMaterial;

		[DefaultValue( "Types\\Base\\Sun\\SunDefault.png" )]
		[Editor( typeof( EditorTextureUITypeEditor ), typeof( UITypeEditor ) )]
		[LogicSystemBrowsable( true )]
		public string BillboardTexture
		{
			get { return billboardTexture; }
			set
			{
				// Assigning an equal path returns early, so no rebuild is queued.
				if( billboardTexture == value )
					return;
				billboardTexture = value;

				updateBillboard = true;
			}
		}
		[FieldSerialize( "billboardTexture" )]
		string billboardTexture = "";

		[DefaultValue( typeof( ColorValue ), "255 255 255" )]
		[LogicSystemBrowsable( true )]
		[ColorValueNoAlphaChannel]
		public ColorValue BillboardColor
		{
			get { return billboardColor; }
			set
			{
				billboardColor = value;

				updateMaterial = true;
			}
		}
		[FieldSerialize( "billboardColor" )]
		ColorValue billboardColor = new ColorValue( 1, 1, 1 );

		[DefaultValue( 1.0f )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[LogicSystemBrowsable( true )]
		[EditorLimitsRange( 0, 5 )]
		public float BillboardPower
		{
			get { return billboardPower; }
			set
			{
				billboardPower = value;

				updateMaterial = true;
			}
		}
		[FieldSerialize( "billboardPower" )]
		float billboardPower = 1.0f;

		[DefaultValue( 1.0f )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[LogicSystemBrowsable( true )]
		[EditorLimitsRange( 0, 4 )]
		public float BillboardSize
		{
			get { return billboardSize; }
			set
			{
				// Needs no flag because OnRender recomputes the width from this value every frame;
				// the queue group and override position are also read each frame.
				billboardSize = value;
			}
		}
		[FieldSerialize( "billboardSize" )]
		float billboardSize = 1;

		[DefaultValue( RenderQueueGroups.Main )]
		public RenderQueueGroups BillboardRenderQueueGroup
		{
			get { return billboardRenderQueueGroup; }
			set { billboardRenderQueueGroup = value; }
		}
		[FieldSerialize( "billboardRenderQueueGroup" )]
		RenderQueueGroups billboardRenderQueueGroup = RenderQueueGroups.Main;

		[DefaultValue( typeof( Vec3 ), "0 0 0" )]
		public Vec3 BillboardOverridePosition
		{
			get { return billboardOverridePosition; }
			set { billboardOverridePosition = value; }
		}
		[FieldSerialize( "billboardOverridePosition" )]
		Vec3 billboardOverridePosition = Vec3.Zero;

		///////////////////////////////////////////

		void CreateBillboard()
		{
			// Destroying first lets repeated calls replace the old objects; a null or empty
			// texture leaves no billboard, so OnRender skips drawing.
			DestroyBillboard();

			if( string.IsNullOrEmpty( billboardTexture ) )
				return;

			//create billboard material
			{
				HighLevelMaterialManager materialManager = HighLevelMaterialManager.Instance;
				// The unique name built from the prefix gives each sun its own material instance.
				billboardMaterial = (_SunBillboardMaterial)materialManager.CreateMaterial(
					materialManager.GetUniqueMaterialName( "_GeneratedSunBillboard" ),
					materialManager.GetTemplateByName( typeof( _SunBillboardMaterial ).Name ) );
				billboardMaterial.Init( this );
				billboardMaterial.ColorScale = GetBillboardColorScale();

				billboardMaterial.PostCreate();
			}

			//create BillboardSet, Billboard, SceneNode
			{
				//create billboard set
				{
					int billboardsNumberPerSet = 1;

					BillboardSet billboardSet = SceneManager.Instance.CreateBillboardSet( billboardsNumberPerSet );

					billboardSet.CreateBillboard( Vec3.Zero );

					// Placeholder size; OnRender sets the real size each frame.
					billboardSet.DefaultSize = new Vec2( 0.001f, 0.001f );
					billboardSet.MaterialName = billboardMaterial.Name;
					billboardSet.RenderQueueGroup = billboardRenderQueueGroup;

					billboardSet.CastShadows = false;

					this.billboard = billboardSet;
				}

				//create scene node
				{
					SceneNode news = new SceneNode();

					news.AllowSceneManagementCulling = false;

					MapObject.AssociateSceneNodeWithMapObject( news, this );

					news.Attach( billboard );

					this.billboardSceneNode = news;
				}
			}
		}

		void DestroyBillboard()
		{
			//destroy Scene node, BillboardSet
			if( billboardSceneNode != null )
			{
				// The set is detached before the node and set are disposed.
				billboardSceneNode.Detach( billboard );
				billboardSceneNode.Dispose();
				billboardSceneNode = null;

				billboard.Dispose();
				billboard = null;
			}

			//destroy billboard material
			if( billboardMaterial != null )
			{
				billboardMaterial.Dispose();
				billboardMaterial = null;
			}
		}

		protected internal override void OnRender( Camera camera )
		{
			base.OnRender( camera );

			if( updateBillboard )
			{
				CreateBillboard();
				updateBillboard = false;
			}

			// Shadow map cameras never size or move the billboard.
			if( !camera.IsForShadowMapGeneration() && billboardSceneNode != null )
			{
				ColorValue color = GetBillboardColorScale();
				// A color that scales to black, for example when BillboardPower is 0, hides the
				// billboard instead of drawing it.
				bool visible = color.Red != 0.0f || color.Green != 0.0f || color.Blue != 0.0f;

				billboardSceneNode.Visible = visible;
				if( visible )
				{
					float width;

					if( camera.ProjectionType == ProjectionTypes.Perspective )
					{
						// Uses a fixed 90 degree angle, not the camera's own, so tanFovy is
						// tan(45°) = 1 and the width equals FarClipDistance.
						float tanFovy = MathFunctions.Tan( new Degree( 90 ).InRadians() / 2 );

						float h = tanFovy * camera.FarClipDistance;

						width = h;
					}
					else
						width = camera.OrthoWindowHeight / 2;

					// Example: far clip 1000 and size 1 give 1000 × 0.5 = 500. An ortho height of
					// 200 with size 1 gives 100 × 0.5 = 50.
					width *= billboardSize / 2;

					billboard.DefaultSize = new Vec2( width, width );

					billboard.RenderQueueGroup = billboardRenderQueueGroup;

					//make fixed pipline compatible
					if( !RenderSystem.Instance.HasShaderModel2() )
					{
						Billboard b = billboard.Billboards[ 0 ];
						b.Color = GetBillboardColorScale();
					}

					Vec3 direction;
					// A nonzero override position is used only as a direction, after normalizing;
					// otherwise the billboard sits opposite the light's forward vector.
					if( billboardOverridePosition != Vec3.Zero )
						direction = billboardOverridePosition.GetNormalize();
					else
						direction = -Rotation.GetForward();

					// 95% of the far clip keeps the billboard just inside it; a far clip of 1000
					// places it 950 units from the camera.
					float dist = camera.FarClipDistance * 0.95f;
					billboardSceneNode.Position = camera.Position + direction * dist;

					// When the billboard is hidden, this is skipped and updateMaterial stays set
					// until a visible frame.
					if( updateMaterial && billboardMaterial != null )
					{
						billboardMaterial.ColorScale = GetBillboardColorScale();

						updateMaterial = false;
					}

					billboardSceneNode._SetForceUpdateTransform();
				}
			}
		}

		protected override void OnPreloadResources()
		{
			base.OnPreloadResources();

			// The material exists only after a billboard has been created with a non-empty
			// texture.
			if( billboardMaterial != null )
				billboardMaterial.PreloadResources();
		}

		ColorValue GetBillboardColorScale()
		{
			// RGB is scaled by BillboardPower and alpha is kept: a color of (1, 0.8, 0.6) with
			// power 2 gives (2, 1.6, 1.2).
			return new ColorValue( billboardColor.Red * billboardPower,
				billboardColor.Green * billboardPower, billboardColor.Blue * billboardPower, billboardColor.Alpha );
		}

		public SceneNode _GetBillboardSceneNode()
		{
			return billboardSceneNode;
		}

		public _SunBillboardMaterial _GetBillboardMaterial()
		{
			return billboardMaterial;
		}

		#endregion
	}
}
