/*
 * Property grid converter for attached objects. Converting one to a string returns its ToString
 * text, such as "Mesh: (not initialized)"; everything else, including property expansion, is left
 * to ExpandableObjectConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Engine.MapSystem
{
	[EditorBrowsable( EditorBrowsableState.Never )]
	public class MapObjectTypeAttachedObjectConverter : ExpandableObjectConverter
	{
		public MapObjectTypeAttachedObjectConverter()
		{
		}

		public override object ConvertTo( ITypeDescriptorContext context,
			CultureInfo culture, object value, Type destType )
		{
			if( destType == typeof( string ) && value is MapObjectTypeAttachedObject )
				return ( (MapObjectTypeAttachedObject)value ).ToString();

			return base.ConvertTo( context, culture, value, destType );
		}

	}
}
