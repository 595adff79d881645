#region Using Directives

using System.Drawing.Design;

using Engine;
using Engine.Utils;
using Engine.MathEx;
using Engine.MapSystem;
using Engine.FileSystem;
using Engine.EntitySystem;
using Engine.SoundSystem;
using Engine.Renderer;

#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Defines <see cref="EntityType"/> for <see cref="Map"/> objects of the type <see cref="SkyDome"/>.
	/// </summary>
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class SkyDomeType : MapGeneralObjectType
	{
		public SkyDomeType()
		{
			// Only one sky entity per map is allowed, which matches the single static
			// SkyDome.Instance.
			UniqueEntityInstance = true;
			AllowEmptyName = true;
		}
	}
}
