using System.Text;
using System.ComponentModel;
using Engine.MathEx;
using Engine.Utils;
using Engine.Renderer;
using Engine.MapSystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Class of the material for using with the <see cref="Engine.MapSystem.Sun"/> world object.
	/// </summary>
	[Browsable( false )]
	public class _SunBillboardMaterial : HighLevelMaterial
	{
		Sun owner;
		ColorValue colorScale;

		public _SunBillboardMaterial()
		{
		}

		/// <summary>
		/// Needed this for correct object creation.
		/// </summary>
		/// <param name="owner"></param>
		public void Init( Sun owner )
		{
			this.owner = owner;
		}

		public ColorValue ColorScale
		{
			get { return colorScale; }
			set
			{
				colorScale = value;

				if( BaseMaterial.Techniques.Length != 0 )
				{
					Pass pass = BaseMaterial.Techniques[ 0 ].Passes[ 0 ];

					if( RenderSystem.Instance.HasShaderModel2() )
					{
						GpuProgramParameters fParams = pass.FragmentProgramParameters;
						if( fParams != null )
							fParams.SetNamedConstant( "colorScale", colorScale.ToVec4() );
					}
					else
					{
						pass.Diffuse = colorScale;
					}
				}
			}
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
			pass.DepthWrite = false;
			pass.SourceBlendFactor = SceneBlendFactor.SourceAlpha;
			pass.DestBlendFactor = SceneBlendFactor.One;
			pass.SetFogOverride( FogMode.None, new ColorValue( 0, 0, 0 ), 0, 0, 0 );

			//layer 0: billboard texture
			TextureUnitState tuState0 = pass.CreateTextureUnitState(
				allowLoadResources ? owner.BillboardTexture : "" );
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

				const string shaderName = @"Materials\Common\SunBillboard.cg_hlsl";
				StringBuilder def = new StringBuilder( 64 );

				//vertex shader

				string vpError;
				GpuProgram vProgram = GpuProgramCacheManager.Instance.AddProgram(
					"SunBillboard_Vertex_",
					GpuProgramType.Vertex,
					shaderName, "main_vp", vpProfile, def.ToString(), out vpError );
				if( !string.IsNullOrEmpty( vpError ) ) { Log.Fatal( vpError ); }
				if( vProgram == null )
					return false;

				GpuProgramParameters vParams = vProgram.DefaultParameters;
				vParams.SetNamedAutoConstant( "worldViewProjMatrix",
					GpuProgramParameters.AutoConstantType.WorldViewProjMatrix );

				pass.VertexProgramName = vProgram.Name;


				//fragment shader
				string fpError;
				GpuProgram fProgram = GpuProgramCacheManager.Instance.AddProgram(
					"SunBillboard_Fragment_",
					GpuProgramType.Fragment,
					shaderName, "main_fp", fpProfile, def.ToString(), out fpError );
				if( !string.IsNullOrEmpty( fpError ) ) { Log.Fatal( fpError ); }
				if( fProgram == null )
					return false;

				GpuProgramParameters fParams = fProgram.DefaultParameters;
				fParams.SetNamedConstant( "colorScale", colorScale.ToVec4() );

				pass.FragmentProgramName = fProgram.Name;
			}
			else
			{
				pass.Diffuse = ColorScale;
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

			if( !string.IsNullOrEmpty( owner.BillboardTexture ) )
				TextureManager.Instance.Load( owner.BillboardTexture );
		}
	}
}
