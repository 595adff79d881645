/*
 * Describes a camera-attached object as an ordered list of items: meshes, particle systems and
 * billboards, each with a position and its own settings. OnLoad reads the "items" child block,
 * creates one item subclass per child by its block name and lets that item's DoLoad fill its
 * fields from attributes; OnSave does the reverse, mapping each item's runtime type back to a
 * child name and calling DoSave. Items write only attributes that differ from their field
 * initializers, and DoLoad only overwrites fields whose attribute is present, so omitted values
 * reload as defaults. OnPreloadResources runs the base preload, then each item's preload of meshes
 * and materials.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using Engine.Utils;
using Engine.Renderer;
using Engine.MathEx;

namespace Engine.MapSystem
{
	//////////////////////////////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// This object type is designed to allow "weapon in hands" type objects.
	/// </summary>
	public class CameraAttachedObjectType : MapGeneralObjectType
	{
		//items
		public abstract class Item
		{
			/// <summary>
			/// Position offset of the item; starts at zero, which DoSave leaves unwritten.
			/// </summary>
			Vec3 positio= new Vec3();
			[DefaultValue( typeof( Vec3 ), "0 0 0" )]
			public Vec3 Position
			{
				get { return positio; }
				set { positio = value; }
			}

			/////////////////////////////////////////

			internal virtual void DoLoad( TextBlock block )
			{
				//position
				if( block.IsAttributeExist( "position" ) )
					positio = Vec3.Parse( block.GetAttribute( "position" ) );
			}

			/// <summary>
			/// Writes position only when non-zero; an absent attribute makes DoLoad keep the zero
			/// initializer, so the value survives a save and load.
			/// </summary>
			internal virtual void DoSave( TextBlock block )
			{
				if( positio != Vec3.Zero )
					block.SetAttribute( "position", positio.ToString() );
			}

			/// <summary>
			/// Base preload hook with nothing to load; overrides call it first and then load their
			/// own resources.
			/// </summary>
			internal virtual void OnPreloadResources()
			{
			}

			/// <summary>
			/// Copies the base field; every override casts source to its own class, so source must
			/// be the same item kind as this one or the cast throws InvalidCastException.
			/// </summary>
			internal virtual void DoCopyFromValue( Item source )
			{
				Position = source.Position;
			}

			/// <summary>
			/// Virtual dispatch reaches the most-derived DoCopyFromValue, whose base call copies
			/// Position, so every level's fields are copied.
			/// </summary>
			public void CopyDataFromTypeItem( Item source )
			{
				DoCopyFromValue( source );
			}
		}

		//mesh item
		public class MeshItem : Item
		{
			/// <summary>
			/// Rotation starts at Quat.Identity, the value DoSave compares against before writing
			/// "rotation".
			/// </summary>
			Quat rot= Quat.Identity;
			[DefaultValue( typeof( Quat ), "0 0 0" )]
			public Quat Rotation
			{
				get { return rot; }
				set { rot = value; }
			}

			/// <summary>
			/// Scale starts at (1,1,1); DoSave omits "scale" when it still equals that value.
			/// </summary>
			Vec3 scal= new Vec3( 1, 1, 1 );
			[DefaultValue( typeof( Vec3 ), "1 1 1" )]
			public Vec3 Scale
			{
				get { return scal; }
				set { scal = value; }
			}

			/// <summary>
			/// Defaults to true, so DoSave writes this attribute only when it is false.
			/// </summary>
			bool allowFrustumGlobalClipPlan= true;
			[DefaultValue( true )]
			public bool AllowFrustumGlobalClipPlanes
			{
				get { return allowFrustumGlobalClipPlan; }
				set { allowFrustumGlobalClipPlan = value; }
			}

			/// <summary>
			/// Empty means no mesh is chosen; ToString then shows "(not initialized)".
			/// </summary>
			string meshName = "";
			[Editor( typeof( EditorMeshUITypeEditor ), typeof( UITypeEditor ) )]
			public string MeshName
			{
				get { return meshName; }
				set { meshName = value; }
			}

			string forceMaterial = "";
			[Editor( typeof( EditorMaterialUITypeEditor ), typeof( UITypeEditor ) )]
			[DefaultValue( "" )]
			public string ForceMaterial
			{
				get { return forceMaterial; }
				set { forceMaterial = value; }
			}

			/// <summary>
			/// RenderQueue_50 is both the initializer and the value DoSave skips; the two must stay
			/// equal or a saved value could reload differently.
			/// </summary>
			RenderQueueGroups renderQueueGroup = RenderQueueGroups.RenderQueue_50;
			[DefaultValue( RenderQueueGroups.RenderQueue_50 )]
			public RenderQueueGroups RenderQueueGroup
			{
				get { return renderQueueGroup; }
				set { renderQueueGroup = value; }
			}

			bool thisIsSkyGeometr= false;
			[DefaultValue( false )]
			public bool ThisIsSkyGeometry
			{
				get { return thisIsSkyGeometr; }
				set { thisIsSkyGeometr = value; }
			}

			public override string ToString()
			{
				// For example meshName "gun.mesh" gives "Mesh: gun.mesh", and an empty name gives
				// "Mesh: (not initialized)".
				return "Mesh: " + ( meshName != "" ? meshName : "(not initialized)" );
			}

			/// <summary>
			/// Base first reads position, then each optional attribute overrides its field;
			/// bool.Parse and Enum.Parse throw on text they do not recognize, and the enum text
			/// must match a RenderQueueGroups member name.
			/// </summary>
			internal override void DoLoad( TextBlock block )
			{
				base.DoLoad( block );

				//rotation
				if( block.IsAttributeExist( "rotation" ) )
					rot = Quat.Parse( block.GetAttribute( "rotation" ) );

				//scale
				if( block.IsAttributeExist( "scale" ) )
					scal = Vec3.Parse( block.GetAttribute( "scale" ) );

				//allow frustum global clip planes
				if( block.IsAttributeExist( "allowFrustumGlobalClipPlanes" ) )
					allowFrustumGlobalClipPlan = bool.Parse( block.GetAttribute( "allowFrustumGlobalClipPlanes" ) );

				//mesh name
				if( block.IsAttributeExist( "meshName" ) )
					meshName = block.GetAttribute( "meshName" );

				//forceMaterial
				if( block.IsAttributeExist( "forceMaterial" ) )
					forceMaterial = block.GetAttribute( "forceMaterial" );

				//render queue group
				if( block.IsAttributeExist( "renderQueueGroup" ) )
					renderQueueGroup = (RenderQueueGroups)Enum.Parse( typeof( RenderQueueGroups ), 
						block.GetAttribute( "renderQueueGroup" ) );

				//this is sky geometry
				if( block.IsAttributeExist( "thisIsSkyGeometry" ) )
					thisIsSkyGeometr = bool.Parse( block.GetAttribute( "thisIsSkyGeometry" ) );
			}

			/// <summary>
			/// Mirrors DoLoad: base writes position, then each field is written only when it
			/// differs from the default DoLoad would otherwise keep.
			/// </summary>
			internal override void DoSave( TextBlock block )
			{
				base.DoSave( block );

				//rotation
				if( rot != Quat.Identity )
					block.SetAttribute( "rotation", rot.ToString() );

				//scale
				if( scal != new Vec3(1,1,1) )
					block.SetAttribute( "scale", scal.ToString() );

				//allow frustum global clip planes
				if( !allowFrustumGlobalClipPlan )
					block.SetAttribute( "allowFrustumGlobalClipPlanes", allowFrustumGlobalClipPlan.ToString() );

				//mesh name
				if( !string.IsNullOrEmpty( meshName ) )
					block.SetAttribute( "meshName", meshName );

				//forceMaterial
				if( !string.IsNullOrEmpty( forceMaterial ) )
					block.SetAttribute( "forceMaterial", forceMaterial );

				//render queue group
				if( renderQueueGroup != RenderQueueGroups.RenderQueue_50 )
					block.SetAttribute( "renderQueueGroup", renderQueueGroup.ToString() );

				//this is sky geometry
				if( thisIsSkyGeometr )
					block.SetAttribute( "thisIsSkyGeometry", thisIsSkyGeometr.ToString() );
			}

			/// <summary>
			/// Loads the mesh by name, then preloads materials: with no ForceMaterial and a loaded
			/// mesh, every submesh's material; with a ForceMaterial, only that one. The two
			/// conditions test ForceMaterial oppositely, so at most one branch runs.
			/// </summary>
			internal override void OnPreloadResources()
			{
				base.OnPreloadResources();

				//preload mesh resource
				Mesh mesh = MeshManager.Instance.Load( MeshName );

				//preload materials
				if( string.IsNullOrEmpty( ForceMaterial ) && mesh != null )
				{
					foreach( SubMesh subMesh in mesh.SubMeshes )
						LoadMaterial( subMesh.MaterialName );
				}
				if( !string.IsNullOrEmpty( ForceMaterial ) )
					LoadMaterial( ForceMaterial );
			}

			/// <summary>
			/// Looks a material up by name and preloads it; a null lookup result is skipped without
			/// error.
			/// </summary>
			static void LoadMaterial( string materialName )
			{
				HighLevelMaterial material = HighLevelMaterialManager.Instance.GetMaterialByName( materialName );
				if( material != null )
					material.PreloadResources();
			}

			/// <summary>
			/// Copies the base position, then every mesh setting from a source that must also be a
			/// MeshItem.
			/// </summary>
			internal override void DoCopyFromValue( Item source )
			{
				base.DoCopyFromValue( source );

				MeshItem item = (MeshItem)source;
				Rotation = item.Rotation;
				Scale = item.Scale;
				AllowFrustumGlobalClipPlanes = item.AllowFrustumGlobalClipPlanes;
				MeshName = item.MeshName;
				ForceMaterial = item.ForceMaterial;
				RenderQueueGroup = item.RenderQueueGroup;
				ThisIsSkyGeometry = item.ThisIsSkyGeometry;
			}
		}

		//particle item
		public class ParticleItem : Item
		{
			/// <summary>
			/// Rotation starts at identity; DoSave writes it only when changed.
			/// </summary>
			Quat rot= Quat.Identity;
			[DefaultValue( typeof( Quat ), "0 0 0" )]
			public Quat Rotation
			{
				get { return rot; }
				set { rot = value; }
			}

			/// <summary>
			/// Scale starts at (1,1,1), matching the value DoSave skips.
			/// </summary>
			Vec3 scal= new Vec3( 1, 1, 1 );
			[DefaultValue( typeof( Vec3 ), "1 1 1" )]
			public Vec3 Scale
			{
				get { return scal; }
				set { scal = value; }
			}

			string particleName = "";
			[Editor( typeof( EditorParticleUITypeEditor ), typeof( UITypeEditor ) )]
			public string ParticleName
			{
				get { return particleName; }
				set { particleName = value; }
			}

			public override string ToString()
			{
				// An empty particleName gives "Particle: (not initialized)".
				return "Particle: " + ( particleName != "" ? particleName : "(not initialized)" );
			}

			/// <summary>
			/// Base reads position first; rotation, scale and particle name are each read only when
			/// present.
			/// </summary>
			internal override void DoLoad( TextBlock block )
			{
				base.DoLoad( block );

				//rotation
				if( block.IsAttributeExist( "rotation" ) )
					rot = Quat.Parse( block.GetAttribute( "rotation" ) );

				//scale
				if( block.IsAttributeExist( "scale" ) )
					scal = Vec3.Parse( block.GetAttribute( "scale" ) );

				//particle name
				if( block.IsAttributeExist( "particleName" ) )
					particleName = block.GetAttribute( "particleName" );
			}

			/// <summary>
			/// Writes rotation, scale and name only when they differ from their initial values.
			/// </summary>
			internal override void DoSave( TextBlock block )
			{
				base.DoSave( block );

				//rotation
				if( rot != Quat.Identity )
					block.SetAttribute( "rotation", rot.ToString() );

				//scale
				if( scal != new Vec3(1,1,1) )
					block.SetAttribute( "scale", scal.ToString() );

				//particle name
				if( !string.IsNullOrEmpty( particleName ) )
					block.SetAttribute( "particleName", particleName );
			}

			/// <summary>
			/// Does nothing for an empty ParticleName.
			/// </summary>
			internal override void OnPreloadResources()
			{
				base.OnPreloadResources();

				//preload particle resource
				if( !string.IsNullOrEmpty( ParticleName ) )
				{
					// The particle system is created only to learn its material name; it is
					// disposed right after that material is preloaded.
					ParticleSystem system = SceneManager.Instance.CreateParticleSystem( ParticleName );
					if( system != null )
					{
						//preload Material
						HighLevelMaterial baseMaterial = HighLevelMaterialManager.Instance.GetMaterialByName( system.MaterialName );
						if( baseMaterial != null )
							baseMaterial.PreloadResources();

						system.Dispose();
					}
				}
			}

			/// <summary>
			/// Source must be a ParticleItem; rotation, scale and name are copied after the base
			/// position.
			/// </summary>
			internal override void DoCopyFromValue( Item source )
			{
				base.DoCopyFromValue( source );

				ParticleItem item = (ParticleItem)source;
				Rotation = item.Rotation;
				Scale = item.Scale;
				ParticleName = item.ParticleName;

			}
		}

		//billboard item
		public class BillboardItem : Item
		{
			/// <summary>
			/// Defaults to white (1,1,1); DoSave omits "color" while it stays white.
			/// </summary>
			ColorValue color = new ColorValue( 1, 1, 1 );
			[DefaultValue( typeof( ColorValue ), "255 255 255" )]
			[Category( "Billboard" )]
			[Description( "The billboard color." )]
			public ColorValue Color
			{
				get { return color; }
				set { color = value; }
			}

			Vec2 size = new Vec2( 1, 1 );
			[DefaultValue( typeof( Vec2 ), "1 1" )]
			[Category( "Billboard" )]
			[Description( "The billboard dimensions." )]
			public Vec2 Size
			{
				get { return size; }
				set { size = value; }
			}

			string materialName = "";
			[Editor( typeof( EditorMaterialUITypeEditor ), typeof( UITypeEditor ) )]
			[DefaultValue( "" )]
			[Category( "Billboard" )]
			[Description( "The billboard material." )]
			public string MaterialName
			{
				get { return materialName; }
				set { materialName = value; }
			}

			/// <summary>
			/// Zero by default; DoSave writes "fadeVelocity" only when it is non-zero.
			/// </summary>
			float fadeVelocity;
			[DefaultValue( 0.0f )]
			[Category( "Billboard" )]
			[Description( "The melt velocity of attenuation when billboard will be invisible." )]
			public float FadeVelocity
			{
				get { return fadeVelocity; }
				set { fadeVelocity = value; }
			}

			bool cameraVisibleCheck;
			[DefaultValue( false )]
			[Category( "Camera Visibility" )]
			[Description( "Value which indicates whether the billboard will become invisible when its center is not visible from the camera." )]
			public bool CameraVisibleCheck
			{
				get { return cameraVisibleCheck; }
				set { cameraVisibleCheck = value; }
			}

			/// <summary>
			/// Defaults to 1, the same value DoSave skips when writing.
			/// </summary>
			float cameraVisibleStartOffset = 1;
			[DefaultValue( 1.0f )]
			[Category( "Camera Visibility" )]
			[Description( "The distance with which begins check on visibility from the camera. This space is necessary to ignore the nearest objects. Such as for example the player." )]
			public float CameraVisibleStartOffset
			{
				get { return cameraVisibleStartOffset; }
				set { cameraVisibleStartOffset = value; }
			}

			public override string ToString()
			{
				// With an empty materialName this yields just "Billboard: ".
				return "Billboard: " + materialName.ToString();
			}

			/// <summary>
			/// Each attribute is optional; float.Parse reads with the current culture, as
			/// float.ToString in DoSave writes, and a malformed number or bool throws
			/// FormatException.
			/// </summary>
			internal override void DoLoad( TextBlock block )
			{
				base.DoLoad( block );

				if( block.IsAttributeExist( "color" ) )
					color = ColorValue.Parse( block.GetAttribute( "color" ) );
				if( block.IsAttributeExist( "materialName" ) )
					materialName = block.GetAttribute( "materialName" );
				if( block.IsAttributeExist( "size" ) )
					size = Vec2.Parse( block.GetAttribute( "size" ) );
				if( block.IsAttributeExist( "fadeVelocity" ) )
					fadeVelocity = float.Parse( block.GetAttribute( "fadeVelocity" ) );
				if( block.IsAttributeExist( "cameraVisibleCheck" ) )
					cameraVisibleCheck = bool.Parse( block.GetAttribute( "cameraVisibleCheck" ) );
				if( block.IsAttributeExist( "cameraVisibleStartOffset" ) )
					cameraVisibleStartOffset = float.Parse( block.GetAttribute( "cameraVisibleStartOffset" ) );
			}

			/// <summary>
			/// Each field is written only when it differs from its initializer, so a default
			/// billboard saves just its position, if that is non-zero.
			/// </summary>
			internal override void DoSave( TextBlock block )
			{
				base.DoSave( block );

				if( color != new ColorValue( 1, 1, 1 ) )
					block.SetAttribute( "color", color.ToString() );
				if( materialName != "" )
					block.SetAttribute( "materialName", materialName );
				if( size != new Vec2( 1, 1 ) )
					block.SetAttribute( "size", size.ToString() );
				if( fadeVelocity != 0 )
					block.SetAttribute( "fadeVelocity", fadeVelocity.ToString() );
				if( cameraVisibleCheck )
					block.SetAttribute( "cameraVisibleCheck", cameraVisibleCheck.ToString() );
				if( cameraVisibleStartOffset != 1 )
					block.SetAttribute( "cameraVisibleStartOffset", cameraVisibleStartOffset.ToString() );
			}

			/// <summary>
			/// Preloads the billboard material when the lookup by MaterialName returns one.
			/// </summary>
			internal override void OnPreloadResources()
			{
				base.OnPreloadResources();

				//preload material
				HighLevelMaterial baseMaterial = HighLevelMaterialManager.Instance.GetMaterialByName( 
					MaterialName );
				if( baseMaterial != null )
					baseMaterial.PreloadResources();
			}

			/// <summary>
			/// Source must be a BillboardItem; all six billboard settings are copied after the base
			/// position.
			/// </summary>
			internal override void DoCopyFromValue( Item source )
			{
				base.DoCopyFromValue( source );

				BillboardItem item = (BillboardItem)source;
				Color = item.Color;
				Size = item.Size;
				MaterialName = item.MaterialName;
				FadeVelocity = item.FadeVelocity;
				CameraVisibleCheck = item.CameraVisibleCheck;
				CameraVisibleStartOffset = item.CameraVisibleStartOffset;
			}
		}

		////////

		List<Item> items = new List<Item>();
		/// <summary>
		/// The property has no setter, so the list instance stays fixed and editors or callers
		/// change its contents.
		/// </summary>
		[Editor( "Engine.MapSystem.Editor.CameraAttachedObjectItemCollectionEditor, MapSystem.Editor", typeof( System.Drawing.Design.UITypeEditor ) )]
		[TypeConverter( typeof( Engine.Utils.CollectionTypeConverter ) )]
		[Description( "The collection of items." )]
		public List<Item> Items
		{
			get { return items; }
		}

		/////////////////////////////////////////

		protected override bool OnLoad( TextBlock block )
		{
			// If the base load fails, items are not read and false is passed up.
			if( !base.OnLoad( block ) )
				return false;

			//items
			TextBlock itemsBlock = block.FindChild( "items" );
			// Without an "items" block the list keeps what it held; loaded items are appended, not
			// substituted.
			if( itemsBlock != null )
			{
				foreach( TextBlock itemBlock in itemsBlock.Children )
				{
					Type itemType = null;
					// Child names "mesh", "particle" and "billboard" select the item class; these
					// must match the names OnSave writes.
					if( itemBlock.Name == "mesh" )
						itemType = typeof( MeshItem );
					else if( itemBlock.Name == "particle" )
						itemType = typeof( ParticleItem );
					else if( itemBlock.Name == "billboard" )
						itemType = typeof( BillboardItem );
					// An unrecognized child name is reported through Log.Fatal.
					if( itemType == null )
						Log.Fatal( "CameraAttachedObject: OnLoad: Unknown item type \"{0}\".", itemBlock.Name );

					// Empty member name with CreateInstance calls the parameterless constructor;
					// NonPublic lets it reach non-public constructors too.
					Item item = (Item)itemType.InvokeMember( "",
						BindingFlags.CreateInstance | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, null, null );
					// The item is filled from its own block before it joins the list.
					item.DoLoad( itemBlock );

					items.Add( item );
				}
			}

			return true;
		}

		protected override bool OnSave( TextBlock block )
		{
			if( !base.OnSave( block ) )
				return false;

			//items
			TextBlock itemsBlock = block.AddChild( "items" );
			foreach( Item item in items )
			{
				string itemTypeName = null;
				// Exact type checks: a class derived from MeshItem, ParticleItem or BillboardItem
				// matches none of them and reaches Log.Fatal.
				if( item.GetType() == typeof( MeshItem ) )
					itemTypeName = "mesh";
				else if( item.GetType() == typeof( ParticleItem ) )
					itemTypeName = "particle";
				else if( item.GetType() == typeof( BillboardItem ) )
					itemTypeName = "billboard";
				else
					Log.Fatal( "CameraAttachedObject: OnSave: Unknown item type \"{0}\".", item.GetType().Name );

				// The block name chosen above is what OnLoad uses to recreate the same item class.
				TextBlock itemBlock = itemsBlock.AddChild( itemTypeName );
				item.DoSave( itemBlock );
			}

			return true;
		}

		protected override void OnPreloadResources()
		{
			// Base resources load first, then each item in list order.
			base.OnPreloadResources();

			foreach( Item item in Items )
				item.OnPreloadResources();
		}
	}
}
