// Stand-in for the engine's property-grid helpers: editor attributes, the collection converter and the drop-down list.
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Engine.Utils
{
	/// <summary>
	/// The range the editor offers for a numeric property.
	/// </summary>
	public class EditorLimitsRangeAttribute : Attribute
	{
		public EditorLimitsRangeAttribute( float min, float max )
		{
		}
	}

	/// <summary>
	/// Marks a colour property whose alpha the editor does not offer.
	/// </summary>
	public class ColorValueNoAlphaChannelAttribute : Attribute
	{
	}

	/// <summary>
	/// Names the editor-side type that adds functionality for a class.
	/// </summary>
	public class ExtendedFunctionalityDescriptorAttribute : Attribute
	{
		public ExtendedFunctionalityDescriptorAttribute( string typeName )
		{
		}
	}

	/// <summary>
	/// Shows a collection property as its item count.
	/// </summary>
	public class CollectionTypeConverter : TypeConverter
	{
		public override object ConvertTo( ITypeDescriptorContext context, CultureInfo culture, object value,
			Type destinationType )
		{
			ICollection collection = value as ICollection;
			if( destinationType == typeof( string ) && collection != null )
				return string.Format( "Collection ({0})", collection.Count );
			return base.ConvertTo( context, culture, value, destinationType );
		}
	}

	/// <summary>
	/// The list that a UITypeEditor drops down; a click picks an item and closes it.
	/// </summary>
	public class ComboDropDownEditorControl : ListBox
	{
		IWindowsFormsEditorService service;

		/// <summary>
		/// Returns the item selected when the drop-down closes (the given one when nothing else was
		/// picked), or the given one when there is no editor service.
		/// </summary>
		public static object Show( IServiceProvider provider, object[] items, object selectedItem )
		{
			IWindowsFormsEditorService service = provider == null ? null :
				(IWindowsFormsEditorService)provider.GetService( typeof( IWindowsFormsEditorService ) );
			if( service == null )
				return selectedItem;

			using( ComboDropDownEditorControl control = new ComboDropDownEditorControl() )
			{
				control.service = service;
				control.Items.AddRange( items );
				control.SelectedItem = selectedItem;
				service.DropDownControl( control );
				return control.SelectedItem;
			}
		}

		protected override void OnClick( EventArgs e )
		{
			base.OnClick( e );
			service.CloseDropDown();
		}
	}
}
