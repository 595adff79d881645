using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Engine.EntitySystem;
using Engine.FileSystem;
using Engine.PhysicsSystem;
using Engine.Utils;

namespace Engine.MapSystem
{
	/// <summary>
	/// The map system's world: the classes of the type parts and of the die objects by their text
	/// block names, the map object of a physics body, the logic system script assembly, and the
	/// loading and saving of map files through the entity system.
	/// </summary>
	public static class MapSystemWorld
	{
		/// <summary>
		/// A type part class (the "attachedObjects" child block named TextBlockName of a .type) with
		/// the part class its map objects get and the class of the part's per-map value.
		/// </summary>
		public class MapObjectAttachedObjectClassItem
		{
			string textBlockName;
			Type typeClassType;
			//the part's ( bool ) constructor
			internal ConstructorInfo constructor;
			//the per-map value's parameterless constructor; null for parts without one
			internal ConstructorInfo propertyValueConstructor;

			internal MapObjectAttachedObjectClassItem( string textBlockName, Type typeClassType, Type attachedObjectClassType,
				Type propertyValueClassType )
			{
				this.textBlockName = textBlockName;
				this.typeClassType = typeClassType;
				constructor = attachedObjectClassType.GetConstructor( BindingFlags.Instance | BindingFlags.Public |
					BindingFlags.NonPublic, null, new Type[] { typeof( bool ) }, null );
				if( propertyValueClassType != null )
					propertyValueConstructor = propertyValueClassType.GetConstructor( Type.EmptyTypes );
			}

			public string TextBlockName
			{
				get { return textBlockName; }
			}

			public Type TypeClassType
			{
				get { return typeClassType; }
			}

			public override string ToString()
			{
				return textBlockName;
			}
		}

		/// <summary>
		/// A die object class (the "dieObjects" child block named TextBlockName of a .type).
		/// </summary>
		public class MapObjectCreateObjectClassItem
		{
			string textBlockName;
			Type typeClassType;

			internal MapObjectCreateObjectClassItem( string textBlockName, Type typeClassType )
			{
				this.textBlockName = textBlockName;
				this.typeClassType = typeClassType;
			}

			public string TextBlockName
			{
				get { return textBlockName; }
			}

			public Type TypeClassType
			{
				get { return typeClassType; }
			}
		}

		static MapObjectAttachedObjectClassItem[] attachedObjectClassItems = new MapObjectAttachedObjectClassItem[]
		{
			new MapObjectAttachedObjectClassItem( "mesh", typeof( MapObjectTypeAttachedMesh ),
				typeof( MapObjectAttachedMesh ), typeof( MapGeometry.LightmapDataReader ) ),
			new MapObjectAttachedObjectClassItem( "billboard", typeof( MapObjectTypeAttachedBillboard ),
				typeof( MapObjectAttachedBillboard ), null ),
			new MapObjectAttachedObjectClassItem( "gui", typeof( MapObjectTypeAttachedGui ),
				typeof( MapObjectAttachedGui ), null ),
			new MapObjectAttachedObjectClassItem( "light", typeof( MapObjectTypeAttachedLight ),
				typeof( MapObjectAttachedLight ), null ),
			new MapObjectAttachedObjectClassItem( "mapObject", typeof( MapObjectTypeAttachedMapObject ),
				typeof( MapObjectAttachedMapObject ), null ),
			new MapObjectAttachedObjectClassItem( "particle", typeof( MapObjectTypeAttachedParticle ),
				typeof( MapObjectAttachedParticle ), null ),
			new MapObjectAttachedObjectClassItem( "ribbonTrail", typeof( MapObjectTypeAttachedRibbonTrail ),
				typeof( MapObjectAttachedRibbonTrail ), null ),
			new MapObjectAttachedObjectClassItem( "sound", typeof( MapObjectTypeAttachedSound ),
				typeof( MapObjectAttachedSound ), null ),
			new MapObjectAttachedObjectClassItem( "helper", typeof( MapObjectTypeAttachedHelper ),
				typeof( MapObjectAttachedHelper ), null ),
		};

		static MapObjectCreateObjectClassItem[] createObjectClassItems = new MapObjectCreateObjectClassItem[]
		{
			new MapObjectCreateObjectClassItem( "mesh", typeof( MapObjectCreateMesh ) ),
			new MapObjectCreateObjectClassItem( "particle", typeof( MapObjectCreateParticle ) ),
			new MapObjectCreateObjectClassItem( "sound", typeof( MapObjectCreateSound ) ),
		};

		/////////////////////////////////////////

		public static MapObjectAttachedObjectClassItem GetMapObjectAttachedObjectClassItemByTextBlockName( string name )
		{
			foreach( MapObjectAttachedObjectClassItem item in attachedObjectClassItems )
			{
				if( item.TextBlockName == name )
					return item;
			}
			return null;
		}

		public static MapObjectCreateObjectClassItem GetMapObjectCreateObjectClassItem( string name )
		{
			foreach( MapObjectCreateObjectClassItem item in createObjectClassItems )
			{
				if( item.TextBlockName == name )
					return item;
			}
			return null;
		}

		/// <summary>
		/// The map object whose physics model holds the body (MapObject sets itself as the model's
		/// children user data), or null.
		/// </summary>
		public static MapObject GetMapObjectByBody( Body body )
		{
			return body._InternalUserData as MapObject;
		}

		/////////////////////////////////////////

		/// <summary>
		/// Loads a cached logic system script assembly; null (with a warning) when it can't be
		/// loaded, so that the caller compiles it again.
		/// </summary>
		public static Assembly LoadAssemblyFromVirtualFile( string virtualFileName )
		{
			try
			{
				return Assembly.Load( File.ReadAllBytes( VirtualFileSystem.GetRealPathByVirtual( virtualFileName ) ) );
			}
			catch( Exception e )
			{
				Log.Warning( "MapSystemWorld: Loading assembly \"{0}\" failed: {1}", virtualFileName, e.Message );
				return null;
			}
		}

		/// <summary>
		/// Loads the logic system script assembly just compiled to the file.
		/// </summary>
		public static Assembly LoadAssemblyFromVirtualFile2( string virtualFileName )
		{
			return Assembly.LoadFrom( VirtualFileSystem.GetRealPathByVirtual( virtualFileName ) );
		}

		/////////////////////////////////////////

		/// <summary>
		/// Loads a map file: the World (with the map in it, if any) is destroyed and created again,
		/// the physics contact groups are set up, and the map entity of the file's root block is
		/// created with its entities (Entities.Load), all before it returns. The map's
		/// VirtualFileName is the file. False (logged) when the file can't be read or loaded.
		/// </summary>
		public static bool LoadMapAsync( string virtualFileName )
		{
			TextBlock block = TextBlockUtils.LoadFromVirtualFile( virtualFileName );
			if( block == null )
				return false;

			EntitySystemWorld.Instance.WorldDestroy();
			EntitySystemWorld.Instance.WorldCreate();

			ContactGroups.Setup();

			Map.loadedVirtualFileName = virtualFileName;
			Entity entity;
			try
			{
				entity = Entities.Instance.Load( block, World.Instance );
			}
			finally
			{
				Map.loadedVirtualFileName = null;
			}

			if( entity != null && !( entity is Map ) )
			{
				Log.Error( "MapSystemWorld: LoadMapAsync: \"{0}\" holds no map.", virtualFileName );
				entity.SetDeleted();
				Entities.Instance.DeleteEntitiesQueuedForDeletion();
				return false;
			}
			return entity != null;
		}

		/// <summary>
		/// Saves the map (Entities.Save) to the file, which becomes the map's VirtualFileName.
		/// </summary>
		public static void MapSave( string virtualFileName )
		{
			Map.Instance.virtualFileName = virtualFileName;

			TextBlock block = new TextBlock();
			Entities.Instance.Save( Map.Instance, block );

			string realFileName = VirtualFileSystem.GetRealPathByVirtual( virtualFileName );
			Directory.CreateDirectory( Path.GetDirectoryName( realFileName ) );
			File.WriteAllText( realFileName, block.DumpToString() );
		}
	}
}
