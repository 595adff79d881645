// Stand-in for the engine's entity: type, name, UIN, parent and children, the lifecycle hooks,
// timers, relationships, deletion and network messages (see Entities for the order they run in).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Engine.Utils;

namespace Engine.EntitySystem
{
	public class Entity
	{
		/// <summary>
		/// Marks a field (or a property, which is skipped) of an entity class that receives the
		/// entity's type when the entity is created.
		/// </summary>
		[AttributeUsage( AttributeTargets.Field | AttributeTargets.Property )]
		public sealed class TypeFieldAttribute : Attribute
		{
		}

		/// <summary>
		/// Game time of one tick: every tick advances Entities.TickTime by this much.
		/// </summary>
		public const float TickDelta = 1.0f / 30.0f;

		internal EntityType type;
		internal string name = "";
		internal uint uin;
		internal Entity parent;
		internal List<Entity> children = new List<Entity>();
		internal List<Entity> relationships = new List<Entity>();
		internal bool postCreated;
		internal bool setDeleted;
		internal bool destroyed;
		internal int timer;
		internal TextBlock loadingTextBlock;
		bool editorSelectable = true;
		bool editorExcludedFromWorld;

		/// <summary>
		/// True while the entity's fields and OnLoad are read from a file.
		/// </summary>
		protected internal bool deserialization;

		static Entity networkMessageSender;
		static NetworkMessage networkMessage;

		/////////////////////////////////////////

		[Browsable( false )]
		public EntityType Type
		{
			get { return type; }
		}

		public string Name
		{
			get { return name; }
			set { name = value ?? ""; }
		}

		[Browsable( false )]
		public uint UIN
		{
			get { return uin; }
		}

		/// <summary>
		/// Same as the UIN: the loop-back network has one entity list.
		/// </summary>
		[Browsable( false )]
		public uint NetworkUIN
		{
			get { return uin; }
		}

		[Browsable( false )]
		public Entity Parent
		{
			get { return parent; }
		}

		[Browsable( false )]
		public IList<Entity> Children
		{
			get { return children.AsReadOnly(); }
		}

		[Browsable( false )]
		public bool IsPostCreated
		{
			get { return postCreated; }
		}

		[Browsable( false )]
		public bool IsSetDeleted
		{
			get { return setDeleted; }
		}

		/// <summary>
		/// Whether the entity is written when its parent is saved.
		/// </summary>
		[Browsable( false )]
		public bool AllowSave { get; set; } = true;

		[Browsable( false )]
		public virtual bool EditorSelectable
		{
			get { return editorSelectable; }
			set { editorSelectable = value; }
		}

		/// <summary>
		/// The block the entity is being loaded from; null after loading ends.
		/// </summary>
		[Browsable( false )]
		public TextBlock LoadingTextBlock
		{
			get { return loadingTextBlock; }
		}

		public override string ToString()
		{
			if( name != "" )
				return string.Format( "{0} ({1})", name, type.Name );
			return type.Name;
		}

		/////////////////////////////////////////
		// Lifecycle

		protected internal virtual void OnPreCreate()
		{
		}

		protected internal virtual void OnCreate()
		{
		}

		/// <summary>
		/// The base reads the [FieldSerialize] fields of the whole class chain.
		/// </summary>
		protected internal virtual bool OnLoad( TextBlock block )
		{
			return FieldSerializer.LoadFields( this, block );
		}

		/// <summary>
		/// The base writes the [FieldSerialize] fields of the whole class chain.
		/// </summary>
		protected internal virtual void OnSave( TextBlock block )
		{
			FieldSerializer.SaveFields( this, block );
		}

		protected internal virtual void OnPostCreate( bool loaded )
		{
		}

		protected internal virtual void OnPostCreate2( bool loaded )
		{
		}

		/// <summary>
		/// Ends the creation of an entity made by Entities.Create.
		/// </summary>
		public void PostCreate()
		{
			OnPostCreate( false );
			postCreated = true;
			OnPostCreate2( false );
		}

		protected internal virtual void OnTick()
		{
		}

		/// <summary>
		/// Called on ticks instead of OnTick when the world is ClientOnly.
		/// </summary>
		protected internal virtual void Client_OnTick()
		{
		}

		/// <summary>
		/// Returns false to keep the entity alive on SetShouldDelete.
		/// </summary>
		protected internal virtual bool OnShouldDelete()
		{
			return true;
		}

		protected internal virtual void OnRelatedEntityDelete( Entity entity )
		{
		}

		protected internal virtual void OnDestroy()
		{
		}

		protected internal virtual void OnPreloadResources()
		{
		}

		/// <summary>
		/// Preloads the type's and the entity's resources, then those of the children.
		/// </summary>
		public void PreloadResources()
		{
			type.PreloadResources();
			OnPreloadResources();
			foreach( Entity child in children.ToArray() )
				child.PreloadResources();
		}

		/////////////////////////////////////////
		// Timers

		/// <summary>
		/// Subscribes to ticks: OnTick (Client_OnTick on a client) runs on every tick. Calls are
		/// counted: the entity ticks until each AddTimer has had its RemoveTimer.
		/// </summary>
		public void AddTimer()
		{
			if( timer++ == 0 )
				Entities.Instance.timers.Add( this );
		}

		public void RemoveTimer()
		{
			if( timer != 0 && --timer == 0 )
				Entities.Instance.timers.Remove( this );
		}

		/////////////////////////////////////////
		// Relationships and deletion

		/// <summary>
		/// Links two entities both ways: when one is destroyed, the other gets OnRelatedEntityDelete.
		/// </summary>
		public void AddRelationship( Entity entity )
		{
			if( !relationships.Contains( entity ) )
				relationships.Add( entity );
			if( !entity.relationships.Contains( this ) )
				entity.relationships.Add( this );
		}

		public void RemoveRelationship( Entity entity )
		{
			relationships.Remove( entity );
			entity.relationships.Remove( this );
		}

		/// <summary>
		/// Asks OnShouldDelete, and sets the entity deleted when it agrees.
		/// </summary>
		public void SetShouldDelete()
		{
			if( setDeleted )
				return;
			if( OnShouldDelete() )
				SetDeleted();
		}

		/// <summary>
		/// Marks the entity and its children deleted; they are destroyed at the end of the tick
		/// (Entities.DeleteEntitiesQueuedForDeletion).
		/// </summary>
		public void SetDeleted()
		{
			if( setDeleted )
				return;
			setDeleted = true;
			Entities.Instance.deletionQueue.Add( this );
			foreach( Entity child in children.ToArray() )
				child.SetDeleted();
		}

		/////////////////////////////////////////
		// Editor

		public bool IsEditorExcludedFromWorld()
		{
			return editorExcludedFromWorld;
		}

		/// <summary>
		/// The editor takes a deleted entity out of the world this way while it can be restored.
		/// </summary>
		[EditorBrowsable( EditorBrowsableState.Never )]
		public void _SetEditorExcludedFromWorld( bool value )
		{
			editorExcludedFromWorld = value;
		}

		protected virtual string OnGetEditorShowInformation()
		{
			return null;
		}

		[EditorBrowsable( EditorBrowsableState.Never )]
		public string _GetEditorShowInformation()
		{
			return OnGetEditorShowInformation();
		}

		/////////////////////////////////////////
		// Network

		/// <summary>
		/// Called for every entity when a client connects (EntitySystemWorld.ConnectClient).
		/// </summary>
		protected internal virtual void Server_OnClientConnectedBeforePostCreate( RemoteEntityWorld remoteEntityWorld )
		{
		}

		/// <summary>
		/// Starts a message to the [NetworkReceive] method of messageClassType with this
		/// identifier; EndNetworkMessage queues it. Queued messages are delivered at the next tick
		/// to the entity with this NetworkUIN (loop-back: on this machine).
		/// </summary>
		protected SendDataWriter BeginNetworkMessage( IList<RemoteEntityWorld> remoteEntityWorlds, Type messageClassType,
			ushort messageIdentifier )
		{
			networkMessageSender = this;
			networkMessage = new NetworkMessage( uin, new List<RemoteEntityWorld>( remoteEntityWorlds ), messageClassType,
				messageIdentifier );
			return networkMessage.writer;
		}

		protected SendDataWriter BeginNetworkMessage( RemoteEntityWorld remoteEntityWorld, Type messageClassType,
			ushort messageIdentifier )
		{
			return BeginNetworkMessage( new RemoteEntityWorld[] { remoteEntityWorld }, messageClassType, messageIdentifier );
		}

		protected void EndNetworkMessage()
		{
			if( networkMessageSender != this )
				Log.Fatal( "Entity: EndNetworkMessage: no message started by this entity." );
			EntitySystemWorld.Instance.networkMessages.Add( networkMessage );
			networkMessageSender = null;
			networkMessage = null;
		}
	}
}
