// Stand-in for the engine's entity network layer, loop-back only: a connected client, and the
// message writer and reader (variable-length unsigned integers and UTF-8 strings over bytes).
using System;
using System.Collections.Generic;
using System.Text;

namespace Engine.EntitySystem
{
	/// <summary>
	/// A connected client (EntitySystemWorld.ConnectClient); on the receiving side, the sender.
	/// </summary>
	public sealed class RemoteEntityWorld
	{
		internal RemoteEntityWorld()
		{
		}
	}

	sealed class NetworkMessage
	{
		internal uint entityNetworkUIN;
		internal List<RemoteEntityWorld> remoteEntityWorlds;
		internal Type messageClassType;
		internal ushort messageIdentifier;
		internal SendDataWriter writer = new SendDataWriter();

		internal NetworkMessage( uint entityNetworkUIN, List<RemoteEntityWorld> remoteEntityWorlds, Type messageClassType,
			ushort messageIdentifier )
		{
			this.entityNetworkUIN = entityNetworkUIN;
			this.remoteEntityWorlds = remoteEntityWorlds;
			this.messageClassType = messageClassType;
			this.messageIdentifier = messageIdentifier;
		}
	}

	public sealed class SendDataWriter
	{
		List<byte> data = new List<byte>();

		internal SendDataWriter()
		{
		}

		public void WriteVariableUInt32( uint value )
		{
			while( value >= 0x80 )
			{
				data.Add( (byte)( value | 0x80 ) );
				value >>= 7;
			}
			data.Add( (byte)value );
		}

		public void Write( string value )
		{
			byte[] bytes = Encoding.UTF8.GetBytes( value );
			WriteVariableUInt32( (uint)bytes.Length );
			data.AddRange( bytes );
		}

		internal byte[] ToArray()
		{
			return data.ToArray();
		}
	}

	public sealed class ReceiveDataReader
	{
		byte[] data;
		int position;
		bool overflow;

		internal ReceiveDataReader( byte[] data )
		{
			this.data = data;
		}

		public int BitPosition
		{
			get { return position * 8; }
		}

		public int EndBitPosition
		{
			get { return data.Length * 8; }
		}

		/// <summary>
		/// Set when a read went past the end of the message.
		/// </summary>
		public bool Overflow
		{
			get { return overflow; }
		}

		/// <summary>
		/// Whether everything read so far was in the message.
		/// </summary>
		public bool Complete()
		{
			return !overflow;
		}

		public uint ReadVariableUInt32()
		{
			uint value = 0;
			for( int shift = 0; shift < 35; shift += 7 )
			{
				if( position >= data.Length )
				{
					overflow = true;
					return 0;
				}
				byte b = data[ position++ ];
				value |= (uint)( b & 0x7f ) << shift;
				if( b < 0x80 )
					break;
			}
			return value;
		}

		public string ReadString()
		{
			int length = (int)ReadVariableUInt32();
			if( overflow || position + length > data.Length )
			{
				overflow = true;
				return "";
			}
			string value = Encoding.UTF8.GetString( data, position, length );
			position += length;
			return value;
		}
	}
}
