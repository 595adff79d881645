/*
 * Base class for objects attached to a map object type, holding what every attachment shares. That
 * covers an alias, a parent body or bone slot to attach to, a local position, rotation and scale,
 * and visibility flags. Subclasses extend the virtual hooks, calling the base OnLoad first and the
 * base OnSave last. _Clone builds a copy by invoking the subclass's (classItem, owner) constructor
 * through reflection and then calling OnClone. Two drop-down editors fill the property grid with
 * choices from the owner type: bone slots of its other attached meshes, and bodies of its physics
 * model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.MathEx;
using Engine.EntitySystem;
using Engine.Utils;
using Engine.PhysicsSystem;

namespace Engine.MapSystem
{
	[TypeConverter( typeof( MapObjectTypeAttachedObjectConverter ) )]
	public abstract class MapObjectTypeAttachedObject
	{
		MapSystemWorld.MapObjectAttachedObjectClassItem classItem;
		MapObjectType owner;

		string alias = "";
		string body = "";
		string boneSlot = "";
		Vec3 position;
		Quat rotation = Quat.Identity;
		/// <summary>
		/// Unit scale by default; OnSave writes scale only when it differs from (1, 1, 1).
		/// </summary>
		Vec3 scale = new Vec3( 1, 1, 1 );
		bool visible = true;
		/// <summary>
		/// When true, OnCreateObjectChecking refuses creation outside the editor.
		/// </summary>
		bool onlyForEditor;

		[EditorBrowsable( EditorBrowsableState.Never )]
		public class BoneSlotNameEditor : UITypeEditor
		{
			public BoneSlotNameEditor()
			{
			}

			public override UITypeEditorEditStyle GetEditStyle( ITypeDescriptorContext context )
			{
				return UITypeEditorEditStyle.DropDown;
			}

			public override object EditValue( ITypeDescriptorContext context,
				IServiceProvider provider, object value )
			{
				MapObjectTypeAttachedObject attachedObject =
					(MapObjectTypeAttachedObject)context.Instance;

				List<object> items = new List<object>();
				object selectedItem = null;

				items.Add( "(None)" );
				selectedItem = items[ 0 ];

				// Collects slot names from every other attached mesh of the same owner type. The
				// object being edited is skipped, so it cannot pick one of its own slots.
				// Duplicate names from different meshes each get an entry, and the last match is
				// preselected.
				foreach( MapObjectTypeAttachedObject otherAttachedObject in attachedObject.Owner.AttachedObjects )
				{
					if( attachedObject != otherAttachedObject )
					{
						MapObjectTypeAttachedMesh attachedMesh = otherAttachedObject as MapObjectTypeAttachedMesh;
						if( attachedMesh != null )
						{
							foreach( MapObjectTypeAttachedMesh.MeshBoneSlot meshBoneSlot in attachedMesh.BoneSlots )
							{
								object item = meshBoneSlot.Name;
								items.Add( item );
								if( meshBoneSlot.Name == attachedObject.BoneSlot )
									selectedItem = item;
							}
						}
					}
				}

				object newValue = ComboDropDownEditorControl.Show( provider, items.ToArray(), selectedItem );
				// Uses the same reference comparison and the same "(None)"-to-empty rule as the
				// bone name drop-down.
				if( newValue != selectedItem )
				{
					string newName = (string)newValue;
					if( newName == "(None)" )
						newName = "";
					attachedObject.BoneSlot = newName;
				}

				return attachedObject.BoneSlot;
			}
		}

		[EditorBrowsable( EditorBrowsableState.Never )]
		public class BodyNameEditor : UITypeEditor
		{
			public BodyNameEditor()
			{
			}

			public override UITypeEditorEditStyle GetEditStyle( ITypeDescriptorContext context )
			{
				return UITypeEditorEditStyle.DropDown;
			}

			public override object EditValue( ITypeDescriptorContext context,
				IServiceProvider provider, object value )
			{
				MapObjectTypeAttachedObject attachedMesh = (MapObjectTypeAttachedObject)context.Instance;
				// If there is no physics model name, or the model fails to load, the value is
				// returned unchanged and no list appears.
				if( string.IsNullOrEmpty( attachedMesh.Owner.PhysicsModel ) )
					return value;

				PhysicsModel model = PhysicsWorld.Instance.LoadPhysicsModel( attachedMesh.Owner.PhysicsModel );
				if( model == null )
					return value;

				List<object> items = new List<object>();
				object selectedItem = null;

				items.Add( "(None)" );
				selectedItem = items[ 0 ];

				foreach( Body body in model.Bodies )
				{
					object item = body.Name;
					items.Add( item );
					if( body.Name == attachedMesh.Body )
						selectedItem = item;
				}

				// The loaded model is needed only for its body names, so it is disposed before the
				// drop-down opens.
				model.Dispose();

				object newValue = ComboDropDownEditorControl.Show( provider, items.ToArray(), selectedItem );
				if( newValue != selectedItem )
				{
					string newName = (string)newValue;
					if( newName == "(None)" )
						newName = "";
					attachedMesh.Body = newName;
				}

				return attachedMesh.Body;
			}
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		public MapObjectTypeAttachedObject( MapSystemWorld.MapObjectAttachedObjectClassItem classItem, 
			MapObjectType owner )
		{
			this.classItem = classItem;
			this.owner = owner;
		}

		[Browsable( false )]
		public MapObjectType Owner
		{
			get { return owner; }
		}

		[Category( "General" )]
		[Description( "The alias of attached object." )]
		public string Alias
		{
			get { return alias; }
			set { alias = value; }
		}

		[Category( "General" )]
		[Description( "The name a body of the parent to which the object will be attached." )]
		[Editor( typeof( BodyNameEditor ), typeof( UITypeEditor ) )]
		[DefaultValue( "" )]
		public string Body
		{
			get { return body; }
			set { body = value; }
		}

		[Category( "General" )]
		[DefaultValue( "" )]
		[Editor( typeof( BoneSlotNameEditor ), typeof( UITypeEditor ) )]
		[Description( "The name of the model bone slot to which the object is attached." )]
		public string BoneSlot
		{
			get { return boneSlot; }
			set { boneSlot = value; }
		}

		[Category( "General" )]
		[Description( "The additional offset." )]
		[DefaultValue( typeof( Vec3 ), "0 0 0" )]
		public Vec3 Position
		{
			get { return position; }
			set { position = value; }
		}

		[Category( "General" )]
		[Description( "The additional offset." )]
		[DefaultValue( typeof( Quat ), "0 0 0" )]
		public Quat Rotation
		{
			get { return rotation; }
			set { rotation = value; }
		}

		[Category( "General" )]
		[Description( "The additional offset." )]
		[DefaultValue( typeof( Vec3 ), "1 1 1" )]
		public Vec3 Scale
		{
			get { return scale; }
			set { scale = value; }
		}

		[Category( "General" )]
		[DefaultValue( true )]
		[Description( "This object whether to be visible or not." )]
		public bool Visible
		{
			get { return visible; }
			set { visible = value; }
		}

		[Category( "General" )]
		[DefaultValue( false )]
		[Description( "A value indicates whether the object will be created only in the Map Editor." )]
		public bool OnlyForEditor
		{
			get { return onlyForEditor; }
			set { onlyForEditor = value; }
		}

		[Browsable( false )]
		public MapSystemWorld.MapObjectAttachedObjectClassItem ClassItem
		{
			get { return classItem; }
		}

		internal virtual bool OnLoad( MapObjectType mapObjectType, TextBlock block )
		{
			alias = block.GetAttribute( "alias" );

			//for compatibility with old version
			body = block.GetAttribute( "body" );
			// "solid" is read after "body" and replaces it when present.
			if( block.IsAttributeExist( "solid" ) )
				body = block.GetAttribute( "solid" );

			boneSlot = block.GetAttribute( "boneSlot" );

			// Missing transform and flag attributes fall back to the same defaults OnSave leaves
			// out, so saved values load back as they were.
			position = Vec3.Parse( block.GetAttribute( "position", "0 0 0" ) );
			rotation = Quat.Parse( block.GetAttribute( "rotation", Quat.Identity.ToString() ) );
			scale = Vec3.Parse( block.GetAttribute( "scale", "1 1 1" ) );
			visible = bool.Parse( block.GetAttribute( "visible", "true" ) );
			onlyForEditor = bool.Parse( block.GetAttribute( "onlyForEditor", "false" ) );

			return true;
		}

		internal virtual bool OnSave( TextBlock block )
		{
			// Only non-default values are written. The alias is also checked for null, which the
			// other strings are not.
			if( alias != null && alias != "" )
				block.SetAttribute( "alias", alias );
			if( body != "" )
				block.SetAttribute( "body", body );
			if( boneSlot != "" )
				block.SetAttribute( "boneSlot", boneSlot );
			if( position != Vec3.Zero )
				block.SetAttribute( "position", position.ToString() );
			if( rotation != Quat.Identity )
				block.SetAttribute( "rotation", rotation.ToString() );
			if( scale != new Vec3( 1, 1, 1 ) )
				block.SetAttribute( "scale", scale.ToString() );
			if( !visible )
				block.SetAttribute( "visible", visible.ToString() );
			if( onlyForEditor )
				block.SetAttribute( "onlyForEditor", onlyForEditor.ToString() );

			return true;
		}

		internal virtual bool OnCreateObjectChecking()
		{
			// An editor-only attachment passes only when the entity system reports editor mode.
			// Subclasses run their own checks before calling this.
			if( onlyForEditor && !EntitySystemWorld.Instance.IsEditor() )
				return false;

			return true;
		}

		/// <summary>
		/// These default hooks do nothing, return false, or report no reference; subclasses
		/// override the ones they need.
		/// </summary>
		internal virtual bool OnUpdateMapObjectTypeMode( object mode )
		{
			return false;
		}

		internal virtual void OnUpdateMapObjectTypeModeHightlightingObject( object mode, object highlightObject )
		{
		}

		internal virtual void OnClone( MapObjectTypeAttachedObject _out )
		{
			// Copies every writable public property from _out, which is the source object, into
			// this one. Read-only properties such as Owner and ClassItem are skipped, as are lists
			// without setters, which subclasses copy themselves.
			foreach( System.Reflection.PropertyInfo info in this.GetType().GetProperties() )
			{
				if( info.CanWrite )
				{
					object value = info.GetValue( _out, null );
					info.SetValue( this, value, null );
				}
			}
		}

		[EditorBrowsable( EditorBrowsableState.Never )]
		public MapObjectTypeAttachedObject _Clone()
		{
			// Looks up a public constructor taking a class item and an owner type, which every
			// subclass needs for this lookup to succeed. The copy gets the same class item and
			// owner, and OnClone then fills it from this object.
			System.Reflection.ConstructorInfo info = this.GetType().GetConstructor( new Type[] { 
				typeof( MapSystemWorld.MapObjectAttachedObjectClassItem ), typeof( MapObjectType ) } );
			MapObjectTypeAttachedObject obj = (MapObjectTypeAttachedObject)info.Invoke( 
				new object[] { ClassItem, owner } );
			obj.OnClone( this );

			return obj;
		}

		internal virtual void OnPreloadResources()
		{
		}

		internal virtual bool OnIsExistsReferenceToObject( object obj )
		{
			return false;
		}

		internal virtual void OnChangeReferencesToObject( object obj, object newValue )
		{
		}
	}
}
