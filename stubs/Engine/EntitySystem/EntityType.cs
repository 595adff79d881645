// Stand-in for the engine's entity types: one object per type read from the .type files of the data
// folder; each names the entity class whose instances it creates.
//
// A .type file holds one or more blocks (the text-block format of Engine.Utils.TextBlock):
//   type Fog
//   {
//   	class = Fog
//   	...the [FieldSerialize] fields of the type class, and what its OnLoad reads...
//   }
// "class" names the entity class (found by reflection in the loaded assemblies, by name or full
// name); the type object is of the class named like it plus "Type" (Fog/FogType), or, when there
// is none, of the nearest base class's (a game's map class MyMap without MyMapType gets MapType).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Engine.FileSystem;
using Engine.Utils;

namespace Engine.EntitySystem
{
	public class EntityType
	{
		internal string name;
		internal Type classType;
		internal string filePath;
		bool resourcesPreloaded;

		[FieldSerialize( "networkType" )]
		EntityNetworkTypes networkType = EntityNetworkTypes.NotSynchronized;

		public string Name
		{
			get { return name; }
		}

		/// <summary>
		/// The entity class whose instances this type creates.
		/// </summary>
		public Type ClassType
		{
			get { return classType; }
		}

		/// <summary>
		/// The virtual path of the .type file the type was read from (null for a built-in type).
		/// </summary>
		public string FilePath
		{
			get { return filePath; }
		}

		public EntityNetworkTypes NetworkType
		{
			get { return networkType; }
			set { networkType = value; }
		}

		/// <summary>
		/// Only one entity of this type is meant to exist (a hint for the editor).
		/// </summary>
		public bool UniqueEntityInstance { get; set; }

		/// <summary>
		/// Entities of this type may be left without a name (a hint for the editor).
		/// </summary>
		public bool AllowEmptyName { get; set; }

		public override string ToString()
		{
			return name;
		}

		/// <summary>
		/// The base reads the [FieldSerialize] fields of the whole class chain.
		/// </summary>
		protected virtual bool OnLoad( TextBlock block )
		{
			return FieldSerializer.LoadFields( this, block );
		}

		/// <summary>
		/// The base writes the [FieldSerialize] fields of the whole class chain.
		/// </summary>
		protected virtual bool OnSave( TextBlock block )
		{
			FieldSerializer.SaveFields( this, block );
			return true;
		}

		internal bool Load( TextBlock block )
		{
			return OnLoad( block );
		}

		internal bool Save( TextBlock block )
		{
			return OnSave( block );
		}

		protected virtual void OnPreloadResources()
		{
		}

		/// <summary>
		/// Runs OnPreloadResources once per type.
		/// </summary>
		public void PreloadResources()
		{
			if( resourcesPreloaded )
				return;
			resourcesPreloaded = true;
			OnPreloadResources();
		}

		protected virtual bool OnIsExistsReferenceToObject( object obj )
		{
			return false;
		}

		protected virtual void OnChangeReferencesToObject( object obj, object newValue )
		{
		}
	}

	/////////////////////////////////////////////

	public sealed class EntityTypes
	{
		static EntityTypes instance;

		Dictionary<string, EntityType> types = new Dictionary<string, EntityType>();
		// The classes of the assemblies that reference the engine, gathered at the first look-up
		// of each loading.
		static List<Type> classes;

		/////////////////////////////////////////

		/// <summary>
		/// Reads every .type file of the data folder (with subfolders), then adds the built-in
		/// type World unless a file defines it.
		/// </summary>
		internal EntityTypes()
		{
			instance = this;

			string realDirectory = VirtualFileSystem.GetRealPathByVirtual( "" );
			string[] files = Directory.GetFiles( realDirectory, "*.type", SearchOption.AllDirectories );
			Array.Sort( files, StringComparer.Ordinal );
			List<string> virtualFiles = new List<string>();
			foreach( string file in files )
				virtualFiles.Add( VirtualFileSystem.GetVirtualPathByReal( file ) );
			LoadTypes( virtualFiles );

			if( GetByName( "World" ) == null )
				ManualCreateType( "World", typeof( World ) );
		}

		public static EntityTypes Instance
		{
			get { return instance; }
		}

		internal static void Shutdown()
		{
			instance = null;
		}

		public ICollection<EntityType> Types
		{
			get { return types.Values; }
		}

		/// <summary>
		/// The type with this name, or null.
		/// </summary>
		public EntityType GetByName( string name )
		{
			EntityType type;
			types.TryGetValue( name, out type );
			return type;
		}

		/// <summary>
		/// Reads the types of one more file (for example a test's own); false when a type fails.
		/// </summary>
		public bool LoadTypesFromFile( string virtualFileName )
		{
			return LoadTypes( new string[] { virtualFileName } );
		}

		/// <summary>
		/// Writes the type as a "type" block ("class", the fields and what OnSave writes) to a file.
		/// </summary>
		public bool SaveTypeToFile( EntityType type, string virtualFileName )
		{
			TextBlock root = new TextBlock();
			TextBlock block = root.AddChild( "type", type.Name );
			block.SetAttribute( "class", type.ClassType.Name );
			if( !type.Save( block ) )
				return false;
			string realPath = VirtualFileSystem.GetRealPathByVirtual( virtualFileName );
			Directory.CreateDirectory( Path.GetDirectoryName( realPath ) );
			File.WriteAllText( realPath, root.DumpToString() );
			return true;
		}

		/// <summary>
		/// Creates a type with no file, for an entity class, with its fields at their defaults.
		/// </summary>
		public EntityType ManualCreateType( string name, Type entityClassType )
		{
			classes = null;
			EntityType type = CreateTypeObject( name, entityClassType, null );
			if( type != null )
				types[ name ] = type;
			return type;
		}

		/////////////////////////////////////////

		// All type objects are made first, then loaded, so that a type may name another.
		bool LoadTypes( IList<string> virtualFiles )
		{
			classes = null;
			List<KeyValuePair<EntityType, TextBlock>> loading = new List<KeyValuePair<EntityType, TextBlock>>();
			bool result = true;

			foreach( string virtualFile in virtualFiles )
			{
				TextBlock root = TextBlockUtils.LoadFromVirtualFile( virtualFile );
				if( root == null )
				{
					result = false;
					continue;
				}
				foreach( TextBlock block in root.Children )
				{
					if( block.Name != "type" )
						continue;
					if( types.ContainsKey( block.Data ) )
					{
						Log.Error( "EntityTypes: type \"{0}\" is already defined ({1}).", block.Data, virtualFile );
						result = false;
						continue;
					}
					Type classType = FindClass( block.GetAttribute( "class" ), typeof( Entity ) );
					if( classType == null )
					{
						Log.Error( "EntityTypes: type \"{0}\": class \"{1}\" not found ({2}).", block.Data,
							block.GetAttribute( "class" ), virtualFile );
						result = false;
						continue;
					}
					EntityType type = CreateTypeObject( block.Data, classType, virtualFile );
					types[ type.Name ] = type;
					loading.Add( new KeyValuePair<EntityType, TextBlock>( type, block ) );
				}
			}

			foreach( KeyValuePair<EntityType, TextBlock> pair in loading )
			{
				if( !pair.Key.Load( pair.Value ) )
				{
					Log.Error( "EntityTypes: loading type \"{0}\" failed ({1}).", pair.Key.Name, pair.Key.FilePath );
					types.Remove( pair.Key.Name );
					result = false;
				}
			}
			return result;
		}

		static EntityType CreateTypeObject( string name, Type entityClassType, string filePath )
		{
			Type typeClassType = null;
			for( Type t = entityClassType; t != null && typeClassType == null; t = t.BaseType )
				typeClassType = FindClass( t.FullName + "Type", typeof( EntityType ) );

			EntityType type = (EntityType)Activator.CreateInstance( typeClassType, true );
			type.name = name;
			type.classType = entityClassType;
			type.filePath = filePath;
			return type;
		}

		/// <summary>
		/// The class with this name or full name that derives from baseClass, in the loaded
		/// assemblies that reference the engine and in the ones these reference (loaded here: a host
		/// may not have touched the module's assembly yet).
		/// </summary>
		static Type FindClass( string name, Type baseClass )
		{
			if( classes == null )
			{
				Assembly engine = typeof( Entity ).Assembly;
				List<Assembly> assemblies = new List<Assembly>();
				foreach( Assembly assembly in AppDomain.CurrentDomain.GetAssemblies() )
				{
					if( assembly != engine && !ReferencesEngine( assembly ) )
						continue;
					assemblies.Add( assembly );
					foreach( AssemblyName reference in assembly.GetReferencedAssemblies() )
					{
						try
						{
							Assembly referenced = Assembly.Load( reference );
							if( ReferencesEngine( referenced ) && !assemblies.Contains( referenced ) )
								assemblies.Add( referenced );
						}
						catch( Exception )
						{
						}
					}
				}

				classes = new List<Type>();
				foreach( Assembly assembly in assemblies )
				{
					try
					{
						classes.AddRange( assembly.GetTypes() );
					}
					catch( ReflectionTypeLoadException e )
					{
						classes.AddRange( e.Types );
					}
				}
			}

			foreach( Type c in classes )
			{
				if( c != null && ( c.Name == name || c.FullName == name ) && baseClass.IsAssignableFrom( c ) )
					return c;
			}
			return null;
		}

		static bool ReferencesEngine( Assembly assembly )
		{
			if( assembly.IsDynamic )
				return false;
			foreach( AssemblyName reference in assembly.GetReferencedAssemblies() )
			{
				if( reference.Name == typeof( Entity ).Assembly.GetName().Name )
					return true;
			}
			return false;
		}
	}
}
