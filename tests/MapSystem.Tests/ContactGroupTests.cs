/*
 * Loads a map with a region scaled by 4 and two objects at (1 0 0) and (-1 0 0), runs one tick,
 * and expects the region to list the crate alone, not the ghost.
 */
using Engine.MapSystem;
using Xunit;

namespace MapSystem.Tests
{
	public class ContactGroupTests
	{
		[Fact]
		public void RegionCastSeesDynamicGroupOnly()
		{
			TestWorld.LoadMap( "ContactGroups", "type = TestMap\nuin = 1\n" +
				"entity\n{\n\ttype = Region\n\tuin = 2\n\tname = region\n\tscale = 4 4 4\n}\n" +
				"entity\n{\n\ttype = CgCrate\n\tuin = 3\n\tname = crate\n\tposition = 1 0 0\n}\n" +
				"entity\n{\n\ttype = CgGhost\n\tuin = 4\n\tname = ghost\n\tposition = -1 0 0\n}\n" );
			TestWorld.Ticks( 1 );
			Assert.Equal( new MapObject[] { TestWorld.Find<MapObject>( "crate" ) },
				TestWorld.Find<Region>( "region" ).ObjectsInRegion );
		}
	}
}
