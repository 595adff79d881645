/*
 * Writes a compiled script assembly into the cache directory next to the test map. It then loads a
 * map whose logic manager holds the same script source, and checks that the world exposes a type
 * from that assembly.
 */
using System.CodeDom.Compiler;
using System.IO;
using Engine.EntitySystem;
using Xunit;

namespace MapSystem.Tests
{
	public class LogicSystemTests
	{
		[Fact]
		public void MapLoadsScriptAssemblyFromCache()
		{
			const string script = "public class LogicScript { }";

			// The cache the map editor left next to the map (compiling is impossible under Mono).
			string cacheDirectory = Path.Combine( TestWorld.DataDirectory, "Maps", "Test", "LogicSystemCache" );
			Directory.CreateDirectory( cacheDirectory );
			CompilerParameters parameters = new CompilerParameters();
			parameters.OutputAssembly = Path.Combine( cacheDirectory, "Maps_Test_LogicSystem.dll" );
			// Compile errors fail the test here, rather than surfacing later as a missing type.
			using( CodeDomProvider provider = CodeDomProvider.CreateProvider( "CSharp" ) )
				Assert.False( provider.CompileAssemblyFromSource( parameters, script ).Errors.HasErrors );

			TestWorld.LoadMap( "Logic", "type = TestMap\nuin = 1\nlogicSystemManager = 2\nentity\n{\n\ttype = LogicSystemManager\n" +
				"\tuin = 2\n\tscripts\n\t{\n\t\titem\n\t\t{\n\t\t\tvalue = \"" + script + "\"\n\t\t}\n\t}\n}\n" );
			Assert.NotNull( EntitySystemWorld.Instance._LogicSystemScriptsAssembly.GetType( "LogicScript" ) );
		}
	}
}
