/*
 * Drives the editor's drop-down property editors without a form. A nested class plays the property
 * grid: it serves as both the type descriptor context and the editor service, so when an editor
 * opens its list the test sees every item shown and picks one by its text. The tests use it on
 * attached-object parts of a type, on a sky dome texture item whose editor goes through the
 * resource dialog delegate, and on an object's editor layer. They check the value returned, the
 * list shown and, for the texture, the in-place change and its undo step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Engine;
using Engine.EntitySystem;
using Engine.MapSystem;
using Engine.Utils;
using Xunit;

namespace MapSystem.Tests
{
	public class EditorPropertyTests
	{
		// Plays the editor's property grid for one property: finds its editor, shows the drop-down
		// list and picks the item with the given text (null: closes the list without a pick).
		class PropertyGrid : ITypeDescriptorContext, IWindowsFormsEditorService
		{
			object instance;
			PropertyDescriptor descriptor;
			string pick;
			public List<string> Shown = new List<string>();

			public PropertyGrid( object instance, string property, string pick )
			{
				this.instance = instance;
				// The descriptor is looked up by name on the instance. That instance may be an
				// EntityCustomTypeDescriptor, so entity properties are listed the way the editor
				// shows them.
				descriptor = TypeDescriptor.GetProperties( instance )[ property ];
				this.pick = pick;
			}

			public object Edit( object value )
			{
				// This object is passed as both context and service provider. The editor's request
				// for IWindowsFormsEditorService therefore comes back to GetService below, and its
				// list ends up in DropDownControl.
				return ( (UITypeEditor)descriptor.GetEditor( typeof( UITypeEditor ) ) ).EditValue( this, this, value );
			}

			public object Edit()
			{
				return Edit( descriptor.GetValue( instance ) );
			}

			public object Instance { get { return instance; } }
			public PropertyDescriptor PropertyDescriptor { get { return descriptor; } }
			public IContainer Container { get { return null; } }
			public bool OnComponentChanging() { return true; }
			public void OnComponentChanged() { }
			/// <summary>
			/// Only the editor service is offered; every other service request gets null.
			/// </summary>
			public object GetService( Type serviceType ) { return serviceType == typeof( IWindowsFormsEditorService ) ? this : null; }
			public void CloseDropDown() { }
			/// <summary>
			/// Any editor that opens a dialog instead of a list sees it cancelled.
			/// </summary>
			public DialogResult ShowDialog( Form dialog ) { return DialogResult.Cancel; }

			public void DropDownControl( Control control )
			{
				// The cast assumes the editor shows a ListBox; any other control throws here.
				ListBox list = (ListBox)control;
				foreach( object item in list.Items )
					Shown.Add( item.ToString() );
				if( pick != null )
					list.SelectedIndex = Shown.IndexOf( pick );
			}
		}

		[Fact]
		public void PartEditorsListBodiesBoneSlotsBonesAndChildBodies()
		{
			TestWorld.Start( WorldSimulationTypes.Editor, EngineApp.ApplicationTypes.MapEditor );
			MapObjectType type = (MapObjectType)EntityTypes.Instance.GetByName( "EdOwner" );
			MapObjectTypeAttachedMesh mesh = (MapObjectTypeAttachedMesh)type.AttachedObjects[ 0 ];
			MapObjectTypeAttachedObject helper = type.AttachedObjects[ 1 ];

			PropertyGrid grid = new PropertyGrid( helper, "Body", "main" );
			Assert.Equal( "main", grid.Edit() );
			// The list starts with "(None)", followed by the body names of the type.
			Assert.Equal( new string[] { "(None)", "main", "wheel" }, grid.Shown );
			Assert.Equal( "main", helper.Body );

			grid = new PropertyGrid( helper, "BoneSlot", "hand" );
			Assert.Equal( "hand", grid.Edit() );
			Assert.Equal( new string[] { "(None)", "hand" }, grid.Shown );

			grid = new PropertyGrid( mesh.BoneSlots[ 0 ], "BoneName", "root" );
			Assert.Equal( "root", grid.Edit() );
			Assert.Equal( new string[] { "(None)", "root", "wrist" }, grid.Shown );

			grid = new PropertyGrid( type.AttachedObjects[ 2 ], "ChildBody", "(None)" );
			// Picking "(None)" yields an empty string, not the text shown in the list.
			Assert.Equal( "", grid.Edit() );
			Assert.Equal( new string[] { "(None)", "main", "wheel" }, grid.Shown );
		}

		[Fact]
		public void SkyTextureEditorAndConverterChangeTheTexture()
		{
			TestWorld.LoadMap( "EditorSky", "type = TestMap\nuin = 1\nentity\n{\n\ttype = SkyDome\n\tuin = 2\n" +
				"\tdiffuse2Map\n\t{\n\t\ttexture = Old.dds\n\t\tblending = Modulate\n\t}\n}\n",
				WorldSimulationTypes.Editor, EngineApp.ApplicationTypes.MapEditor );
			SkyDome.AdditionalMapItem old = SkyDome.Instance.Diffuse2Map;
			// No pick is given, because this editor opens the resource dialog through the delegate
			// below rather than a list.
			PropertyGrid grid = new PropertyGrid( new EntityCustomTypeDescriptor( SkyDome.Instance ), "Diffuse2Map", null );

			// The texture dialog of the editor picks a file; the editor returns a new item.
			ResourceUtils.EditValueDelegate = delegate( string resourceType, ref string name, object owner )
			{
				Assert.Equal( "Texture", resourceType );
				Assert.Equal( "Old.dds", name );
				name = "Clouds.dds";
				return true;
			};
			SkyDome.AdditionalMapItem item;
			// The delegate is static, so it is cleared in finally. This keeps it out of other
			// tests even when Edit throws.
			try
			{
				item = (SkyDome.AdditionalMapItem)grid.Edit();
			}
			finally
			{
				ResourceUtils.EditValueDelegate = null;
			}
			// The editor builds a new item that carries the picked texture and the old blending,
			// and it leaves the old item as it was.
			Assert.NotSame( old, item );
			Assert.Equal( "Clouds.dds", item.Texture );
			Assert.Equal( SkyDome.BlendingTypes.Modulate, item.Blending );
			Assert.Equal( "Old.dds", old.Texture );

			// A name typed into the row changes the item in place, with an undo step.
			Assert.Same( old, grid.PropertyDescriptor.Converter.ConvertFrom( grid, CultureInfo.InvariantCulture, "Stars.dds" ) );
			Assert.Equal( "Stars.dds", old.Texture );
			// The last recorded undo action holds the item and its texture from before the typed
			// change.
			UndoObjectsPropertyChangeAction action = (UndoObjectsPropertyChangeAction)UndoSystem.Instance.Actions[
				UndoSystem.Instance.Actions.Count - 1 ];
			Assert.Same( old, action.Items[ 0 ].Obj );
			Assert.Equal( "Old.dds", action.Items[ 0 ].OldValue );
		}

		[Fact]
		public void LayerEditorListsTreeAndKeepsValueWithoutPick()
		{
			TestWorld.LoadMap( "EditorLayers", "type = TestMap\nuin = 1\nrootEditorLayer\n{\n\tlayer\n\t{\n\t\tname = A\n" +
				"\t\tlayer\n\t\t{\n\t\t\tname = B\n\t\t}\n\t}\n}\nentity\n{\n\ttype = EdChild\n\tuin = 2\n\tname = box\n}\n",
				WorldSimulationTypes.Editor, EngineApp.ApplicationTypes.MapEditor );
			EntityCustomTypeDescriptor box = new EntityCustomTypeDescriptor( TestWorld.Find<MapObject>( "box" ) );

			// List items are indented two spaces per level below the root, so B, two levels down,
			// shows as four spaces followed by B.
			PropertyGrid grid = new PropertyGrid( box, "EditorLayer", "    B" );
			Assert.Same( Map.Instance.RootEditorLayer.Children[ 0 ].Children[ 0 ], grid.Edit() );
			Assert.Equal( new string[] { "Root Layer", "  A", "    B" }, grid.Shown );

			// Objects of different layers selected together: the grid gives no value; closing the
			// list without a pick must leave them where they are.
			Assert.Null( new PropertyGrid( box, "EditorLayer", null ).Edit( null ) );
		}
	}
}
