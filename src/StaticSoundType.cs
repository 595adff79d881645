using Engine;
using Engine.EntitySystem;
using Engine.MathEx;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents a type of <see cref="StaticSound"/>.
	/// </summary>
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class StaticSoundType : MapObjectType
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public StaticSoundType()
		{
		}
	}
}
