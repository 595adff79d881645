#region Using Derectives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using Engine;
using Engine.EntitySystem;

#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Defines a type editor for <see cref="Map.EditorLayer"/>.
	/// </summary>
	[EditorBrowsable( EditorBrowsableState.Never )]
	public class EditorLayerEditor : UITypeEditor
	{
		public EditorLayerEditor()
		{
		}

		/// <summary>
		/// Gets the editor style used by the <see cref="EditValue"/> method. 
		/// Returns <see cref="UITypeEditorEditStyle.DropDown"/>.
		/// </summary>
		/// <param name="context">
		/// An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that 
		/// can be used to gain additional context information.
		/// </param>
		/// <returns>
		/// A <see cref="T:System.Drawing.Design.UITypeEditorEditStyle"/> value that 
		/// indicates the style of editor used by <see cref="EditorLayerEditor"/>.
		/// </returns>
		public override UITypeEditorEditStyle GetEditStyle( ITypeDescriptorContext context )
		{
			return UITypeEditorEditStyle.DropDown;
		}

		/// <summary>
		/// Adds layers depth-first, each parent before its children, so the drop-down reads as a
		/// tree.
		/// </summary>
		void GetLayerList( Map.EditorLayer layer, List<Map.EditorLayer> list )
		{
			list.Add( layer );

			foreach( Map.EditorLayer childLayer in layer.Children )
				GetLayerList( childLayer, list );
		}

		class LayerObject
		{
			public Map.EditorLayer layer;

			/// <summary>
			/// Indents by two spaces per ancestor. For example, a layer two levels below the root
			/// is shown as "    Name".
			/// </summary>
			public override string ToString()
			{
				string result = "";
				for( Map.EditorLayer l = layer.Parent; l != null; l = l.Parent )
					result += "  ";

				result += layer.Name;

				return result;
			}
		}

		/// <summary>
		/// Edits the given value, using the UI editor defined.
		/// </summary>
		/// <param name="context">
		/// An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that 
		/// can be used to gain additional context information.
		/// </param>
		/// <param name="provider">
		/// An <see cref="IServiceProvider"/> to query for services.
		/// </param>
		/// <param name="value">
		/// The current value of the object to edit.
		/// </param>
		/// <returns>
		/// The new value of the object. If the value of the object hasn't changed, this 
		/// should return the same object it was passed.
		/// </returns>
		public override object EditValue( ITypeDescriptorContext context, IServiceProvider provider, object value )
		{
			Map.EditorLayer currentLayer = (Map.EditorLayer)value;

			List<Map.EditorLayer> layerList = new List<Map.EditorLayer>();
			GetLayerList( Map.Instance.RootEditorLayer, layerList );

			List<object> list = new List<object>();
			object selectedItem = null;

			foreach( Map.EditorLayer layer in layerList )
			{
				LayerObject obj = new LayerObject();
				obj.layer = layer;
				list.Add( obj );

				// Layers are compared by reference; if none matches, the drop-down opens with
				// nothing selected.
				if( layer == currentLayer )
					selectedItem = obj;
			}

			object result = Utils.ComboDropDownEditorControl.Show( provider,
				list.ToArray(), selectedItem );
			// Closed without a pick: the value stays as it was.
			if( result == null )
				return value;
			return ( (LayerObject)result ).layer;
		}
	}
}
