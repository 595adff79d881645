using System.Globalization;
using System.Text;
using System.ComponentModel;
using Engine.MathEx;
using Engine.Utils;
using Engine.Renderer;
using Engine.MapSystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Class of the material for using with the <see cref="Engine.MapSystem.SkyDome"/> world object.
	/// </summary>
	[Browsable( false )]
	public class _SkyDomeMaterial : HighLevelMaterial
	{
		SkyDome owner;
		ColorValue colorScale;

		public _SkyDomeMaterial()
		{
		}

		/// <summary>
		/// Needed this for correct object creation.
		/// </summary>
		/// <param name="owner"></param>
		public void Init( SkyDome owner )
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
					GpuProgramParameters fParams = pass.FragmentProgramParameters;
					if( fParams != null )
						fParams.SetNamedConstant( "colorScale", colorScale.ToVec4() );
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
			pass.DepthCheck = false;
			pass.DepthWrite = false;
			pass.SetFogOverride( FogMode.None, new ColorValue( 0, 0, 0 ), 0, 0, 0 );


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

				const string shaderName = @"Materials\Common\SkyDome.cg_hlsl";
				StringBuilder def = new StringBuilder( 64 );

				//layer 0 - horizon
				if( !string.IsNullOrEmpty( owner.HorizonMap ) )
				{
					def.Append( " -DHORIZON_MAP" );
					TextureUnitState tEarth = pass.CreateTextureUnitState(
						allowLoadResources ? owner.HorizonMap : "" );
					tEarth.SetTextureAddressingMode( TextureAddressingMode.Clamp );
				}
				else
				{
					TextureUnitState tEarth = pass.CreateTextureUnitState();
				}

				//layers 1..4 - diffuse
				for( int n = 0; n < 4; n++ )
				{
					SkyDome.MapItem item = null;
					switch( n )
					{
					case 0: item = owner.Diffuse1Map; break;
					case 1: item = owner.Diffuse2Map; break;
					case 2: item = owner.Diffuse3Map; break;
					case 3: item = owner.Diffuse4Map; break;
					}

					int level = n + 1;

					if( !string.IsNullOrEmpty( item.Texture ) )
					{
						def.AppendFormat( " -DDIFFUSE{0}_MAP", level );
						pass.CreateTextureUnitState( allowLoadResources ? item.Texture : "" );

						def.AppendFormat( CultureInfo.InvariantCulture, " -DDIFFUSE{0}_MAP_TILING={1}", level, item.Tiling );
						def.AppendFormat( CultureInfo.InvariantCulture, " -DDIFFUSE{0}_MAP_SCROLL_SPEED=float2({1},{2})",
							level, item.ScrollSpeed.X, item.ScrollSpeed.Y );

						if( level > 1 )
						{
							SkyDome.AdditionalMapItem aItem = (SkyDome.AdditionalMapItem)item;
							def.AppendFormat( " -DDIFFUSE{0}_MAP_BLEND=blend{1}", level, aItem.Blending.ToString() );
						}
					}
					else
					{
						pass.CreateTextureUnitState();
					}
				}

				//vertex shader

				string vpError;
				GpuProgram vProgram = GpuProgramCacheManager.Instance.AddProgram(
					"SkyDome_Vertex_",
					GpuProgramType.Vertex,
					shaderName, "main_vp", vpProfile, def.ToString(), out vpError );
				if( !string.IsNullOrEmpty( vpError ) ) { Log.Fatal( vpError ); }
				if( vProgram == null )
					return false;

				GpuProgramParameters vParams = vProgram.DefaultParameters;
				vParams.SetNamedAutoConstant( "worldViewProjMatrix",
					GpuProgramParameters.AutoConstantType.WorldViewProjMatrix );

				vParams.SetNamedAutoConstantFloat( "time",
					GpuProgramParameters.AutoConstantType.Time, 3600 );

				pass.VertexProgramName = vProgram.Name;


				//fragment shader
				string fpError;
				GpuProgram fProgram = GpuProgramCacheManager.Instance.AddProgram(
					"SkyDome_Fragment_",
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
				//not supported shaders - fixed pipeline

				for( int n = 0; n < 4; n++ )
				{
					SkyDome.MapItem item = null;
					switch( n )
					{
					case 0: item = owner.Diffuse1Map; break;
					case 1: item = owner.Diffuse2Map; break;
					case 2: item = owner.Diffuse3Map; break;
					case 3: item = owner.Diffuse4Map; break;
					}

					int level = n + 1;

					if( !string.IsNullOrEmpty( item.Texture ) )
					{
						TextureUnitState tu = pass.CreateTextureUnitState( allowLoadResources ? item.Texture : "" );

						if( item.ScrollSpeed != Vec2.Zero )
							tu.SetScrollAnimation( item.ScrollSpeed );

						if( item.Tiling != 0 )
							tu.TextureScale = 1.0f / new Vec2( item.Tiling, item.Tiling );

						if( level > 1 )
						{
							SkyDome.AdditionalMapItem aItem = (SkyDome.AdditionalMapItem)item;

							switch( aItem.Blending )
							{
							case SkyDome.BlendingTypes.Add:
								tu.SetColorOperation( LayerBlendOperation.Add );
								break;
							case SkyDome.BlendingTypes.Modulate:
								tu.SetColorOperation( LayerBlendOperation.Modulate );
								break;
							case SkyDome.BlendingTypes.AlphaBlend:
								tu.SetColorOperation( LayerBlendOperation.AlphaBlend );
								break;
							}
						}
					}
				}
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

			if( !string.IsNullOrEmpty( owner.Diffuse1Map.Texture ) )
				TextureManager.Instance.Load( owner.Diffuse1Map.Texture );
			if( !string.IsNullOrEmpty( owner.Diffuse2Map.Texture ) )
				TextureManager.Instance.Load( owner.Diffuse2Map.Texture );
			if( !string.IsNullOrEmpty( owner.Diffuse3Map.Texture ) )
				TextureManager.Instance.Load( owner.Diffuse3Map.Texture );
			if( !string.IsNullOrEmpty( owner.Diffuse4Map.Texture ) )
				TextureManager.Instance.Load( owner.Diffuse4Map.Texture );
			if( !string.IsNullOrEmpty( owner.HorizonMap ) )
				TextureManager.Instance.Load( owner.HorizonMap );
		}

	}
}
