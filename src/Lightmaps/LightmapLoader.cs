/*
 * Reads per-sub-mesh lightmap records from a text block during map loading. After the base filter
 * accepts the block, each child of its lightmapData child, or of lightmapDataBlock as a fallback,
 * becomes one LightmapSubMeshItem in LightmapEntries.
 */
using System.Collections.Generic;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.Utils;
using MapGeometry;

namespace Lightmaps
{
	internal sealed class LightmapLoader : TextBlockFilter
	{
		internal List<Map.LightmapSubMeshItem> LightmapEntries;

		internal override bool Accept( TextBlock block )
		{
			if( !base.Accept( block ) )
				return false;

			TextBlock dataBlock = block.FindChild( "lightmapData" );
			if( dataBlock == null )
				dataBlock = block.FindChild( "lightmapDataBlock" );

			if( dataBlock != null )
			{
				// The list is replaced only when a data block exists; otherwise LightmapEntries
				// keeps its earlier value. A missing attribute falls back to zero, but int.Parse
				// throws on text that is not a number.
				LightmapEntries = new List<Map.LightmapSubMeshItem>();
				foreach( TextBlock entryBlock in dataBlock.Children )
				{
					Map.LightmapSubMeshItem entry = new Map.LightmapSubMeshItem();
					entry.subMeshIndex = int.Parse( entryBlock.GetAttribute( "subMeshIndex", "0" ) );
					entry.textureNumber = int.Parse( entryBlock.GetAttribute( "textureNumber", "0" ) );
					entry.texCoordScroll = Vec2.Parse( entryBlock.GetAttribute( "texCoordScroll", "0 0" ) );
					entry.texCoordScale = Vec2.Parse( entryBlock.GetAttribute( "texCoordScale", "0 0" ) );
					LightmapEntries.Add( entry );
				}
			}

			return true;
		}
	}
}
