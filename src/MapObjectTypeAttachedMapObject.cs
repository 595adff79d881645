/*
 * Describes a map object type attached to another type's objects, with an optional child body name
 * and a flag for what happens when the owner is destroyed. The attached type is resolved by name
 * on load and saved by name. A drop-down editor offers the body names from that type's physics
 * model. OnCreateObjectChecking refuses creation when no type is set or when the type's network
 * kind does not suit the running side. Reference checks, reference replacement and resource
 * preloading all go through the same type field.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;

using Engine.Utils;
using Engine.FileSystem;
using Engine.MathEx;
using Engine.EntitySystem;
using Engine.MapSystem;
using Engine.PhysicsSystem;
#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents an attached object to the <see cref="MapObjectType"/> type.
	/// </summary>
	public sealed class MapObjectTypeAttachedMapObject : MapObjectTypeAttachedObject
	{
		/// <summary>
		/// Null until OnLoad finds the named type or the editor assigns one; OnCreateObjectChecking refuses the
		/// attachment while it is null.
		/// </summary>
		MapObjectType type;
		/// <summary>
		/// False by default; OnLoad reads it with a "false" fallback, and OnSave writes it only
		/// when true.
		/// </summary>
		bool detachOnOwnerDestroy;
		/// <summary>
		/// An empty string means no child body; the editor turns its "(None)" choice into this
		/// empty string.
		/// </summary>
		string childBody = "";

		////////////////////////////////////////////////////////////////////////////////////////////////

		public MapObjectTypeAttachedMapObject( MapSystemWorld.MapObjectAttachedObjectClassItem classItem, MapObjectType owner )
			: base( classItem, owner )
		{
		}

		/// <summary>
		/// Drop-down editor for ChildBody that lists the body names from the attached type's
		/// physics model.
		/// </summary>
		[EditorBrowsable( EditorBrowsableState.Never )]
		public class ChildBodyNameEditor : UITypeEditor
		{

			public ChildBodyNameEditor()
			{
			}

			public override UITypeEditorEditStyle GetEditStyle( ITypeDescriptorContext context )
			{
				return UITypeEditorEditStyle.DropDown;
			}

			/// <summary>
			/// Returns the incoming value unchanged when the attached type, its physics model name
			/// or the loaded model is missing. The model is disposed before the list is shown,
			/// since only the name strings are kept. The current item starts at "(None)" and moves
			/// to the body whose name equals ChildBody, so a name not found in the model still
			/// shows "(None)".
			/// </summary>
			public override object EditValue( ITypeDescriptorContext context, IServiceProvider provider, object value )
			{
				MapObjectTypeAttachedMapObject mapObjectTypeAttachedObject = (MapObjectTypeAttachedMapObject)context.Instance;

				if( mapObjectTypeAttachedObject.Type == null )
					return value;
				if( string.IsNullOrEmpty( mapObjectTypeAttachedObject.Type.PhysicsModel ) )
					return value;

				PhysicsModel physicsModel = PhysicsWorld.Instance.LoadPhysicsModel( mapObjectTypeAttachedObject.Type.PhysicsModel );
				if( physicsModel == null )
					return value;

				List<object> items = new List<object>();
				object currentItem = null;

				items.Add( "(None)" );
				currentItem = items[ 0 ];

				foreach( Body body in physicsModel.Bodies )
				{
					object obj = body.Name;
					items.Add( obj );
					if( body.Name == mapObjectTypeAttachedObject.ChildBody )
						currentItem = obj;
				}
				physicsModel.Dispose();

				object newValue = ComboDropDownEditorControl.Show( provider, items.ToArray(), currentItem );
				// The comparison is by reference, so choosing the entry already selected assigns
				// nothing; choosing "(None)" stores an empty string.
				if( newValue != currentItem )
				{
					string str = (string)newValue;
					if( str == "(None)" )
						str = "";
					mapObjectTypeAttachedObject.ChildBody = str;
				}

				return mapObjectTypeAttachedObject.ChildBody;
			}
		}

		[Description( "The entity type of attached object." )]
		[Category( "MapObject" )]
		public MapObjectType Type
		{
			get { return type; }
			set
			{
				// An unchanged value returns before the loop check, so reassigning the current
				// type never throws; the check compares only against the direct Owner.
				if( type == value )
					return;

				if( Owner == value )
					throw new Exception( "Cannot attach map object (Hierarchy loop)." );

				type = value;
			}
		}

		[DefaultValue( "" )]
		[Editor( typeof( ChildBodyNameEditor ), typeof( UITypeEditor ) )]
		[Category( "MapObject" )]
		[Description( "The name of a body of the attached object. This body will be connected with a body of parental object by fixed joint." )]
		public string ChildBody
		{
			get { return childBody; }
			set
			{
				childBody = value;
			}
		}

		[DefaultValue( false )]
		[Category( "MapObject" )]
		[Description( "A value whether which indicate object will be detached before destruction of the owner or is destroyed." )]
		public bool DetachOnOwnerDestroy
		{
			get { return detachOnOwnerDestroy; }
			set { detachOnOwnerDestroy = value; }
		}

		////////////////////////////////////////////////////////////////////////////////////////////////
		// Save/Load

		internal override bool OnLoad( MapObjectType type, TextBlock block )
		{
			if( !base.OnLoad( type, block ) )
				return false;

			{
				string typeName = block.GetAttribute( "type" );
				// this.type is needed because the parameter named type hides the field.
				this.type = (MapObjectType)EntityTypes.Instance.GetByName( typeName );
			}

			childBody = block.GetAttribute( "childBody" );

			//compatibility
			if( block.IsAttributeExist( "childSolid" ) )
				childBody = block.GetAttribute( "childSolid" );

			// GetAttribute is given "false" as its second argument, so a block without the
			// attribute loads as not detaching.
			detachOnOwnerDestroy = bool.Parse( block.GetAttribute( "detachOnOwnerDestroy", "false" ) );

			return true;
		}

		/// <summary>
		/// The type is saved by name, and ChildBody and DetachOnOwnerDestroy are written only when
		/// they differ from "" and false; the base class then adds its attributes.
		/// </summary>
		internal override bool OnSave( TextBlock block )
		{
			if( Type != null )
				block.SetAttribute( "type", Type.Name );
			if( childBody != "" )
				block.SetAttribute( "childBody", childBody );
			if( detachOnOwnerDestroy )
				block.SetAttribute( "detachOnOwnerDestroy", detachOnOwnerDestroy.ToString() );

			return base.OnSave( block );
		}

		internal override bool OnCreateObjectChecking()
		{
			if( Type == null )
				return false;

			// Refuses SinglePlayer types on a dedicated server and Server types on a client-only
			// instance; every other combination falls through to the base check.
			if( EntitySystemWorld.Instance.IsDedicatedServer() && Type.NetworkType == EntityNetworkTypes.SinglePlayer )
				return false;
			if( EntitySystemWorld.Instance.IsClientOnly() && Type.NetworkType == EntityNetworkTypes.Server )
				return false;

			return base.OnCreateObjectChecking();
		}

		////////////////////////////////////////////////////////////////////////////////////////////////
		// Utils

		public override string ToString()
		{
			return "MapObject: " + ( Type != null ? Type.ToString() : "(not initialized)" );
		}

		internal override bool OnIsExistsReferenceToObject( object obj )
		{
			if( obj == type )
				return true;
			return base.OnIsExistsReferenceToObject( obj );
		}

		internal override void OnChangeReferencesToObject( object oldObject, object newObject )
		{
			base.OnChangeReferencesToObject( oldObject, newObject );

			// Assigns the field directly, so the Type setter's owner check does not run for
			// replacements.
			if( oldObject == type )
				type = (MapObjectType)newObject;
		}

		internal override void OnPreloadResources()
		{
			base.OnPreloadResources();

			// Preloads the attached type's resources after the base class's own, and only when a
			// type is set.
			if( Type != null )
				Type.PreloadResources();
		}
	}
}
