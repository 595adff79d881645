/*
 * Holds the setup of a map object type: a physics model name, an ordered array of attached objects
 * and a collection of die objects, and moves them to and from a TextBlock. OnLoad builds each
 * attached object by looking up a class item from the child block's name and invoking that class's
 * constructor with the class item and this owner, then lets the object read its own block; OnSave
 * writes each one back under its class item's TextBlockName. Reference checks, reference
 * replacement and resource preloading each walk the attached array and then the die collection.
 * The editor helpers swap in a new array rather than resizing it in place.
 */
#region Using directives
using System;
using System.Drawing.Design;
using System.ComponentModel;
using System.Collections.Generic;
using Engine.EntitySystem;
using Engine.Utils;
using Engine.MathEx;
using Engine.SoundSystem;
using Engine.PhysicsSystem;
using Engine.Renderer;
#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Type class for <see cref="Engine.MapSystem.MapObject"/>.
	/// </summary>
	public class MapObjectType : MapGeneralObjectType
	{
		/// <summary>
		/// Carries the FieldSerialize attribute with the key physicsModel; the OnLoad and OnSave
		/// code below never reads or writes it.
		/// </summary>
		[FieldSerialize( "physicsModel" )]
		string physicsModel;

		/// <summary>
		/// Starts as the shared static empty array, so a fresh type can be enumerated without a
		/// null check; changes assign a new array rather than writing into this shared one.
		/// </summary>
		MapObjectTypeAttachedObject[] attachedObjects = emptyAttachedObjects;
		/// <summary>
		/// Created once per type and never reassigned in this class; OnLoad fills it through Load.
		/// </summary>
		MapObjectCreateObjectCollection dieObjects = new MapObjectCreateObjectCollection();

		/////////////////////////////////////////

		public MapObjectType()
		{
		}

		/// <summary>
		/// Gets or sets the name of physics model.
		/// </summary>
		[Description( "The name of physics model." )]
		[DefaultValue( "" )]
		[Editor( typeof( EditorPhysicsModelUITypeEditor ), typeof( System.Drawing.Design.UITypeEditor ) )]
		public string PhysicsModel
		{
			get { return physicsModel; }
			set { physicsModel = value; }
		}

		/////////////////////////////////////////
		// AttachedObjects

		static MapObjectTypeAttachedObject[] emptyAttachedObjects = new MapObjectTypeAttachedObject[ 0 ];

		[Browsable( false )]
		public MapObjectTypeAttachedObject[] AttachedObjects
		{
			// Returns the live array, not a copy, so writing to an element changes this type
			// directly.
			get { return attachedObjects; }
		}

		//for editor
		[TypeConverter( typeof( CollectionTypeConverter ) )]
		[DisplayName( "AttachedObjects" )]
		[Description( "The collection of attached objects." )]
		[Editor( "Engine.MapSystem.Editor.MapObjectTypeAttachedObjectCollectionEditor, MapSystem.Editor",
		   typeof( System.Drawing.Design.UITypeEditor ) )]
		[EditorBrowsable( EditorBrowsableState.Never )]
		public List<MapObjectTypeAttachedObject> _AttachedObjectsAsListForEditor
		{
			get
			{
				// Copies into a new list, so edits to the list leave the array unchanged; changes
				// come back through _SetAttachedObjectsForEditor.
				return new List<MapObjectTypeAttachedObject>( attachedObjects );
			}
		}
		[EditorBrowsable( EditorBrowsableState.Never )]
		public void _SetAttachedObjectsForEditor( MapObjectTypeAttachedObject[] value )
		{
			// Stores the passed array itself, with no copy and no null check.
			attachedObjects = value;
		}

		/////////////////////////////////////////
		// DieObjects

		[Description( "The die objects collection. These objects will be created after destroying of object." )]
		public MapObjectCreateObjectCollection DieObjects
		{
			get { return dieObjects; }
		}

		/////////////////////////////////////////

		protected override bool OnLoad( TextBlock block )
		{
			// The base data loads first; if it fails, nothing below is read.
			if( !base.OnLoad( block ) )
				return false;

			//attached objects
			TextBlock blockAttachedObjects = block.FindChild( "attachedObjects" );
			if( blockAttachedObjects != null )
			{
				// Sized to the child count up front and filled slot by slot, so every slot is set
				// once the loop finishes.
				attachedObjects = new MapObjectTypeAttachedObject[ blockAttachedObjects.Children.Count ];

				for( int n = 0; n < blockAttachedObjects.Children.Count; n++ )
				{
					TextBlock childAttachedObjectBlock = blockAttachedObjects.Children[ n ];
					// The child block's name is the class key, and OnSave writes
					// ClassItem.TextBlockName as that name, so the two match on a round trip.
					string className = childAttachedObjectBlock.Name;

					//get type
					MapSystemWorld.MapObjectAttachedObjectClassItem classItem =
						MapSystemWorld.GetMapObjectAttachedObjectClassItemByTextBlockName( className );
					if( classItem == null )
					{
						Log.Error( "MapObject type : {0} : invalid attached object type \"{1}\"",
							Name, className );
						// Resets to the empty array so a half-filled array with null slots is not
						// kept after the failure.
						attachedObjects = emptyAttachedObjects;
						return false;
					}

					//constructor
					System.Reflection.ConstructorInfo constructor = classItem.TypeClassType.GetConstructor(
						new Type[] { typeof( MapSystemWorld.MapObjectAttachedObjectClassItem ),
							typeof( MapObjectType ) } );

					// Needs each attached class to declare a constructor taking the class item and
					// a MapObjectType, as the billboard and gui classes do.
					MapObjectTypeAttachedObject attachedObject =
						(MapObjectTypeAttachedObject)constructor.Invoke( new object[] { classItem, this } );

					if( !attachedObject.OnLoad( this, childAttachedObjectBlock ) )
					{
						// Same reset as above when the child rejects its own block.
						attachedObjects = emptyAttachedObjects;
						return false;
					}

					attachedObjects[ n ] = attachedObject;
				}
			}

			//die objects
			TextBlock blockDieObjects = block.FindChild( "dieObjects" );
			if( blockDieObjects != null )
			{
				// An absent dieObjects block leaves the collection as it was.
				if( !dieObjects.Load( blockDieObjects ) )
					return false;
			}

			//read attribute "physicsToCollision" and modify attached meshed
			if( block.IsAttributeExist( "physicsToCollision" ) )
			{
				// bool.Parse accepts only True or False, in any letter case; other text throws.
				bool physicsToCollision = bool.Parse( block.GetAttribute( "physicsToCollision" ) );

				if( physicsToCollision )
				{
					// Runs after the attached array is loaded, so the loop above must come first;
					// only entries that are MapObjectTypeAttachedMesh are changed. OnSave here
					// writes no physicsToCollision attribute.
					foreach( MapObjectTypeAttachedObject i in AttachedObjects )
					{
						MapObjectTypeAttachedMesh attachedMesh = i as MapObjectTypeAttachedMesh;
						if( attachedMesh != null )
							attachedMesh.Collision = true;
					}
				}
			}

			return true;
		}

		protected override bool OnSave( TextBlock block )
		{
			//attached objects
			if( attachedObjects != null && attachedObjects.Length != 0 )
			{
				// Skipped when the array is empty, and OnLoad then keeps the empty default.
				TextBlock blockAttachedObjects = block.AddChild( "attachedObjects" );

				foreach( MapObjectTypeAttachedObject attachedObject in attachedObjects )
				{
					TextBlock blockAttachedObject = blockAttachedObjects.AddChild(
						attachedObject.ClassItem.TextBlockName );

					// A failing child stops the save, leaving the blocks added so far in place.
					if( !attachedObject.OnSave( blockAttachedObject ) )
						return false;
				}
			}

			//die objects
			if( dieObjects.Count != 0 )
			{
				TextBlock blockDieObjects = block.AddChild( "dieObjects" );
				if( !dieObjects.Save( blockDieObjects ) )
					return false;
			}

			// The base data is saved last, while OnLoad loads it first.
			return base.OnSave( block );
		}

		/////////////////////////////////////////

		protected override bool OnIsExistsReferenceToObject( object obj )
		{
			if( attachedObjects != null )
			{
				foreach( MapObjectTypeAttachedObject attachedObject in attachedObjects )
				{
					// Returns on the first attached object that holds the reference, before
					// checking die objects or the base.
					if( attachedObject.OnIsExistsReferenceToObject( obj ) )
						return true;
				}
			}

			if( dieObjects.IsExistsReferenceToObject( obj ) )
				return true;

			return base.OnIsExistsReferenceToObject( obj );
		}
		protected override void OnChangeReferencesToObject( object obj, object newValue )
		{
			// Unlike the check above, which asks the base last, the base replaces its references
			// first.
			base.OnChangeReferencesToObject( obj, newValue );

			if( attachedObjects != null )
			{
				foreach( MapObjectTypeAttachedObject attachedObject in attachedObjects )
					attachedObject.OnChangeReferencesToObject( obj, newValue );
			}

			dieObjects.ChangeReferencesToObject( obj, newValue );
		}

		/////////////////////////////////////////
		//methods for editor operations of collection

		[EditorBrowsable( EditorBrowsableState.Never )]
		public void _AddAttachedObject( MapObjectTypeAttachedObject attachedObject )
		{
			// Copies into an array one longer and appends; for example, two entries become three,
			// with the new one at index 2.
			MapObjectTypeAttachedObject[] newArray =
				new MapObjectTypeAttachedObject[ attachedObjects.Length + 1 ];
			for( int n = 0; n < attachedObjects.Length; n++ )
				newArray[ n ] = attachedObjects[ n ];
			newArray[ attachedObjects.Length ] = attachedObject;
			attachedObjects = newArray;
		}

		[EditorBrowsable( EditorBrowsableState.Never )]
		public void _RemoveAttachedObject( MapObjectTypeAttachedObject attachedObject )
		{
			// Matches by reference; when the object is not found, the array is left as it is.
			if( Array.IndexOf<MapObjectTypeAttachedObject>( attachedObjects, attachedObject ) != -1 )
			{
				MapObjectTypeAttachedObject[] newArray =
					new MapObjectTypeAttachedObject[ attachedObjects.Length - 1 ];
				int index = 0;
				// Copies every other entry in order; for example, removing B from [A, B, C] gives
				// [A, C].
				foreach( MapObjectTypeAttachedObject i in attachedObjects )
				{
					if( i != attachedObject )
					{
						newArray[ index ] = i;
						index++;
					}
				}

				attachedObjects = newArray;
			}
		}

		/////////////////////////////////////////

		protected override void OnPreloadResources()
		{
			// The base resources come first, then the physics model by name, and only when a name
			// is set.
			base.OnPreloadResources();

			//preload resources of physics model
			if( !string.IsNullOrEmpty( PhysicsModel ) )
				PhysicsWorld.Instance.LoadPhysicsModel( PhysicsModel );

			//preload resources of attached objects
			foreach( MapObjectTypeAttachedObject i in AttachedObjects )
				i.OnPreloadResources();

			//preload die objects
			foreach( MapObjectCreateObject i in DieObjects )
				i.PreloadResources();
		}
	}
}
