/*
 * Describes a billboard attached to a map object type: color, world size, material, fade velocity,
 * camera visibility settings, rendering distance, billboard kind, direction vectors and render
 * queue group. OnLoad sets a field only when its attribute is present, and OnSave writes an
 * attribute only when the field differs from its initializer. A default-valued field is therefore
 * absent from the block, and a later load keeps the initializer. The DefaultValue attributes on
 * the properties give the same defaults to the property grid. Preloading resolves the material
 * name through the high-level material manager.
 */
#region Using directives
using System;
using System.ComponentModel;
using Engine.Utils;
using Engine.MathEx;
using Engine.Renderer;
#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Attached billboard for <see cref="Engine.MapSystem.MapObjectType"/>.
	/// </summary>
	/// <remarks>
	/// This class defines a attached billboard for <see cref="Engine.MapSystem.MapObjectType"/>.
	/// </remarks>
	public sealed class MapObjectTypeAttachedBillboard : MapObjectTypeAttachedObject
	{
		//parameters
		ColorValue color = new ColorValue( 1, 1, 1 );
		/// <summary>
		/// The width and height in world units; OnSave skips (1, 1).
		/// </summary>
		Vec2 size = new Vec2( 1, 1 );
		/// <summary>
		/// Starts empty rather than null, and OnSave leaves the attribute out when it is empty.
		/// </summary>
		string materialName = "";

		/// <summary>
		/// No initializer, so it starts at 0, which OnSave treats as the default.
		/// </summary>
		float fadeVelocity;
		bool cameraVisibleCheck;
		/// <summary>
		/// OnSave compares against exactly 1, matching this initializer.
		/// </summary>
		float cameraVisibleStartOffset = 1;
		float renderingDistance;
		/// <summary>
		/// No initializer; OnSave skips writing it only when it equals Point.
		/// </summary>
		Renderer.Billboard.Type billboardType;
		/// <summary>
		/// OnSave writes this only when it differs from (0, 0, 1); CommonUpVector is handled the
		/// same way with (0, 1, 0).
		/// </summary>
		Vec3 commonDirection = new Vec3( 0, 0, 1 );
		Vec3 commonUpVector = new Vec3( 0, 1, 0 );
		/// <summary>
		/// Shared with the gui attachment's field of the same name, and saved only when it is not
		/// Main.
		/// </summary>
		RenderQueueGroups renderQueueGroup = RenderQueueGroups.Main;

		/////////////////////////////////////////

		public MapObjectTypeAttachedBillboard( MapSystemWorld.MapObjectAttachedObjectClassItem classItem,
			MapObjectType owner )
			: base( classItem, owner )
		{
		}

		/// <summary>
		/// Gets or sets the customized color of billboard.
		/// </summary>
		[Category( "Billboard" )]
		[DefaultValue( typeof( ColorValue ), "255 255 255" )]
		[Description( "The billboard color." )]
		public ColorValue Color
		{
			get { return color; }
			// Stored as given, with no range check.
			set { color = value; }
		}

		/// <summary>
		/// Gets or sets the dimensions of billboard at world space.
		/// </summary>
		[DefaultValue( typeof( Vec2 ), "1 1" )]
		[Category( "Billboard" )]
		[Description( "The billboard dimensions." )]
		public Vec2 Size
		{
			get { return size; }
			// Stored as given; no check that the width or height is positive.
			set { size = value; }
		}

		/// <summary>
		/// Gets or sets the material of billboard.
		/// </summary>
		[Category( "Billboard" )]
		[Description( "The billboard material." )]
		[DefaultValue( "" )]
		[Editor( typeof( EditorMaterialUITypeEditor ), typeof( System.Drawing.Design.UITypeEditor ) )]
		public string MaterialName
		{
			get { return materialName; }
			set { materialName = value; }
		}

		[Category( "Billboard" )]
		[Description( "The melt velocity of attenuation when billboard will be invisible." )]
		[DefaultValue( 0.0f )]
		public float FadeVelocity
		{
			get { return fadeVelocity; }
			set { fadeVelocity = value; }
		}

		[Category( "Camera Visibility" )]
		[Description( "Value which indicates whether the billboard will become invisible when its center is not" +
			" visible from the camera." )]
		[DefaultValue( false )]
		public bool CameraVisibleCheck
		{
			get { return cameraVisibleCheck; }
			set { cameraVisibleCheck = value; }
		}

		[Description( "The distance with which begins check on visibility from the camera. This space is necessary" +
			" to ignore the nearest objects. Such as for example the player." )]
		[Category( "Camera Visibility" )]
		[DefaultValue( 1.0f )]
		public float CameraVisibleStartOffset
		{
			get { return cameraVisibleStartOffset; }
			set { cameraVisibleStartOffset = value; }
		}

		[Category( "Billboard" )]
		[DefaultValue( 0.0f )]
		public float RenderingDistance
		{
			get { return renderingDistance; }
			set { renderingDistance = value; }
		}

		[Category( "Billboard" )]
		[DefaultValue( Renderer.Billboard.Type.Point )]
		public Renderer.Billboard.Type BillboardType
		{
			get { return billboardType; }
			set { billboardType = value; }
		}

		[Category( "Billboard" )]
		[DefaultValue( typeof( Vec3 ), "0 0 1" )]
		public Vec3 CommonDirection
		{
			get { return commonDirection; }
			set { commonDirection = value; }
		}

		[Category( "Billboard" )]
		[DefaultValue( typeof( Vec3 ), "0 1 0" )]
		public Vec3 CommonUpVector
		{
			get { return commonUpVector; }
			set { commonUpVector = value; }
		}

		[Category( "Billboard" )]
		[DefaultValue( RenderQueueGroups.Main )]
		public Renderer.RenderQueueGroups RenderQueueGroup
		{
			get { return renderQueueGroup; }
			set { renderQueueGroup = value; }
		}

		/// <summary>
		/// The base attributes load first; a base failure stops this load before any billboard
		/// field changes.
		/// </summary>
		internal override bool OnLoad( MapObjectType owner, TextBlock block )
		{
			if( !base.OnLoad( owner, block ) )
				return false;

			//parameters
			if( block.IsAttributeExist( "color" ) )
				color = ColorValue.Parse( block.GetAttribute( "color" ) );
			if( block.IsAttributeExist( "materialName" ) )
				materialName = block.GetAttribute( "materialName" );
			if( block.IsAttributeExist( "size" ) )
				size = Vec2.Parse( block.GetAttribute( "size" ) );

			// float.Parse uses the current culture, as does float.ToString in OnSave, so the text
			// round-trips on the same culture.
			if( block.IsAttributeExist( "fadeVelocity" ) )
				fadeVelocity = float.Parse( block.GetAttribute( "fadeVelocity" ) );
			if( block.IsAttributeExist( "cameraVisibleCheck" ) )
				cameraVisibleCheck = bool.Parse( block.GetAttribute( "cameraVisibleCheck" ) );
			if( block.IsAttributeExist( "cameraVisibleStartOffset" ) )
				cameraVisibleStartOffset =
					float.Parse( block.GetAttribute( "cameraVisibleStartOffset" ) );
			if( block.IsAttributeExist( "renderingDistance" ) )
				renderingDistance = float.Parse( block.GetAttribute( "renderingDistance" ) );
			// Enum.Parse here is case-sensitive and needs a defined member name, or a number.
			if( block.IsAttributeExist( "billboardType" ) )
				billboardType = (Renderer.Billboard.Type)
					Enum.Parse( typeof( Renderer.Billboard.Type ), block.GetAttribute( "billboardType" ) );
			if( block.IsAttributeExist( "commonDirection" ) )
				commonDirection = Vec3.Parse( block.GetAttribute( "commonDirection" ) );
			if( block.IsAttributeExist( "commonUpVector" ) )
				commonUpVector = Vec3.Parse( block.GetAttribute( "commonUpVector" ) );
			if( block.IsAttributeExist( "renderQueueGroup" ) )
				renderQueueGroup = (Renderer.RenderQueueGroups)
					Enum.Parse( typeof( Renderer.RenderQueueGroups ),
					block.GetAttribute( "renderQueueGroup" ) );

			return true;
		}

		/// <summary>
		/// Writes only non-default values; for example, a white color (1, 1, 1) produces no color
		/// attribute. The base saves last.
		/// </summary>
		internal override bool OnSave( TextBlock block )
		{
			//parameters
			if( color != new ColorValue( 1, 1, 1 ) )
				block.SetAttribute( "color", color.ToString() );
			if( materialName != "" )
				block.SetAttribute( "materialName", materialName );
			if( size != new Vec2( 1, 1 ) )
				block.SetAttribute( "size", size.ToString() );

			if( fadeVelocity != 0.0f )
				block.SetAttribute( "fadeVelocity", fadeVelocity.ToString() );
			if( cameraVisibleCheck != false )
				block.SetAttribute( "cameraVisibleCheck", cameraVisibleCheck.ToString() );
			if( cameraVisibleStartOffset != 1.0f )
				block.SetAttribute( "cameraVisibleStartOffset", cameraVisibleStartOffset.ToString() );
			if( renderingDistance != 0.0f )
				block.SetAttribute( "renderingDistance", renderingDistance.ToString() );
			if( billboardType != Renderer.Billboard.Type.Point )
				block.SetAttribute( "billboardType", billboardType.ToString() );
			if( commonDirection != new Vec3( 0, 0, 1 ) )
				block.SetAttribute( "commonDirection", commonDirection.ToString() );
			if( commonUpVector != new Vec3( 0, 1, 0 ) )
				block.SetAttribute( "commonUpVector", commonUpVector.ToString() );
			if( renderQueueGroup != Renderer.RenderQueueGroups.Main )
				block.SetAttribute( "renderQueueGroup", renderQueueGroup.ToString() );

			return base.OnSave( block );
		}

		public override string ToString()
		{
			// Gives a label made from "Billboard: " and the material name.
			return "Billboard: " + materialName.ToString();
		}

		internal override void OnPreloadResources()
		{
			base.OnPreloadResources();

			//preload material
			HighLevelMaterial material = HighLevelMaterialManager.Instance.GetMaterialByName(
				MaterialName );
			// When the manager returns no material, nothing is preloaded.
			if( material != null )
				material.PreloadResources();
		}
	}
}
