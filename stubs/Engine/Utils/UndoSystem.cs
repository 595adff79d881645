// Stand-in for the map editor's undo system: keeps the committed actions until cleared; nothing is undone.
using System.Collections.Generic;
using System.Reflection;

namespace Engine.Utils
{
	public class UndoSystem
	{
		static UndoSystem instance = new UndoSystem();
		List<Action> actions = new List<Action>();

		public abstract class Action
		{
		}

		public static UndoSystem Instance
		{
			get { return instance; }
		}

		public IList<Action> Actions
		{
			get { return actions.AsReadOnly(); }
		}

		public void CommitAction( Action action )
		{
			actions.Add( action );
		}

		public void Clear()
		{
			actions.Clear();
		}
	}

	/// <summary>
	/// Records the old values of changed properties.
	/// </summary>
	public class UndoObjectsPropertyChangeAction : UndoSystem.Action
	{
		Item[] items;

		public class Item
		{
			object obj;
			PropertyInfo property;
			object oldValue;

			public Item( object obj, PropertyInfo property, object oldValue )
			{
				this.obj = obj;
				this.property = property;
				this.oldValue = oldValue;
			}

			public object Obj
			{
				get { return obj; }
			}

			public PropertyInfo Property
			{
				get { return property; }
			}

			public object OldValue
			{
				get { return oldValue; }
			}
		}

		public UndoObjectsPropertyChangeAction( Item[] items )
		{
			this.items = items;
		}

		public IList<Item> Items
		{
			get { return items; }
		}
	}
}
