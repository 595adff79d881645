// Stand-in for the engine's text block: a named tree of blocks with string attributes, and its text format.
//
// Format (DumpToString writes it, Parse reads it; the root block has no name line and no braces):
//   key = value
//   childName childData
//   {
//   	key = value
//   }
// A name, data or value is written bare unless it is empty, has outer spaces (a name: any space) or
// holds one of `" \ { } =`, `//` or a line break; then it is written in double quotes with \" \\ \n \r \t escapes.
// A bare value or data runs to the end of its line. Lines starting with `//` are comments.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace Engine.Utils
{
	public class TextBlock
	{
		TextBlock parent;
		string name;
		string data;
		List<TextBlock> children = new List<TextBlock>();
		List<Attribute> attributes = new List<Attribute>();

		public sealed class Attribute
		{
			internal string name;
			internal string value;

			public string Name
			{
				get { return name; }
			}

			public string Value
			{
				get { return value; }
			}
		}

		public TextBlock()
		{
			name = "";
			data = "";
		}

		public TextBlock Parent
		{
			get { return parent; }
		}

		public string Name
		{
			get { return name; }
		}

		public string Data
		{
			get { return data; }
		}

		public IList<TextBlock> Children
		{
			get { return children.AsReadOnly(); }
		}

		public IList<Attribute> Attributes
		{
			get { return attributes.AsReadOnly(); }
		}

		public TextBlock AddChild( string name, string data )
		{
			TextBlock child = new TextBlock();
			child.parent = this;
			child.name = name;
			child.data = data ?? "";
			children.Add( child );
			return child;
		}

		public TextBlock AddChild( string name )
		{
			return AddChild( name, "" );
		}

		public TextBlock FindChild( string name )
		{
			foreach( TextBlock child in children )
				if( child.name == name )
					return child;
			return null;
		}

		Attribute FindAttribute( string name )
		{
			foreach( Attribute attribute in attributes )
				if( attribute.name == name )
					return attribute;
			return null;
		}

		public bool IsAttributeExist( string name )
		{
			return FindAttribute( name ) != null;
		}

		public string GetAttribute( string name, string defaultValue )
		{
			Attribute attribute = FindAttribute( name );
			return attribute != null ? attribute.value : defaultValue;
		}

		public string GetAttribute( string name )
		{
			return GetAttribute( name, "" );
		}

		public void SetAttribute( string name, string value )
		{
			Attribute attribute = FindAttribute( name );
			if( attribute == null )
			{
				attribute = new Attribute();
				attribute.name = name;
				attributes.Add( attribute );
			}
			attribute.value = value ?? "";
		}

		/////////////////////////////////////////
		// Writing

		// A name is bare only without any white space; a value may hold inner spaces and tabs.
		static string Quote( string text, bool name )
		{
			bool plain = text.Length != 0 && text.Trim() == text && text.IndexOfAny( "\"\\{}=\r\n".ToCharArray() ) == -1 &&
				!text.Contains( "//" ) && ( !name || text.IndexOfAny( " \t".ToCharArray() ) == -1 );
			if( plain )
				return text;
			StringBuilder builder = new StringBuilder( "\"" );
			foreach( char c in text )
			{
				switch( c )
				{
				case '"': builder.Append( "\\\"" ); break;
				case '\\': builder.Append( "\\\\" ); break;
				case '\n': builder.Append( "\\n" ); break;
				case '\r': builder.Append( "\\r" ); break;
				case '\t': builder.Append( "\\t" ); break;
				default: builder.Append( c ); break;
				}
			}
			return builder.Append( '"' ).ToString();
		}

		void Dump( StringBuilder builder, string indent )
		{
			foreach( Attribute attribute in attributes )
			{
				builder.Append( indent ).Append( Quote( attribute.name, true ) ).Append( " = " );
				builder.Append( Quote( attribute.value, false ) ).Append( "\n" );
			}
			foreach( TextBlock child in children )
			{
				builder.Append( indent ).Append( Quote( child.name, true ) );
				if( child.data != "" )
					builder.Append( ' ' ).Append( Quote( child.data, false ) );
				builder.Append( "\n" ).Append( indent ).Append( "{\n" );
				child.Dump( builder, indent + "\t" );
				builder.Append( indent ).Append( "}\n" );
			}
		}

		public string DumpToString()
		{
			StringBuilder builder = new StringBuilder();
			Dump( builder, "" );
			return builder.ToString();
		}

		/////////////////////////////////////////
		// Reading

		class Reader
		{
			string text;
			int pos;
			int line = 1;

			public Reader( string text )
			{
				this.text = text;
			}

			public Exception Error( string message )
			{
				return new FormatException( string.Format( "Line {0}: {1}", line, message ) );
			}

			bool AtEnd
			{
				get { return pos >= text.Length; }
			}

			char Current
			{
				get { return text[ pos ]; }
			}

			void Next()
			{
				if( text[ pos ] == '\n' )
					line++;
				pos++;
			}

			// Skips spaces and, when lines is set, line breaks and comment lines.
			void SkipSpaces( bool lines )
			{
				while( !AtEnd )
				{
					if( Current == ' ' || Current == '\t' || ( lines && ( Current == '\r' || Current == '\n' ) ) )
						Next();
					else if( lines && string.CompareOrdinal( text, pos, "//", 0, 2 ) == 0 )
					{
						while( !AtEnd && Current != '\n' )
							Next();
					}
					else
						break;
				}
			}

			string ReadQuoted()
			{
				StringBuilder builder = new StringBuilder();
				Next();
				while( true )
				{
					if( AtEnd )
						throw Error( "Unterminated quoted string." );
					char c = Current;
					Next();
					if( c == '"' )
						return builder.ToString();
					if( c == '\\' )
					{
						if( AtEnd )
							throw Error( "Unterminated quoted string." );
						c = Current;
						Next();
						if( c == 'n' )
							c = '\n';
						else if( c == 'r' )
							c = '\r';
						else if( c == 't' )
							c = '\t';
					}
					builder.Append( c );
				}
			}

			// A quoted string, or the rest of the line trimmed.
			string ReadValue()
			{
				SkipSpaces( false );
				if( !AtEnd && Current == '"' )
				{
					string value = ReadQuoted();
					SkipSpaces( false );
					if( !AtEnd && Current != '\r' && Current != '\n' )
						throw Error( "Unexpected text after a quoted string." );
					return value;
				}
				int start = pos;
				while( !AtEnd && Current != '\n' )
					Next();
				return text.Substring( start, pos - start ).Trim();
			}

			string ReadName()
			{
				if( Current == '"' )
					return ReadQuoted();
				int start = pos;
				while( !AtEnd && " \t\r\n={}\"".IndexOf( Current ) == -1 )
					Next();
				if( pos == start )
					throw Error( string.Format( "Unexpected '{0}'.", Current ) );
				return text.Substring( start, pos - start );
			}

			public void ReadBody( TextBlock block, bool root )
			{
				while( true )
				{
					SkipSpaces( true );
					if( AtEnd )
					{
						if( !root )
							throw Error( "Missing '}'." );
						return;
					}
					if( Current == '}' )
					{
						if( root )
							throw Error( "Unexpected '}'." );
						Next();
						return;
					}
					string name = ReadName();
					SkipSpaces( false );
					if( !AtEnd && Current == '=' )
					{
						Next();
						block.SetAttribute( name, ReadValue() );
						continue;
					}
					TextBlock child = block.AddChild( name, ReadValue() );
					SkipSpaces( true );
					if( AtEnd || Current != '{' )
						throw Error( string.Format( "Expected '{{' after block \"{0}\".", name ) );
					Next();
					ReadBody( child, false );
				}
			}
		}

		public static TextBlock Parse( string str, out string errorString )
		{
			TextBlock block = new TextBlock();
			try
			{
				new Reader( str ).ReadBody( block, true );
			}
			catch( FormatException e )
			{
				errorString = e.Message;
				return null;
			}
			errorString = "";
			return block;
		}
	}
}
