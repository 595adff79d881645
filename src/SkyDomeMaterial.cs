/*
 * Builds the render material for a sky dome from the textures and settings of its owning SkyDome.
 * Init must supply the owner before the material is initialised or preloaded, because both steps
 * read it. On shader model 2 hardware, the horizon map and up to four diffuse layers become
 * preprocessor defines for one vertex and fragment program pair. Otherwise the same diffuse layers
 * become fixed-function texture units with scroll, scale and blend settings. ColorScale is kept in
 * step with the fragment program, and OnClearBaseMaterial returns the programs to the cache and
 * removes the techniques.
 */
using System.Globalization;
using System.Text;
using Engine.MathEx;
using Engine.Renderer;
using System.ComponentModel;

namespace Engine.MapSystem
{
    /// <summary>
    /// Represents a sky dome material.
    /// </summary>
    [EditorBrowsable( EditorBrowsableState.Never )]
    [Browsable( false )]
    public class SkyDomeMaterial : HighLevelMaterial
    {
        SkyDome owner;
        ColorValue colorScale;

        public void Init( SkyDome owner )
        {
            this.owner = owner;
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
                // The value is applied immediately only once the material has techniques; before
                // that, OnInitBaseMaterial picks up the stored value.
                if( BaseMaterial.Techniques.Length != 0 )
                {
                    Pass pass = BaseMaterial.Techniques[ 0 ].Passes[ 0 ];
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
            pass.DepthCheck = false;
            pass.DepthWrite = false;
            pass.SetFogOverride( FogMode.None, new ColorValue( 0, 0, 0 ), 0, 0, 0 );

            //create shaders
            string profilesVertex = "vs_3_0 vs_2_0 arbvp1";
            // These profile lists are fixed here instead of queried from the render system, and
            // they are used only in the shader branch.
            string profilesFragment = "ps_3_0 ps_2_0 arbfp1";

            if( RenderSystem.Instance.HasShaderModel2() )
            {
                string programPath = @"Materials\Common\SkyDome.cg_hlsl";

                // sb collects compiler defines. The same string goes to both programs, so both
                // compile with the same set of maps.
                StringBuilder sb = new StringBuilder( 64 );

                //horizon map
                if( !string.IsNullOrEmpty( owner.HorizonMap ) )
                {
                    sb.Append( " -DHORIZON_MAP" );

                    TextureUnitState textureUnit = pass.CreateTextureUnitState( owner.HorizonMap );
                    textureUnit.SetTextureAddressingMode( TextureAddressingMode.ClampToEdge );
                }
                else
                {
                    // An empty unit is still created so that unit 0 is always the horizon map and
                    // units 1 to 4 are always the diffuse maps, whether or not each map has a
                    // texture.
                    TextureUnitState textureUnit = pass.CreateTextureUnitState();
                }

                //maps
                for( int n = 0; n < 4; n++ )
                {
                    SkyDome.MapItem mapItem = null;
                    switch( n )
                    {
                    case 0:
                        mapItem = owner.Diffuse1Map;
                        break;
                    case 1:
                        mapItem = owner.Diffuse2Map;
                        break;
                    case 2:
                        mapItem = owner.Diffuse3Map;
                        break;
                    case 3:
                        mapItem = owner.Diffuse4Map;
                        break;
                    }
                    int mapIndex = n + 1;

                    // Example: Diffuse2Map with a texture, Tiling 3, ScrollSpeed (0.5, 0) and Add
                    // blending appends " -DDIFFUSE2_MAP -DDIFFUSE2_MAP_TILING=3
                    // -DDIFFUSE2_MAP_SCROLL_SPEED=float2(0.5,0) -DDIFFUSE2_MAP_BLEND=blendAdd". An
                    // empty map gets a placeholder unit and no defines.
                    if( !string.IsNullOrEmpty( mapItem.Texture ) )
                    {
                        sb.AppendFormat( " -DDIFFUSE{0}_MAP", mapIndex );

                        pass.CreateTextureUnitState( mapItem.Texture );

                        // Invariant culture keeps a dot as the decimal separator, so the numbers
                        // stay valid shader literals in every locale.
                        sb.AppendFormat( CultureInfo.InvariantCulture, " -DDIFFUSE{0}_MAP_TILING={1}", mapIndex, mapItem.Tiling );
                        sb.AppendFormat( CultureInfo.InvariantCulture, " -DDIFFUSE{0}_MAP_SCROLL_SPEED=float2({1},{2})", mapIndex, mapItem.ScrollSpeed.X, mapItem.ScrollSpeed.Y );

                        // Only maps 2 to 4 are cast to AdditionalMapItem to read their blending;
                        // the first map never gets a blend define.
                        if( mapIndex > 1 )
                            sb.AppendFormat( " -DDIFFUSE{0}_MAP_BLEND=blend{1}", mapIndex, ((SkyDome.AdditionalMapItem)mapItem).Blending.ToString() );
                    }
                    else
                        pass.CreateTextureUnitState();
                }


                string error;

                GpuProgram vertexProgram = GpuProgramCacheManager.Instance.AddProgram( "SkyDome_Vertex_",
                    GpuProgramType.Vertex, programPath, "main_vp", profilesVertex, sb.ToString(), out error );
                if( !string.IsNullOrEmpty( error ) )
                    Log.Fatal( error );
                if( vertexProgram == null )
                    return false;
                GpuProgramParameters vertexProgramParameters;
                vertexProgramParameters = vertexProgram.DefaultParameters;
                vertexProgramParameters.SetNamedAutoConstant( "worldViewProjMatrix", GpuProgramParameters.AutoConstantType.WorldViewProjMatrix );
                vertexProgramParameters.SetNamedAutoConstantFloat( "time", GpuProgramParameters.AutoConstantType.Time, 3600 );
                pass.VertexProgramName = vertexProgram.Name;

                GpuProgram fragmentProgram = GpuProgramCacheManager.Instance.AddProgram( "SkyDome_Fragment_",
                    GpuProgramType.Fragment, programPath, "main_fp", profilesFragment, sb.ToString(), out error );
                if( !string.IsNullOrEmpty( error ) )
                    Log.Fatal( error );
                if( fragmentProgram == null )
                    return false;
                GpuProgramParameters fragmentProgramParameters;
                fragmentProgramParameters = fragmentProgram.DefaultParameters;
                // The starting color scale is written into the program's default parameters; the
                // ColorScale setter updates it after this.
                fragmentProgramParameters.SetNamedConstant( "colorScale", colorScale.ToVec4() );
                pass.FragmentProgramName = fragmentProgram.Name;
            }
            //create old fixed-function settings
            else
            {
                // In the fixed-function path only maps that have a texture get a unit, so unit
                // positions shift when a map is empty, and the horizon map is not used.
                for( int n = 0; n < 4; n++ )
                {
                    SkyDome.MapItem mapItem = null;
                    switch( n )
                    {
                    case 0:
                        mapItem = owner.Diffuse1Map;
                        break;
                    case 1:
                        mapItem = owner.Diffuse2Map;
                        break;
                    case 2:
                        mapItem = owner.Diffuse3Map;
                        break;
                    case 3:
                        mapItem = owner.Diffuse4Map;
                        break;
                    }
                    int mapIndex = n + 1;

                    if( !string.IsNullOrEmpty( mapItem.Texture ) )
                    {
                        TextureUnitState textureUnit = pass.CreateTextureUnitState( mapItem.Texture );

                        // A zero scroll speed leaves the unit without a scroll animation.
                        if( mapItem.ScrollSpeed != Vec2.Zero )
                            textureUnit.SetScrollAnimation( mapItem.ScrollSpeed );

                        // Tiling becomes its reciprocal as the texture scale; for example, Tiling
                        // 4 gives a scale of 0.25 on both axes. A tiling of zero is skipped, which
                        // avoids a division by zero.
                        if( mapItem.Tiling != 0 )
                            textureUnit.TextureScale = 1.0f / new Vec2( mapItem.Tiling, mapItem.Tiling );

                        if( mapIndex > 1 )
                        {
                            SkyDome.AdditionalMapItem additionalItem = (SkyDome.AdditionalMapItem)mapItem;

                            // A blending value other than these three leaves the unit's default
                            // color operation in place.
                            switch( additionalItem.Blending )
                            {
                            case SkyDome.BlendingTypes.Add:
                                textureUnit.SetColorOperation( LayerBlendOperation.Add );
                                break;
                            case SkyDome.BlendingTypes.Modulate:
                                textureUnit.SetColorOperation( LayerBlendOperation.Modulate );
                                break;
                            case SkyDome.BlendingTypes.AlphaBlend:
                                textureUnit.SetColorOperation( LayerBlendOperation.AlphaBlend );
                                break;
                            }
                        }
                    }
                }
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

                    // Both programs are returned to the cache by the names stored on the pass, and
                    // this happens before RemoveAllTechniques discards those passes.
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
            // Each diffuse texture and the horizon map are loaded only when their name is set;
            // empty names are skipped.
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
