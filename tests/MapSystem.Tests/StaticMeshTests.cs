using System.Collections.Generic;
using System.IO;
using Engine.EntitySystem;
using Engine.MapSystem;
using Engine.Renderer;
using Xunit;

namespace MapSystem.Tests
{
	public class StaticMeshTests
	{
		static string SplitMesh( int uin, string name, string position )
		{
			return "entity\n{\n\ttype = StaticMesh\n\tuin = " + uin + "\n\tname = " + name + "\n\tposition = " + position +
				"\n\tscale = 4 4 1\n\tmeshName = Box.mesh\n\tsplitGeometry = True\n\tsplitGeometryPieceSize = 2 2 2\n}\n";
		}

		static readonly string map = "type = TestMap\nuin = 1\n" + SplitMesh( 2, "first", "0 0 0" ) + SplitMesh( 3, "second", "10 0 0" );

		// Each tile's box and index count.
		static List<string> Tiles()
		{
			List<string> result = new List<string>();
			foreach( string name in new string[] { "first", "second" } )
				foreach( StaticMesh.StaticMeshObjectItem item in TestWorld.Find<StaticMesh>( name ).GetStaticMeshObjects() )
					result.Add( item.StaticMeshObject.Bounds.ToString() + " " + item.StaticMeshObject.IndexData.IndexCount );
			return result;
		}

		[Fact]
		public void SplitMeshGetsTilesAndABodyAndTheTileCacheServesTheNextLoad()
		{
			string cacheDirectory = Path.Combine( Path.GetTempPath(), "MapSystemTestsUser", "Caches", "Maps", "Test", "StaticMeshCache" );
			if( Directory.Exists( cacheDirectory ) )
				Directory.Delete( cacheDirectory, true );
			TestWorld.LoadMap( "SplitMeshes", map );
			StaticMesh mesh = TestWorld.Find<StaticMesh>( "second" );
			Assert.True( mesh.GetStaticMeshObjects().Count > 1 );
			Assert.NotNull( mesh.CollisionBody );
			// The editor's property grid sees the item's own default render queue group as the default.
			Assert.False( new EntityCustomTypeDescriptor( mesh ).GetProperties()[ "RenderQueueGroup" ].ShouldSerializeValue( mesh ) );
			List<string> splitTiles = Tiles();

			mesh.Visible = false;
			foreach( StaticMesh.StaticMeshObjectItem item in mesh.GetStaticMeshObjects() )
				Assert.False( item.StaticMeshObject.Visible );

			// The first load saved the tiles. The next load takes every mesh's tiles from the cache, with the same boxes,
			// and has nothing to save (a save would clear the folder).
			Assert.True( File.Exists( Path.Combine( cacheDirectory, "StaticMeshCache.block" ) ) );
			string marker = Path.Combine( cacheDirectory, "marker" );
			File.WriteAllText( marker, "" );
			TestWorld.LoadMap( "SplitMeshes", map );
			Assert.Equal( splitTiles, Tiles() );
			Assert.True( File.Exists( marker ) );

			// A tile file that has gone drops the cached tiles: the next load splits afresh.
			File.Delete( Path.Combine( cacheDirectory, "TileItem00001.mesh" ) );
			TestWorld.LoadMap( "SplitMeshes", map );
			Assert.Equal( splitTiles, Tiles() );
		}
	}
}
