#region Using directives
using Engine.Utils;
#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Attached helper object for <see cref="Engine.MapSystem.MapObjectType"/>.
	/// </summary>
	/// <remarks>
	/// This class defines a attached helper object for <see cref="Engine.MapSystem.MapObjectType"/>.
	/// </remarks>
	public sealed class MapObjectTypeAttachedHelper : MapObjectTypeAttachedObject
	{
		public MapObjectTypeAttachedHelper( MapSystemWorld.MapObjectAttachedObjectClassItem classItem,
			MapObjectType owner )
			: base( classItem, owner )
		{
		}

		public override string ToString()
		{
			string text = "Helper";
			// A null or empty alias gives just "Helper"; otherwise the result is, for example,
			// "Helper: Muzzle".
			if( !string.IsNullOrEmpty( Alias ) )
				text += ": " + Alias;

			return text;
		}
	}
}
