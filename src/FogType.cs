using System;
using System.Drawing.Design;

using Engine.EntitySystem;
using Engine.MathEx;
using Engine.Renderer;
using Engine.Utils;

namespace Engine.MapSystem
{
	/// <summary>
	/// Type object of the <see cref="Fog"/>.
	/// </summary>
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class FogType : MapGeneralObjectType
	{
		public FogType()
		{
			// Only one fog entity of this type may exist, which matches the single static Instance
			// on Fog.
			UniqueEntityInstance = true;
			AllowEmptyName = true;
		}
	}
}
