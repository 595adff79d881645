// Stand-in for the engine's field serialization: reads and writes the [FieldSerialize] fields of an
// object (and of its base classes) as text-block attributes and child blocks.
//
//   string, bool, numbers, enums,
//   math types (static Parse and ToString)  ->  name = value
//   entity reference                        ->  name = UIN (found again by
//                                               Entities.GetLoadingEntityBySerializedUIN)
//   entity type reference                   ->  name = type name
//   List<T>                                 ->  name { item { value = ... } ... } (a class item
//                                               holds its own fields in the item block)
//   other class                             ->  name { ...its [FieldSerialize] fields... }
// Saving skips null values and values equal to the field's [DefaultValue].
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Engine.Utils;

namespace Engine.EntitySystem
{
	static class FieldSerializer
	{
		internal const BindingFlags DeclaredFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
			BindingFlags.DeclaredOnly;

		static IEnumerable<KeyValuePair<FieldInfo, FieldSerializeAttribute>> GetFields( Type type )
		{
			bool mapMode = EntitySystemWorld.Instance.SerializationMode == SerializationModes.Map;
			for( Type c = type; c != null && c != typeof( object ); c = c.BaseType )
			{
				foreach( FieldInfo field in c.GetFields( DeclaredFields ) )
				{
					FieldSerializeAttribute attribute = (FieldSerializeAttribute)Attribute.GetCustomAttribute( field,
						typeof( FieldSerializeAttribute ) );
					if( attribute == null )
						continue;
					if( mapMode && ( attribute.SupportedSerializationTypes & FieldSerializeSerializationTypes.Map ) == 0 )
						continue;
					yield return new KeyValuePair<FieldInfo, FieldSerializeAttribute>( field, attribute );
				}
			}
		}

		public static bool LoadFields( object obj, TextBlock block )
		{
			foreach( KeyValuePair<FieldInfo, FieldSerializeAttribute> pair in GetFields( obj.GetType() ) )
			{
				FieldInfo field = pair.Key;
				string name = pair.Value.PropertyName;
				try
				{
					if( IsValueType( field.FieldType ) )
					{
						if( block.IsAttributeExist( name ) )
							field.SetValue( obj, ParseValue( field.FieldType, block.GetAttribute( name ) ) );
						continue;
					}

					TextBlock child = block.FindChild( name );
					if( child == null )
						continue;
					object value = field.GetValue( obj );
					if( value == null )
						value = Activator.CreateInstance( field.FieldType, true );
					if( value is IList )
						LoadList( (IList)value, field.FieldType.GetGenericArguments()[ 0 ], child );
					else
						LoadFields( value, child );
					field.SetValue( obj, value );
				}
				catch( Exception e )
				{
					if( e is Log.FatalException )
						throw;
					Log.Error( "FieldSerialize: \"{0}\" of {1}: {2}", name, obj.GetType().Name, e.Message );
					return false;
				}
			}
			return true;
		}

		static void LoadList( IList list, Type itemType, TextBlock block )
		{
			list.Clear();
			foreach( TextBlock itemBlock in block.Children )
			{
				object item;
				if( IsValueType( itemType ) )
					item = ParseValue( itemType, itemBlock.GetAttribute( "value" ) );
				else
				{
					item = Activator.CreateInstance( itemType, true );
					LoadFields( item, itemBlock );
				}
				if( item != null )
					list.Add( item );
			}
		}

		public static void SaveFields( object obj, TextBlock block )
		{
			foreach( KeyValuePair<FieldInfo, FieldSerializeAttribute> pair in GetFields( obj.GetType() ) )
			{
				FieldInfo field = pair.Key;
				string name = pair.Value.PropertyName;
				object value = field.GetValue( obj );
				if( value == null || IsDefaultValue( field, value ) )
					continue;

				if( IsValueType( field.FieldType ) )
					block.SetAttribute( name, ValueToString( value ) );
				else if( value is IList )
				{
					TextBlock child = block.AddChild( name );
					foreach( object item in (IList)value )
					{
						if( item == null )
							continue;
						TextBlock itemBlock = child.AddChild( "item" );
						if( IsValueType( item.GetType() ) )
							itemBlock.SetAttribute( "value", ValueToString( item ) );
						else
							SaveFields( item, itemBlock );
					}
				}
				else
					SaveFields( value, block.AddChild( name ) );
			}
		}

		/////////////////////////////////////////

		// Types written as one attribute.
		static bool IsValueType( Type type )
		{
			return type == typeof( string ) || type.IsPrimitive || type.IsEnum || typeof( Entity ).IsAssignableFrom( type ) ||
				typeof( EntityType ).IsAssignableFrom( type ) || GetParseMethod( type ) != null;
		}

		static MethodInfo GetParseMethod( Type type )
		{
			return type.GetMethod( "Parse", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof( string ) }, null );
		}

		static object ParseValue( Type type, string text )
		{
			if( type == typeof( string ) )
				return text;
			if( type.IsEnum )
				return Enum.Parse( type, text );
			if( type.IsPrimitive )
				return Convert.ChangeType( text, type, CultureInfo.InvariantCulture );
			if( typeof( Entity ).IsAssignableFrom( type ) )
				return Entities.Instance.GetLoadingEntityBySerializedUIN( uint.Parse( text ) );
			if( typeof( EntityType ).IsAssignableFrom( type ) )
			{
				EntityType entityType = EntityTypes.Instance.GetByName( text );
				if( entityType == null && text != "" )
					Log.Error( "FieldSerialize: entity type \"{0}\" is not defined.", text );
				return entityType;
			}
			return GetParseMethod( type ).Invoke( null, new object[] { text } );
		}

		static string ValueToString( object value )
		{
			if( value is Entity )
				return ( (Entity)value ).UIN.ToString();
			if( value is EntityType )
				return ( (EntityType)value ).Name;
			if( value is float )
				return ( (float)value ).ToString( "R", CultureInfo.InvariantCulture );
			if( value is double )
				return ( (double)value ).ToString( "R", CultureInfo.InvariantCulture );
			if( value is IFormattable )
				return ( (IFormattable)value ).ToString( null, CultureInfo.InvariantCulture );
			return value.ToString();
		}

		static bool IsDefaultValue( FieldInfo field, object value )
		{
			DefaultValueAttribute attribute = (DefaultValueAttribute)Attribute.GetCustomAttribute( field,
				typeof( DefaultValueAttribute ) );
			if( attribute == null || attribute.Value == null )
				return false;
			object defaultValue = attribute.Value;
			if( defaultValue.GetType() != field.FieldType && defaultValue is IConvertible && field.FieldType.IsPrimitive )
				defaultValue = Convert.ChangeType( defaultValue, field.FieldType, CultureInfo.InvariantCulture );
			return value.Equals( defaultValue );
		}
	}
}
