/*
 * Reads per-sub-mesh lightmap settings from a text block into lightmapItems, once the base filter
 * has accepted the block.
 */
using System.Runtime.CompilerServices;

namespace MapGeometry;

using System.Collections.Generic;
using Engine;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.Utils;
using Engine.Renderer;

sealed class LightmapDataReader : TextBlockFilter
{
    /// <summary>
    /// Replaced by a new list whenever an accepted block carries lightmap data. When a block has
    /// none, it keeps its previous value, which starts as null.
    /// </summary>
    internal List<Map.LightmapSubMeshItem> lightmapItems;

    internal override bool Accept( TextBlock block )
    {
        if ( !base.Accept( block ) )
            return false;

        // The lightmapData child is preferred; lightmapDataBlock is read only when lightmapData is
        // absent.
        var lightmapBlock = block.FindChild( "lightmapData" );
        if ( lightmapBlock == null )
            lightmapBlock = block.FindChild( "lightmapDataBlock" ); //backward compatibility
        if ( lightmapBlock != null )
        {
            lightmapItems = new List<Map.LightmapSubMeshItem>();
            foreach ( var item in lightmapBlock.Children )
            {
                var data = new Map.LightmapSubMeshItem();
                // Missing attributes fall back to the defaults shown here. Text that is present
                // but malformed makes int.Parse throw.
                data.subMeshIndex = int.Parse( item.GetAttribute( "subMeshIndex", "0" ) );
                data.textureNumber = int.Parse( item.GetAttribute( "textureNumber", "0" ) );
                data.texCoordScroll = Vec2.Parse( item.GetAttribute( "texCoordScroll", "0 0" ) );
                data.texCoordScale = Vec2.Parse( item.GetAttribute( "texCoordScale", "0 0" ) );
                lightmapItems.Add( data );
            }
        }

        return true;
    }
}
