using Engine;
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.Utils;
using Engine.FileSystem;
using Engine.Renderer;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents a type of <see cref="StaticLightingManager"/>.
	/// </summary>
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class StaticLightingManagerType : MapGeneralObjectType
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public StaticLightingManagerType()
		{
			// Only one instance of this type may exist, and it may be left without a name.
			base.UniqueEntityInstance = true;
			base.AllowEmptyName = true;
		}
	}
}
