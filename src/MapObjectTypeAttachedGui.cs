/*
 * Describes a gui surface attached to a map object type: back-side drawing, rendering distance,
 * aspect ratio and render queue group. Load and save follow the billboard pattern: an attribute is
 * read only when present and written only when its value differs from the field initializer.
 * Preloading adds nothing beyond the base call.
 */
#region Using directives
using System;
using System.ComponentModel;
using Engine.Utils;
using Engine.Renderer;
#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Attached gui object for <see cref="Engine.MapSystem.MapObjectType"/>.
	/// </summary>
	/// <remarks>
	/// This class defines a attached gui object for <see cref="Engine.MapSystem.MapObjectType"/>.
	/// </remarks>
	public sealed class MapObjectTypeAttachedGui : MapObjectTypeAttachedObject
	{
		bool drawFromBackSide;
		float renderingDistance;
		/// <summary>
		/// OnSave compares against exactly 1.333f, so any other float value writes the attribute.
		/// </summary>
		float aspectRatio = 1.333f;
		RenderQueueGroups renderQueueGroup = RenderQueueGroups.Main;

		/////////////////////////////////////////

		public MapObjectTypeAttachedGui( MapSystemWorld.MapObjectAttachedObjectClassItem classItem,
			MapObjectType owner )
			: base( classItem, owner )
		{
		}

		[DefaultValue( false )]
		[Category( "Gui" )]
		public bool DrawFromBackSide
		{
			get { return drawFromBackSide; }
			set { drawFromBackSide = value; }
		}

		[Category( "Gui" )]
		[DefaultValue( 0.0f )]
		public float RenderingDistance
		{
			get { return renderingDistance; }
			set { renderingDistance = value; }
		}

		[DefaultValue( 1.333f )]
		[Category( "Gui" )]
		public float AspectRatio
		{
			get { return aspectRatio; }
			set { aspectRatio = value; }
		}

		[DefaultValue( RenderQueueGroups.Main )]
		[Category( "Gui" )]
		public Renderer.RenderQueueGroups RenderQueueGroup
		{
			get { return renderQueueGroup; }
			set { renderQueueGroup = value; }
		}

		/////////////////////////////////////////

		internal override bool OnLoad( MapObjectType owner, TextBlock block )
		{
			// The base attributes load first; on failure, no gui field is read.
			if( !base.OnLoad( owner, block ) )
				return false;

			if( block.IsAttributeExist( "drawFromBackSide" ) )
				drawFromBackSide = bool.Parse( block.GetAttribute( "drawFromBackSide" ) );
			if( block.IsAttributeExist( "renderingDistance" ) )
				renderingDistance = float.Parse( block.GetAttribute( "renderingDistance" ) );
			// float.Parse uses the current culture, matching the ToString call in OnSave.
			if( block.IsAttributeExist( "aspectRatio" ) )
				aspectRatio = float.Parse( block.GetAttribute( "aspectRatio" ) );
			if( block.IsAttributeExist( "renderQueueGroup" ) )
				renderQueueGroup = (Renderer.RenderQueueGroups)
					Enum.Parse( typeof( Renderer.RenderQueueGroups ),
					block.GetAttribute( "renderQueueGroup" ) );

			return true;
		}

		/// <summary>
		/// For example, a type with every field at its initializer adds no gui attributes, only
		/// whatever the base writes.
		/// </summary>
		internal override bool OnSave( TextBlock block )
		{
			if( drawFromBackSide != false )
				block.SetAttribute( "drawFromBackSide", drawFromBackSide.ToString() );
			if( renderingDistance != 0.0f )
				block.SetAttribute( "renderingDistance", renderingDistance.ToString() );
			if( aspectRatio != 1.333f )
				block.SetAttribute( "aspectRatio", aspectRatio.ToString() );
			if( renderQueueGroup != Renderer.RenderQueueGroups.Main )
				block.SetAttribute( "renderQueueGroup", renderQueueGroup.ToString() );

			return base.OnSave( block );
		}

		public override string ToString()
		{
			return "GuiObject";
		}

		internal override void OnPreloadResources()
		{
			// Only the base preload runs; this attachment loads nothing of its own.
			base.OnPreloadResources();
		}
	}
}
