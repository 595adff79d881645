/*
 * Checks how a map Region decides which objects are inside it. Each test loads a small map written
 * from regionMap, moves its objects, changes the region's settings and ticks the world one step at
 * a time. Watch logs the region's in and out events as they happen, while Names reads its current
 * contents.
 */
using System.Collections.Generic;
using Engine.EntitySystem;
using Engine.MapSystem;
using Engine.MathEx;
using Xunit;

namespace MapSystem.Tests
{
	public class RegionTests
	{
		/// <summary>
		/// The crate starts far out at x 20. The wall and marker sit at z 3 and -3, which the
		/// second test's filters show to lie inside the region.
		/// </summary>
		const string regionMap = "type = TestMap\nuin = 1\n" +
			"entity\n{\n\ttype = Region\n\tuin = 2\n\tname = R\n\tscale = 2 2 8\n}\n" +
			"entity\n{\n\ttype = RegionCrate\n\tuin = 3\n\tname = Crate\n\tposition = 20 0 0\n}\n" +
			"entity\n{\n\ttype = RegionWall\n\tuin = 4\n\tname = Wall\n\tposition = 0 0 3\n}\n" +
			"entity\n{\n\ttype = RegionMarker\n\tuin = 5\n\tname = Marker\n\tposition = 0 0 -3\n}\n";

		// Records the region's ObjectIn/ObjectOut events as "+Name"/"-Name".
		static List<string> Watch( Region region )
		{
			List<string> events = new List<string>();
			// The handlers close over the list, so it keeps filling on later ticks after Watch
			// returns.
			region.ObjectIn += delegate( Entity entity, MapObject obj ) { events.Add( "+" + obj.Name ); };
			region.ObjectOut += delegate( Entity entity, MapObject obj ) { events.Add( "-" + obj.Name ); };
			return events;
		}

		// The crate at the region's end pokes in by its bounds while its centre is outside, for
		// every shape, through the physics cast and through the map's own geometry.
		[Fact]
		public void ObjectsComeInAndGoOutByBoundsOrCenter()
		{
			TestWorld.LoadMap( "Region", regionMap );
			Region region = TestWorld.Find<Region>( "R" );
			TestWorld.Find<MapObject>( "Crate" ).Position = new Vec3( 0, 0, 4.3f );
			// Moving the wall and marker away leaves only the crate's events, even under the All
			// filter.
			TestWorld.Find<MapObject>( "Wall" ).Position = new Vec3( 20, 0, 0 );
			TestWorld.Find<MapObject>( "Marker" ).Position = new Vec3( 20, 0, 0 );
			List<string> events = Watch( region );
			foreach( Region.Filters filter in new Region.Filters[] { Region.Filters.OnlyDynamicBodies, Region.Filters.All } )
			{
				foreach( Region.ShapeTypes shape in new Region.ShapeTypes[] { Region.ShapeTypes.Box, Region.ShapeTypes.Sphere, Region.ShapeTypes.Capsule } )
				{
					region.Filter = filter;
					region.ShapeType = shape;
					region.CheckType = Region.CheckTypes.Bounds;
					// One tick after each setting change is enough for the region to recheck its
					// objects.
					TestWorld.Ticks( 1 );
					region.CheckType = Region.CheckTypes.Center;
					TestWorld.Ticks( 1 );
					Assert.Equal( new string[] { "+Crate", "-Crate" }, events );
					// Clearing lets each filter and shape pair assert only its own two events.
					events.Clear();
				}
			}
		}

		// OnlyDynamicBodies counts the crate, OnlyBodies the static wall too, All also the marker
		// that has no body.
		[Fact]
		public void FiltersChooseWhichObjectsCount()
		{
			TestWorld.LoadMap( "Region", regionMap );
			Region region = TestWorld.Find<Region>( "R" );
			TestWorld.Find<MapObject>( "Crate" ).Position = new Vec3( 0, 0, 0 );
			// No filter has been set yet, so the map's default is in force, and it admits only the
			// crate.
			TestWorld.Ticks( 1 );
			Assert.Equal( new string[] { "Crate" }, Names( region ) );
			region.Filter = Region.Filters.OnlyBodies;
			TestWorld.Ticks( 1 );
			Assert.Equal( new string[] { "Crate", "Wall" }, Names( region ) );
			region.Filter = Region.Filters.All;
			TestWorld.Ticks( 1 );
			Assert.Equal( new string[] { "Crate", "Marker", "Wall" }, Names( region ) );
		}

		static string[] Names( Region region )
		{
			List<string> names = new List<string>();
			foreach( MapObject obj in region.ObjectsInRegion )
				names.Add( obj.Name );
			// Sorting makes the comparison independent of ObjectsInRegion's order, e.g. "Crate",
			// "Marker", "Wall".
			names.Sort();
			return names.ToArray();
		}
	}
}
