/*
 * Keeps a cube texture for a box-shaped map zone. The texture is either generated by rendering the
 * scene from the zone's position in six axis directions, or named by a custom cubemap that is
 * loaded instead. Property setters only mark work (needCreateTexture, needUpdateTexture) or drop
 * GPU resources; UpdateCubemap, driven by OnRenderFrame or UpdateTexture, later creates the
 * texture and renders it. The precompiled mode renders once into a static cube texture through a
 * temporary 2D target and CPU blits, while the every-frame mode keeps six face targets and redraws
 * them each frame. Each render is wrapped by OnBeforeCubemapUpdate and OnAfterCubemapUpdate, which
 * hide and then restore objects through a static list shared by all zones.
 */
using System;
using System.Collections.Generic;
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.MapSystem;
using Engine.SoundSystem;
using Engine.Renderer;
using System.Drawing.Design;
using System.ComponentModel;
using Engine.Utils;
using Engine.PhysicsSystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents a cubemap zone.
	/// </summary>
	[ExtendedFunctionalityDescriptor( "Engine.MapSystem.Editor.CubemapZoneExtendedFunctionalityDescriptor, MapSystem.Editor" )]
	public class CubemapZone : MapObject
	{
		/// <summary>
		/// A common cubemap zone type enumeration.
		/// </summary>
		public enum TextureSizeTypes
		{
			/// <summary>
			/// Each entry becomes a square side length in GetTextureSize, from 64 up to 2048
			/// pixels.
			/// </summary>
			Size64x64,
			Size128x128,
			Size256x256,
			Size512x512,
			Size1024x1024,
			Size2048x2048,
		}

		/// <summary>
		/// Represent a common cubemap zone update delegate.
		/// </summary>
		/// <param name="cubemapZone"></param>
		public delegate void CubemapUpdateDelegate( CubemapZone cubemapZone );

		/// <summary>
		/// Serialized settings; changing the texture-shaping ones through their properties discards
		/// the current texture so it is rebuilt with the new values.
		/// </summary>
		[FieldSerialize( "textureSize" )]
		private TextureSizeTypes textureSize = TextureSizeTypes.Size256x256;
		[FieldSerialize( "updateEveryFrame" )]
		private bool updateEveryFrame;
		[FieldSerialize( "useHDRTexture" )]
		private bool useHDRTexture;
		[FieldSerialize( "allowHDRCompositor" )]
		private bool allowHDRCompositor;
		[FieldSerialize( "customTextureName" )]
		private string customTextureName = "";
		[FieldSerialize( "globalZone" )]
		private bool globalZone;
		/// <summary>
		/// Used as the generation cameras' near and far clip distances; the setter rejects negative
		/// values and a zero minimum paired with a nonzero maximum.
		/// </summary>
		[FieldSerialize( "nearFarClipDistance" )]
		private Range nearFarClipDistance = new Range( 1, 1000 );

		/// <summary>
		/// Scene filters applied while rendering: drawDynamicObjects and drawEffects are read by
		/// OnBeforeCubemapUpdate, shadowsEnabled and materialScheme are copied onto the viewports.
		/// </summary>
		[FieldSerialize( "drawDynamicObjects" )]
		private bool drawDynamicObjects;
		[FieldSerialize( "drawEffects" )]
		private bool drawEffects;
		[FieldSerialize( "shadowsEnabled" )]
		private bool shadowsEnabled;
		[FieldSerialize( "materialScheme" )]
		private string materialScheme = "";

		/// <summary>
		/// Both start true, so the first OnRenderFrame creates the texture and, in precompiled
		/// mode, renders it; needCreateTexture forces a rebuild, needUpdateTexture only a
		/// re-render.
		/// </summary>
		bool needUpdateTexture = true;
		bool needCreateTexture = true;

		/// <summary>
		/// Precompiled mode state: a static cube texture whose six faces are filled by
		/// PrecompiledMethodode_UpdateTexture.
		/// </summary>
		class PrecompiledMethodData
		{
			public Renderer.Texture texture;
		}
		PrecompiledMethodData precompiledMethodData;

		/// <summary>
		/// Every-frame mode state: one render-target cube texture plus a camera and viewport per
		/// face, kept alive between frames and disposed by UpdateEveryFrame_Destroy.
		/// </summary>
		class UpdateEveryFrameData
		{
			public Renderer.Texture texture;

			public class FaceItem
			{
				public Renderer.RenderTexture renderTexture;
				public Renderer.Camera camera;
				public Renderer.Viewport viewport;
			}
			/// <summary>
			/// Six entries indexed like the cube faces, in the order used by
			/// UpdateEveryFrame_Update.
			/// </summary>
			public FaceItem[] renderTextures;
		}
		UpdateEveryFrameData updateEveryFrameData;

		/// <summary>
		/// When true, OnRenderFrame skips the every-frame redraw; UpdateTexture still forces one.
		/// </summary>
		bool suspendUpdatingEveryFrame;

		/// <summary>
		/// Set only when OnBeforeCubemapUpdate switched scene effects off, so OnAfterCubemapUpdate
		/// switches them back on only in that case.
		/// </summary>
		bool drawEffectsDisabled;

		/// <summary>
		/// Attached objects hidden for the current render, restored and cleared in
		/// OnAfterCubemapUpdate; being static, it is shared by every zone, so before/after pairs
		/// must not interleave.
		/// </summary>
		static List<MapObjectAttachedObject> hideAttachedObjects = new List<MapObjectAttachedObject>( 64 );

		/// <summary>
		/// The zone whose GlobalZone is true, returned by GetGlobalZone; set by the GlobalZone
		/// setter and OnPostCreate, cleared on destroy.
		/// </summary>
		private static CubemapZone globalZoneInstance;

		//type
		[TypeField]
		CubemapZoneType type;
		public CubemapZoneType Type
		{
			get { return type; }
		}

		[DefaultValue( false )]
		public bool UpdateEveryFrame
		{
			get { return updateEveryFrame; }
			set
			{
				// Outside editor simulation the mode is fixed once PostCreate has run, because the
				// existing resources belong to one mode.
				if( IsPostCreated && EntitySystemWorld.Instance.WorldSimulationType != WorldSimulationTypes.Editor )
				{
					Log.Warning( "Unable to change \"UpdateEveryFrame\" mode after initialization (after PostCreate call)." );
					return;
				}
				if( updateEveryFrame == value )
					return;
				updateEveryFrame = value;
				// Both data sets are dropped so the next UpdateCubemap builds resources for the
				// new mode.
				PrecompiledMethod_Destroy();
				UpdateEveryFrame_Destroy();
				needCreateTexture = true;
			}
		}

		[DefaultValue( TextureSizeTypes.Size256x256 )]
		[Description( "The size of the generated texture." )]
		public TextureSizeTypes TextureSize
		{
			get { return textureSize; }
			set
			{
				if( textureSize == value )
					return;
				textureSize = value;
				// Size, HDR format and the HDR compositor are fixed when the texture and viewports
				// are created, so these setters destroy both resources and request a rebuild.
				PrecompiledMethod_Destroy();
				UpdateEveryFrame_Destroy();
				needCreateTexture = true;
			}
		}

		[DefaultValue( false )]
		public bool UseHDRTexture
		{
			get { return useHDRTexture; }
			set
			{
				if( useHDRTexture == value )
					return;
				useHDRTexture = value;
				PrecompiledMethod_Destroy();
				UpdateEveryFrame_Destroy();
				needCreateTexture = true;
			}
		}

		[DefaultValue( false )]
		public bool AllowHDRCompositor
		{
			get { return allowHDRCompositor; }
			set
			{
				if( allowHDRCompositor == value )
					return;
				allowHDRCompositor = value;
				PrecompiledMethod_Destroy();
				UpdateEveryFrame_Destroy();
				needCreateTexture = true;
			}
		}

		[Editor( typeof( Renderer.EditorTextureUITypeEditor ), typeof( UITypeEditor ) )]
		[Description( "The name of a custom texture. Cubemap texture with this name it will be loaded, i.e. it will not be generated." )]
		[EditorTextureType( Renderer.Texture.Type.Cubic )]
		public string CustomTextureName
		{
			get { return customTextureName; }
			set
			{
				if( customTextureName == value )
					return;
				customTextureName = value;

				//change render method
				if( !string.IsNullOrEmpty( customTextureName ) )
				{
					PrecompiledMethod_Destroy();
					UpdateEveryFrame_Destroy();
				}
				else
					needCreateTexture = true;
			}
		}

		[DefaultValue( false )]
		[Description( "A value which indicates whether this zone is global. Global zones are convenient for using for an environment mapping. When the object is not within the limits of any zone the global zone is used." )]
		public bool GlobalZone
		{
			get { return globalZone; }
			set
			{
				//check for existence another CubemapZone with GlobalZone=true
				if( value )
				{
					foreach( Entity obj in Map.Instance.Children )
					{
						CubemapZone zone = obj as CubemapZone;
						if( zone != null && zone != this && zone.GlobalZone )
						{
							Log.Warning( "The global zone is already exists ({0}).", zone.ToString() );
							return;
						}
					}
				}

				globalZone = value;
				if( globalZone )
					globalZoneInstance = this;
				else
				{
					if( globalZoneInstance == this )
						globalZoneInstance = null;
				}
			}
		}

		[DefaultValue( typeof( Range ), "1 1000" )]
		[Description( "The generation camera near far clip distance range." )]
		public Range NearFarClipDistance
		{
			get { return nearFarClipDistance; }
			set
			{
				// Examples: (-1, 100) and (0, 500) are rejected, (0, 0) and (0.5, 500) are
				// accepted.
				if( value.Minimum < 0 || value.Maximum < 0 )
				{
					Log.Warning( "Invalid value." );
					return;
				}
				if( value.Minimum == 0 && value.Maximum != 0 )
				{
					Log.Warning( "Invalid value." );
					return;
				}
				if( nearFarClipDistance == value )
					return;
				nearFarClipDistance = value;

				// Clip distances are read on each render, so a re-render is enough and no rebuild
				// is needed.
				needUpdateTexture = true;
			}
		}

		[DefaultValue( false )]
		public bool DrawDynamicObjects
		{
			get { return drawDynamicObjects; }
			set
			{
				if( drawDynamicObjects == value )
					return;
				drawDynamicObjects = value;

				needUpdateTexture = true;
			}
		}

		[DefaultValue( false )]
		public bool DrawEffects
		{
			get { return drawEffects; }
			set
			{
				if( drawEffects == value )
					return;
				drawEffects = value;

				needUpdateTexture = true;
			}
		}

		[DefaultValue( false )]
		public bool ShadowsEnabled
		{
			get { return shadowsEnabled; }
			set
			{
				if( shadowsEnabled == value )
					return;
				shadowsEnabled = value;

				// Every-frame viewports persist, so the new value is pushed onto them; precompiled
				// viewports are created per render and pick up the field then.
				if( updateEveryFrameData != null )
				{
					foreach( UpdateEveryFrameData.FaceItem item in updateEveryFrameData.renderTextures )
					{
						item.viewport.ShadowsEnabled = shadowsEnabled;
					}
				}


				needUpdateTexture = true;
			}
		}

		[DefaultValue( "" )]
		public string MaterialScheme
		{
			get { return materialScheme; }
			set
			{
				if( materialScheme == value )
					return;
				materialScheme = value;

				if( updateEveryFrameData != null )
				{
					foreach( UpdateEveryFrameData.FaceItem item in updateEveryFrameData.renderTextures )
					{
						item.viewport.MaterialScheme = materialScheme;
					}
				}

				needUpdateTexture = true;
			}
		}

		[Browsable( false )]
		public bool SuspendUpdatingEveryFrame
		{
			get { return suspendUpdatingEveryFrame; }
			set { suspendUpdatingEveryFrame = value; }
		}

		protected override void OnPostCreate( bool loaded )
		{
			base.OnPostCreate( loaded );

			// Subscribing lets the zone notice a destroyed render context and re-render its
			// precompiled faces.
			RenderSystem.Instance.RenderSystemEvent += RenderSystem_RenderSystemEvent;

			if( globalZone )
				globalZoneInstance = this;
		}

		protected override void OnDestroy()
		{
			// Teardown mirrors OnPostCreate: clear the global reference, unsubscribe, then release
			// both modes' resources before the base class runs.
			if( globalZoneInstance == this )
				globalZoneInstance = null;

			RenderSystem.Instance.RenderSystemEvent -= RenderSystem_RenderSystemEvent;

			PrecompiledMethod_Destroy();
			UpdateEveryFrame_Destroy();

			base.OnDestroy();
		}

		protected override void OnSetTransform( ref Vec3 pos, ref Quat rot, ref Vec3 scl )
		{
			// Rotation is always replaced with identity, keeping the box axis-aligned and the face
			// cameras on the world axes.
			Quat identityRot = Quat.Identity;
			base.OnSetTransform( ref pos, ref identityRot, ref scl );
		}

		protected override void OnCalculateMapBounds( ref Bounds bounds )
		{
			base.OnCalculateMapBounds( ref bounds );

			// Adds the zone box so the map bounds cover the whole zone volume.
			bounds.Add( GetBox().ToBounds() );
		}

		/// <summary>
		/// Order matters: create resources first, then render. A custom texture name skips
		/// creation, and then neither data set is present, so nothing renders. Creation failures
		/// leave the data null and needCreateTexture false, so nothing is retried until a setting
		/// requests a rebuild. forceUpdate overrides both the needUpdateTexture check and
		/// SuspendUpdatingEveryFrame.
		/// </summary>
		void UpdateCubemap( bool forceUpdate )
		{
			if( string.IsNullOrEmpty( CustomTextureName ) )
			{
				if( needCreateTexture )
				{
					if( UpdateEveryFrame )
						UpdateEveryFrame_Create();
					else
					{
						PrecompiledMethod_Create();
						// A freshly created precompiled texture is empty, so it is marked for
						// rendering in the step below.
						NeedUpdateTexture();
					}
					needCreateTexture = false;
				}
			}

			if( !UpdateEveryFrame && precompiledMethodData != null )
			{
				if( needUpdateTexture || forceUpdate )
				{
					PrecompiledMethodode_UpdateTexture();
					needUpdateTexture = false;
				}
			}
			if( UpdateEveryFrame && updateEveryFrameData != null )
			{
				if( !SuspendUpdatingEveryFrame || forceUpdate )
					UpdateEveryFrame_Update();
			}
		}

		/// <summary>
		/// Called per rendered frame; renders only when needed, except in every-frame mode, which
		/// redraws on each call unless suspended.
		/// </summary>
		protected internal override void OnRenderFrame()
		{
			base.OnRenderFrame();
			UpdateCubemap( false );
		}


		protected internal override void OnRender( Camera camera )
		{
			base.OnRender( camera );

			// In the editor's main camera, draws the zone box in blue, grown by 0.01, while the
			// zone's editor layer is visible.
			if( camera.Purpose == Camera.Purposes.MainCamera && EntitySystemWorld.Instance.IsEditor() )
			{
				if( EditorLayer.Visible )
				{
					camera.DebugGeometry.Color = new ColorValue( 0, 0, 1 );
					Bounds b = GetBox().ToBounds();
					b.Expand( .01f );
					camera.DebugGeometry.AddBounds( b );
				}
			}
		}

		/// <summary>
		/// Occurs when cubemap will be updated by code.
		/// </summary>

		public event CubemapUpdateDelegate BeforeCubemapUpdate;
		/// <summary>
		/// Raised after hidden objects and effects are restored and before cubemap generation mode
		/// is switched off.
		/// </summary>
		public event CubemapUpdateDelegate AfterCubemapUpdate;
		/// <summary>
		/// Prepares the scene for a cubemap render and must be followed by OnAfterCubemapUpdate.
		/// With drawDynamicObjects false, any visible object having a non-static physics body has
		/// all its visible attached objects hidden; for other objects, attached objects without a
		/// TypeObject are hidden in that case too. Editor-only attached objects are always hidden.
		/// Each hidden item goes into hideAttachedObjects for restoring.
		/// </summary>
		protected virtual void OnBeforeCubemapUpdate()
		{
			Map.Instance.SetCubemapGenerationMode( true );

			if( BeforeCubemapUpdate != null )
				BeforeCubemapUpdate( this );

			foreach( Entity entity in Map.Instance.Children )
			{
				MapObject mapObject = entity as MapObject;
				if( mapObject != null && mapObject.Visible )
				{
					if( !drawDynamicObjects )
					{
						//disable by PhysicsModel
						if( mapObject.PhysicsModel != null )
						{
							if( Array.Exists<Body>( mapObject.PhysicsModel.Bodies, delegate( Body body )
							{
								return !body.Static;
							} ) )
							{
								foreach( MapObjectAttachedObject attachedObject in mapObject.AttachedObjects )
								{
									if( attachedObject.Visible )
									{
										attachedObject.Visible = false;
										hideAttachedObjects.Add( attachedObject );
									}
								}
								// The whole object is already hidden, so the per-attachment pass
								// below is skipped.
								continue;
							}
						}
					}

					//disable attached objects
					foreach( MapObjectAttachedObject attachedObject in mapObject.AttachedObjects )
					{
						if( attachedObject.Visible )
						{
							//no TypeObject, make invisible 
							if( !drawDynamicObjects && attachedObject.TypeObject == null )
							{
								attachedObject.Visible = false;
								hideAttachedObjects.Add( attachedObject );
							}
							else if( attachedObject.TypeObject != null && attachedObject.TypeObject.OnlyForEditor )
							{
								attachedObject.Visible = false;
								hideAttachedObjects.Add( attachedObject );
							}
						}
					}
				}
			}

			//disable effects
			if( !drawEffects && SceneManager.Instance.DrawEffects )
			{
				SceneManager.Instance.DrawEffects = false;
				drawEffectsDisabled = true;
			}
		}

		/// <summary>
		/// Undoes OnBeforeCubemapUpdate in reverse: effects, then hidden attachments, then the
		/// event, then generation mode.
		/// </summary>
		protected virtual void OnAfterCubemapUpdate()
		{
			if( drawEffectsDisabled )
			{
				SceneManager.Instance.DrawEffects = true;
				drawEffectsDisabled = false;
			}

			foreach( MapObjectAttachedObject attachedObject in hideAttachedObjects )
				attachedObject.Visible = true;
			hideAttachedObjects.Clear();

			if( AfterCubemapUpdate != null )
				AfterCubemapUpdate( this );

			Map.Instance.SetCubemapGenerationMode( false );
		}

		/// <summary>
		/// Schedules a precompiled re-render on the next OnRenderFrame; it has no effect in
		/// every-frame mode.
		/// </summary>
		public void NeedUpdateTexture()
		{
			needUpdateTexture = true;
		}

		public void UpdateTexture()
		{
			UpdateCubemap( true );
		}

		/// <summary>
		/// Renders the six faces into a temporary 2D target and writes each face to its own file;
		/// it does not use or change the zone's own texture. HDR is refused up front. Returns false
		/// if the texture can't be created or a face fails, after restoring the scene and disposing
		/// the temporaries.
		/// </summary>
		public bool SaveCubemapToFile( string realFileName )
		{
			if( useHDRTexture )
			{
				Log.Warning( "CubemapZone: SaveCubemapToFile: Unable to write HDR texture. Currently, this feature is not supported." );
				return false;
			}

			int textureSize = GetTextureSize( TextureSize );

			//create a new texture
			string name = TextureManager.Instance.GetUniqueName( string.Format( "CubemapZone{0}_",
				textureSize ) );
			PixelFormat pixelFormat = useHDRTexture ? PixelFormat.FLOAT16_RGBA : PixelFormat.R8G8B8A8;
			Texture texture = TextureManager.Instance.Create( name, Texture.Type.Type2D, new Vec2i( textureSize, textureSize ), 1, 0, pixelFormat, Texture.Usage.RenderTarget );
			if( texture == null )
			{
				Log.Warning( "CubemapZone: SaveCubemapToFile: Unable to create texture." );
				return false;
			}

			RenderTexture renderTexture = texture.GetBuffer().GetRenderTarget();
			( (RenderTarget)renderTexture ).AutoUpdate = false;

			//create a camera
			Camera camera = SceneManager.Instance.CreateCamera( SceneManager.Instance.GetUniqueCameraName( "CubemapZone" ) );
			camera.Purpose = Camera.Purposes.RenderToTextureCamera;
			( (RenderFrustum)camera ).AspectRatio = 1.0f;
			( (RenderFrustum)camera ).Fov = new Degree( 90 );
			camera.Position = Position;
			( (RenderFrustum)camera ).NearClipDistance = nearFarClipDistance.Minimum;
			( (RenderFrustum)camera ).FarClipDistance = nearFarClipDistance.Maximum;

			//create viewport
			Viewport viewport = ( (RenderTarget)renderTexture ).AddViewport( camera );
			viewport.ShadowsEnabled = shadowsEnabled;
			viewport.MaterialScheme = materialScheme;
			bool enabledHDR = allowHDRCompositor && RendererWorld.Instance.DefaultViewport.GetCompositorInstance( "HDR" ) != null;
			if( enabledHDR )
			{
				viewport.AddCompositor( "HDR", 0 );
				viewport.SetCompositorEnabled( "HDR", true );
			}

			//suffix names for cubemap faces
			string[] suffixNames = new string[] { "_fr", "_bk", "_lf", "_rt", "_up", "_dn" };

			bool result = true;

			OnBeforeCubemapUpdate();

			for( int n = 0; n < 6; n++ )
			{
				Vec3 direction = Vec3.Zero;
				Vec3 up = Vec3.Zero;
				switch( n )
				{
				case 0:
					direction = Vec3.XAxis;
					up = Vec3.ZAxis;
					break;
				case 1:
					direction = -Vec3.XAxis;
					up = Vec3.ZAxis;
					break;
				case 2:
					direction = Vec3.YAxis;
					up = Vec3.ZAxis;
					break;
				case 3:
					direction = -Vec3.YAxis;
					up = Vec3.ZAxis;
					break;
				case 4:
					direction = Vec3.ZAxis;
					up = -Vec3.XAxis;
					break;
				case 5:
					direction = -Vec3.ZAxis;
					up = Vec3.XAxis;
					break;
				}

				camera.FixedUp = up;
				camera.Direction = direction;

				string fileName = System.IO.Path.GetFileNameWithoutExtension( realFileName );
				// A trailing face suffix in the given name is removed case-insensitively before
				// adding each face's own; for example "maps/sky_FR.png" gives "maps/sky_bk.png"
				// for face 1. Names shorter than four characters are used as they are.
				if( fileName.Length >= 4 )
				{
					string suffixName = fileName.Substring( fileName.Length - 3 );
					foreach( string s in suffixNames )
					{
						if( string.Compare( s, suffixName, true ) == 0 )
						{
							fileName = fileName.Substring( 0, fileName.Length - 3 );
							break;
						}
					}
				}
				string localFileName = string.Format( @"{0}/{1}{2}{3}", System.IO.Path.GetDirectoryName( realFileName ), fileName, suffixNames[ n ], System.IO.Path.GetExtension( realFileName ) );

				//update
				try
				{
					renderTexture.Update( true );
					renderTexture.WriteContentsToFile( localFileName );
				}
				catch( Exception e )
				{
					Log.Warning( e.ToString() );
					result = false;
					// The first failing face stops the loop; faces already written stay on disk.
					break;
				}
			}

			// Runs even after a failure, so hidden objects and effects are always restored.
			OnAfterCubemapUpdate();

			viewport.Dispose();
			( (MovableObject)camera ).Dispose();
			texture.Dispose();

			return result;
		}

		void RenderSystem_RenderSystemEvent( RenderSystemEvents e )
		{
			// A destroyed context only matters for the precompiled texture, whose faces are then
			// rendered again on the next OnRenderFrame.
			if( e == RenderSystemEvents.ContextDestroyed )
			{
				if( precompiledMethodData != null )
					needUpdateTexture = true;
			}
		}

		/// <summary>
		/// Custom name first, then the active mode's texture; returns "" when no texture exists
		/// yet, such as before the first frame or after a failed create.
		/// </summary>
		public string GetTextureName()
		{
			if( !string.IsNullOrEmpty( customTextureName ) )
				return customTextureName;

			if( updateEveryFrame )
			{
				if( updateEveryFrameData != null )
					return updateEveryFrameData.texture.Name;
			}
			else
			{
				if( precompiledMethodData != null )
					return precompiledMethodData.texture.Name;
			}

			return "";
		}

		/// <summary>
		/// Switches on the textureSize field to give the side length in pixels, for example
		/// Size256x256 gives 256; unknown values go to Log.Fatal and 0 is returned.
		/// </summary>
		int GetTextureSize( TextureSizeTypes size )
		{
			int textureSize = 0;
			switch( this.textureSize )
			{
			case TextureSizeTypes.Size64x64:
				textureSize = 64;
				break;
			case TextureSizeTypes.Size128x128:
				textureSize = 128;
				break;
			case TextureSizeTypes.Size256x256:
				textureSize = 256;
				break;
			case TextureSizeTypes.Size512x512:
				textureSize = 512;
				break;
			case TextureSizeTypes.Size1024x1024:
				textureSize = 1024;
				break;
			case TextureSizeTypes.Size2048x2048:
				textureSize = 2048;
				break;
			default:
				Log.Fatal( "CubemapZone: not implemented." );
				break;
			}

			return textureSize;
		}

		void PrecompiledMethod_Create()
		{
			// Releases any earlier texture first, so repeated calls never keep two.
			PrecompiledMethod_Destroy();

			PrecompiledMethodData data = new PrecompiledMethodData();

			int textureSize = GetTextureSize( TextureSize );

			//create a new texture
			string name = TextureManager.Instance.GetUniqueName( string.Format( "CubemapZone{0}_",
				textureSize ) );
			PixelFormat pixelFormat = useHDRTexture ? PixelFormat.FLOAT16_RGBA : PixelFormat.R8G8B8A8;
			Texture.Usage textureUsage = Texture.Usage.Static | Texture.Usage.WriteOnly |
				Texture.Usage.AutoMipmap;
			// A cube texture has a depth of one; -1 mipmaps go together with AutoMipmap. The faces
			// are filled by CPU blits in PrecompiledMethodode_UpdateTexture.
			data.texture = TextureManager.Instance.Create( name, Texture.Type.Cubic,
				new Vec2i( textureSize, textureSize ), 1, -1, pixelFormat, textureUsage );
			if( data.texture == null )
			{
				Log.Warning( "CubemapZone: PrecompiledMethodData_Create: Unable to create texture." );
				return;
			}

			// Assigned only on success, so a null field means no precompiled texture and
			// UpdateCubemap skips rendering.
			precompiledMethodData = data;
		}

		void PrecompiledMethod_Destroy()
		{
			if( precompiledMethodData != null )
			{
				if( precompiledMethodData.texture != null )
					precompiledMethodData.texture.Dispose();

				precompiledMethodData = null;
			}
		}

		/// <summary>
		/// Each face is rendered from the zone position with a 90-degree, aspect-1 camera into a
		/// temporary 2D target, then that target's pixels are blitted into face n of the static
		/// cube texture through a locked buffer. The face order is -Y, +Y, +Z, -Z, +X, -X, the same
		/// as UpdateEveryFrame_Update. A render exception stops the loop, leaving later faces
		/// unchanged. The temporary target, camera and viewport are disposed at the end.
		/// </summary>
		void PrecompiledMethodode_UpdateTexture()
		{
			int textureSize = GetTextureSize( TextureSize );

			//create a new texture for rendering
			string name = TextureManager.Instance.GetUniqueName( string.Format( "CubemapZone{0}_",
				textureSize ) );
			PixelFormat pixelFormat = useHDRTexture ? PixelFormat.FLOAT16_RGBA : PixelFormat.R8G8B8A8;
			Texture texture = TextureManager.Instance.Create( name, Texture.Type.Type2D, new Vec2i( textureSize, textureSize ), 1, 0, pixelFormat, Texture.Usage.RenderTarget );
			if( texture == null )
			{
				Log.Warning( "CubemapZone: PrecompiledMethodMode_UpdateTexture: Unable to create texture." );
				return;
			}

			RenderTexture renderTexture = texture.GetBuffer().GetRenderTarget();
			( (RenderTarget)renderTexture ).AutoUpdate = false;

			//create a camera
			Camera camera = SceneManager.Instance.CreateCamera( SceneManager.Instance.GetUniqueCameraName( "CubemapZone" ) );
			camera.Purpose = Camera.Purposes.RenderToTextureCamera;
			( (RenderFrustum)camera ).AspectRatio = 1.0f;
			( (RenderFrustum)camera ).Fov = new Degree( 90 );
			camera.Position = Position;
			( (RenderFrustum)camera ).NearClipDistance = nearFarClipDistance.Minimum;
			( (RenderFrustum)camera ).FarClipDistance = nearFarClipDistance.Maximum;

			//create viewport
			Viewport viewport = ( (RenderTarget)renderTexture ).AddViewport( camera );
			viewport.ShadowsEnabled = shadowsEnabled;
			viewport.MaterialScheme = materialScheme;
			bool enabledHDR = allowHDRCompositor && RendererWorld.Instance.DefaultViewport.GetCompositorInstance( "HDR" ) != null;
			if( enabledHDR )
			{
				viewport.AddCompositor( "HDR", 0 );
				viewport.SetCompositorEnabled( "HDR", true );
			}

			OnBeforeCubemapUpdate();

			for( int n = 0; n < 6; n++ )
			{
				Vec3 direction = Vec3.Zero;
				Vec3 up = Vec3.Zero;
				switch( n )
				{
				case 0:
					direction = -Vec3.YAxis;
					up = Vec3.ZAxis;
					break;
				case 1:
					direction = Vec3.YAxis;
					up = Vec3.ZAxis;
					break;
				case 2:
					direction = Vec3.ZAxis;
					up = -Vec3.XAxis;
					break;
				case 3:
					direction = -Vec3.ZAxis;
					up = Vec3.XAxis;
					break;
				case 4:
					direction = Vec3.XAxis;
					up = Vec3.ZAxis;
					break;
				case 5:
					direction = -Vec3.XAxis;
					up = Vec3.ZAxis;
					break;
				}

				camera.FixedUp = up;
				camera.Direction = direction;

				//update
				try
				{
					renderTexture.Update( false );
				}
				catch( Exception e )
				{
					Log.Warning( e.ToString() );
					break;
				}

				HardwarePixelBuffer srcBuffer = texture.GetBuffer();
				// Face n of the cube texture is locked, and the render target's pixels are copied
				// into the locked memory.
				HardwarePixelBuffer dstBuffer = precompiledMethodData.texture.GetBuffer( n );
				dstBuffer.Lock( HardwareBuffer.LockOptions.Normal );
				PixelBox dest = dstBuffer.GetCurrentLock();
				srcBuffer.BlitToMemory( dest );
				dstBuffer.Unlock();
			}

			OnAfterCubemapUpdate();

			viewport.Dispose();
			( (MovableObject)camera ).Dispose();
			texture.Dispose();
		}

		/// <summary>
		/// Builds a render-target cube texture and, for each of its six faces, a non-auto-updating
		/// target with its own 90-degree camera and viewport. With AutoUpdate off, faces are drawn
		/// only when UpdateEveryFrame_Update calls them. Camera position and clip distances are
		/// left for each update, since the zone can move.
		/// </summary>
		void UpdateEveryFrame_Create()
		{
			UpdateEveryFrame_Destroy();

			UpdateEveryFrameData data = new UpdateEveryFrameData();

			int textureSize = GetTextureSize( TextureSize );
			string name = TextureManager.Instance.GetUniqueName( string.Format( "CubemapZone{0}_",
				textureSize ) );
			PixelFormat pixelFormat = useHDRTexture ? PixelFormat.FLOAT16_RGBA : PixelFormat.R8G8B8A8;
			data.texture = TextureManager.Instance.Create( name, Texture.Type.Cubic,
				new Vec2i( textureSize, textureSize ), 1, 0, pixelFormat, Texture.Usage.RenderTarget );
			if( data.texture == null )
			{
				Log.Warning( "CubemapZone: UpdateEveryFrameData_Create: Unable to create texture." );
				return;
			}

			data.renderTextures = new UpdateEveryFrameData.FaceItem[ 6 ];
			for( int n = 0; n < 6; n++ )
			{
				UpdateEveryFrameData.FaceItem renderData = new UpdateEveryFrameData.FaceItem();
				data.renderTextures[ n ] = renderData;

				renderData.renderTexture = data.texture.GetBuffer( n ).GetRenderTarget();
				( (RenderTarget)renderData.renderTexture ).AutoUpdate = false;

				Camera camera = SceneManager.Instance.CreateCamera(
					SceneManager.Instance.GetUniqueCameraName( "CubemapZone" ) );
				renderData.camera = camera;
				camera.Purpose = Camera.Purposes.RenderToTextureCamera;
				( (RenderFrustum)camera ).AspectRatio = 1.0f;
				( (RenderFrustum)camera ).Fov = new Degree( 90 );

				renderData.viewport = ( (RenderTarget)renderData.renderTexture ).AddViewport( camera );
				renderData.viewport.ShadowsEnabled = shadowsEnabled;
				renderData.viewport.MaterialScheme = materialScheme;

				bool enabledHDR = allowHDRCompositor && RendererWorld.Instance.DefaultViewport.GetCompositorInstance( "HDR" ) != null;
				if( enabledHDR )
				{
					renderData.viewport.AddCompositor( "HDR", 0 );
					renderData.viewport.SetCompositorEnabled( "HDR", true );
				}
			}

			// Assigned only after all six faces are set up; a texture failure returns early and
			// leaves the field null.
			updateEveryFrameData = data;
		}

		/// <summary>
		/// Viewports and cameras are disposed before the cube texture that owns the face targets;
		/// null checks cover a partly built set.
		/// </summary>
		void UpdateEveryFrame_Destroy()
		{
			if( updateEveryFrameData != null )
			{
				if( updateEveryFrameData.renderTextures != null )
				{
					foreach( UpdateEveryFrameData.FaceItem item in updateEveryFrameData.renderTextures )
					{
						if( item.viewport != null )
							item.viewport.Dispose();
						if( item.camera != null )
							( (MovableObject)item.camera ).Dispose();
					}
				}

				if( updateEveryFrameData.texture != null )
					updateEveryFrameData.texture.Dispose();

				updateEveryFrameData = null;
			}
		}

		/// <summary>
		/// Repositions each face camera to the current zone position and clip range, aims it along
		/// its axis, and redraws that face. An exception stops the remaining faces for this frame.
		/// The scene is still restored afterwards.
		/// </summary>
		void UpdateEveryFrame_Update()
		{
			//update
			OnBeforeCubemapUpdate();

			for( int faceNum = 0; faceNum < 6; faceNum++ )
			{
				UpdateEveryFrameData.FaceItem item = updateEveryFrameData.renderTextures[ faceNum ];
				Camera camera = item.camera;

				camera.Position = Position;
				( (RenderFrustum)camera ).NearClipDistance = nearFarClipDistance.Minimum;
				( (RenderFrustum)camera ).FarClipDistance = nearFarClipDistance.Maximum;

				Vec3 direction = Vec3.Zero;
				Vec3 up = Vec3.Zero;
				switch( faceNum )
				{
				case 0:
					direction = -Vec3.YAxis;
					up = Vec3.ZAxis;
					break;
				case 1:
					direction = Vec3.YAxis;
					up = Vec3.ZAxis;
					break;
				case 2:
					direction = Vec3.ZAxis;
					up = -Vec3.XAxis;
					break;
				case 3:
					direction = -Vec3.ZAxis;
					up = Vec3.XAxis;
					break;
				case 4:
					direction = Vec3.XAxis;
					up = Vec3.ZAxis;
					break;
				case 5:
					direction = -Vec3.XAxis;
					up = Vec3.ZAxis;
					break;
				}

				camera.FixedUp = up;
				camera.Direction = direction;

				//update
				try
				{
					item.renderTexture.Update( false );
				}
				catch( Exception e )
				{
					Log.Warning( e.ToString() );
					break;
				}
			}

			OnAfterCubemapUpdate();
		}

		public static CubemapZone GetGlobalZone()
		{
			return globalZoneInstance;
		}

		/// <summary>
		/// Moving the zone in the editor changes the view point, so the precompiled faces are
		/// re-rendered.
		/// </summary>
		protected override void OnEditorCommitTransformModifying()
		{
			base.OnEditorCommitTransformModifying();

			needUpdateTexture = true;
		}
	}
}
