// Stand-in for the engine's entity list: creates entities, loads and saves trees of them as text
// blocks, keeps the tick subscribers and destroys the entities set deleted.
//
// An entity block (a map file's root block is the map's):
//   type = Fog            (the entity type's name)
//   uin = 12              (the UIN at save time; references to the entity are written as it)
//   name = ...            (when not empty)
//   relationships = 3 4   (the UINs of the related entities, when there are any)
//   ...the [FieldSerialize] fields and what OnSave writes...
//   entity                (one block per child entity, same layout)
//   {
//   	...
//   }
// Create: constructor, [TypeField] fields set, OnPreCreate, OnCreate; PostCreate then runs
// OnPostCreate( false ), IsPostCreated becomes true, OnPostCreate2( false ).
// Load: every entity of the tree is created (parents first), then each one's OnLoad runs (parents
// first; "deserialization" is true meanwhile; the base OnLoad reads the fields, and entity
// references are found by their saved UIN among the created ones), then OnPostCreate( true ) runs
// children before their parent, then OnPostCreate2( true ) in the same order.
// Destroy (DeleteEntitiesQueuedForDeletion): children first, then the related entities get
// OnRelatedEntityDelete, then OnDestroy.
using System;
using System.Collections.Generic;
using Engine.Utils;

namespace Engine.EntitySystem
{
	public sealed class Entities
	{
		static Entities instance;

		List<Entity> entities = new List<Entity>();
		Dictionary<uint, Entity> entitiesByUIN = new Dictionary<uint, Entity>();
		uint lastUIN;
		float tickTime;
		internal List<Entity> timers = new List<Entity>();
		internal List<Entity> deletionQueue = new List<Entity>();
		Dictionary<uint, Entity> loadingEntitiesBySerializedUIN;

		/////////////////////////////////////////

		internal Entities()
		{
			instance = this;
		}

		public static Entities Instance
		{
			get { return instance; }
		}

		internal static void Shutdown()
		{
			instance = null;
		}

		/// <summary>
		/// All entities not yet destroyed, in creation order.
		/// </summary>
		public IList<Entity> EntitiesCollection
		{
			get { return entities.AsReadOnly(); }
		}

		/// <summary>
		/// Game time: advanced by Entity.TickDelta at the start of every simulated tick.
		/// </summary>
		public float TickTime
		{
			get { return tickTime; }
		}

		internal void AdvanceTickTime()
		{
			tickTime += Entity.TickDelta;
		}

		public Entity Create( EntityType type, Entity parent )
		{
			Entity entity;
			try
			{
				entity = (Entity)Activator.CreateInstance( type.ClassType, true );
			}
			catch( System.Reflection.TargetInvocationException e )
			{
				// Lets a Log.Fatal of a constructor reach the caller as itself.
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture( e.InnerException ).Throw();
				throw;
			}
			entity.type = type;
			for( Type c = entity.GetType(); c != typeof( object ); c = c.BaseType )
			{
				foreach( System.Reflection.FieldInfo field in c.GetFields( FieldSerializer.DeclaredFields ) )
				{
					if( field.IsDefined( typeof( Entity.TypeFieldAttribute ), false ) &&
						field.FieldType.IsAssignableFrom( type.GetType() ) )
						field.SetValue( entity, type );
				}
			}
			entity.uin = ++lastUIN;
			entity.parent = parent;
			if( parent != null )
				parent.children.Add( entity );
			entities.Add( entity );
			entitiesByUIN[ entity.uin ] = entity;

			entity.OnPreCreate();
			entity.OnCreate();
			return entity;
		}

		public Entity Create( string typeName, Entity parent )
		{
			EntityType type = EntityTypes.Instance.GetByName( typeName );
			if( type == null )
				Log.Fatal( "Entities: Create: type \"{0}\" is not defined.", typeName );
			return Create( type, parent );
		}

		public Entity GetByNetworkUIN( uint networkUIN )
		{
			Entity entity;
			entitiesByUIN.TryGetValue( networkUIN, out entity );
			return entity;
		}

		/// <summary>
		/// While a tree loads: the entity saved with this UIN, or null.
		/// </summary>
		public Entity GetLoadingEntityBySerializedUIN( uint uin )
		{
			Entity entity = null;
			if( loadingEntitiesBySerializedUIN != null )
				loadingEntitiesBySerializedUIN.TryGetValue( uin, out entity );
			return entity;
		}

		/////////////////////////////////////////

		/// <summary>
		/// Creates, loads and post-creates the entity tree of the block under parent. On failure
		/// logs the error, destroys what was created and returns null.
		/// </summary>
		public Entity Load( TextBlock block, Entity parent )
		{
			List<KeyValuePair<Entity, TextBlock>> parentsFirst = new List<KeyValuePair<Entity, TextBlock>>();
			List<Entity> childrenFirst = new List<Entity>();
			loadingEntitiesBySerializedUIN = new Dictionary<uint, Entity>();
			try
			{
				Entity root = CreateForLoading( block, parent, parentsFirst, childrenFirst );
				bool ok = root != null;

				for( int n = 0; ok && n < parentsFirst.Count; n++ )
				{
					Entity entity = parentsFirst[ n ].Key;
					entity.loadingTextBlock = parentsFirst[ n ].Value;
					foreach( string uin in entity.loadingTextBlock.GetAttribute( "relationships" ).Split( new char[] { ' ' },
						StringSplitOptions.RemoveEmptyEntries ) )
					{
						Entity related = GetLoadingEntityBySerializedUIN( uint.Parse( uin ) );
						if( related != null )
							entity.AddRelationship( related );
					}
					entity.deserialization = true;
					ok = entity.OnLoad( entity.loadingTextBlock );
					entity.deserialization = false;
					if( !ok )
						Log.Error( "Entities: Load: loading of \"{0}\" failed.", entity );
				}

				if( !ok )
				{
					if( parentsFirst.Count != 0 )
					{
						parentsFirst[ 0 ].Key.SetDeleted();
						DeleteEntitiesQueuedForDeletion();
					}
					return null;
				}

				foreach( Entity entity in childrenFirst )
				{
					if( !entity.setDeleted )
					{
						entity.OnPostCreate( true );
						entity.postCreated = true;
					}
				}
				foreach( Entity entity in childrenFirst )
				{
					if( !entity.setDeleted )
						entity.OnPostCreate2( true );
				}
				return root;
			}
			finally
			{
				foreach( KeyValuePair<Entity, TextBlock> pair in parentsFirst )
					pair.Key.loadingTextBlock = null;
				loadingEntitiesBySerializedUIN = null;
			}
		}

		Entity CreateForLoading( TextBlock block, Entity parent, List<KeyValuePair<Entity, TextBlock>> parentsFirst,
			List<Entity> childrenFirst )
		{
			EntityType type = EntityTypes.Instance.GetByName( block.GetAttribute( "type" ) );
			if( type == null )
			{
				Log.Error( "Entities: Load: type \"{0}\" is not defined.", block.GetAttribute( "type" ) );
				return null;
			}

			Entity entity = Create( type, parent );
			entity.Name = block.GetAttribute( "name" );
			loadingEntitiesBySerializedUIN[ uint.Parse( block.GetAttribute( "uin", "0" ) ) ] = entity;
			parentsFirst.Add( new KeyValuePair<Entity, TextBlock>( entity, block ) );

			foreach( TextBlock child in block.Children )
			{
				if( child.Name == "entity" && CreateForLoading( child, entity, parentsFirst, childrenFirst ) == null )
					return null;
			}
			childrenFirst.Add( entity );
			return entity;
		}

		/// <summary>
		/// Writes the entity and its children that allow saving (and are not excluded from the
		/// world in the editor) to the block.
		/// </summary>
		public void Save( Entity entity, TextBlock block )
		{
			block.SetAttribute( "type", entity.Type.Name );
			block.SetAttribute( "uin", entity.UIN.ToString() );
			if( entity.Name != "" )
				block.SetAttribute( "name", entity.Name );
			if( entity.relationships.Count != 0 )
				block.SetAttribute( "relationships", string.Join( " ", entity.relationships.ConvertAll(
					delegate( Entity related ) { return related.UIN.ToString(); } ).ToArray() ) );
			entity.OnSave( block );

			foreach( Entity child in entity.children )
			{
				if( child.AllowSave && !child.setDeleted && !child.IsEditorExcludedFromWorld() )
					Save( child, block.AddChild( "entity" ) );
			}
		}

		/////////////////////////////////////////

		internal void TickEntities( bool clientOnly )
		{
			foreach( Entity entity in timers.ToArray() )
			{
				if( entity.timer == 0 || entity.setDeleted )
					continue;
				if( clientOnly )
					entity.Client_OnTick();
				else
					entity.OnTick();
			}
		}

		/// <summary>
		/// Destroys the entities set deleted (EntitySystemWorld.Tick calls it at the end of a tick).
		/// </summary>
		public void DeleteEntitiesQueuedForDeletion()
		{
			while( deletionQueue.Count != 0 )
			{
				Entity entity = deletionQueue[ 0 ];
				deletionQueue.RemoveAt( 0 );
				Destroy( entity );
			}
		}

		void Destroy( Entity entity )
		{
			if( entity.destroyed )
				return;
			entity.destroyed = true;
			entity.setDeleted = true;

			while( entity.children.Count != 0 )
				Destroy( entity.children[ entity.children.Count - 1 ] );

			foreach( Entity related in entity.relationships.ToArray() )
			{
				related.relationships.Remove( entity );
				if( !related.destroyed )
					related.OnRelatedEntityDelete( entity );
			}
			entity.relationships.Clear();

			entity.OnDestroy();

			timers.Remove( entity );
			if( entity.parent != null )
				entity.parent.children.Remove( entity );
			entities.Remove( entity );
			entitiesByUIN.Remove( entity.uin );
		}
	}
}
