using System;
using System.IO;
using Engine;
using Engine.EntitySystem;
using Engine.FileSystem;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.PhysicsSystem;
using Engine.Renderer;
using Engine.SoundSystem;

namespace Example
{
	// The game's own map class.
	public class DemoMap : Map
	{
	}

	// The start: does the host's part and no more. Loads a small map, runs a few ticks and one
	// rendered frame, prints what the map holds and what the camera sees, and saves the map.
	static class Program
	{
		static int Main()
		{
			VirtualFileSystem.Init( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Data" ) );
			new EngineApp( EngineApp.ApplicationTypes.Simulation );
			new PhysicsWorld();
			new SoundWorld();
			EntitySystemWorld.Init( WorldSimulationTypes.Single );

			if( !MapSystemWorld.LoadMapAsync( "Maps/Demo/Demo.map" ) )
			{
				Console.WriteLine( "The map could not be loaded." );
				return 1;
			}

			for( int n = 0; n < 10; n++ )
				EntitySystemWorld.Instance.Tick();

			Camera camera = RendererWorld.Instance.DefaultCamera;
			camera.Position = new Vec3( 0, -30, 5 );
			camera.Direction = new Vec3( 1, 1, 0 ).GetNormalize();
			RendererWorld.Instance.RenderFrame( Entity.TickDelta );

			Console.WriteLine( "Map {0}: {1} objects", Map.Instance.VirtualFileName, Map.Instance.Children.Count );
			foreach( Entity entity in Map.Instance.Children )
			{
				MapObject mapObject = entity as MapObject;
				Console.WriteLine( "  {0} ({1}){2}", entity.Name, entity.Type.Name, mapObject != null ?
					" at " + mapObject.Position + ", parts: " + mapObject.AttachedObjects.Length : "" );
			}

			Console.WriteLine( "The camera sees {0} scene nodes; objects in its frustum:",
				camera.VisibleSceneNodes.Count );
			Map.Instance.GetObjects( camera.GetFrustum(), false, delegate( MapObject mapObject )
			{
				Console.WriteLine( "  {0} ({1})", mapObject.Name, mapObject.Type.Name );
			} );

			MapSystemWorld.MapSave( "Maps/Demo/Saved.map" );
			Console.WriteLine( "Saved to {0}", Map.Instance.VirtualFileName );

			EntitySystemWorld.Shutdown();
			return 0;
		}
	}
}
