/*
 * Holds the objects a map object can spawn, reads and writes each one as a child text block whose
 * name picks the concrete type, and creates them for an owner. Load rebuilds each entry by looking
 * up the block name in MapSystemWorld and calling that type's parameterless constructor. Save
 * writes the name returned by IsAllowCreateObjectType as the child block name, so that name must
 * match what Load looks up. CreateObjects picks one group, then passes each entry of that group
 * through its own IsAllowCreateObject, the IsAllowCreateObject event and, when dying, the owner's
 * check, before creating Count copies and raising CreateObject for each result.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.EntitySystem;

using Engine;
using Engine.FileSystem;
using Engine.Utils;

#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// A collection of attached objects.
	/// </summary>
	[Editor( "Engine.MapSystem.Editor.MapObjectCreateObjectCollectionEditor, MapSystem.Editor", typeof( UITypeEditor ) )]
	[TypeConverter( typeof( CollectionTypeConverter ) )]
	public class MapObjectCreateObjectCollection : List<MapObjectCreateObject>
	{
		/// <summary>
		/// A handler vetoes one entry by setting allow to false. allow starts true, and with
		/// several handlers subscribed each one sees the value left by the one before it.
		/// </summary>
		public delegate void IsAllowCreateObjectDelegate( MapObject owner,
			MapObjectCreateObject createObject, ref bool allow );
		/// <summary>
		/// objectCreated is whatever the entry's CreateObject returned, which can be null when
		/// creation failed.
		/// </summary>
		public delegate void CreateObjectDelegate( MapObject owner, MapObjectCreateObject createObject, object objectCreated );

		IsAllowCreateObjectDelegate isAllowCreateObject;
		CreateObjectDelegate createObject;

		///////////////////////////////////////////////

		public MapObjectCreateObjectCollection()
		{
		}

		/// <summary>
		/// Load attached objects from a specified block.
		/// </summary>
		public bool Load( TextBlock block )
		{
			foreach( TextBlock childBlock in block.Children )
			{
				string name = childBlock.Name;

				//get object type data
				MapSystemWorld.MapObjectCreateObjectClassItem data = MapSystemWorld.GetMapObjectCreateObjectClassItem( name );
				if( data == null )
				{
					Log.Error( "MapObjectCreateObjectCollection : invalid create object type \"{0}\"", name );
					// Loading stops at the first unknown block name and returns false; entries
					// added before it stay in the list.
					return false;
				}

				//create class instance and load
				System.Reflection.ConstructorInfo info = data.TypeClassType.GetConstructor( new Type[ 0 ] );
				// The looked-up type needs a public parameterless constructor, because
				// GetConstructor is asked for one taking no arguments.
				MapObjectCreateObject obj = (MapObjectCreateObject)info.Invoke( null );
				if( !obj.Load( childBlock ) )
					return false;

				Add( obj );
			}

			return true;
		}

		/// <summary>
		/// Save attached objects to a specified block.
		/// </summary>
		public bool Save( TextBlock block )
		{
			foreach( MapObjectCreateObject obj in this )
			{
				// The child block name is the entry's type name, which Load later looks up to
				// rebuild the same type.
				TextBlock t = block.AddChild( obj.IsAllowCreateObjectType() );

				// On a failing entry Save returns false at once, leaving the children already
				// added in the block.
				if( !obj.Save( t ) )
					return false;
			}

			return true;
		}

		/// <summary>
		/// Gets a value whether exists at least one anyone object that contains a reference 
		/// to a specified object. 
		/// </summary>
		public bool IsExistsReferenceToObject( object obj )
		{
			foreach( MapObjectCreateObject createObject in this )
			{
				if( createObject.ContainsReferenceToObject( obj ) )
				{
					return true;
				}
			}
			return false;
		}

		public void ChangeReferencesToObject( object obj, object newValue )
		{
			foreach( MapObjectCreateObject createObject in this )
			{
				createObject.ChangeReferencesToObject( obj, newValue );
			}
		}

		///////////////////////////////////////////////

		internal void CreateObjects( MapObject owner, bool die )
		{
			// An empty list returns before any random draw is made.
			if( Count == 0 )
				return;

			// Highest Group value in the list, counted at each call so that entries added or
			// edited after Load take part.
			int maxGroup = 0;
			foreach( MapObjectCreateObject obj in this )
			if( obj.Group > maxGroup )
				maxGroup = obj.Group;

			int group;
			// maxGroup starts at 0, so when no entry has a group above 0 no draw is made and group
			// 0 is chosen. Entries with negative groups then never match. With groups 0, 0 and 2
			// the draw is bounded by 3, and a result that no entry carries creates nothing.
			if( maxGroup != 0 )
				group = World.Instance.Random.Next( maxGroup + 1 );
			else
				group = 0;

			for( int icreateObject = 0; icreateObject < Count; icreateObject++ )
			{

				MapObjectCreateObject createObject = this[ icreateObject ];

				if( createObject.Group != group )
					continue;

				//check IsAllowCreate
				if( !createObject.IsAllowCreateObject() )
					continue;

				if( isAllowCreateObject != null )
				{
					bool allow = true;
					isAllowCreateObject( owner, createObject, ref allow );
					if( !allow )
						continue;
				}

				// Only the dying path asks the owner for a separate veto and reports each created
				// object back to it.
				if( die )
				{
					bool allow = true;
					owner.OnIsAllowToCreateDieObject( createObject, ref allow );
					if( !allow )
						continue;
				}

				//create attached object
				for( int i = 0; i < createObject.Count; i++ )
				{
					// Each copy is created on its own, and a null result is still passed to the
					// event and to the owner.
					object newObj = createObject.CreateObject( owner );

					if( this.createObject != null )
						this.createObject( owner, createObject, newObj );

					if( die )
						owner.OnDieObjectCreate( createObject, newObj );
				}
			}
		}

		/// <summary>
		/// Public entry point, without the owner's die checks.
		/// </summary>
		public void CreateObjects( MapObject owner )
		{
			CreateObjects( owner, false );
		}

		/// <summary>
		/// The custom accessors store handlers in the private delegate fields that CreateObjects
		/// calls.
		/// </summary>
		public event IsAllowCreateObjectDelegate IsAllowCreateObject
		{
			add { isAllowCreateObject += value; }
			remove { isAllowCreateObject -= value; }
		}

		public event CreateObjectDelegate CreateObject
		{
			add { createObject += value; }
			remove { createObject -= value; }
		}

	}
}
