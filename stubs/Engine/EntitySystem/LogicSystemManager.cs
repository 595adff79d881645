// Stand-in for the engine's logic system manager: the map's entity that holds its script sources
// (saved with the map) and compiles them to the script assembly.
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;

namespace Engine.EntitySystem
{
	public class LogicSystemManager : Entity
	{
		/// <summary>
		/// C# source texts, one per item.
		/// </summary>
		[FieldSerialize( "scripts" )]
		List<string> scripts = new List<string>();

		public bool IsExistsScriptsForCompiling()
		{
			return scripts.Count != 0;
		}

		/// <summary>
		/// Compiles the scripts to outputFileName, referencing the loaded assemblies.
		/// </summary>
		public bool CompileScripts( string cacheDirectory, string outputFileName, out CompilerResults results )
		{
			CompilerParameters parameters = new CompilerParameters();
			parameters.OutputAssembly = outputFileName;
			parameters.TempFiles = new TempFileCollection( cacheDirectory );
			foreach( Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies() )
			{
				if( !assembly.IsDynamic && assembly.Location != "" )
					parameters.ReferencedAssemblies.Add( assembly.Location );
			}
			using( CodeDomProvider provider = CodeDomProvider.CreateProvider( "CSharp" ) )
				results = provider.CompileAssemblyFromSource( parameters, scripts.ToArray() );
			return !results.Errors.HasErrors;
		}
	}

	public class LogicSystemManagerType : EntityType
	{
	}
}
