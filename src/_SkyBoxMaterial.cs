using System.ComponentModel;
using System.IO;
using Engine.MathEx;
using Engine.Utils;
using Engine.Renderer;
using Engine.MapSystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Class of the material for using with the <see cref="SkyBox"/> world object.
	/// </summary>
	[Browsable( false )]
	public class _SkyBoxMaterial : HighLevelMaterial
	{
		int planeSide;
		string textureName = "";
		ColorValue colorScale = new ColorValue( 1, 1, 1 );

		public _SkyBoxMaterial()
		{
		}

		/// <summary>
		/// Name of the texture.
		/// </summary>
		public string TextureName
		{
			get { return textureName; }
			set
			{
				if( value == null )
					value = "";
				textureName = value;
			}
		}

		/// <summary>
		/// A side of cube to which the material will be applied. 
		/// </summary>
		public int PlaneSide
		{
			get { return planeSide; }
			set { planeSide = value; }
		}

		static string[] textureSideSuffixes = new string[] { "fr", "bk", "lf", "rt", "up", "dn" };

		public ColorValue ColorScale
		{
			get { return colorScale; }
			set
			{
				colorScale = value;

				if( BaseMaterial.Techniques.Length != 0 )
				{
					Pass pass = BaseMaterial.Techniques[ 0 ].Passes[ 0 ];
					GpuProgramParameters fParams = pass.FragmentProgramParameters;
					if( fParams != null )
						fParams.SetNamedConstant( "colorScale", colorScale.ToVec4() );
				}
			}
		}

		string _GetFinalTextureName()
		{
			if( string.IsNullOrEmpty( textureName ) )
				return "";

			string nameWithoutExt = Path.ChangeExtension( textureName, null );
			string extension = Path.GetExtension( textureName );
			return string.Format( "{0}_{1}{2}", nameWithoutExt, textureSideSuffixes[ planeSide ], extension );
		}

		protected override bool OnInitBaseMaterial()
		{
			if( !base.OnInitBaseMaterial() )
				return false;

			bool allowLoadResources = true;
			if( EngineApp.Instance.ApplicationType == EngineApp.ApplicationTypes.ShaderCacheCompiler )
				allowLoadResources = false;

			BaseMaterial.ReceiveShadows = false;

			Technique t = BaseMaterial.CreateTechnique();
			Pass pass = t.CreatePass();

			pass.Lighting = false;
			pass.DepthCheck = false;
			pass.DepthWrite = false;
			pass.SetFogOverride( FogMode.None, new ColorValue( 0, 0, 0 ), 0, 0, 0 );

			//layer 0: sky box texture
			TextureUnitState tuState0 = pass.CreateTextureUnitState();
			string textureName = allowLoadResources ? _GetFinalTextureName() : "";
			if( string.IsNullOrEmpty( textureName ) )
				textureName = @"Materials\Common\White.jpg";

			tuState0.SetTextureName( textureName );
			tuState0.SetTextureAddressingMode( TextureAddressingMode.Clamp );

			if( RenderSystem.Instance.HasShaderModel2() )
			{
				//shader shaders

				string vpProfile, fpProfile;
				if( RenderSystem.Instance.IsDirect3D() )
				{
					if( RenderSystem.Instance.HasShaderModel3() )
					{
						vpProfile = "vs_3_0";
						fpProfile = "ps_3_0";
					}
					else
					{
						vpProfile = "vs_2_0";
						fpProfile = "ps_2_0";
					}
				}
				else
				{
					vpProfile = "arbvp1";
					fpProfile = "arbfp1";
				}

				const string shaderName = @"Materials\Common\SkyBox.cg_hlsl";

				//vertex
				string vpError;
				GpuProgram vProgram = GpuProgramCacheManager.Instance.AddProgram(
					"SkyBox_Vertex_",
					GpuProgramType.Vertex,
					shaderName, "main_vp", vpProfile, "", out vpError );
				if( !string.IsNullOrEmpty( vpError ) ) { Log.Fatal( vpError ); }
				if( vProgram == null )
					return false;

				GpuProgramParameters vParams = vProgram.DefaultParameters;
				vParams.SetNamedAutoConstant( "worldViewProjMatrix",
					GpuProgramParameters.AutoConstantType.WorldViewProjMatrix );

				pass.VertexProgramName = vProgram.Name;

				//fragment
				string fpError;
				GpuProgram fProgram = GpuProgramCacheManager.Instance.AddProgram(
					"SkyBox_Fragment_",
					GpuProgramType.Fragment,
					shaderName, "main_fp", fpProfile, "", out fpError );
				if( !string.IsNullOrEmpty( fpError ) ) { Log.Fatal( fpError ); }
				if( fProgram == null )
					return false;

				GpuProgramParameters fParams = fProgram.DefaultParameters;
				fParams.SetNamedConstant( "colorScale", colorScale.ToVec4() );

				pass.FragmentProgramName = fProgram.Name;
			}

			return true;
		}

		protected override void OnClearBaseMaterial()
		{
			BaseMaterial.RemoveAllTechniques();
			base.OnClearBaseMaterial();
		}

		protected override void OnPreloadResources()
		{
			base.OnPreloadResources();

			bool allowLoadResources = true;
			if( EngineApp.Instance.ApplicationType == EngineApp.ApplicationTypes.ShaderCacheCompiler )
				allowLoadResources = false;

			if( allowLoadResources && !string.IsNullOrEmpty( _GetFinalTextureName() ) )
				TextureManager.Instance.Load( _GetFinalTextureName() );
		}

	}
}
