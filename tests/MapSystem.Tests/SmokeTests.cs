using Engine.MapSystem;
using Engine.Renderer;
using Xunit;

namespace MapSystem.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void LoadsAMap()
		{
			Map map = TestWorld.LoadMap( "Smoke", "type = TestMap\nuin = 1\nentity\n{\n\ttype = Fog\n\tuin = 2\n\tmode = Linear\n}\n" );
			Assert.Equal( "Maps/Test/Smoke.map", map.VirtualFileName );
			Assert.Equal( FogMode.Linear, Fog.Instance.Mode );
		}
	}
}
