using System.Collections.Generic;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.Utils;
using kokeC0UhX1a7vZCvD2R;

namespace Lightmaps
{
	internal sealed class LightmapLoader : TextBlockLoader
	{
		internal List<Map.LightmapEntry> LightmapEntries;

		internal override bool ReadFromBlock( TextBlock block )
		{
			if( !base.ReadFromBlock( block ) )
				return false;

			// Both block names are accepted, and "lightmapData" wins when both are present.
			TextBlock dataBlock = block.FindChild( "lightmapData" );
			if( dataBlock == null )
				dataBlock = block.FindChild( "lightmapDataBlock" );

			if( dataBlock != null )
			{
				// The list stays null when neither block exists, which is different from an empty
				// list.
				LightmapEntries = new List<Map.LightmapEntry>();
				foreach( TextBlock entryBlock in dataBlock.Children )
				{
					Map.LightmapEntry entry = new Map.LightmapEntry();
					// Missing attributes default to zero. Malformed numbers make int.Parse throw
					// instead of returning false.
					entry.SubMeshIndex = int.Parse( entryBlock.GetAttribute( "subMeshIndex", "0" ) );
					entry.TextureNumber = int.Parse( entryBlock.GetAttribute( "textureNumber", "0" ) );
					entry.TexCoordScroll = Vec2.Parse( entryBlock.GetAttribute( "texCoordScroll", "0 0" ) );
					entry.TexCoordScale = Vec2.Parse( entryBlock.GetAttribute( "texCoordScale", "0 0" ) );
					LightmapEntries.Add( entry );
				}
			}

			return true;
		}
	}
}
