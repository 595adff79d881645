using System;
using Engine.EntitySystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Type of cubemap zone.
	/// </summary>
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class CubemapZoneType : MapObjectType
	{
	}
}
