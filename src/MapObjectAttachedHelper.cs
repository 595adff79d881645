/*
 * A bare attachment with no scene or rendering objects of its own; its only override just calls
 * the base, so all its state and behavior come from MapObjectAttachedObject.
 */
using Engine.Renderer;
using Engine.MathEx;
using Engine.FileSystem;
using Engine.EntitySystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents a helper atteched object in a map object.
	/// </summary>
	public sealed class MapObjectAttachedHelper : MapObjectAttachedObject
	{
		public MapObjectAttachedHelper()
		{
		}

		internal MapObjectAttachedHelper( bool skipRegistration )
			: base( skipRegistration )
		{
		}

		internal override void Attach( MapObjectTypeAttachedObject typeAttachedObject, MapGeometry.TextBlockFilter context, MapObject owner )
		{
			base.Attach( typeAttachedObject, context, owner );
		}
	}
}
