/*
 * Describes a mesh attached to a map object type. It holds the mesh's rendering, shadow, collision
 * and animation settings, plus a list of named bone slots that other attached objects can hang
 * from. OnLoad and OnSave read and write these settings as attributes and "boneSlot" children of a
 * text block. The base class runs first on load and last on save. Only values that differ from
 * their defaults are written, so absent attributes load back as those defaults. OnClone
 * deep-copies the slot list, OnCreateObjectChecking refuses an empty mesh name, and
 * OnPreloadResources loads the mesh and its materials ahead of use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.Renderer;
using Engine.PhysicsSystem;
using Engine.MathEx;
using Engine.UISystem;
using Engine.Utils;

namespace Engine.MapSystem
{
	public sealed class MapObjectTypeAttachedMesh : MapObjectTypeAttachedObject
	{
		/// <summary>
		/// OnSave writes this even when it is empty. OnCreateObjectChecking rejects an empty or
		/// null value, and BoneNameEditor builds a temporary mesh object from it to list bones.
		/// </summary>
		string meshName = "";
		bool castDynamicShadows;
		bool linkBonesToBodies;
		/// <summary>
		/// This list has no setter, so the base reflection copy in OnClone skips it; the override
		/// here rebuilds it slot by slot.
		/// </summary>
		List<MeshBoneSlot> boneSlots = new List<MeshBoneSlot>();
		string forceMaterial = "";
		bool collision;
		/// <summary>
		/// The initial "Default" is also the value OnSave compares against to leave the attribute
		/// out.
		/// </summary>
		string collisionMaterialName = "Default";
		string collisionSpecialMeshName = "";
		/// <summary>
		/// This is true by default, so OnSave writes the attribute only when it is false.
		/// </summary>
		bool useOwnerScale = true;
		bool castStaticShadows;
		bool receiveStaticShadows;
		/// <summary>
		/// Zero is the initial value, and OnSave omits the attribute while it stays zero.
		/// </summary>
		float renderingDistance;
		float renderingDistanceForShadows;
		RenderQueueGroups renderQueueGroup = RenderQueueGroups.Main;
		string animationTree = "";

		////////////////////////////////////////////////////////////////////////////////////////////////////
		//
		// The structure is describing the attached submesh to the bone slot.
		//
		////////////////////////////////////////////////////////////////////////////////////////////////////

		public class MeshBoneSlot
		{
			/// <summary>
			/// The constructor sets this, and BoneNameEditor uses it to reach the mesh name. It is
			/// a field, not a property, so OnClone's property copy leaves it pointing at the owner
			/// passed to the new slot's constructor.
			/// </summary>
			internal MapObjectTypeAttachedMesh Owner;
			string name = "";
			string boneName = "";
			Vec3 position;
			/// <summary>
			/// Identity by default. OnSave writes rotation only when it differs from identity, and
			/// OnLoad falls back to "0 0 0 1" when it is missing.
			/// </summary>
			Quat rotation = Quat.Identity;

			public MeshBoneSlot( MapObjectTypeAttachedMesh owner )
			{
				Owner = owner;
			}

			/// <summary>
			/// Drop-down editor for BoneName that lists "(None)" followed by every bone of the
			/// owner mesh's skeleton.
			/// </summary>
			[EditorBrowsable( EditorBrowsableState.Never )]
			public class BoneNameEditor : UITypeEditor
			{
				public BoneNameEditor()
				{
				}

				public override UITypeEditorEditStyle GetEditStyle( ITypeDescriptorContext context )
				{
					return UITypeEditorEditStyle.DropDown;
				}

				public override object EditValue( ITypeDescriptorContext context,
					IServiceProvider provider, object value )
				{
					// The instance being edited in the property grid is the slot itself, which
					// gives access to its owner's mesh name.
					MeshBoneSlot meshBoneSlot = (MeshBoneSlot)context.Instance;

					// A throwaway mesh object is created only to read its skeleton. If it cannot
					// be created, the value is returned unchanged and no list is shown.
					MeshObject meshObject = SceneManager.Instance.CreateMeshObject( meshBoneSlot.Owner.meshName );
					if( meshObject == null )
						return value;

					List<object> items = new List<object>();
					object selectedItem = null;

					items.Add( "(None)" );
					// "(None)" is preselected unless a bone name below matches the current value.
					// If bone names repeat, the last match is the one selected.
					selectedItem = items[ 0 ];

					if( meshObject.Skeleton != null )
					{
						foreach( Bone bone in meshObject.Skeleton.Bones )
						{
							object item = bone.Name;
							items.Add( item );
							if( bone.Name == (string)value )
								selectedItem = item;
						}
					}

					// The mesh object is disposed before the drop-down opens, since only the
					// collected name strings are needed from here on.
					meshObject.Dispose();

					object newValue = ComboDropDownEditorControl.Show( provider, items.ToArray(), selectedItem );
					// This is a reference comparison: picking the entry that was already selected
					// returns that same object, so nothing is assigned.
					if( newValue != selectedItem )
					{
						string newName = (string)newValue;
						// "(None)" is stored as an empty string, which makes the slot's ToString
						// report it as not initialized.
						if( newName == "(None)" )
							newName = "";
						meshBoneSlot.BoneName = newName;
					}

					// Returns the property's current value, which is either the newly chosen name
					// or the unchanged one.
					return meshBoneSlot.BoneName;
				}
			}

			[Description( "The name of slot." )]
			public string Name
			{
				get { return name; }
				set { name = value; }
			}

			[Editor( typeof( BoneNameEditor ), typeof( UITypeEditor ) )]
			[Description( "The name of model bone." )]
			public string BoneName
			{
				get { return boneName; }
				set { boneName = value; }
			}

			[Description( "The additional offset." )]
			[DefaultValue( typeof( Vec3 ), "0 0 0" )]
			public Vec3 Position
			{
				get { return position; }
				set { position = value; }
			}

			[DefaultValue( typeof( Quat ), "0 0 0" )]
			[Description( "The additional offset." )]
			public Quat Rotation
			{
				get { return rotation; }
				set { rotation = value; }
			}

			////////////////////////////////////////////////////////////////////////////////////////////////

			public override string ToString()
			{
				// Both names must be non-empty. For example, Name "weapon" and BoneName "hand"
				// give "weapon, hand", while an empty bone name gives "(not initialized)".
				if( Name != "" && BoneName != "" )
					return Name + ", " + BoneName;
				else
					return "(not initialized)";
			}
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		public MapObjectTypeAttachedMesh( MapSystemWorld.MapObjectAttachedObjectClassItem classItem,
			MapObjectType owner )
			: base( classItem, owner )
		{
		}

		[Category( "Mesh" )]
		[Description( "The attached mesh name." )]
		[Editor( typeof( EditorMeshUITypeEditor ), typeof( UITypeEditor ) )]
		public string MeshName
		{
			get { return meshName; }
			set { meshName = value; }
		}

		[Category( "Mesh" )]
		[DefaultValue( false )]
		[Description( "Whether or not this object will cast shadows." )]
		public bool CastDynamicShadows
		{
			get { return castDynamicShadows; }
			set { castDynamicShadows = value; }
		}

		[Category( "Mesh" )]
		[DefaultValue( false )]
		[Description( "A value which indicates it is necessary to link bones to bodies of physics model." )]
		public bool LinkBonesToBodies
		{
			get { return linkBonesToBodies; }
			set { linkBonesToBodies = value; }
		}

		[Category( "Mesh" )]
		[DefaultValue( true )]
		[Description( "A value whether indicates he will consider scale of the parent, at calculation of the scale." )]
		public bool UseOwnerScale
		{
			get { return useOwnerScale; }
			set { useOwnerScale = value; }
		}

		[Category( "Physics" )]
		[DefaultValue( false )]
		[Description( "A value indicates whether the mesh will be added to collision." )]
		public bool Collision
		{
			get { return collision; }
			set { collision = value; }
		}

		[Category( "Physics" )]
		[DefaultValue( "Default" )]
		[Description( "A name of a physical material. Property is used only if Collision = True." )]
		[Editor( typeof( PhysicsWorld.MaterialNameEditor ), typeof( UITypeEditor ) )]
		public string CollisionMaterialName
		{
			get { return collisionMaterialName; }
			set { collisionMaterialName = value; }
		}

		[Category( "Physics" )]
		[DefaultValue( "" )]
		[Editor( typeof( EditorMeshUITypeEditor ), typeof( UITypeEditor ) )]
		public string CollisionSpecialMeshName
		{
			get { return collisionSpecialMeshName; }
			set { collisionSpecialMeshName = value; }
		}

		/// <summary>
		/// The list is read-only. Its collection editor is named by a type-name string, so it is
		/// resolved at run time from the MapSystem.Editor assembly.
		/// </summary>
		[TypeConverter( typeof( CollectionTypeConverter ) )]
		[Category( "Mesh" )]
		[Editor( "Engine.MapSystem.Editor.MapObjectTypeAttachedMeshMeshBoneSlotCollectionEditor, MapSystem.Editor",
			typeof( UITypeEditor ) )]
		public List<MeshBoneSlot> BoneSlots
		{
			get { return boneSlots; }
		}

		[Category( "Mesh" )]
		[DefaultValue( "" )]
		[Description( "The name of a material which will are replaced all sub meshes in a model." )]
		[Editor( typeof( EditorMaterialUITypeEditor ), typeof( UITypeEditor ) )]
		public string ForceMaterial
		{
			get { return forceMaterial; }
			set { forceMaterial = value; }
		}

		[Category( "Mesh" )]
		[DefaultValue( false )]
		public bool CastStaticShadows
		{
			get { return castStaticShadows; }
			set { castStaticShadows = value; }
		}

		[Category( "Mesh" )]
		[DefaultValue( false )]
		public bool ReceiveStaticShadows
		{
			get { return receiveStaticShadows; }
			set { receiveStaticShadows = value; }
		}

		[Category( "Mesh" )]
		[DefaultValue( 0.0f )]
		public float RenderingDistance
		{
			get { return renderingDistance; }
			set { renderingDistance = value; }
		}

		[Category( "Mesh" )]
		[DefaultValue( 0.0f )]
		public float RenderingDistanceForShadows
		{
			get { return renderingDistanceForShadows; }
			set { renderingDistanceForShadows = value; }
		}

		[Category( "Mesh" )]
		[DefaultValue( RenderQueueGroups.Main )]
		public RenderQueueGroups RenderQueueGroup
		{
			get { return renderQueueGroup; }
			set { renderQueueGroup = value; }
		}

		[Category( "Mesh" )]
		[DefaultValue( "" )]
		[Description( "" )]
		[Editor( typeof( EditorAnimationTreeUITypeEditor ), typeof( UITypeEditor ) )]
		public string AnimationTree
		{
			get { return animationTree; }
			set { animationTree = value; }
		}

		////////////////////////////////////////////////////////////////////////////////////////////////

		internal override bool OnLoad( MapObjectType mapObjectType, Utils.TextBlock block )
		{
			// The base reads the shared attributes (alias, body, transform, visibility) first. A
			// false result stops loading before any mesh setting is read.
			if( !base.OnLoad( mapObjectType, block ) )
				return false;

			meshName = block.GetAttribute( "meshName" );
			// Optional boolean attributes keep their field defaults when absent, and present ones
			// go through bool.Parse. The "castShadows" attribute read next overrides this value
			// when both are present.
			if( block.IsAttributeExist( "castDynamicShadows" ) )
				castDynamicShadows = bool.Parse( block.GetAttribute( "castDynamicShadows" ) );

			//for compatibility with old version >
			if( block.IsAttributeExist( "castShadows" ) )
				castDynamicShadows = bool.Parse( block.GetAttribute( "castShadows" ) );
			////for compatibility with old version <

			if( block.IsAttributeExist( "useOwnerScale" ) )
				useOwnerScale = bool.Parse( block.GetAttribute( "useOwnerScale" ) );

			if( block.IsAttributeExist( "linkBonesToBodies" ) )
				linkBonesToBodies = bool.Parse( block.GetAttribute( "linkBonesToBodies" ) );

			// Each "boneSlot" child becomes a slot whose name is the child's data. A missing
			// position or rotation defaults to zero or identity, matching what OnSave leaves out.
			foreach( TextBlock child in block.Children )
			{
				if( child.Name == "boneSlot" )
				{
					MeshBoneSlot meshBoneSlot = new MeshBoneSlot( this );
					meshBoneSlot.Name = child.Data;
					meshBoneSlot.BoneName = child.GetAttribute( "bone" );
					meshBoneSlot.Position = Vec3.Parse( child.GetAttribute( "position", "0 0 0" ) );
					meshBoneSlot.Rotation = Quat.Parse( child.GetAttribute( "rotation", "0 0 0 1" ) );
					boneSlots.Add( meshBoneSlot );
				}
			}

			if( block.IsAttributeExist( "forceMaterial" ) )
				forceMaterial = block.GetAttribute( "forceMaterial" );

			// This loop only detects the unsupported child kind. The first one found triggers a
			// single warning and the loop stops; such children are never applied.
			foreach( TextBlock child in block.Children )
			{
				if( child.Name == "forceSubMeshMaterial" )
				{
					Log.Warning( "Loading MapObject type \"{0}\". \"ForceSubMeshMaterials\" property for attached meshes are not supported anymore. You can use \"ForceMaterial\" property or programmed code for this.", Owner );
					break;
				}
			}

			if( block.IsAttributeExist( "collision" ) )
				collision = bool.Parse( block.GetAttribute( "collision" ) );
			// "toCollision" is read after "collision", so when both are present its value wins.
			if( block.IsAttributeExist( "toCollision" ) )
				collision = bool.Parse( block.GetAttribute( "toCollision" ) );
			if( block.IsAttributeExist( "collisionMaterialName" ) )
				collisionMaterialName = block.GetAttribute( "collisionMaterialName" );
			if( block.IsAttributeExist( "collisionSpecialMeshName" ) )
				collisionSpecialMeshName = block.GetAttribute( "collisionSpecialMeshName" );

			if( block.IsAttributeExist( "castStaticShadows" ) )
				castStaticShadows = bool.Parse( block.GetAttribute( "castStaticShadows" ) );
			if( block.IsAttributeExist( "receiveStaticShadows" ) )
				receiveStaticShadows = bool.Parse( block.GetAttribute( "receiveStaticShadows" ) );

			if( block.IsAttributeExist( "renderingDistance" ) )
				renderingDistance = float.Parse( block.GetAttribute( "renderingDistance" ) );
			if( block.IsAttributeExist( "renderingDistanceForShadows" ) )
				renderingDistanceForShadows = float.Parse( block.GetAttribute( "renderingDistanceForShadows" ) );
			// Enum.Parse expects the enum name text that OnSave produces with
			// renderQueueGroup.ToString().
			if( block.IsAttributeExist( "renderQueueGroup" ) )
				renderQueueGroup = (RenderQueueGroups)Enum.Parse( typeof( RenderQueueGroups ), block.GetAttribute( "renderQueueGroup" ) );

			if( block.IsAttributeExist( "animationTree" ) )
				animationTree = block.GetAttribute( "animationTree" );

			return true;
		}

		internal override bool OnSave( Utils.TextBlock block )
		{
			// Writing mirrors OnLoad: meshName is always written, and the other settings only when
			// they differ from their defaults.
			block.SetAttribute( "meshName", meshName );
			if( castDynamicShadows )
				block.SetAttribute( "castDynamicShadows", castDynamicShadows.ToString() );
			if( !useOwnerScale )
				block.SetAttribute( "useOwnerScale", useOwnerScale.ToString() );
			if( linkBonesToBodies )
				block.SetAttribute( "linkBonesToBodies", linkBonesToBodies.ToString() );

			// Each slot becomes a "boneSlot" child whose data is the slot name. Position and
			// rotation are left out at zero and identity, and OnLoad restores those values.
			if( boneSlots != null && boneSlots.Count != 0 )
			{
				foreach( MeshBoneSlot meshBoneSlot in boneSlots )
				{
					TextBlock child = block.AddChild( "boneSlot", meshBoneSlot.Name );
					child.SetAttribute( "bone", meshBoneSlot.BoneName );
					if( meshBoneSlot.Position != Vec3.Zero )
						child.SetAttribute( "position", meshBoneSlot.Position.ToString() );
					if( meshBoneSlot.Rotation != Quat.Identity )
						child.SetAttribute( "rotation", meshBoneSlot.Rotation.ToString() );
				}
			}

			if( !string.IsNullOrEmpty( forceMaterial ) )
				block.SetAttribute( "forceMaterial", forceMaterial );

			if( collision )
				block.SetAttribute( "collision", this.collision.ToString() );
			// The name is compared with the field's initial "Default", so the default material
			// name is not written.
			if( collisionMaterialName != "Default" )
				block.SetAttribute( "collisionMaterialName", collisionMaterialName );
			if( !string.IsNullOrEmpty( collisionSpecialMeshName ) )
				block.SetAttribute( "collisionSpecialMeshName", collisionSpecialMeshName );

			if( castStaticShadows )
				block.SetAttribute( "castStaticShadows", castStaticShadows.ToString() );
			if( receiveStaticShadows )
				block.SetAttribute( "receiveStaticShadows", receiveStaticShadows.ToString() );

			if( renderingDistance != 0 )
				block.SetAttribute( "renderingDistance", renderingDistance.ToString() );
			if( renderingDistanceForShadows != 0 )
				block.SetAttribute( "renderingDistanceForShadows", renderingDistanceForShadows.ToString() );
			if( renderQueueGroup != RenderQueueGroups.Main )
				block.SetAttribute( "renderQueueGroup", renderQueueGroup.ToString() );

			if( !string.IsNullOrEmpty( animationTree ) )
				block.SetAttribute( "animationTree", animationTree );

			// Base attributes are written last, and the base result becomes this method's result.
			return base.OnSave( block );
		}

		public override string ToString()
		{
			// An empty name gives "Mesh: (not initialized)"; otherwise the mesh name follows the
			// prefix.
			return "Mesh: " + ( MeshName != "" ? MeshName : "(not initialized)" );
		}

		internal override bool OnCreateObjectChecking()
		{
			// An attached mesh without a mesh name is not created. Otherwise the base decides, and
			// it rejects editor-only objects outside the editor.
			if( meshName == null || meshName == "" )
				return false;

			return base.OnCreateObjectChecking();
		}

		internal override void OnClone( MapObjectTypeAttachedObject _out )
		{
			// The base copies every writable public property from the source. Despite its name,
			// _out is the source object: _Clone calls OnClone on the new instance and passes the
			// original.
			base.OnClone( _out );

			MapObjectTypeAttachedMesh obj = (MapObjectTypeAttachedMesh)_out;

			// BoneSlots is read-only, so the base copy skips it. Each source slot is rebuilt here
			// with this object as its Owner, so the clone gets its own slot objects rather than
			// shared ones.
			foreach( MeshBoneSlot otherMeshBoneSlot in obj.BoneSlots )
			{
				MeshBoneSlot meshBoneSlot = new MeshBoneSlot( this );
				// Copies Name, BoneName, Position and Rotation through reflection; Owner is a
				// field and is left as set by the constructor.
				foreach( System.Reflection.PropertyInfo info in meshBoneSlot.GetType().GetProperties() )
				{
					object value = info.GetValue( otherMeshBoneSlot, null );
					info.SetValue( meshBoneSlot, value, null );
				}

				BoneSlots.Add( meshBoneSlot );
			}
		}

		/// <summary>
		/// Names the material manager does not find are skipped without any message.
		/// </summary>
		static void PreloadMaterial( string name )
		{
			HighLevelMaterial material = HighLevelMaterialManager.Instance.GetMaterialByName( name );
			if( material != null )
				material.PreloadResources();
		}

		internal override void OnPreloadResources()
		{
			base.OnPreloadResources();

			// A null mesh skips the submesh materials, but a forced material is still preloaded.
			Mesh mesh = MeshManager.Instance.Load( MeshName );

			// Without a forced material, each submesh's own material is preloaded; with one, only
			// the forced material is preloaded, below.
			if( string.IsNullOrEmpty( ForceMaterial ) && mesh != null )
			{
				foreach( SubMesh subMesh in mesh.SubMeshes )
					PreloadMaterial( subMesh.MaterialName );
			}

			if( !string.IsNullOrEmpty( ForceMaterial ) )
				PreloadMaterial( ForceMaterial );
		}

	}
}
