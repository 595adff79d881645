/*
 * Keeps one active sky through the static instance: the first SkyDome constructed, or the first to
 * reach OnPostCreate while the slot is empty, claims it, and only that object builds and renders
 * geometry. Texture settings live in MapItem objects whose setters, like the dome's own, raise
 * updateFromMainParameters; OnRender then rebuilds the material and five curved planes through
 * Init. Color and Power raise only updateFromColor, which OnRender applies to the existing
 * material. Each render recenters the dome on the camera and scales it between the clip planes,
 * and nested editor classes let the property grid pick textures and record undo steps.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Reflection;

using Engine;
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.Renderer;
using Engine.FileSystem;
using Engine.Utils;
using Engine.SoundSystem;

#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents the sky dome.
	/// </summary>
	public class SkyDome : MapGeneralObject
	{
		/// <summary>
		/// Shared by every SkyDome; the object held here is the only one that owns meshes and
		/// material, and it clears the slot in OnDestroy.
		/// </summary>
		static SkyDome instance;

		/// <summary>
		/// Parallel to skyDomeMeshObjects by index n from Init; both are null while no geometry
		/// exists.
		/// </summary>
		Mesh[] skyDomeMeshes;
		MeshObject[] skyDomeMeshObjects;
		SceneNode skyDomeSceneNode;
		_SkyDomeMaterial skyDomeMaterial;
		/// <summary>
		/// Raised by any texture, tiling, scroll or horizon change; OnRender calls Init while it is
		/// true, and Init clears it.
		/// </summary>
		bool updateFromMainParameters;
		/// <summary>
		/// Raised by Color or Power; OnRender only rewrites ColorScale, with no rebuild.
		/// </summary>
		bool updateFromColor;


		//

		public enum BlendingTypes
		{
			/// <summary>
			/// DstColor+SrcColor.
			/// </summary>
			Add,
			/// <summary>
			/// DstColor*SrcColor.
			/// </summary>
			Modulate,
			/// <summary>
			/// DstColor*(1 - SrcColor)+SrcColor*SrcColor.
			/// </summary>
			ColorBlend,
			/// <summary>
			/// DstColor*(1 - SrcAlpha)+SrcColor*SrcAlpha.
			/// </summary>
			AlphaBlend,
		}

		/// <summary>
		/// Represents a class for storing information about diffuse map 2.
		/// </summary>
		/// <remarks>
		/// If diffuse map 2 support is active, then the color calculated by using diffuse map 1 
		/// is blended with the color of diffuse texture 2 depending on the specified blending method.
		/// </remarks>
		public class AdditionalMapItem : MapItem
		{
			[FieldSerialize( "blending" )]
			private BlendingTypes blending = BlendingTypes.Add;

			//

			[RefreshProperties( RefreshProperties.Repaint )]
			[DefaultValue( BlendingTypes.Add )]
			public BlendingTypes Blending
			{
				get { return blending; }
				set
				{
					blending = value;
					// Marks the static instance, not the sky that owns this item, so the setter
					// needs an instance to exist.
					instance.updateFromMainParameters = true;
				}
			}
		}

		/// <summary>
		/// Represents a class for storing information about a texture.
		/// </summary>
		[TypeConverter( typeof( MapItemTypeConverter ) )]
		[Editor( typeof( MapItemEditorTextureUITypeEditor ), typeof( UITypeEditor ) )]
		public class MapItem
		{
			[FieldSerialize( "texture" )]
			private string texture = "";
			[FieldSerialize( "tiling" )]
			private float tiling = 10f;
			[FieldSerialize( "scrollSpeed" )]
			private Vec2 scrollSpeed = new Vec2();

			//

			[RefreshProperties( RefreshProperties.Repaint )]
			[Editor( typeof( EditorTextureUITypeEditor ), typeof( UITypeEditor ) )]
			public string Texture
			{
				get { return texture; }
				set
				{
					texture = value;
					instance.updateFromMainParameters = true;
				}
			}

			/// <summary>
			/// Gets or sets the number of repetitions of the texture.
			/// </summary>
			[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
			[EditorLimitsRange( 1.0f, 100.0f )]
			[DefaultValue( 10.0f )]
			[RefreshProperties( RefreshProperties.Repaint )]
			public float Tiling
			{
				get { return tiling; }
				set
				{
					tiling = value;
					instance.updateFromMainParameters = true;
				}
			}

			/// <summary>
			/// Gets or sets the speed of the shift of a texture.
			/// </summary>
			[RefreshProperties( RefreshProperties.Repaint )]
			[Editor( typeof( Vec2ValueEditor ), typeof( UITypeEditor ) )]
			[EditorLimitsRange( -1.0f, 1.0f )]
			[DefaultValue( typeof( Vec2 ), "0 0" )]
			public Vec2 ScrollSpeed
			{
				get { return scrollSpeed; }
				set
				{
					scrollSpeed = value;
					instance.updateFromMainParameters = true;
				}
			}

			public override string ToString()
			{
				// A null or empty texture shows as an empty string in the property grid.
				if( string.IsNullOrEmpty( texture ) )
					return "";
				else
					return texture;
			}
		}

		/// <summary>
		/// Specifies how to editor a texture from a property grid.
		/// </summary>
		public class MapItemEditorTextureUITypeEditor : UITypeEditor
		{
			/// <summary>
			/// On acceptance, builds a new item of the same runtime type through its parameterless
			/// constructor, so an AdditionalMapItem keeps its Blending, copies every public
			/// property, then sets the picked texture; returning a new object lets the grid see a
			/// changed value. On cancel the original object is returned unchanged.
			/// </summary>
			public override object EditValue( ITypeDescriptorContext context, IServiceProvider provider, object value )
			{
				MapItem item = (MapItem)value;
				string textureName = item.Texture;
				if( ResourceUtils.DoUITypeEditorEditValueDelegate( "Texture", ref textureName, null ) )
				{
					// A null name from the picker becomes the empty string the field starts with.
					if( textureName == null )
						textureName = "";

					Type type = item.GetType();
					ConstructorInfo constructor = type.GetConstructor( new Type[ 0 ] );
					MapItem newItem = (MapItem)constructor.Invoke( new object[ 0 ] );

					foreach( PropertyInfo property in type.GetProperties() )
						property.SetValue( newItem, property.GetValue( item, null ), null );

					newItem.Texture = textureName;
					return newItem;
				}
				else
					return value;
			}

			public override UITypeEditorEditStyle GetEditStyle( ITypeDescriptorContext context )
			{
				return UITypeEditorEditStyle.Modal;
			}
		}

		/// <summary>
		/// Defines a <see cref="TypeConverter"/> to convert <see cref="string"/> values to and from <see cref="MapItem"/> values.
		/// </summary>
		public class MapItemTypeConverter : ExpandableObjectConverter
		{
			public override bool CanConvertFrom( ITypeDescriptorContext context, Type sourceType )
			{
				return sourceType == typeof( string );
			}

			public override object ConvertFrom( ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value )
			{
				// Typed text edits the texture in place: the SkyDome property with the same name
				// as the grid row is read from the wrapped entity, its item gets the new texture,
				// and an undo action storing the old texture is committed. The same item object is
				// returned.
				if( value.GetType() == typeof( string ) )
				{
					//Undo
					{
						PropertyInfo property = typeof( SkyDome ).GetProperty( context.PropertyDescriptor.Name );
						MapItem item = (MapItem)property.GetValue( ( (EntityCustomTypeDescriptor)context.Instance ).Entity, null );
						string oldValue = item.Texture;
						item.Texture = (string)value;

						PropertyInfo valueProperty = typeof( MapItem ).GetProperty( "Texture" );
						List<UndoObjectsPropertyChangeAction.Item> actionItems = new List<UndoObjectsPropertyChangeAction.Item>();
						actionItems.Add( new UndoObjectsPropertyChangeAction.Item( item, valueProperty, oldValue ) );
						UndoObjectsPropertyChangeAction action = new UndoObjectsPropertyChangeAction( actionItems.ToArray() );
						UndoSystem.Instance.CommitAction( action );

						return item;
					}
				}
				// Any other source type falls back to the base converter.
				return base.ConvertFrom( context, culture, value );
			}
		}

		//

		public SkyDome()
		{
			// Only a sky made while no other holds the instance claims it, before OnPostCreate
			// decides whether it builds geometry.
			if( instance == null )
				instance = this;
		}

		public SkyDomeType Type
		{
			get { return type; }
		}

		public static SkyDome Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// The FieldSerialize names are the keys under which these values are saved and loaded.
		/// </summary>
		[FieldSerialize( "diffuse1Map" )]
		MapItem diffuse1Map = new MapItem();
		[FieldSerialize( "diffuse2Map" )]
		AdditionalMapItem diffuse2Map = new AdditionalMapItem();
		[FieldSerialize( "diffuse3Map" )]
		AdditionalMapItem diffuse3Map = new AdditionalMapItem();
		[FieldSerialize( "diffuse4Map" )]
		AdditionalMapItem diffuse4Map = new AdditionalMapItem();
		[FieldSerialize( "horizonMap" )]
		string horizonMap = "";
		[FieldSerialize( "color" )]
		ColorValue color = new ColorValue( 1, 1, 1 );
		[FieldSerialize( "power" )]
		float power = 1;

		//

		[TypeField]
		SkyDomeType type;

		//

		public MapItem Diffuse1Map
		{
			get { return diffuse1Map; }
			set
			{
				diffuse1Map = value;
				updateFromMainParameters = true;
			}
		}

		public AdditionalMapItem Diffuse2Map
		{
			get { return diffuse2Map; }
			set
			{
				diffuse2Map = value;
				updateFromMainParameters = true;
			}
		}

		public AdditionalMapItem Diffuse3Map
		{
			get { return diffuse3Map; }
			set
			{
				diffuse3Map = value;
				updateFromMainParameters = true;
			}
		}

		public AdditionalMapItem Diffuse4Map
		{
			get { return diffuse4Map; }
			set
			{
				diffuse4Map = value;
				updateFromMainParameters = true;
			}
		}

		[Editor( typeof( EditorTextureUITypeEditor ), typeof( UITypeEditor ) )]
		[RefreshProperties( RefreshProperties.Repaint )]
		public string HorizonMap
		{
			get { return horizonMap; }
			set
			{
				horizonMap = value;
				updateFromMainParameters = true;
			}
		}

		[ColorValueNoAlphaChannel]
		[DefaultValue( typeof( ColorValue ), "255 255 255" )]
		[Description( "The color scale. Works only with support vertex and pixel shaders." )]
		public ColorValue Color
		{
			get { return color; }
			set
			{
				color = value;
				updateFromColor = true;
			}
		}

		/// <summary>
		/// Gets or sets a multiplier (range from 0.0 to 10.0) for a final color.
		/// </summary>
		[DefaultValue( 1.0f )]
		[EditorLimitsRange( 0.0f, 10.0f )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		public float Power
		{
			get { return power; }
			set
			{
				power = value;
				updateFromColor = true;
			}
		}

		/// <summary>
		/// If base loading fails, returns false before reading anything else.
		/// </summary>
		protected override bool OnLoad( TextBlock block )
		{
			if( !base.OnLoad( block ) )
				return false;

			// A colorScale attribute, when present, is parsed into color after base.OnLoad has
			// run.
			if( block.IsAttributeExist( "colorScale" ) )
				color = ColorValue.Parse( block.GetAttribute( "colorScale" ) );

			return true;
		}

		/// <summary>
		/// Calls Destroy first, so repeated rebuilds from OnRender replace the old meshes and
		/// material. The material gets a unique name and the template named after _SkyDomeMaterial;
		/// ColorScale is color times power, so color (1, 0.5, 0.5) with power 2 gives (2, 1, 1).
		/// Both flags are cleared at the end because the new material already reflects every
		/// setting.
		/// </summary>
		void Init()
		{
			Destroy();

			HighLevelMaterialManager materialManager = HighLevelMaterialManager.Instance;
			skyDomeMaterial = (_SkyDomeMaterial)materialManager.CreateMaterial( materialManager.GetUniqueMaterialName( "_GeneratedSkyDome" ), materialManager.GetTemplateByName( typeof( _SkyDomeMaterial ).Name ) );
			skyDomeMaterial.Init( this );
			skyDomeMaterial.ColorScale = color * power;
			skyDomeMaterial.PostCreate();

			// Built from the axes X, Z and -Y; it turns every plane normal and up vector below and
			// is also passed to the mesh builder.
			Quat meshRotation = new Mat3( Vec3.XAxis, Vec3.ZAxis, -Vec3.YAxis ).ToQuat();

			//

			skyDomeMeshes = new Mesh[ 5 ];
			skyDomeMeshObjects = new MeshObject[ 5 ];

			// Five planes are built, four sides and the top; no case builds a bottom plane.
			for( int n = 0; n < 5; n++ )
			{
				Vec3 normal = Vec3.Zero;
				Vec3 upVector = Vec3.Zero;
				string meshName = null;

				switch( n )
				{
				case 0:
					normal = Vec3.ZAxis;
					upVector = Vec3.YAxis;
					meshName = "Front";
					break;
				case 1:
					normal = -Vec3.ZAxis;
					upVector = Vec3.YAxis;
					meshName = "Back";
					break;
				case 2:
					normal = Vec3.XAxis;
					upVector = Vec3.YAxis;
					meshName = "Left";
					break;
				case 3:
					normal = -Vec3.XAxis;
					upVector = Vec3.YAxis;
					meshName = "Right";
					break;
				case 4:
					normal = -Vec3.YAxis;
					upVector = Vec3.ZAxis;
					meshName = "Up";
					break;
				}

				normal = meshRotation * normal;
				upVector = meshRotation * upVector;

				// Each plane is built at unit scale; OnRender scales the whole node to the
				// camera's clip range.
				Plane plane = new Plane( normal, -1 );
				// A unique name keeps repeated rebuilds from clashing in MeshManager.
				string meshNameUnique = MeshManager.Instance.GetUniqueName( "_SkyDomePlane_" + meshName );
				float planeDistanceFromCenter = 10;
				Vec2i subdivisions = new Vec2i( 24, 24 );
				// The four sides get 16 curve subdivisions; the top plane (n == 4) is passed -1.
				int curveSubdivisions = ( n == 4 ? -1 : 16 );

				Mesh mesh = MeshManager.Instance.CreateCurvedIllusionPlane( meshNameUnique, plane,
					new Vec2( 2.0f, 2.0f ), planeDistanceFromCenter, subdivisions, false, 1, new Vec2( 1, 1 ), upVector, meshRotation, curveSubdivisions );

				MeshObject meshObject = SceneManager.Instance.CreateMeshObject( mesh.Name );
				// Drawn in the SkiesEarly queue and casting no shadows.
				meshObject.RenderQueueGroup = RenderQueueGroups.SkiesEarly;
				meshObject.CastShadows = false;
				meshObject.SetMaterialNameForAllSubObjects( skyDomeMaterial.Name );

				foreach( MeshObject.SubObject subObject in meshObject.SubObjects )
					subObject.AllowFrustumGlobalClipPlanes = false;

				//long before rendering of other objects
				meshObject.ThisIsSkyGeometry = true;

				skyDomeMeshes[ n ] = mesh;
				skyDomeMeshObjects[ n ] = meshObject;
			}

			skyDomeSceneNode = new SceneNode();
			// Culling is off because OnRender moves the node to the camera every frame.
			skyDomeSceneNode.AllowSceneManagementCulling = false;
			foreach( MeshObject meshObject in skyDomeMeshObjects )
				skyDomeSceneNode.Attach( meshObject );

			updateFromMainParameters = false;
			updateFromColor = false;
		}

		/// <summary>
		/// Does nothing when nothing is built. Mesh objects are detached and disposed before their
		/// node, and the meshes they draw are disposed last.
		/// </summary>
		void Destroy()
		{
			if( skyDomeSceneNode != null )
			{
				foreach( MeshObject meshObject in skyDomeMeshObjects )
				{
					skyDomeSceneNode.Detach( meshObject );
					meshObject.Dispose();
				}
				skyDomeSceneNode.Dispose();

				foreach( Mesh mesh in skyDomeMeshes )
					mesh.Dispose();

				skyDomeMeshes = null;
				skyDomeMeshObjects = null;
				skyDomeSceneNode = null;
			}

			if( skyDomeMaterial != null )
			{
				skyDomeMaterial.Dispose();
				skyDomeMaterial = null;
			}
		}

		protected override void OnCreate()
		{
			base.OnCreate();

			// These setters work only because the constructor has already made this object, or the
			// sky that was there before it, the instance.
			Diffuse1Map.Texture = @"Types\Base\SkyDome\DefaultSkyDome.jpg";
			Diffuse1Map.Tiling = 5;
			Diffuse1Map.ScrollSpeed = new Vec2( 0.005f, 0 );

			Diffuse2Map.Texture = @"Types\Base\SkyDome\DefaultSkyDome2.jpg";
			Diffuse2Map.Tiling = 4;
			Diffuse2Map.ScrollSpeed = new Vec2( 0.018f, 0 );

			HorizonMap = @"Types\Base\SkyDome\DefaultSkyDomeHorizon.png";
		}

		/// <summary>
		/// Claims the slot if it is still empty, for example after the previous sky was destroyed;
		/// a sky created while another holds it never builds geometry.
		/// </summary>
		protected override void OnPostCreate( bool loaded )
		{
			if( instance == null )
				instance = this;

			base.OnPostCreate( loaded );

			//only one sky can exists. Allow to fast preview in type editor
			if( instance == this )
			{
				Init();
			}
		}

		/// <summary>
		/// Only the owner tears down geometry, before base.OnDestroy; the slot is released
		/// afterwards so the next sky can claim it.
		/// </summary>
		protected override void OnDestroy()
		{
			if( instance == this )
				Destroy();

			base.OnDestroy();

			//only one sky can exists. Allow to fast preview in type editor
			if( instance == this )
				instance = null;
		}

		/// <summary>
		/// Pending rebuilds run first, so this frame already uses the new geometry.
		/// </summary>
		protected internal override void OnRender( Camera camera )
		{
			base.OnRender( camera );

			if( updateFromMainParameters )
				Init();

			// Shadow-map cameras leave the dome where it is.
			if( !camera.IsForShadowMapGeneration() )
			{
				if( skyDomeSceneNode != null )
				{
					Vec3 cameraPos = camera.Position;
					// A reflected camera's position is mirrored, so the dome stays centered on the
					// viewpoint actually rendered.
					if( camera.IsReflected() )
						cameraPos = camera.GetReflectionMatrix() * cameraPos;

					skyDomeSceneNode.Position = cameraPos;

					// The midpoint of the clip range: near 0.1 and far 1000 give 500.05, placing
					// the unit-distance planes between the clip planes.
					float scaleValue = ( camera.NearClipDistance + camera.FarClipDistance ) / 2;
					skyDomeSceneNode.Scale = new Vec3( scaleValue, scaleValue, scaleValue );
				}
			}

			// Applied on every camera, shadow cameras included, and only once the material exists.
			if( updateFromColor && skyDomeMaterial != null )
			{
				skyDomeMaterial.ColorScale = color * power;
				updateFromColor = false;
			}
		}

		/// <summary>
		/// Schedules a full rebuild through Init on the next render.
		/// </summary>
		internal void _ForceUpdate()
		{
			updateFromMainParameters = true;
		}

		protected override void OnPreloadResources()
		{
			base.OnPreloadResources();

			// Only the owning sky has a material after Init; others skip preloading.
			if( skyDomeMaterial != null )
				skyDomeMaterial.PreloadResources();
		}

		/// <summary>
		/// Null until Init has run, and on any sky that is not the instance.
		/// </summary>
		public _SkyDomeMaterial _GetMaterial()
		{
			return skyDomeMaterial;
		}
	}
}
