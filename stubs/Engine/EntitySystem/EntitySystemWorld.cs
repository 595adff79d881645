// Stand-in for the engine's entity system world: its settings (simulation type, serialization
// mode), the root World entity, the host's tick, and the loop-back network (messages queued by
// entities are delivered on this machine at the next tick).
using System;
using System.Collections.Generic;
using System.Reflection;
using Engine.Utils;

namespace Engine.EntitySystem
{
	public sealed class EntitySystemWorld
	{
		static EntitySystemWorld instance;

		WorldSimulationTypes worldSimulationType;
		List<RemoteEntityWorld> remoteEntityWorlds = new List<RemoteEntityWorld>();
		internal List<NetworkMessage> networkMessages = new List<NetworkMessage>();

		/////////////////////////////////////////

		EntitySystemWorld( WorldSimulationTypes worldSimulationType )
		{
			this.worldSimulationType = worldSimulationType;
			Simulation = worldSimulationType != WorldSimulationTypes.Editor;
			SerializationMode = SerializationModes.Map;
		}

		/// <summary>
		/// Starts the entity system: the data folder (Engine.FileSystem.VirtualFileSystem.Init) must
		/// be set. Reads the entity types of every .type file in it and creates the World entity.
		/// A running entity system is shut down first.
		/// </summary>
		public static void Init( WorldSimulationTypes worldSimulationType )
		{
			Shutdown();
			instance = new EntitySystemWorld( worldSimulationType );
			new EntityTypes();
			new Entities();
			instance.WorldCreate();
		}

		/// <summary>
		/// Destroys the World (and so every entity) and ends the entity system.
		/// </summary>
		public static void Shutdown()
		{
			if( instance == null )
				return;
			instance.WorldDestroy();
			Entities.Shutdown();
			EntityTypes.Shutdown();
			instance = null;
		}

		public static EntitySystemWorld Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Creates the World entity (when there is none).
		/// </summary>
		public void WorldCreate()
		{
			if( World.Instance != null )
				return;
			Entities.Instance.Create( "World", null ).PostCreate();
		}

		/// <summary>
		/// Destroys the World entity with every entity in it, and drops the queued messages.
		/// </summary>
		public void WorldDestroy()
		{
			if( World.Instance == null )
				return;
			World.Instance.SetDeleted();
			Entities.Instance.DeleteEntitiesQueuedForDeletion();
			networkMessages.Clear();
		}

		/////////////////////////////////////////

		public WorldSimulationTypes WorldSimulationType
		{
			get { return worldSimulationType; }
		}

		public bool IsEditor()
		{
			return worldSimulationType == WorldSimulationTypes.Editor;
		}

		public bool IsServer()
		{
			return worldSimulationType == WorldSimulationTypes.ServerAndClient ||
				worldSimulationType == WorldSimulationTypes.DedicatedServer;
		}

		public bool IsClientOnly()
		{
			return worldSimulationType == WorldSimulationTypes.ClientOnly;
		}

		public bool IsDedicatedServer()
		{
			return worldSimulationType == WorldSimulationTypes.DedicatedServer;
		}

		/// <summary>
		/// What is being saved or loaded; the host sets it (Map by default).
		/// </summary>
		public SerializationModes SerializationMode { get; set; }

		/// <summary>
		/// Whether ticks run the entities (false in the editor by default).
		/// </summary>
		public bool Simulation { get; set; }

		public bool SystemPauseOfSimulation { get; set; }

		/// <summary>
		/// Ticks per second of game time.
		/// </summary>
		public float GameFPS
		{
			get { return 1.0f / Entity.TickDelta; }
		}

		/// <summary>
		/// The compiled logic-system script assembly of the map, when one is loaded.
		/// </summary>
		public Assembly _LogicSystemScriptsAssembly { get; set; }

		/////////////////////////////////////////

		/// <summary>
		/// One tick: delivers the queued network messages; when Simulation is on and not paused,
		/// advances Entities.TickTime by Entity.TickDelta and runs OnTick (Client_OnTick when
		/// ClientOnly) of every entity that called AddTimer; then destroys the entities set deleted.
		/// </summary>
		public void Tick()
		{
			DeliverNetworkMessages();
			if( Simulation && !SystemPauseOfSimulation )
			{
				Entities.Instance.AdvanceTickTime();
				Entities.Instance.TickEntities( IsClientOnly() );
			}
			Entities.Instance.DeleteEntitiesQueuedForDeletion();
		}

		/////////////////////////////////////////
		// Network

		public IList<RemoteEntityWorld> RemoteEntityWorlds
		{
			get { return remoteEntityWorlds.AsReadOnly(); }
		}

		/// <summary>
		/// Connects a loop-back client: adds it to RemoteEntityWorlds and calls
		/// Server_OnClientConnectedBeforePostCreate of every entity with it.
		/// </summary>
		public RemoteEntityWorld ConnectClient()
		{
			RemoteEntityWorld remoteEntityWorld = new RemoteEntityWorld();
			remoteEntityWorlds.Add( remoteEntityWorld );
			foreach( Entity entity in new List<Entity>( Entities.Instance.EntitiesCollection ) )
			{
				if( !entity.destroyed )
					entity.Server_OnClientConnectedBeforePostCreate( remoteEntityWorld );
			}
			return remoteEntityWorld;
		}

		void DeliverNetworkMessages()
		{
			NetworkMessage[] messages = networkMessages.ToArray();
			networkMessages.Clear();
			NetworkDirections direction = IsClientOnly() ? NetworkDirections.ToServer : NetworkDirections.ToClient;

			foreach( NetworkMessage message in messages )
			{
				MethodInfo method = null;
				foreach( MethodInfo m in message.messageClassType.GetMethods( BindingFlags.Instance | BindingFlags.Public |
					BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) )
				{
					NetworkReceiveAttribute attribute = (NetworkReceiveAttribute)Attribute.GetCustomAttribute( m,
						typeof( NetworkReceiveAttribute ) );
					if( attribute != null && attribute.Direction == direction &&
						attribute.MessageIdentifier == message.messageIdentifier )
						method = m;
				}
				if( method == null )
					Log.Fatal( "EntitySystemWorld: no NetworkReceive method for message {0} of {1}.",
						message.messageIdentifier, message.messageClassType.Name );

				foreach( RemoteEntityWorld remoteEntityWorld in message.remoteEntityWorlds )
				{
					Entity entity = Entities.Instance.GetByNetworkUIN( message.entityNetworkUIN );
					if( entity == null || entity.destroyed )
						continue;
					ReceiveDataReader reader = new ReceiveDataReader( message.writer.ToArray() );
					try
					{
						method.Invoke( entity, new object[] { remoteEntityWorld, reader } );
					}
					catch( TargetInvocationException e )
					{
						System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture( e.InnerException ).Throw();
					}
				}
			}
		}
	}

	/////////////////////////////////////////////

	/// <summary>
	/// The root entity: the parent of the map.
	/// </summary>
	public class World : Entity
	{
		static World instance;
		Random random = new Random();

		public World()
		{
			instance = this;
		}

		public static World Instance
		{
			get { return instance; }
		}

		public Random Random
		{
			get { return random; }
		}

		protected internal override void OnDestroy()
		{
			base.OnDestroy();
			if( instance == this )
				instance = null;
		}
	}

	public class WorldType : EntityType
	{
	}
}
