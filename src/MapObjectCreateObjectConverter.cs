/*
 * Lets a property grid show a create-object entry as its ToString text, such as "Mesh: name",
 * while the base expandable converter still lists the entry's properties for editing.
 */
#region Using Directives

using System;
using System.ComponentModel;

using Engine;

#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents a type converter for the MapObjectCreateObject.
	/// </summary>
	[EditorBrowsable( EditorBrowsableState.Never )]
	public class MapObjectCreateObjectConverter : ExpandableObjectConverter
	{
		public override object ConvertTo( ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType )
		{
			if( destType == typeof( string ) && value is MapObjectCreateObject )
			{
				MapObjectCreateObject obj = (MapObjectCreateObject)value;
				return obj.ToString();
			}
			return base.ConvertTo( context, culture, value, destType );
		}
	}
}
