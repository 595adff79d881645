// Stand-in for the engine's materials and high-level materials: passes and texture units keep their settings.
// High-level material templates are the HighLevelMaterial classes of the loaded assemblies, found by class name.
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using Engine.MathEx;

namespace Engine.Renderer
{
	public enum TextureAddressingMode { Wrap, Mirror, Clamp }

	public enum SceneBlendFactor { One, Zero, SourceAlpha, OneMinusSourceAlpha }

	public enum LayerBlendOperation { Replace, Add, Modulate, AlphaBlend }

	public enum GpuProgramType { Vertex, Fragment }

	public class TextureUnitState
	{
		public string TextureName { get; private set; } = "";
		public TextureAddressingMode TextureAddressingMode { get; private set; }
		public Vec2 ScrollAnimation { get; private set; }
		public Vec2 TextureScale { get; set; } = new Vec2( 1, 1 );
		public LayerBlendOperation ColorOperation { get; private set; } = LayerBlendOperation.Modulate;

		public void SetTextureName( string name ) { TextureName = name; }
		public void SetTextureAddressingMode( TextureAddressingMode mode ) { TextureAddressingMode = mode; }
		public void SetScrollAnimation( Vec2 speed ) { ScrollAnimation = speed; }
		public void SetColorOperation( LayerBlendOperation operation ) { ColorOperation = operation; }
	}

	public class Pass
	{
		List<TextureUnitState> textureUnitStates = new List<TextureUnitState>();

		public bool Lighting { get; set; } = true;
		public bool DepthCheck { get; set; } = true;
		public bool DepthWrite { get; set; } = true;
		public SceneBlendFactor SourceBlendFactor { get; set; } = SceneBlendFactor.One;
		public SceneBlendFactor DestBlendFactor { get; set; } = SceneBlendFactor.Zero;
		public ColorValue Diffuse { get; set; } = new ColorValue( 1, 1, 1 );
		public FogMode FogOverrideMode { get; private set; }
		public string VertexProgramName { get; set; } = "";
		public string FragmentProgramName { get; set; } = "";
		public TextureUnitState[] TextureUnitStates { get { return textureUnitStates.ToArray(); } }

		// Null without a fragment program.
		public GpuProgramParameters FragmentProgramParameters
		{
			get { return FragmentProgramName != "" ? GpuProgramCacheManager.Instance.programs[ FragmentProgramName ].DefaultParameters : null; }
		}

		public void SetFogOverride( FogMode mode, ColorValue color, float expDensity, float linearStart, float linearEnd )
		{
			// Only the mode is kept here; the colour, density and linear range are ignored, while
			// the engine's pass keeps them all.
			FogOverrideMode = mode;
		}

		public TextureUnitState CreateTextureUnitState( string textureName = "" )
		{
			TextureUnitState state = new TextureUnitState();
			state.SetTextureName( textureName );
			textureUnitStates.Add( state );
			return state;
		}
	}

	public class Technique
	{
		List<Pass> passes = new List<Pass>();

		public Pass[] Passes { get { return passes.ToArray(); } }

		public Pass CreatePass()
		{
			Pass pass = new Pass();
			passes.Add( pass );
			return pass;
		}
	}

	public class Material
	{
		List<Technique> techniques = new List<Technique>();

		internal Material( string name )
		{
			Name = name;
		}

		public string Name { get; private set; }
		public bool ReceiveShadows { get; set; } = true;
		public Technique[] Techniques { get { return techniques.ToArray(); } }

		public Technique CreateTechnique()
		{
			Technique technique = new Technique();
			techniques.Add( technique );
			return technique;
		}

		public void RemoveAllTechniques()
		{
			techniques.Clear();
		}
	}

	public class MaterialManager
	{
		public static readonly MaterialManager Instance = new MaterialManager();

		internal Dictionary<string, Material> materials = new Dictionary<string, Material>( StringComparer.OrdinalIgnoreCase );

		// Null for a name no material was created with.
		public Material GetByName( string name )
		{
			Material material;
			materials.TryGetValue( name, out material );
			return material;
		}
	}

	/// <summary>
	/// A material described by a class. CreateMaterial gives it its base material; PostCreate
	/// fills that through OnInitBaseMaterial.
	/// </summary>
	public class HighLevelMaterial
	{
		public string Name { get; private set; }
		public Material BaseMaterial { get; private set; }
		public int LightmapTexCoordIndex { get; set; } = -1;

		internal void Init( string name )
		{
			Name = name;
			BaseMaterial = new Material( name );
			MaterialManager.Instance.materials[ name ] = BaseMaterial;
			HighLevelMaterialManager.Instance.materials[ name ] = this;
		}

		internal HighLevelMaterial CloneAs( string name )
		{
			HighLevelMaterial material = (HighLevelMaterial)MemberwiseClone();
			material.Init( name );
			return material;
		}

		protected virtual bool OnInitBaseMaterial() { return true; }
		protected virtual void OnClearBaseMaterial() { }
		protected virtual void OnPreloadResources() { }

		public bool PostCreate()
		{
			return OnInitBaseMaterial();
		}

		public void PreloadResources()
		{
			OnPreloadResources();
		}

		public void Dispose()
		{
			OnClearBaseMaterial();
			MaterialManager.Instance.materials.Remove( Name );
			HighLevelMaterialManager.Instance.materials.Remove( Name );
		}
	}

	public class HighLevelMaterialManager
	{
		public static readonly HighLevelMaterialManager Instance = new HighLevelMaterialManager();

		internal Dictionary<string, HighLevelMaterial> materials = new Dictionary<string, HighLevelMaterial>(
			StringComparer.OrdinalIgnoreCase );
		int uniqueCounter;

		// The HighLevelMaterial class with this name in the loaded assemblies built on the engine, or null.
		public Type GetTemplateByName( string className )
		{
			string engineName = typeof( HighLevelMaterial ).Assembly.GetName().Name;
			foreach( System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies() )
			{
				if( !Array.Exists( assembly.GetReferencedAssemblies(), delegate( System.Reflection.AssemblyName n )
					{ return n.Name == engineName; } ) )
					continue;
				foreach( Type type in assembly.GetTypes() )
					if( type.Name == className && type.IsSubclassOf( typeof( HighLevelMaterial ) ) )
						return type;
			}
			return null;
		}

		public HighLevelMaterial CreateMaterial( string name, Type template )
		{
			HighLevelMaterial material = (HighLevelMaterial)Activator.CreateInstance( template );
			material.Init( name );
			return material;
		}

		public HighLevelMaterial Clone( HighLevelMaterial material, string name )
		{
			return material.CloneAs( name );
		}

		public HighLevelMaterial GetMaterialByName( string name )
		{
			HighLevelMaterial material;
			materials.TryGetValue( name, out material );
			return material;
		}

		public string GetUniqueMaterialName( string prefix )
		{
			string name;
			do
				name = prefix + ( uniqueCounter++ ).ToString();
			while( materials.ContainsKey( name ) || MaterialManager.Instance.materials.ContainsKey( name ) );
			return name;
		}
	}

	public class GpuProgramParameters
	{
		public enum AutoConstantType { WorldViewProjMatrix, Time }

		public Dictionary<string, Vec4> NamedConstants { get; } = new Dictionary<string, Vec4>();

		public void SetNamedConstant( string name, Vec4 value ) { NamedConstants[ name ] = value; }
		/// <summary>
		/// These two do nothing in this stub, so auto constants never appear in NamedConstants; the
		/// engine binds such names to values it updates as it renders.
		/// </summary>
		public void SetNamedAutoConstant( string name, AutoConstantType type ) { }
		public void SetNamedAutoConstantFloat( string name, AutoConstantType type, float value ) { }
	}

	public class GpuProgram
	{
		internal GpuProgram( string name )
		{
			Name = name;
		}

		public string Name { get; private set; }
		public GpuProgramParameters DefaultParameters { get; } = new GpuProgramParameters();
	}

	// Programs are kept by name; nothing is compiled.
	public class GpuProgramCacheManager
	{
		public static readonly GpuProgramCacheManager Instance = new GpuProgramCacheManager();

		internal Dictionary<string, GpuProgram> programs = new Dictionary<string, GpuProgram>();

		public GpuProgram AddProgram( string namePrefix, GpuProgramType type, string sourceFile, string entryPoint,
			string profile, string defines, out string error )
		{
			// The error is always null here, and the source file, entry point, profile and defines
			// are ignored; the engine compiles the program from them and reports a failure through
			// error.
			error = null;
			GpuProgram program = new GpuProgram( namePrefix + programs.Count.ToString() );
			programs.Add( program.Name, program );
			return program;
		}
	}

	// The texture picker of the editor's property grid.
	public class EditorTextureUITypeEditor : UITypeEditor { }
}
