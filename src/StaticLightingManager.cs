/*
 * Holds a map's static lighting: packed lightmap textures and an irradiance volume, a 3D grid of
 * cells that each store a fixed number of light slots (1 to 3 through the setter), each slot a
 * light and a power. The editor collects mesh data from map objects with _GetDataForCalculation
 * and passes the results back through _ApplyDataAfterCalculation. Those results stay in memory as
 * generated textures until OnSave writes them beside the map, and OnLoad reads the volume file and
 * the light table back. One live instance is kept in a static field, set by the constructor or
 * OnPostCreate and cleared in OnDestroy. Renderers read a cell's lights through
 * GetDynamicLightsInfoByPosition, after checking IsIrradianceVolumeRealEnabled.
 */
#region Using directives
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using Engine.MathEx;
using Engine.Utils;
using Engine.EntitySystem;
using Engine.Renderer;
using Engine.FileSystem;
#endregion

namespace Engine.MapSystem
{
	[ExtendedFunctionalityDescriptor( "Engine.MapSystem.Editor.StaticLightingManagerExtendedFunctionalityDescriptor, MapSystem.Editor" )]
	public partial class StaticLightingManager : MapGeneralObject
	{
		//common
		static StaticLightingManager instance;
		/// <summary>
		/// Only stored and exposed here; nothing in this class reads it.
		/// </summary>
		[FieldSerialize( "pixelsPerUnit" )]
		float pixelsPerUnit = 1.0f;

		//enable
		[FieldSerialize( "enable" )]
		bool enable;

		//lightmaps
		[FieldSerialize( "lightmaps" )]
		bool lightmaps = true;
		[FieldSerialize( "packedLightmapsSize" )]
		PackedLightmapsSizes packedLightmapsSize = PackedLightmapsSizes.Size1024x1024;
		[FieldSerialize( "lightmapsFileFormat" )]
		LightmapsFormats lightmapsFormat = LightmapsFormats.DXT1;
		/// <summary>
		/// Serialized so that IsCalculated stays true after a reload, when lightmapsData is null
		/// and the lightmaps come from files instead.
		/// </summary>
		[FieldSerialize( "calculatedLightmapCount" )]
		int calculatedLightmapCount;

		//irradiance volume
		[FieldSerialize( "irradianceVolume" )]
		bool irradianceVolume;
		/// <summary>
		/// World-space corner of the volume's minimum cell; cell (0,0,0) spans from here to here
		/// plus one cell size.
		/// </summary>
		[FieldSerialize( "irradianceVolumePosition" )]
		Vec3 irradianceVolumePosition;
		/// <summary>
		/// Cell count per axis; Vec3i.Zero means no volume data. The setters and
		/// _DeleteCalculatedData reset it to zero.
		/// </summary>
		[FieldSerialize( "irradianceVolumeSize" )]
		Vec3i irradianceVolumeSize;
		[FieldSerialize( "irradianceVolumeCellSize" )]
		Vec3 irradianceVolumeCellSize = new Vec3( 3, 3, 6 );
		[FieldSerialize( "irradianceVolumeLightsPerCell" )]
		int irradianceVolumeLightsPerCell = 3;

		//realtime
		[FieldSerialize( "calculateShadows" )]
		bool calculateShadows = true;
		/// <summary>
		/// Serialized only for world saves. In map mode OnLoad and OnSave overwrite it with the
		/// map's own virtual file name, and lightmap and volume files are looked up in its
		/// directory.
		/// </summary>
		[FieldSerializeAttribute( "sourceMapVirtualFileName", FieldSerializeSerializationTypes.World )]
		string sourceMapFileName = "";

		//realtime
		byte[][] irradianceVolumeRealData;
		/// <summary>
		/// Set when new volume data arrives and cleared only after a successful write, so OnSave
		/// skips rewriting an unchanged file.
		/// </summary>
		bool irradianceVolumeRealChanged;
		/// <summary>
		/// Cached reciprocal of the cell size, so position lookups multiply instead of divide. It
		/// is refreshed by the cell size setter and by OnPostCreate.
		/// </summary>
		Vec3 irradianceVolumeRealCellSizeInv;
		/// <summary>
		/// Light table that the volume bytes index into. Slot 0 always holds a default item with no
		/// light, so a stored index of 0 resolves to no light.
		/// </summary>
		IrradianceVolumeLightIndexItem[] irradianceVolumeLightIndexItems;

		/// <summary>
		/// Lightmaps from the last calculation, kept in memory. While it is non-null,
		/// GetLightmapByNumber uses generated textures instead of files.
		/// </summary>
		List<CalculationOutputLightmap> lightmapsData;

		/// <summary>
		/// GPU textures built from lightmapsData, one for each entry in the same order. It is null
		/// until first requested, or when the device was lost at creation time.
		/// </summary>
		List<Texture> lightmaps2;

		//

		public enum LightmapsFormats
		{
			DXT1,
			DXT5,
			R8G8B8_PNG,
		}

		public enum PackedLightmapsSizes
		{
			Size512x512,
			Size1024x1024,
			Size2048x2048,
		}

		/////////////////////////////////////////

		public struct IrradianceVolumeLightIndexItem
		{
			/// <summary>
			/// The default value has a null light; OnLoad and the table's slot 0 rely on this to
			/// mean an empty slot.
			/// </summary>
			Light light;

			public IrradianceVolumeLightIndexItem( Light light )
			{
				this.light = light;
			}

			public Light Light
			{
				get { return light; }
			}
		}

		/////////////////////////////////////////

		public StaticLightingManager()
		{
			// Only one manager may exist at a time; a second one trips this assert before it
			// replaces the static field.
			System.Diagnostics.Trace.Assert( instance == null, "instance == null" );
			instance = this;
		}

		[TypeField]
		StaticLightingManagerType type;
		public StaticLightingManagerType Type
		{
			get { return type; }
		}

		public static StaticLightingManager Instance
		{
			get { return instance; }
		}

		[DefaultValue( 1.0f )]
		public float PixelsPerUnit
		{
			get { return pixelsPerUnit; }
			set { pixelsPerUnit = value; }
		}

		[DefaultValue( true )]
		public bool Lightmaps
		{
			get { return lightmaps; }
			set
			{
				// Skipping equal values stops map objects from being notified when nothing
				// changed.
				if( lightmaps == value )
					return;

				lightmaps = value;

				OnEnableChange();
			}
		}

		[DefaultValue( PackedLightmapsSizes.Size1024x1024 )]
		public PackedLightmapsSizes PackedLightmapsSize
		{
			get { return packedLightmapsSize; }
			set { packedLightmapsSize = value; }
		}

		[DefaultValue( LightmapsFormats.DXT1 )]
		public LightmapsFormats LightmapsFormat
		{
			get { return lightmapsFormat; }
			set { lightmapsFormat = value; }
		}

		[DefaultValue( false )]
		public bool IrradianceVolume
		{
			get { return irradianceVolume; }
			set { irradianceVolume = value; }
		}

		[DefaultValue( typeof( Vec3 ), "3 3 6" )]
		public Vec3 IrradianceVolumeCellSize
		{
			get { return irradianceVolumeCellSize; }
			set
			{
				// Zero or negative sizes are rejected, which keeps the reciprocal below finite and
				// the cell lookups valid.
				if( value.X <= 0 || value.Y <= 0 || value.Z <= 0 )
				{
					Log.Info( "Invalid value." );
					return;
				}

				irradianceVolumeCellSize = value;
				// The division is applied per component, so (3,3,6) gives roughly
				// (0.333,0.333,0.167).
				irradianceVolumeRealCellSizeInv = 1.0f / irradianceVolumeCellSize;

				//need recalculate data.
				irradianceVolumePosition = Vec3.Zero;
				// Existing data was laid out for the old cell size, so it is dropped. IsCalculated
				// and IsIrradianceVolumeRealEnabled then report no volume until it is
				// recalculated.
				irradianceVolumeSize = Vec3i.Zero;
				irradianceVolumeRealData = null;
				irradianceVolumeLightIndexItems = null;
			}
		}

		[DefaultValue( 3 )]
		public int IrradianceVolumeLightsPerCell
		{
			get { return irradianceVolumeLightsPerCell; }
			set
			{
				// Bounds are 1 to 3, matching the message.
				if( value < 1 || value > 3 )
				{
					Log.Warning( "Invalid value. No more than three light sources are supported." );
					return;
				}

				irradianceVolumeLightsPerCell = value;

				//need recalculate data.
				irradianceVolumePosition = Vec3.Zero;
				// The cell stride is 3 bytes times this count, so stored slices no longer match
				// the layout and are discarded.
				irradianceVolumeSize = Vec3i.Zero;
				irradianceVolumeRealData = null;
				irradianceVolumeLightIndexItems = null;
			}
		}

		[DefaultValue( true )]
		public bool CalculateShadows
		{
			get { return calculateShadows; }
			set { calculateShadows = value; }
		}

		protected override void OnDestroy()
		{
			//remove from application
			if( instance == this )
			{
				// The event is unhooked before base.OnDestroy, and only by the instance that
				// hooked it in OnPostCreate.
				DeleteNotSavedLightmapTextures();
				RenderSystem.Instance.RenderSystemEvent -= RenderSystem_RenderSystemEvent;
			}

			base.OnDestroy();

			//remove from application
			if( instance == this )
			{
				// OnEnableChange below runs after the field is cleared, so anything it reaches
				// that reads Instance gets null.
				instance = null;

				if( EntitySystemWorld.Instance.IsEditor() )
					OnEnableChange();
			}
		}

		protected override bool OnLoad( TextBlock block )
		{
			if( !base.OnLoad( block ) )
				return false;

			// Reports progress to the long operation handler before the file read below.
			LongOperationCallbackManager.CallCallback( "StaticLightingManager: OnLoad" );

			if( EntitySystemWorld.Instance.SerializationMode == SerializationModes.Map )
				sourceMapFileName = Map.Instance.VirtualFileName;

			// A zero size means no volume was calculated, so no data file is expected.
			if( irradianceVolumeSize != Vec3i.Zero )
			{
				string basePath = Path.GetDirectoryName( sourceMapFileName ) + "\\StaticLightingManager";
				string fileName = Path.Combine( basePath, "IrradianceVolume.data" );

				if( VirtualFile.Exists( fileName ) )
				{
					// Each cell takes 3 bytes per light slot. For example, a 10x10x4 volume with 3
					// slots gives 9 bytes per cell, 900 bytes per Z slice and 3600 bytes in the
					// file.
					int pixelFormatSize = 3 * irradianceVolumeLightsPerCell;
					irradianceVolumeRealData = new byte[ irradianceVolumeSize.Z ][];
					for( int z = 0; z < irradianceVolumeSize.Z; z++ )
						irradianceVolumeRealData[ z ] = new byte[ irradianceVolumeSize.X * irradianceVolumeSize.Y * pixelFormatSize ];

					try
					{
						using( Stream stream = VirtualFile.Open( fileName ) )
						{
							int length = pixelFormatSize * irradianceVolumeSize.X * irradianceVolumeSize.Y * irradianceVolumeSize.Z;
							// The file must match the serialized size exactly; any other length is
							// treated as corrupt.
							if( stream.Length != length )
								throw new Exception( "Invalid data." );

							for( int z = 0; z < irradianceVolumeSize.Z; z++ )
							{
								// Slices are stored back to back in Z order, with no header.
								int count = stream.Read( irradianceVolumeRealData[ z ], 0, irradianceVolumeRealData[ z ].Length );
								if( count != irradianceVolumeRealData[ z ].Length )
									throw new Exception( "Reading failed." );
							}
						}
					}
					catch( Exception e )
					{
						string text = string.Format( "StaticLightingManager: Read data from file \"{0}\" failed ({1}).",
							fileName, e.Message );
						// In the game a bad file stops the map from loading. In the editor it only
						// warns and drops the slices allocated above, as for a missing file.
						if( !EntitySystemWorld.Instance.IsEditor() )
						{
							Log.Error( text );
							return false;
						}
						else
						{
							Log.Warning( text );
							irradianceVolumeRealData = null;
						}
					}
				}
				else
				{
					if( !EntitySystemWorld.Instance.IsEditor() )
					{
						// In the game a missing file fails the load; in the editor the volume
						// stays empty (data null) until recalculated.
						Log.Error( "StaticLightingManager: File \"{0}\" is not exists.", fileName );
						return false;
					}
				}
			}

			{
				//read IrradianceVolumeLightIndexItems
				TextBlock indexItemsBlock = block.FindChild( "irradianceVolumeLightIndexItems" );
				if( indexItemsBlock != null )
				{
					// One more slot than saved items, since slot 0 is the reserved empty entry;
					// child n lands in slot n+1.
					irradianceVolumeLightIndexItems = new IrradianceVolumeLightIndexItem[ indexItemsBlock.Children.Count + 1 ];
					irradianceVolumeLightIndexItems[ 0 ] = new IrradianceVolumeLightIndexItem();

					for( int n = 0; n < indexItemsBlock.Children.Count; n++ )
					{
						TextBlock itemBlock = indexItemsBlock.Children[ n ];

						IrradianceVolumeLightIndexItem indexItem = new IrradianceVolumeLightIndexItem();

						if( itemBlock.IsAttributeExist( "light" ) )
						{
							uint uin = uint.Parse( itemBlock.GetAttribute( "light" ) );
							// The light is found by the UIN it had when saved. This only resolves
							// lights loaded in the same pass, and any that fail keep the empty
							// item.
							Light light = Entities.Instance.GetLoadingEntityBySerializedUIN( uin ) as Light;
							if( light != null )
								indexItem = new IrradianceVolumeLightIndexItem( light );
						}

						irradianceVolumeLightIndexItems[ n + 1 ] = indexItem;
					}
				}
			}

			return true;
		}

		protected override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			// Export mode writes no lightmaps, no volume file and no light table.
			if( EntitySystemWorld.Instance.SerializationMode == SerializationModes.Export )
			{
				Log.Warning( "Scene export: StaticLightingManager is not supported." );
				return;
			}

			if( EntitySystemWorld.Instance.SerializationMode == SerializationModes.Map )
				sourceMapFileName = Map.Instance.VirtualFileName;

			if( EntitySystemWorld.Instance.SerializationMode == SerializationModes.Map )
			{
				// Files are written through the real path, while the listing and texture unload
				// below use the virtual path of the same directory.
				string basePath = Map.Instance.GetRealFileDirectory() + "\\StaticLightingManager";
				string vitualBasePath = Map.Instance.GetVirtualFileDirectory() + "\\StaticLightingManager";

				// Old files are replaced only when there are fresh results in memory; otherwise
				// the files on disk are left as they are.
				if( lightmapsData != null )
				{
					//delete old files
					if( Directory.Exists( basePath ) )
					{
						var imageFormats = new string[] { "jpg", "jif", "jpeg", "jpe", "tga", "targa", "dds", "png",
							"bmp", "psd", "hdr", "ico", "gif", "tif", "tiff", "exr", "j2k", "j2c", "jp2" };

						// Every file with an image extension in the folder is removed, not only
						// those named LightmapN, so stale lightmaps from a larger earlier set do
						// not remain.
						string[] files = VirtualDirectory.GetFiles( vitualBasePath, "*.*" );
						foreach( string vitrualFileName in files )
						{
							string extension = Path.GetExtension( vitrualFileName );
							if( extension != null )
							{
								bool imageFile = false;
								foreach( string value in imageFormats )
								{
									if( string.Compare( extension, "." + value, true ) == 0 )
									{
										imageFile = true;
										break;
									}
								}

								if( imageFile )
								{
									// The texture is unloaded before deletion so the renderer does
									// not keep the old file's texture under that name.
									Renderer.TextureManager.Instance.Unload( vitrualFileName );

									string fileName = VirtualFileSystem.GetRealPathByVirtual( vitrualFileName );

									try
									{
										File.Delete( fileName );
									}
									catch( Exception e )
									{
										Log.Error( "StaticLightingManager: Delete file \"{0}\" failed ({1}).",
											fileName, e.Message );
										// Returning here also skips writing the new lightmaps, the
										// volume file and the light table.
										return;
									}
								}
							}
						}
					}

					//save new files
					try
					{
						Directory.CreateDirectory( basePath );

						for( int n = 0; n < lightmapsData.Count; n++ )
						{
							CalculationOutputLightmap lightmapData = lightmapsData[ n ];

							// Names follow the index, for example Lightmap0.dds, Lightmap1.dds;
							// GetLightmapByNumber builds the same name when loading from files.
							string fileName = string.Format( "{0}\\Lightmap{1}.{2}", basePath, n, GetLightmapsFileExtension() );

							//save lightmap
							if( lightmapData.RGBData != null )
							{
								string errorString;
								// The RGB data is written as one 8-bit-per-channel image with one
								// face and no extra mip levels.
								ImageManager.Save( fileName, lightmapData.RGBData, lightmapData.Size, 1, PixelFormat.R8G8B8,
									1, 0, out errorString );

								if( errorString != null )
									throw new Exception( errorString );
							}

							if( lightmapData.DDSImage != null )
							{
								using( FileStream fileStream = new FileStream( fileName, FileMode.Create ) )
								{
									DDSFormat.DDSImageManager.WriteFile( fileStream, lightmapData.DDSImage );
								}
							}

						}
					}
					catch( Exception e )
					{
						Log.Warning( e.ToString() );
						return;
					}
				}

				//save irradiance volume
				if( Map.Instance.loadedRealFileDirectory != Map.Instance.GetRealFileDirectory() )
					irradianceVolumeRealChanged = true;

				if( irradianceVolumeSize != Vec3i.Zero && irradianceVolumeRealData != null && irradianceVolumeRealChanged )
				{
					try
					{
						string fileName = Path.Combine( basePath, "IrradianceVolume.data" );

						using( FileStream stream = new FileStream( fileName, FileMode.Create ) )
						{
							// This writes the same back-to-back slice layout that OnLoad reads and
							// checks by length.
							for( int z = 0; z < irradianceVolumeSize.Z; z++ )
								stream.Write( irradianceVolumeRealData[ z ], 0, irradianceVolumeRealData[ z ].Length );
						}
					}
					catch( Exception e )
					{
						Log.Error( "StaticLightingManager: Save data failed ({0}).", e.Message );
						return;
					}

					// Reached only after a successful write, so a failed save retries the next
					// time.
					irradianceVolumeRealChanged = false;
				}
			}

			{
				//save IrradianceVolumeLightIndexItems
				if( irradianceVolumeLightIndexItems != null )
				{
					TextBlock indexItemsBlock = block.AddChild( "irradianceVolumeLightIndexItems" );

					// Slot 0 is skipped because it is always empty and is recreated on load.
					for( int n = 1; n < irradianceVolumeLightIndexItems.Length; n++ )
					{
						IrradianceVolumeLightIndexItem indexItem = irradianceVolumeLightIndexItems[ n ];
						TextBlock itemBlock = indexItemsBlock.AddChild( "item" );

						// Items with no light still write an empty item child, keeping each later
						// item at the same position for OnLoad.
						if( indexItem.Light != null )
							itemBlock.SetAttribute( "light", indexItem.Light.UIN.ToString() );
					}
				}
			}
		}

		protected override void OnPostCreate( bool loaded )
		{
			// Covers an instance whose constructor did not set the field, such as after the
			// previous one was destroyed.
			if( instance == null )
				instance = this;

			base.OnPostCreate( loaded );

			if( instance == this )
			{
				// Hooked so that lightmap texture contents can be refilled after a lost device is
				// restored.
				RenderSystem.Instance.RenderSystemEvent += RenderSystem_RenderSystemEvent;

				if( EntitySystemWorld.Instance.IsEditor() )
					OnEnableChange();
			}

			// Recomputed here because the cell size may have come from serialization without going
			// through its setter.
			irradianceVolumeRealCellSizeInv = 1.0f / irradianceVolumeCellSize;
		}

		[DefaultValue( false )]
		[RefreshProperties( RefreshProperties.Repaint )]
		public bool Enable
		{
			get { return enable; }
			set
			{
				if( enable == value )
					return;

				// Enabling needs calculated data: lightmaps or an irradiance volume (IsCalculated).
				// _ApplyDataAfterCalculation sets the field directly and skips this check.
				if( value && !IsCalculated() )
				{
					Log.Warning( "Static lighting has not been calculated." );
					return;
				}

				enable = value;

				OnEnableChange();
			}
		}

		/// <summary>
		/// Additional information for use in the editor.
		/// </summary>
		[EditorBrowsable( EditorBrowsableState.Never )]
		public void _GetDataForCalculation(
			out List<CalculationInputMesh> meshes,
			out List<CalculationInputMeshObject> meshObjects,
			out List<string> errors )
		{
			// Each MapGeneralObject child of the map adds its own meshes, objects and error
			// strings to these shared lists.
			meshes = new List<CalculationInputMesh>( 256 );
			meshObjects = new List<CalculationInputMeshObject>( 256 );
			errors = new List<string>();

			foreach( Entity entity in Map.Instance.Children )
			{
				MapGeneralObject mapObject = entity as MapGeneralObject;
				if( mapObject != null )
					mapObject._OnEditorGetDataForStaticLighting( meshes, meshObjects, errors );
			}
		}

		/// <summary>
		/// For use in the editor.
		/// </summary>
		[EditorBrowsable( EditorBrowsableState.Never )]
		public void _ApplyDataAfterCalculation( List<CalculationOutputLightmap> lightmaps,
			List<CalculationOutputMeshObject> meshObjects, Vec3 irradianceVolumePosition, Vec3i irradianceVolumeSize,
			byte[][] irradianceVolumeData, IrradianceVolumeLightIndexItem[] irradianceVolumeLightIndexItems )
		{
			//clear uncompleted Undo actions for static lighting manager by reason field lightmaps is changed 
			DeleteNotSavedLightmapTextures();
			// The clear comes after the old textures are disposed, so no undo step can point back
			// to the previous lighting state.
			UndoSystem.Instance.Clear();

			lightmapsData = lightmaps;
			// Only the count is serialized; the lightmap data itself is written later, by OnSave.
			calculatedLightmapCount = lightmaps.Count;
			this.irradianceVolumePosition = irradianceVolumePosition;
			this.irradianceVolumeSize = irradianceVolumeSize;
			this.irradianceVolumeRealData = irradianceVolumeData;
			// Marks the new volume for writing on the next map save.
			this.irradianceVolumeRealChanged = true;
			this.irradianceVolumeLightIndexItems = irradianceVolumeLightIndexItems;

			// The field is set directly, so the IsCalculated check and OnEnableChange are both
			// skipped; map objects are told through the call below instead.
			enable = true;

			foreach( Entity entity in Map.Instance.Children )
			{
				MapGeneralObject mapObject = entity as MapGeneralObject;
				if( mapObject != null )
					mapObject._OnEditorApplyDataAfterStaticLightingCalculation( meshObjects );
			}
		}

		/// <summary>
		/// Geometry sent to the calculation: positions, normals and triangle indices, with lightmap
		/// coordinates set afterwards.
		/// </summary>
		public sealed class CalculationInputMesh
		{
			Vec3[] positions;
			Vec3[] normal;
			int[] indices;
			Vec2[] lightmapTexCoord;

			/////////////////////////////////////////

			public CalculationInputMesh( Vec3[] positions, Vec3[] normals, int[] indices )
			{
				this.positions = positions;
				this.normal = normals;
				this.indices = indices;
			}

			public Vec3[] Positions
			{
				get { return positions; }
			}

			public Vec3[] Normals
			{
				get { return normal; }
			}

			public int[] Indices
			{
				get { return indices; }
			}

			public Vec2[] LightmapTexCoords
			{
				get { return lightmapTexCoord; }
				set { lightmapTexCoord = value; }
			}
		}

		/// <summary>
		/// One placed instance of a mesh, with transform, a label, free user data and the lightmap
		/// size set for it.
		/// </summary>
		public sealed class CalculationInputMeshObject
		{
			Vec3 position;
			Quat rotation = Quat.Identity;
			Vec3 scale = new Vec3( 1, 1, 1 );
			CalculationInputMesh mesh;
			string description;
			object userData;

			Vec2i lightmapSize;

			/////////////////////////////////////////

			public CalculationInputMeshObject( Vec3 position, Quat rotation, Vec3 scale, CalculationInputMesh mesh, string description )
			{
				this.position = position;
				this.rotation = rotation;
				this.scale = scale;
				this.mesh = mesh;
				this.description = description;
			}

			public Vec3 Position
			{
				get { return position; }
			}

			public Quat Rotation
			{
				get { return rotation; }
			}

			public Vec3 Scale
			{
				get { return scale; }
			}

			public CalculationInputMesh Mesh
			{
				get { return mesh; }
			}

			public string Description
			{
				get { return description; }
			}

			public object UserData
			{
				get { return userData; }
				set { userData = value; }
			}

			public Vec2i LightmapSize
			{
				get { return lightmapSize; }
				set { lightmapSize = value; }
			}
		}

		/// <summary>
		/// One packed lightmap, holding either raw RGB bytes (3 per pixel, row by row) or a DDS
		/// image. Each constructor fills only one of them.
		/// </summary>
		public sealed class CalculationOutputLightmap
		{
			Vec2i size;
			byte[] rgbData;

			DDSFormat.DDSImage ddsImage;

			/////////////////////////////////////////

			public CalculationOutputLightmap( Vec2i size, byte[] rgbData )
			{
				this.size = size;
				this.rgbData = rgbData;
			}

			public CalculationOutputLightmap( DDSFormat.DDSImage ddsImage )
			{
				this.ddsImage = ddsImage;
				// The size comes from the first surface, the full-resolution level, since the
				// other surfaces are its mip levels.
				this.size = ddsImage.Surfaces[ 0 ].Size;
			}

			public Vec2i Size
			{
				get { return size; }
			}

			public byte[] RGBData
			{
				get { return rgbData; }
			}

			public DDSFormat.DDSImage DDSImage
			{
				get { return ddsImage; }
			}
		}

		/// <summary>
		/// The result for one input object: its lightmap number and integer coordinate position and
		/// size, set by the calculation.
		/// </summary>
		public sealed class CalculationOutputMeshObject
		{
			CalculationInputMeshObject meshObject;
			int textureNumber;
			Vec2i texCoordPosition;
			Vec2i texCoordSize;

			/////////////////////////////////////////

			public CalculationOutputMeshObject( CalculationInputMeshObject meshObject )
			{
				this.meshObject = meshObject;
			}

			public CalculationInputMeshObject MeshObject
			{
				get { return meshObject; }
			}

			public int TextureNumber
			{
				get { return textureNumber; }
				set { textureNumber = value; }
			}

			public Vec2i TexCoordPosition
			{
				get { return texCoordPosition; }
				set { texCoordPosition = value; }
			}

			public Vec2i TexCoordSize
			{
				get { return texCoordSize; }
				set { texCoordSize = value; }
			}
		}

		string GetLightmapsFileExtension()
		{
			// Both DXT formats share the dds extension; only the PNG format differs.
			switch( lightmapsFormat )
			{
			case LightmapsFormats.DXT1:
				return "dds";
			case LightmapsFormats.DXT5:
				return "dds";
			case LightmapsFormats.R8G8B8_PNG:
				return "png";
			}

			Log.Fatal( "StaticLightingManager.GetLightmapsFileExtension: Internal error." );
			return null;
		}

		public Texture GetLightmapByNumber( int textureNumber )
		{
			// Calculated data still in memory takes priority over files, and this includes data
			// that has already been saved.
			if( lightmapsData != null )
			{
				//get textures from maps data

				if( lightmaps2 == null )
					CreateNotSavedLightmapTextures();

				// An index out of range, or no textures while the device is lost, returns null
				// instead of throwing.
				if( lightmaps2 != null && textureNumber >= 0 && textureNumber < lightmaps2.Count )
					return lightmaps2[ textureNumber ];

				// Callers such as _EditorShowInformationMessageBox check for null.
				return null;
			}

			//get textures from files

			string basePath = Path.GetDirectoryName( sourceMapFileName ) + "\\StaticLightingManager";
			string fileName = string.Format( "{0}\\Lightmap{1}.{2}", basePath, textureNumber, GetLightmapsFileExtension() );
			return TextureManager.Instance.Load( fileName );
		}

		void CreateNotSavedLightmapTextures()
		{
			DeleteNotSavedLightmapTextures();
			// Returns with lightmaps2 still null while the device is lost, so the next
			// GetLightmapByNumber call tries again.
			if( RenderSystem.Instance.IsDeviceLost() )
				return;

			lightmaps2 = new List<Texture>( lightmapsData.Count );

			for( int n = 0; n < lightmapsData.Count; n++ )
			{
				CalculationOutputLightmap lightmap = lightmapsData[ n ];

				// A unique name stops generated textures from clashing with one another or with
				// loaded ones.
				string textureName = TextureManager.Instance.GetUniqueName( "_GeneratedLightmap" );
				Texture texture = null;

				if( lightmap.RGBData != null )
				{
					// Auto mipmaps are requested here because the RGB data holds only the top
					// level.
					texture = TextureManager.Instance.Create( textureName, Texture.Type.Type2D, lightmap.Size, 1, -1, PixelFormat.X8R8G8B8, Texture.Usage.StaticWriteOnly | Texture.Usage.AutoMipmap );
				}

				if( lightmap.DDSImage != null )
				{
					PixelFormat format;
					switch( lightmap.DDSImage.Format )
					{
					case DDSFormat.DDSImage.FormatTypes.DXT1:
						format = PixelFormat.DXT1;
						break;
					case DDSFormat.DDSImage.FormatTypes.DXT3:
						format = PixelFormat.DXT3;
						break;
					case DDSFormat.DDSImage.FormatTypes.DXT5:
						format = PixelFormat.DXT5;
						break;
					default:
						Log.Fatal( "StaticLightingManager.CreateNotSavedLightmapTextures: not implemented." );
						return;
					}

					// The mip count excludes the top level, so an image with 11 surfaces asks for
					// 10 mip levels.
					texture = TextureManager.Instance.Create( textureName, Texture.Type.Type2D, lightmap.Size, 1, lightmap.DDSImage.Surfaces.Length - 1, format, Texture.Usage.StaticWriteOnly );
				}

				lightmaps2.Add( texture );
			}

			// Creation only allocates the textures; their contents are written in a separate step
			// that DeviceRestored also runs.
			UpdateNotSavedLightmapTextures();
		}

		unsafe void UpdateNotSavedLightmapTextures()
		{
			if( RenderSystem.Instance.IsDeviceLost() )
				return;

			if( lightmaps2 == null )
				return;

			for( int n = 0; n < lightmapsData.Count; n++ )
			{
				CalculationOutputLightmap lightmap = lightmapsData[ n ];
				Texture texture = lightmaps2[ n ];

				if( lightmap.RGBData != null )
				{
					//fill texture

					HardwarePixelBuffer buffer = texture.GetBuffer();
					// Locks the top-level buffer of the RGB texture for writing.
					byte* data = (byte*)( buffer.Lock( HardwareBuffer.LockOptions.Normal ).ToPointer() );
					PixelBox currentLock = buffer.GetCurrentLock();

					// The pixel loop writes 4 bytes per pixel, so any other locked format is
					// refused.
					if( currentLock.Format != PixelFormat.X8R8G8B8 )
					{
						Log.Fatal( "StaticLightingManager.UpdateDataInNotSavedLightmapTextures: Internal error." );
						buffer.Unlock();
						return;
					}

					for( int y = 0; y < texture.Size.Y; y++ )
					{
						// Casting to int* makes the row offset count in 4-byte pixels, so RowPitch
						// is applied as a pixel count.
						byte* p = (byte*)( (int*)data + y * currentLock.RowPitch );
						for( int x = 0; x < texture.Size.X; x++ )
						{
							// The source rows are tightly packed, 3 bytes per pixel. For width
							// 1024, pixel (5,2) starts at 2*1024*3+5*3 = 6159.
							int index = y * lightmap.Size.X * 3 + x * 3;

							p[ 0 ] = lightmap.RGBData[ index + 0 ];
							p[ 1 ] = lightmap.RGBData[ index + 1 ];
							p[ 2 ] = lightmap.RGBData[ index + 2 ];
							// The fourth byte is always set to 255.
							p[ 3 ] = 255;

							p += 4;
						}
					}

					buffer.Unlock();
				}

				if( lightmap.DDSImage != null )
				{
					DDSFormat.DDSImage image = lightmap.DDSImage;
					// Each DDS surface is written to the matching mip level of the texture.
					for( int level = 0; level < image.Surfaces.Length; level++ )
					{
						var surface = image.Surfaces[ level ];

						HardwarePixelBuffer buffer = texture.GetBuffer( 0, level );
						buffer.Lock( HardwareBuffer.LockOptions.Normal );
						buffer.GetCurrentLock().WriteData( 0, surface.Blocks );
						buffer.Unlock();
					}
				}
			}
		}

		void DeleteNotSavedLightmapTextures()
		{
			if( lightmaps2 != null )
			{
				foreach( Texture texture in lightmaps2 )
					texture.Dispose();
				// Set to null so that GetLightmapByNumber knows to rebuild the textures.
				lightmaps2 = null;
			}
		}

		void RenderSystem_RenderSystemEvent( RenderSystemEvents e )
		{
			switch( e )
			{
			case RenderSystemEvents.DeviceRestored:
				// Only the contents are refilled; the texture objects in lightmaps2 are kept.
				UpdateNotSavedLightmapTextures();
				break;
			}
		}

		void OnEnableChange()
		{
			foreach( Entity entity in Map.Instance.Children )
			{
				MapGeneralObject mapObject = entity as MapGeneralObject;
				if( mapObject != null )
					mapObject._OnEditorStaticLightingEnableChange();
			}
		}

		/// <summary>
		/// For use in the editor.
		/// </summary>
		[EditorBrowsable( EditorBrowsableState.Never )]
		public void _DeleteCalculatedData()
		{
			// Goes through the property, so map objects are notified if lighting was enabled
			// before the data is cleared.
			Enable = false;
			DeleteNotSavedLightmapTextures();
			lightmapsData = null;
			calculatedLightmapCount = 0;
			irradianceVolumePosition = Vec3.Zero;
			irradianceVolumeSize = Vec3i.Zero;
			irradianceVolumeRealData = null;
			irradianceVolumeLightIndexItems = null;
		}

		/// <summary>
		/// The method to use the editor. To calculate the lightmaps.
		/// </summary>
		[EditorBrowsable( EditorBrowsableState.Never )]
		public Vec2i _GetPackedLightmapsSize()
		{
			Vec2i size = Vec2i.Zero;

			// Reads the static instance's setting rather than this object's.
			switch( Instance.PackedLightmapsSize )
			{
			case StaticLightingManager.PackedLightmapsSizes.Size512x512:
				size = new Vec2i( 512, 512 );
				break;
			case StaticLightingManager.PackedLightmapsSizes.Size1024x1024:
				size = new Vec2i( 1024, 1024 );
				break;
			case StaticLightingManager.PackedLightmapsSizes.Size2048x2048:
				size = new Vec2i( 2048, 2048 );
				break;
			default:
				Log.Fatal( "StaticLightingManager.GetPackedLightmapsSize: not implemented." );
				break;
			}

			return size;
		}

		IntPtr GetLightForIrradianceVolume( ushort lightIndex )
		{
			// A stored index beyond the light table yields no light rather than an out-of-range
			// read.
			if( lightIndex >= irradianceVolumeLightIndexItems.Length )
				return IntPtr.Zero;

			IrradianceVolumeLightIndexItem irradianceVolumeLightIndexItem = irradianceVolumeLightIndexItems[ lightIndex ];

			Light light = irradianceVolumeLightIndexItem.Light;
			if( light != null )
			{
				RenderLight renderLight = light._GetRenderLight();
				// Lights that disallow static lighting are treated like empty slots.
				if( renderLight != null && renderLight.AllowStaticLighting )
					return renderLight._GetRealObject();
			}

			return IntPtr.Zero;
		}

		void GetIrradianceVolumePositionByPosition( ref Vec3 position, out Vec3i positionI )
		{
			// Offsets into the volume are scaled to cell units and then truncated toward zero.
			// With the corner at the origin and cells (3,3,6), point (7,-2,13) gives 2.33, -0.67
			// and 2.17, so cell (2,0,2).
			float posX = ( position.X - irradianceVolumePosition.X ) * irradianceVolumeRealCellSizeInv.X;
			float posY = ( position.Y - irradianceVolumePosition.Y ) * irradianceVolumeRealCellSizeInv.Y;
			float posZ = ( position.Z - irradianceVolumePosition.Z ) * irradianceVolumeRealCellSizeInv.Z;

			int x = (int)posX;
			int y = (int)posY;
			int z = (int)posZ;

			// Points outside the volume clamp to the nearest edge cell, so every position maps to
			// some cell.
			if( x < 0 )
				x = 0;
			if( x >= irradianceVolumeSize.X )
				x = irradianceVolumeSize.X - 1;

			if( y < 0 )
				y = 0;
			if( y >= irradianceVolumeSize.Y )
				y = irradianceVolumeSize.Y - 1;

			if( z < 0 )
				z = 0;
			if( z >= irradianceVolumeSize.Z )
				z = irradianceVolumeSize.Z - 1;

			positionI = new Vec3i( x, y, z );
		}

		Vec3 GetIrradianceVolumePositionByPositionI( Vec3i position )
		{
			// Returns the cell centre; cell (2,0,2) with cells (3,3,6) lies at the corner plus
			// (7.5,1.5,15).
			return irradianceVolumePosition + ( position.ToVec3() + new Vec3( .5f, .5f, .5f ) ) * irradianceVolumeCellSize;
		}

		/// <summary>
		/// Gets a value which determines if the actual irradiance volume is created and enabled.
		/// </summary>
		protected internal virtual bool IsIrradianceVolumeRealEnabled()
		{
			// Renderers should check this first, since the lookups below index the data and light
			// table with no null checks.
			return Enable && IrradianceVolume && irradianceVolumeRealData != null && irradianceVolumeLightIndexItems != null;
		}

		protected internal virtual void GetDynamicLightsInfoByPosition( Vec3 position, ref _IrradianceVolumeCellLightsInfo info )
		{
			Vec3i positionI;
			GetIrradianceVolumePositionByPosition( ref position, out positionI );

			GetDynamicLightsInfoByPositionI( ref positionI, ref info );
		}

		void GetDynamicLightsInfoByPositionI( ref Vec3i positionI, ref _IrradianceVolumeCellLightsInfo info )
		{
			// A Z slice holds its cells row by row (X fastest). Each light of a cell takes 3
			// bytes: its index in the light table (low byte first), then its power (0..255).
			byte[] slice = irradianceVolumeRealData[ positionI.Z ];
			// For a 10-wide volume with 3 slots, cell (4,2) starts at (2*10+4)*9 = 216 in its Z
			// slice.
			int offset = ( positionI.Y * irradianceVolumeSize.X + positionI.X ) * 3 * irradianceVolumeLightsPerCell;

			info.CellCenter = GetIrradianceVolumePositionByPositionI( positionI );
			// Every slot is reported, including empty ones, which get a zero light pointer.
			info.LightCount = irradianceVolumeLightsPerCell;
			for( int n = 0; n < irradianceVolumeLightsPerCell; n++ )
			{
				int index = offset + n * 3;
				ushort lightIndex = (ushort)( slice[ index ] | ( slice[ index + 1 ] << 8 ) );
				info.SetLight( n, GetLightForIrradianceVolume( lightIndex ), slice[ index + 2 ] / 255.0f );
			}
		}

		protected internal override void OnRender( Camera camera )
		{
			base.OnRender( camera );

			// The box is drawn only in the editor, only while this manager is selected, and only
			// when volume data exists.
			if( IrradianceVolume && irradianceVolumeRealData != null )
			{
				bool isEditor = EntitySystemWorld.Instance.IsEditor();

				//debug geometry for editor
				if( isEditor && MapEditorInterface.Instance != null && MapEditorInterface.Instance.GetSelectedEntities().Contains( this ) )
				{
					camera.DebugGeometry.Color = new ColorValue( 0, 0, 1 );

					// Extent is cell count times cell size; 10x10x4 cells of (3,3,6) give a
					// 30x30x24 box.
					Bounds b = new Bounds( irradianceVolumePosition, irradianceVolumePosition + irradianceVolumeSize.ToVec3() * irradianceVolumeCellSize );
					camera.DebugGeometry.AddBounds( b );
				}
			}
		}

		public bool IsCalculated()
		{
			// Either result is enough to count as calculated; this is the check the Enable setter
			// uses before turning lighting on.
			return calculatedLightmapCount != 0 || irradianceVolumeRealData != null;
		}

		/// <summary>
		/// The method to use the editor. To show information on a set of parameters of static lighting.
		/// </summary>
		public void _EditorShowInformationMessageBox()
		{
			string text = "";

			if( IsCalculated() )
			{
				text += "Static lighting are calculated.";

				text += "\n";
				text += "\nPacked lightmaps:";

				if( calculatedLightmapCount != 0 )
				{
					text += string.Format( "\n    Count: {0}.", calculatedLightmapCount );

					Texture texture = GetLightmapByNumber( 0 );
					if( texture != null )
					{
						text += string.Format( "\n    Size: {0}x{1}.", texture.Size.X, texture.Size.Y );
						text += string.Format( "\n    Format: {0}.", texture.Format );
					}

					long memory = 0;
					for( int n = 0; n < calculatedLightmapCount; n++ )
					{
						// Goes through GetLightmapByNumber, so this may build the generated
						// textures, or load files, just to measure them.
						texture = GetLightmapByNumber( n );
						if( texture != null )
						{
							texture.Touch();
							memory += texture.GetSizeInBytes();
						}
					}
					text += string.Format( "\n    Memory: {0}mb.", ( memory / 1024.0 / 1024.0 ).ToString( "F2" ) );
				}
				else
					text += "\n    No lightmaps.";

				text += "\n";
				text += "\nIrradiance volume:";

				if( IrradianceVolume && irradianceVolumeRealData != null )
				{
					Vec3i size = irradianceVolumeSize;
					text += string.Format( "\n    Cell count: {0}x{1}x{2} = {3}.",
						size.X, size.Y, size.Z, size.X * size.Y * size.Z );

					// Counts one reference for each slice plus all slice bytes.
					long memory = irradianceVolumeRealData.Length * IntPtr.Size;
					foreach( byte[] arr in irradianceVolumeRealData )
						memory += arr.Length;
					text += string.Format( "\n    Memory: {0}mb.", ( memory / 1024.0 / 1024.0 ).ToString( "F2" ) );
				}
				else
					text += "\n    No irradiance volume.";
			}
			else
				text += "Static lighting has not been calculated.";

			EditorMessageBox.Show( text, "Map Editor", EditorMessageBox.Buttons.OK, EditorMessageBox.Icon.Information );
		}

		protected override string OnGetEditorShowInformation()
		{
			// Without shader model 2 support, only the fixed pipeline message is shown.
			if( !RenderSystem.Instance.HasShaderModel2() )
				return "Static lighting is not supported for fixed pipeline.";

			return "Static lighting manager is currently in beta status. You may encounter issues while using it.";
		}
	}
}
