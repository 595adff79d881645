/*
 * Loads a map with a probe zone at (1 2 3) using 64x64 textures and a global sky zone with its own
 * texture. It then checks, in turn, cubemap generation on the first frame, the rule of a single
 * global zone, and export of the six faces.
 */
using System.Collections.Generic;
using System.IO;
using Engine.MapSystem;
using Engine.MathEx;
using Engine.Renderer;
using Xunit;

namespace MapSystem.Tests
{
	public class CubemapZoneTests
	{
		[Fact]
		public void ZonesGetTheirCubemapsAndOneGlobalZoneAndExportSixFaces()
		{
			Map map = TestWorld.LoadMap( "Cubemaps", "type = TestMap\nuin = 1\n" +
				"entity\n{\n\ttype = CubemapZone\n\tuin = 2\n\tname = probe\n\tposition = 1 2 3\n\ttextureSize = Size64x64\n}\n" +
				"entity\n{\n\ttype = CubemapZone\n\tuin = 3\n\tname = sky\n\tcustomTextureName = Sky.dds\n\tglobalZone = True\n}\n" );
			CubemapZone probe = TestWorld.Find<CubemapZone>( "probe" );
			CubemapZone sky = TestWorld.Find<CubemapZone>( "sky" );

			// The first frame renders the probe's six faces from its position into a cube texture; the sky keeps its own.
			List<Vec3> directions = new List<Vec3>();
			// Only passes in cubemap generation mode from the probe's position are recorded, so
			// ordinary camera passes in the same frame add no directions.
			map.Render += delegate( Map m, Camera camera )
			{
				if( map.CubemapGenerationMode && camera.Position == probe.Position )
					directions.Add( camera.Direction );
			};
			RendererWorld.Instance.RenderFrame( .1f );
			// The faces are expected in this exact order: -Y, +Y, +Z, -Z, +X, -X.
			Assert.Equal( new Vec3[] { -Vec3.YAxis, Vec3.YAxis, Vec3.ZAxis, -Vec3.ZAxis, Vec3.XAxis, -Vec3.XAxis }, directions );
			Texture texture = TextureManager.Instance.Load( probe.GetTextureName() );
			Assert.Equal( Texture.Type.Cubic, texture.TextureType );
			Assert.Equal( new Vec2i( 64, 64 ), texture.Size );
			Assert.Equal( "Sky.dds", sky.GetTextureName() );

			// One zone only is global.
			probe.GlobalZone = true;
			// The sky is already global, so the probe's request is refused and its flag stays
			// false.
			Assert.False( probe.GlobalZone );
			Assert.Same( sky, CubemapZone.GetGlobalZone() );

			// Export writes one file per face beside the given name.
			string directory = Path.Combine( Path.GetTempPath(), "MapSystemTestsCubemap" );
			// Clearing the directory first keeps files from an earlier run from satisfying the
			// File.Exists checks.
			if( Directory.Exists( directory ) )
				Directory.Delete( directory, true );
			Directory.CreateDirectory( directory );
			Assert.True( probe.SaveCubemapToFile( Path.Combine( directory, "probe_fr.png" ) ) );
			// From the name probe_fr.png, the other faces are expected under the same prefix with
			// their own suffix, such as probe_bk.png.
			foreach( string face in new string[] { "fr", "bk", "lf", "rt", "up", "dn" } )
				Assert.True( File.Exists( Path.Combine( directory, "probe_" + face + ".png" ) ) );
		}
	}
}
