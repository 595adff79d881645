// Stand-in for the engine's entity system attributes and enums: field serialization, logic system
// visibility, type creation, network receive methods, serialization modes and world kinds.
using System;

namespace Engine.EntitySystem
{
	[Flags]
	public enum FieldSerializeSerializationTypes
	{
		Map = 1,
		World = 2,
	}

	/// <summary>
	/// Marks a field of an entity, an entity type or a class held by one as saved and loaded under
	/// the given name. A field with only the World flag is skipped in SerializationModes.Map.
	/// </summary>
	[AttributeUsage( AttributeTargets.Field )]
	public sealed class FieldSerializeAttribute : Attribute
	{
		string propertyName;
		FieldSerializeSerializationTypes supportedSerializationTypes;

		public FieldSerializeAttribute( string propertyName )
			: this( propertyName, FieldSerializeSerializationTypes.Map | FieldSerializeSerializationTypes.World )
		{
		}

		public FieldSerializeAttribute( string propertyName, FieldSerializeSerializationTypes supportedSerializationTypes )
		{
			this.propertyName = propertyName;
			this.supportedSerializationTypes = supportedSerializationTypes;
		}

		public string PropertyName
		{
			get { return propertyName; }
		}

		public FieldSerializeSerializationTypes SupportedSerializationTypes
		{
			get { return supportedSerializationTypes; }
		}
	}

	[AttributeUsage( AttributeTargets.All )]
	public sealed class LogicSystemBrowsableAttribute : Attribute
	{
		bool browsable;

		public LogicSystemBrowsableAttribute( bool browsable )
		{
			this.browsable = browsable;
		}

		public bool Browsable
		{
			get { return browsable; }
		}
	}

	/// <summary>
	/// Tells the editor whether new types may be made from this type class.
	/// </summary>
	[AttributeUsage( AttributeTargets.Class )]
	public sealed class AllowToCreateTypeBasedOnThisClassAttribute : Attribute
	{
		bool allow;

		public AllowToCreateTypeBasedOnThisClassAttribute( bool allow )
		{
			this.allow = allow;
		}

		public bool Allow
		{
			get { return allow; }
		}
	}

	public enum NetworkDirections
	{
		ToClient,
		ToServer,
	}

	/// <summary>
	/// Marks a method ( RemoteEntityWorld sender, ReceiveDataReader reader ) that receives the
	/// messages with this identifier, sent by BeginNetworkMessage with the declaring class.
	/// </summary>
	[AttributeUsage( AttributeTargets.Method )]
	public sealed class NetworkReceiveAttribute : Attribute
	{
		NetworkDirections direction;
		ushort messageIdentifier;

		public NetworkReceiveAttribute( NetworkDirections direction, ushort messageIdentifier )
		{
			this.direction = direction;
			this.messageIdentifier = messageIdentifier;
		}

		public NetworkDirections Direction
		{
			get { return direction; }
		}

		public ushort MessageIdentifier
		{
			get { return messageIdentifier; }
		}
	}

	public enum SerializationModes
	{
		Map,
		World,
		Maximal,
		Export,
	}

	public enum WorldSimulationTypes
	{
		Single,
		ClientOnly,
		ServerAndClient,
		DedicatedServer,
		Editor,
	}

	public enum EntityNetworkTypes
	{
		NotSynchronized,
		SinglePlayer,
		Server,
		Synchronized,
	}
}
