#region Using Directives

using System;
using System.ComponentModel; 
using System.Drawing.Design;

using Engine;
using Engine.Utils;
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.Renderer;

#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Create mesh object.
	/// </summary>
	public sealed class MapObjectCreateMesh : MapObjectCreateObject
	{
		string meshName = "";

		bool castShadows;

		float renderingDistance;
		float renderingDistanceForShadows;

		string forceMaterial = "";

		bool useOwnerScale = true;

		RenderQueueGroups renderQueueGroup = RenderQueueGroups.RenderQueue_50;

		string animationTree = "";

		///////////////////////////////////////////////

		/// <summary>
		/// Gets or sets the mesh name.
		/// </summary>
		[Editor( typeof( EditorMeshUITypeEditor ), typeof( UITypeEditor ) )]
		[Category( "Mesh" )]
		[Description( "The mesh name." )]
		public string MeshName
		{
			get { return meshName; }
			set { meshName = value; }
		}

		/// <summary>
		/// Gets or sets a value whether or not this object will cast shadows.
		/// </summary>
		[DefaultValue( false )]
		[Description( "Whether or not this object will cast shadows." )]
		[Category( "Mesh" )]
		public bool CastShadows
		{
			get { return castShadows; }
			set { castShadows = value; }
		}

		/// <summary>
		/// Gets or sets a value whether indicates he will consider scale of the 
		/// parent, at calculation of the scale.
		/// </summary>
		[DefaultValue( true )]
		[Category( "Mesh" )]
		[Description( "A value whether indicates he will consider scale of the parent, at calculation of the scale." )]
		public bool UseOwnerScale
		{
			get { return useOwnerScale; }
			set { useOwnerScale = value; }
		}

		/// <summary>
		/// Gets or sets the rendering distance.
		/// </summary>
		/// <remarks>
		/// Only if the distance to the camera is closer to or more than the distance, 
		/// this object will be rendered. If <b>0</b> the distance isn't used.
		/// </remarks>
		[DefaultValue( 0f )]
		[Category( "Mesh" )]
		public float RenderingDistance
		{
			get { return renderingDistance; }
			set { renderingDistance = value; }
		}

		/// <summary>
		/// Gets or sets the rendering distance for shadows.
		/// </summary>
		/// <remarks>
		/// Only if the distance to the camera is closer to or more than the distance for shadows, 
		/// shadows for this object will be rendered. If <b>0</b> the distance isn't used.
		/// </remarks>
		[Category( "Mesh" )]
		[DefaultValue( 0f )]
		public float RenderingDistanceForShadows
		{
			get { return renderingDistanceForShadows; }
			set { renderingDistanceForShadows = value; }
		}

		/// <summary>
		/// Gets or sets the name of a material which will are replaced 
		/// all sub meshes in a model.
		/// </summary>
		[DefaultValue( "" )]
		[Editor( typeof( EditorMaterialUITypeEditor ), typeof( UITypeEditor ) )]
		[Category( "Mesh" )]
		[Description( "The name of a material which will are replaced all sub meshes in a model." )]
		public string ForceMaterial
		{
			get { return forceMaterial; }
			set { forceMaterial = value; }
		}

		[Category( "Mesh" )]
		[DefaultValue( RenderQueueGroups.RenderQueue_50 )]
		public RenderQueueGroups RenderQueueGroup
		{
			get { return renderQueueGroup; }
			set { renderQueueGroup = value; }
		}

		[Editor( typeof( EditorAnimationTreeUITypeEditor ), typeof( UITypeEditor ) )]
		[Category( "Mesh" )]
		[Description( "" )]
		[DefaultValue( "" )]
		public string AnimationTree
		{
			get { return animationTree; }
			set { animationTree = value; }
		}

		///////////////////////////////////////////////

		internal override bool Load( TextBlock block )
		{
			// The base attributes are read first, so a failed base load stops before any mesh
			// attribute is parsed.
			if( !base.Load( block ) )
				return false;

			//meshName
			meshName = block.GetAttribute( "meshName" );

			//castShadows
			if( block.IsAttributeExist( "castShadows" ) )
				castShadows = bool.Parse( block.GetAttribute( "castShadows" ) );

			//useOwnerScale
			if( block.IsAttributeExist( "useOwnerScale" ) )
				useOwnerScale = bool.Parse( block.GetAttribute( "useOwnerScale" ) );

			//forceMaterial
			if( block.IsAttributeExist( "forceMaterial" ) )
				forceMaterial = block.GetAttribute( "forceMaterial" );

			//forceSubMeshMaterials
			foreach( TextBlock t in block.Children )
			{
				if( t.Name == "forceSubMeshMaterial" )
				{
					// Old data may still carry per-submesh material blocks; one warning is enough,
					// so the scan stops at the first match and the blocks themselves are ignored.
					Log.Warning( "Loading MapObject type. \"ForceSubMeshMaterials\" property for attached meshes are not supported anymore. You can use \"ForceMaterial\" property or programmed code for this." );
					break;
				}
			}

			//renderingDistance
			if( block.IsAttributeExist( "renderingDistance" ) )
				renderingDistance = float.Parse( block.GetAttribute( "renderingDistance" ) );

			//renderingDistanceForShadows
			if( block.IsAttributeExist( "renderingDistanceForShadows" ) )
				renderingDistanceForShadows = float.Parse( block.GetAttribute( "renderingDistanceForShadows" ) );

			//renderQueueGroup
			if( block.IsAttributeExist( "renderQueueGroup" ) )
				renderQueueGroup = (RenderQueueGroups)Enum.Parse( typeof( RenderQueueGroups ), block.GetAttribute( "renderQueueGroup" ) );

			//animationTree
			if( block.IsAttributeExist( "animationTree" ) )
				animationTree = block.GetAttribute( "animationTree" );

			return true;
		}

		internal override bool Save( TextBlock block )
		{
			//meshName
			block.SetAttribute( "meshName", meshName );

			// Only values that differ from the field defaults are written, so Load must keep
			// applying the same defaults when an attribute is absent.
			if( castShadows != false )
				block.SetAttribute( "castShadows", castShadows.ToString() );

			if( useOwnerScale != true )
				block.SetAttribute( "useOwnerScale", useOwnerScale.ToString() );

			//forceMaterial
			if( !string.IsNullOrEmpty( forceMaterial ) )
				block.SetAttribute( "forceMaterial", forceMaterial );

			//renderingDistance
			if( renderingDistance != 0 )
				block.SetAttribute( "renderingDistance", renderingDistance.ToString() );

			//renderingDistanceForShadows
			if( renderingDistanceForShadows != 0 )
				block.SetAttribute( "renderingDistanceForShadows", renderingDistanceForShadows.ToString() );

			if( renderQueueGroup != RenderQueueGroups.RenderQueue_50 )
				block.SetAttribute( "renderQueueGroup", renderQueueGroup.ToString() );

			if( !string.IsNullOrEmpty( animationTree ) )
				block.SetAttribute( "animationTree", animationTree );

			// Mesh attributes are written before the base ones into the same block; attribute
			// names must not collide with the base names.
			return base.Save( block );
		}

		/// <summary>
		/// Return text which represents this object.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// An empty mesh name shows as "(not initialized)" in the property grid through
			// MapObjectCreateObjectConverter.
			return "Mesh: " + ( meshName != "" ? meshName : "(not initialized)" );
		}

		///////////////////////////////////////////////

		internal override string IsAllowCreateObjectType()
		{
			// This string is the child block name written by the collection's Save and looked up
			// again by its Load, so renaming it breaks existing data.
			return "mesh";
		}

		internal override bool IsAllowCreateObject()
		{
			// An entry without a mesh name is skipped by the collection before CreateObject is
			// ever called.
			if( string.IsNullOrEmpty( meshName ) )
				return false;
			return base.IsAllowCreateObject();
		}

		/// <summary>
		/// Returns the scene node for a free mesh, the attached object's node when attached, or
		/// null when the mesh cannot be created.
		/// </summary>
		internal override object CreateObject( MapObject owner )
		{
			SceneNode sceneNode;
			MeshObject meshObject;

			if( !AttachToOwner )
			{
				//create mesh object to the Map

				//create mesh object
				meshObject = SceneManager.Instance.CreateMeshObject( meshName );
				if( meshObject == null )
				{
					Log.Warning( "MapObject: Attached object: MeshObject loading failed \"{0}\" ({1}).", meshName, owner.Name );
					return null;
				}

				meshObject.RenderingDistance = RenderingDistance;
				meshObject.RenderingDistanceForShadows = renderingDistanceForShadows;
				meshObject.RenderQueueGroup = RenderQueueGroup;

				//scene node
				sceneNode = new SceneNode();
				MapObject.AssociateSceneNodeWithMapObject( sceneNode, owner );
				// The owner-scale flag must be set before CalculatePositionRotationScale, which
				// reads it; it stays set on this entry for later calls too.
				SetUseOwnerScale( UseOwnerScale );
				Vec3 position;
				Quat rotation;
				Vec3 scale;
				// The final transform combines the owner's transform with this entry's offset,
				// rotation and scale.
				CalculatePositionRotationScale( owner, out position, out rotation, out scale );
				sceneNode.Position = position;
				sceneNode.Rotation = rotation;
				sceneNode.Scale = scale;
				sceneNode.Attach( meshObject );

				//add to the Map
				Map.Instance.AddAutoDeleteMeshObject( meshObject, sceneNode, LifeTime );
			}
			else
			{
				//create as MapObjectAttachedMesh object

				if( string.IsNullOrEmpty( meshName ) )
					return null;

				MapObjectAttachedMesh attachedObject = new MapObjectAttachedMesh();
				attachedObject.PositionOffset = Position;
				attachedObject.RotationOffset = Rotation;
				attachedObject.ScaleOffset = Scale;
				attachedObject.RemainingTime = LifeTime;

				attachedObject.RenderingDistance = RenderingDistance;
				attachedObject.RenderingDistanceForShadows = RenderingDistanceForShadows;
				attachedObject.RenderQueueGroup = RenderQueueGroup;
				attachedObject.AnimationTreeName = AnimationTree;

				attachedObject.MeshName = meshName;
				attachedObject.UseOwnerScale = UseOwnerScale;

				// The mesh object is made by Attach, so it is read after it for the common step below.
				owner.Attach( attachedObject );
				meshObject = attachedObject.MeshObject;
				sceneNode = attachedObject.SceneNode;
			}

			//common
			if( meshObject != null )
			{
				meshObject.CastShadows = castShadows;

				if( !string.IsNullOrEmpty( ForceMaterial ) )
				{
					//replace meshObject's materials which come from the mesh's submeshes
					meshObject.SetMaterialNameForAllSubObjects( ForceMaterial );

					//replace mesh's materials
					foreach( MeshObject.ManualLodMeshObject lod in meshObject.ManualLodLevels )
						foreach( MeshObject.SubObject subObject in lod.SubObjects )
							subObject.MaterialName = ForceMaterial;
				}
			}

			return sceneNode;
		}

		internal override void PreloadResources()
		{
			base.PreloadResources();

			//preload all mesh's materials
			Mesh mesh = MeshManager.Instance.Load( MeshName );
			if( mesh != null )
			{
				foreach( SubMesh subMesh in mesh.SubMeshes )
				{
					HighLevelMaterial material = HighLevelMaterialManager.Instance.GetMaterialByName( subMesh.MaterialName );
					if( material != null )
						material.PreloadResources();
				}
			}
		}
	}
}
