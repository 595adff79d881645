using System;
using System.IO;
using Engine;
using Engine.EntitySystem;
using Engine.FileSystem;
using Engine.MapSystem;
using Engine.PhysicsSystem;
using Engine.SoundSystem;
using Xunit;

// The engine keeps one world at a time: tests run one after another.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace MapSystem.Tests
{
	// The game's own map class, as a game hands it in.
	public class TestMap : Map
	{
	}

	// Does the host's part for a test: data folder, stand-in worlds, maps of the test's own.
	static class TestWorld
	{
		public static string DataDirectory
		{
			get { return Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Data" ); }
		}

		static string UserDirectory = Path.Combine( Path.GetTempPath(), "MapSystemTestsUser" );

		// Each run starts without the caches that an earlier run left.
		static TestWorld()
		{
			if( Directory.Exists( UserDirectory ) )
				Directory.Delete( UserDirectory, true );
		}

		public static void Start( WorldSimulationTypes simulationType = WorldSimulationTypes.Single,
			EngineApp.ApplicationTypes applicationType = EngineApp.ApplicationTypes.Simulation )
		{
			VirtualFileSystem.Init( DataDirectory, UserDirectory );
			new EngineApp( applicationType );
			new PhysicsWorld();
			new SoundWorld();
			EntitySystemWorld.Init( simulationType );
		}

		// Writes the map text to Maps/Test/<name>.map in the data folder and loads it.
		public static Map LoadMap( string name, string mapText,
			WorldSimulationTypes simulationType = WorldSimulationTypes.Single,
			EngineApp.ApplicationTypes applicationType = EngineApp.ApplicationTypes.Simulation )
		{
			Start( simulationType, applicationType );
			string virtualFileName = "Maps/Test/" + name + ".map";
			string realFileName = VirtualFileSystem.GetRealPathByVirtual( virtualFileName );
			Directory.CreateDirectory( Path.GetDirectoryName( realFileName ) );
			File.WriteAllText( realFileName, mapText );
			Assert.True( MapSystemWorld.LoadMapAsync( virtualFileName ) );
			return Map.Instance;
		}

		public static void Ticks( int count )
		{
			for( int n = 0; n < count; n++ )
				EntitySystemWorld.Instance.Tick();
		}

		public static T Find<T>( string name ) where T : Entity
		{
			foreach( Entity entity in Map.Instance.Children )
				if( entity.Name == name )
					return (T)entity;
			return null;
		}
	}
}
