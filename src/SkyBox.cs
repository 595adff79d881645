/*
 * Keeps one active sky box in a static slot; only the object holding the slot builds six generated
 * materials, one per cube side, and passes their names to the scene manager. Setters only raise
 * flags, and OnRender does the rebuild or color update on the next frame. Destroy resets the
 * scene's sky box and disposes the materials, and OnDestroy frees the slot.
 */
using System;
using System.ComponentModel;
using Engine.Renderer;
using Engine.EntitySystem;
using Engine.FileSystem;
using Engine.MathEx;
using Engine.Utils;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents a sky box.
	/// </summary>
	public class SkyBox : MapGeneralObject
	{
		static SkyBox instance;

		[TypeField]
		SkyBoxType __type = null;

		[FieldSerialize( "textureName" )]
		[DefaultValue( "Types\\Base\\SkyBox\\DefaultSkyBox.jpg" )]
		string textureName = "Types\\Base\\SkyBox\\DefaultSkyBox.jpg";
		[FieldSerialize( "color" )]
		ColorValue color = new ColorValue( 1, 1, 1 );
		[FieldSerialize( "power" )]
		float power = 1.0f;

		/// <summary>
		/// Indexed by cube side 0–5; null before Create and after Destroy.
		/// </summary>
		_SkyBoxMaterial[] materials;

		/// <summary>
		/// Set by the setters and cleared in OnRender.
		/// </summary>
		bool needRecreateMaterial;
		bool needRecreateValues;

		public SkyBox()
			: base()
		{
			// Only a box made while no other holds the slot claims it; OnPostCreate does the same.
			if( instance == null )
				instance = this;
		}

		public new SkyBoxType Type
		{
			get { return __type; }
		}

		public static SkyBox Instance
		{
			get { return instance; }
		}

		[Description( "The texture name of a sky box." )]
		[DefaultValue( "Types\\Base\\SkyBox\\DefaultSkyBox.jpg" )]
		[Editor( typeof( EditorTextureUITypeEditor ), typeof( System.Drawing.Design.UITypeEditor ) )]
		[EditorTextureType( Texture.Type.Cubic )]

		/// <summary>
		/// Gets or sets the texture of a sky box.
		/// </summary>
		public string TextureName
		{
			get { return textureName; }
			set
			{
				if( textureName == value )
					return;
				textureName = value;
				needRecreateMaterial = true;
			}
		}

		[Description( "The color scale. Works only with support vertex and pixel shaders." )]
		[DefaultValue( typeof( ColorValue ), "255 255 255" )]
		[ColorValueNoAlphaChannel()]

		/// <summary>
		/// Gets or sets the color factor to be applied to the texture.
		/// </summary>
		public ColorValue Color
		{
			get { return color; }
			set
			{
				color = value;
				needRecreateValues = true;
			}
		}

		[Editor( typeof( SingleValueEditor ), typeof( System.Drawing.Design.UITypeEditor ) )]
		[EditorLimitsRange( 0.0f, 10.0f )]
		[DefaultValue( 1.0f )]
		public float Power
		{
			get { return power; }
			set
			{
				power = value;
				needRecreateValues = true;
			}
		}

		protected override bool OnLoad( Utils.TextBlock block )
		{
			if( !base.OnLoad( block ) )
				return false;

			// When an attribute named colorScale is present, it overrides the loaded color.
			if( block.IsAttributeExist( "colorScale" ) )
				color = ColorValue.Parse( block.GetAttribute( "colorScale" ) );

			return true;
		}

		void Create()
		{
			// Clears any earlier sky box and materials first, so Create can be called again.
			Destroy();

			materials = new _SkyBoxMaterial[ 6 ];

			for( int side = 0; side < 6; side++ )
			{
				HighLevelMaterialManager manager = HighLevelMaterialManager.Instance;
				_SkyBoxMaterial material = (_SkyBoxMaterial)manager.CreateMaterial( manager.GetUniqueMaterialName( "_GeneratedSkyBox" ), manager.GetTemplateByName( typeof( _SkyBoxMaterial ).Name ) );

				material.TextureName = textureName;
				material.PlaneSide = side;
				// The scale is color times power; for example, color (1,0.5,0.5) with power 2
				// gives (2,1,1).
				material.ColorScale = color * power;
				material.PostCreate();

				materials[ side ] = material;
			}

			string[] mats = new string[ 6 ];
			for( int n = 0; n < 6; n++ )
				mats[ n ] = materials[ n ].Name;
			SceneManager.Instance._SetSkyBox( mats, TextureName, color * power );

			// Both flags are cleared because the new materials already carry the current values.
			needRecreateMaterial = false;
			needRecreateValues = false;
		}

		void Destroy()
		{
			SceneManager.Instance._ResetSkyBox();

			if( materials != null )
			{
				foreach( _SkyBoxMaterial material in materials )
					material.Dispose();
				materials = null;
			}
		}

		protected override void OnPostCreate( bool loaded )
		{
			if( instance == null )
				instance = this;

			base.OnPostCreate( loaded );

			// A sky box that did not get the slot builds nothing.
			if( instance == this )
				Create();
		}

		protected override void OnDestroy()
		{
			if( instance == this )
				Destroy();

			base.OnDestroy();

			// Only the object holding the slot frees it, letting a later sky box claim it.
			if( instance == this )
				instance = null;
		}

		protected internal override void OnRender( Camera camera )
		{
			base.OnRender( camera );

			if( needRecreateMaterial )
				Create();

			// A value change only updates ColorScale on the existing materials, without rebuilding
			// them.
			if( needRecreateValues && materials != null )
			{
				foreach( _SkyBoxMaterial material in materials )
					material.ColorScale = color * power;
				needRecreateValues = false;
			}
		}

		internal void _OnSetFracturedObjectMode()
		{
			// Forces a full rebuild on the next render.
			needRecreateMaterial = true;
		}

		protected override void OnPreloadResources()
		{
			base.OnPreloadResources();

			if( materials != null )
			{
				foreach( _SkyBoxMaterial material in materials )
					material.PreloadResources();
			}
		}

		public _SkyBoxMaterial[] _GetMaterials()
		{
			// Returns the internal array itself, which is null while no materials exist.
			return materials;
		}
	}
}
