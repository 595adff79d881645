// Stand-in for the engine's editor wrapper of an entity: the object a property grid edits, giving
// the entity's own properties and the entity itself.
using System.ComponentModel;

namespace Engine.EntitySystem
{
	public class EntityCustomTypeDescriptor : CustomTypeDescriptor
	{
		Entity entity;

		public EntityCustomTypeDescriptor( Entity entity )
			: base( TypeDescriptor.GetProvider( entity ).GetTypeDescriptor( entity ) )
		{
			this.entity = entity;
		}

		public Entity Entity
		{
			get { return entity; }
		}
	}
}
