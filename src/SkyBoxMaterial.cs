/*
 * Builds and tears down the render material for a cube-map sky box. OnInitBaseMaterial creates one
 * technique with one unlit pass that ignores depth and fog and binds the cube texture. On shader
 * model 2 hardware it also attaches vertex and fragment programs taken from the shared program
 * cache, and OnClearBaseMaterial returns those programs to the cache and drops the techniques.
 * TextureName is read only during initialisation and preloading. ColorScale can change later and
 * is pushed straight into the live fragment program.
 */
using System;
using System.ComponentModel;
using Engine.MathEx;
using Engine.Renderer;

namespace Engine.MapSystem
{
    /// <summary>
    /// Represents a skybox material.
    /// </summary>
    [EditorBrowsable( EditorBrowsableState.Never )]
    [Browsable( false )]
    public class SkyBoxMaterial : HighLevelMaterial
    {
        string textureName = "";
        ColorValue colorScale = new ColorValue( 1, 1, 1 );

        /// <summary>
        /// Gets or sets the cube map texture.
        /// </summary>
        public string TextureName
        {
            get { return textureName; }
            set
            {
                // Null is stored as an empty string, so the texture unit never gets a null name
                // and preloading needs only one emptiness check.
                if( value == null )
                    value = "";
                textureName = value;
            }
        }

        /// <summary>
        /// Gets or sets the color scale.
        /// </summary>
        public ColorValue ColorScale
        {
            get { return colorScale; }
            set
            {
                colorScale = value;
                // Before the material is built there are no techniques, so the value is only
                // stored and OnInitBaseMaterial applies it later. After that, it is written to the
                // first pass of the first technique, which is the only pass this class creates.
                if( BaseMaterial.Techniques.Length != 0 )
                {
                    Pass pass = BaseMaterial.Techniques[ 0 ].Passes[ 0 ];
                    // Without shader model 2 no fragment program is attached, so there are no
                    // fragment parameters and the color scale has no visible effect.
                    if( pass.FragmentProgramParameters != null )
                        pass.FragmentProgramParameters.SetNamedConstant( "colorScale", colorScale.ToVec4() );
                }
            }
        }

        /// <summary>
        /// Called in the <see cref="Engine.Renderer.ISystemResource"/> interface implementation. 
        /// Called when the base material should be created.
        /// </summary>
        /// <returns>Returns <b>false</b> if error.</returns>
        protected override bool OnInitBaseMaterial()
        {
            if( !base.OnInitBaseMaterial() )
                return false;

            BaseMaterial.ReceiveShadows = false;

            Technique technique = BaseMaterial.CreateTechnique();
            Pass pass = technique.CreatePass();
            pass.Lighting = false;
            // With depth test and depth write both off, the sky neither hides other geometry
            // through the depth buffer nor is hidden by it.
            pass.DepthCheck = false;
            pass.DepthWrite = false;
            pass.SetFogOverride( FogMode.None, new ColorValue( 0, 0, 0 ), 0, 0, 0 );
            TextureUnitState textureUnit = pass.CreateTextureUnitState();
            textureUnit.SetCubicTextureName( textureName, true );
            // Clamping stops samples at the edges of a cube face from wrapping around to the
            // opposite edge.
            textureUnit.SetTextureAddressingMode( TextureAddressingMode.ClampToEdge );

            if( RenderSystem.Instance.HasShaderModel2() )
            {
                string profilesVertex = RenderSystem.Instance.AvailableVertexShaderProfiles;
                string profilesFragment = RenderSystem.Instance.AvailableFragmentShaderProfiles;

                string error;

                string programPath = @"Materials\Common\SkyBox.cg_hlsl";
                GpuProgram vertexProgram = GpuProgramCacheManager.Instance.AddProgram( "SkyBox_Vertex_",
                    GpuProgramType.Vertex, programPath, "main_vp", profilesVertex, "", out error );
                // A non-empty error string is logged as fatal, and a null program makes
                // initialisation report failure to the caller.
                if( !string.IsNullOrEmpty( error ) )
                    Log.Fatal( error );
                if( vertexProgram == null )
                    return false;
                GpuProgramParameters vertexProgramParameters;
                vertexProgramParameters = vertexProgram.DefaultParameters;
                vertexProgramParameters.SetNamedAutoConstant( "worldViewProjMatrix",
                    GpuProgramParameters.AutoConstantType.WorldViewProjMatrix );
                // The pass stores only the program name; OnClearBaseMaterial later looks the
                // program up again by this name.
                pass.VertexProgramName = vertexProgram.Name;

                GpuProgram fragmentProgram = GpuProgramCacheManager.Instance.AddProgram( "SkyBox_Fragment_",
                    GpuProgramType.Fragment, programPath, "main_fp", profilesFragment, "", out error );
                if( !string.IsNullOrEmpty( error ) )
                    Log.Fatal( error );
                if( fragmentProgram == null )
                    return false;
                GpuProgramParameters fragmentProgramParameters;
                fragmentProgramParameters = fragmentProgram.DefaultParameters;
                fragmentProgramParameters.SetNamedConstant( "colorScale", colorScale.ToVec4() );
                pass.FragmentProgramName = fragmentProgram.Name;
            }

            return true;
        }

        /// <summary>
        /// Called in the <see cref="Engine.Renderer.ISystemResource"/> interface implementation. 
        /// Called when the base material should be released.
        /// </summary>
        protected override void OnClearBaseMaterial()
        {
            foreach( Technique technique in BaseMaterial.Techniques )
            {
                foreach( Pass pass in technique.Passes )
                {
                    GpuProgram program;

                    // Programs are looked up by the names the pass received in OnInitBaseMaterial
                    // and are handed back to the cache before the techniques are removed, while
                    // the passes still hold those names.
                    program = GpuProgramManager.Instance.GetByName( pass.VertexProgramName );
                    if( program != null )
                        GpuProgramCacheManager.Instance.RemoveProgram( program );

                    program = GpuProgramManager.Instance.GetByName( pass.FragmentProgramName );
                    if( program != null )
                        GpuProgramCacheManager.Instance.RemoveProgram( program );
                }
            }
            BaseMaterial.RemoveAllTechniques();

            base.OnClearBaseMaterial();
        }

        /// <summary>
        /// Preloads the material's settings resources and all materials used by this high material.
        /// </summary>
        protected override void OnPreloadResources()
        {
            base.OnPreloadResources();
            // The cube map is loaded ahead of first use; an empty name skips the load.
            if( !string.IsNullOrEmpty( textureName ) )
                TextureManager.Instance.Load( textureName, Texture.Type.CubeMap );
        }
    }
}
