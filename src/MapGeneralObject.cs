/*
 * Base class for map-wide entities that derive from Entity rather than MapObject, such as the
 * compositor manager. It provides empty virtual hooks for per-frame and per-camera rendering and
 * for editor static lighting. After creation it requires its parent to be the current map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Engine;
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.Utils;
using Engine.FileSystem;
using Engine.Renderer;
using Engine.PhysicsSystem;

namespace Engine.MapSystem
{
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class MapGeneralObjectType : EntityType
	{
	}

	public class MapGeneralObject : Entity
	{
		[TypeField]
		new public MapGeneralObjectType Type
		{
			get { return (MapGeneralObjectType)base.Type; }
		}

		protected internal virtual void OnRenderFrame()
		{
		}

		protected internal virtual void OnRender( Camera camera )
		{
		}

		protected override void OnPostCreate( bool loaded )
		{
			base.OnPostCreate( loaded );

			// Any parent other than the current map is logged as a fatal error.
			if( Parent != Map.Instance )
				Log.Fatal( "MapGeneralObject: Parent != Map.Instance \"{0}\".", ToString() );
		}

		#region Editor Virtual Methods

		/// <summary>
		/// Hidden from code completion. The default implementations of these editor hooks add no
		/// meshes, apply nothing and ignore the change.
		/// </summary>
		[EditorBrowsable( EditorBrowsableState.Never )]
		protected internal virtual void _OnEditorGetDataForStaticLighting( List<StaticLightingManager.CalculationInputMesh> meshes, List<StaticLightingManager.CalculationInputMeshObject> meshObjects, List<string> errors )
		{
		}

		[EditorBrowsable( EditorBrowsableState.Never )]
		protected internal virtual void _OnEditorApplyDataAfterStaticLightingCalculation( List<StaticLightingManager.CalculationOutputMeshObject> meshObjects )
		{
		}

		[EditorBrowsable( EditorBrowsableState.Never )]
		protected internal virtual void _OnEditorStaticLightingEnableChange()
		{
		}

		#endregion
	}
}
