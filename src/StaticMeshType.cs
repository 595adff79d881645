using Engine;
using Engine.EntitySystem;
using Engine.MathEx;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents a type of <see cref="StaticMesh"/>.
	/// </summary>
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class StaticMeshType : MapObjectType
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public StaticMeshType()
		{
		}
	}
}
