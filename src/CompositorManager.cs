/*
 * Keeps the compositor chain of every game camera's viewport in step with a per-map list of
 * compositor settings. MapCompositorManager keeps its live object in the static Instance. Its
 * Items list is loaded and saved as text blocks and edited through AddItem and RemoveItem. On each
 * render frame it collects the viewports of visible main cameras and drops its records for any
 * other viewports. It then reconciles each viewport: it removes compositors that left the
 * settings, rebuilds the chain when the enabled order differs, and inserts missing enabled ones
 * after their predecessor. The static PreventCompositorInstancesUpdate flag suspends all viewport
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Drawing.Design;
using Engine.EntitySystem;
using Engine.FileSystem;
using Engine.Renderer;
using Engine.SoundSystem;
using Engine.UISystem;
using Engine.Utils;
using Engine.MathEx;

namespace Engine.MapSystem
{
	[AllowToCreateTypeBasedOnThisClass( false )]
	public class MapCompositorManagerType : MapGeneralObjectType
	{
		public MapCompositorManagerType()
		{
			UniqueEntityInstance = true;
			AllowEmptyName = true;
		}
	}

	public class MapCompositorManager : MapGeneralObject
	{
		/// <summary>
		/// Set by the constructor, set again in OnPostCreate only if empty, and cleared in
		/// OnDestroy only when it still refers to the object being destroyed.
		/// </summary>
		static MapCompositorManager instance;
		/// <summary>
		/// Shared by all instances. While true, OnRenderFrame, RemoveDisabledCompositorInstances
		/// and the cleanup in OnDestroy leave viewports untouched.
		/// </summary>
		static bool preventCompositorInstancesUpdate;

		[TypeField]
		new public MapCompositorManagerType Type
		{
			get { return (MapCompositorManagerType)base.Type; }
		}

		/// <summary>
		/// The order of this list is the order in which enabled compositors are chained on each
		/// viewport.
		/// </summary>
		List<CompositorParameters> items = new List<CompositorParameters>();

		/// <summary>
		/// For each viewport, the names of the compositors this manager added itself. Only these
		/// are ever removed, so compositors added by other code stay in place.
		/// </summary>
		Dictionary<Viewport, Set<string>> viewportAppliedCompositorsBySelf = new Dictionary<Viewport, Set<string>>();
		/// <summary>
		/// Names already logged as unsupported, so each one is reported once per manager object.
		/// </summary>
		Set<string> notAddedCompositorsInformed = new Set<string>();

		/// <summary>
		/// Gets the instance of this class.
		/// </summary>
		public static MapCompositorManager Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Each newly constructed manager replaces the static instance.
		/// </summary>
		public MapCompositorManager()
		{
			instance = this;
		}

		[TypeConverter( typeof( CollectionTypeConverter ) )]
		[Editor( "Engine.MapSystem.Editor.MapCompositorManagerItemCollectionEditor, MapSystem.Editor",
			typeof( UITypeEditor ) )]
		public List<CompositorParameters> Items
		{
			get { return items; }
		}

		/// <summary>
		/// A missing "items" block yields an empty list. If any item fails to load, the method
		/// returns false and keeps the items added before it.
		/// </summary>
		protected override bool OnLoad( TextBlock block )
		{
			if( !base.OnLoad( block ) )
				return false;

			TextBlock itemsBlock = block.FindChild( "items" );
			if( itemsBlock != null )
			{
				foreach( TextBlock item in itemsBlock.Children )
				{
					string compositorName = item.GetAttribute( "name" );

					// AddItem moves HDR to the front of a non-empty list, so the loaded order can
					// differ from the saved order.
					CompositorParameters p = AddItem( compositorName );

					if( !p.Load( item ) )
						return false;
				}
			}

			return true;
		}

		protected override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			// Writes one "item" child per setting with a "name" attribute, which is exactly what
			// OnLoad reads back.
			TextBlock itemsBlock = block.AddChild( "items" );

			foreach( CompositorParameters p in items )
			{
				TextBlock item = itemsBlock.AddChild( "item" );

				item.SetAttribute( "name", p.Name );

				p.Save( item );
			}
		}

		protected override void OnPostCreate( bool loaded )
		{
			if( instance == null )
				instance = this;

			base.OnPostCreate( loaded );
		}

		protected override void OnDestroy()
		{
			// Only the registered instance strips its own compositors, and only from the current
			// camera viewports, after dropping records for viewports that no longer qualify.
			if( instance == this && !preventCompositorInstancesUpdate )
			{
				Set<Viewport> cameraViewports = GetCurrentViewportsWithGameCameras();

				RemoveOldViewportCompositorsRecords( cameraViewports );

				foreach( Viewport viewport in cameraViewports )
				{
					Set<string> viewportAppliedCompositors;
					if( viewportAppliedCompositorsBySelf.TryGetValue( viewport, out viewportAppliedCompositors ) )
						RemoveViewportCompositors( viewport, viewportAppliedCompositors );
				}
			}

			base.OnDestroy();

			if( instance == this )
				instance = null;
		}

		/// <summary>
		/// Reconciles one viewport in three steps: remove stale compositors, compare the enabled
		/// order, then add or enable the compositors in settings order.
		/// </summary>
		void UpdateViewport( Viewport viewport )
		{
			Set<string> viewportAppliedCompositors;
			if( !viewportAppliedCompositorsBySelf.TryGetValue( viewport, out viewportAppliedCompositors ) )
			{
				viewportAppliedCompositors = new Set<string>();
				viewportAppliedCompositorsBySelf.Add( viewport, viewportAppliedCompositors );
			}

			//удалить из viewport-а те сжиматели, которых нету в настройках, а у viewport-а они есть.
			for( ; ; )
			{
				bool removed = false;

				// Removing from the set inside foreach would invalidate the enumeration, so each
				// removal breaks out and the outer loop rescans until a pass removes nothing.
				foreach( string compositorName in viewportAppliedCompositors )
				{
					if( GetItem( compositorName ) == null )
					{
						viewport.RemoveCompositor( compositorName );
						viewportAppliedCompositors.Remove( compositorName );
						removed = true;
						break;
					}
				}
				if( !removed )
					break;
			}

			//apply whole list of compositors. order of compositors are the same for Viewport.
			{
				// Enabled settings that this manager already applied to this viewport, in settings
				// order.
				List<string> settingsEnabledNames = new List<string>( items.Count );
				{
					Set<string> settingsEnabled = new Set<string>( items.Count );
					foreach( CompositorParameters p in items )
					{
						if( p.Enabled && viewportAppliedCompositors.Contains( p.Name ) )
						{
							settingsEnabledNames.Add( p.Name );
							settingsEnabled.Add( p.Name );
						}
					}

					// The same names in the order they currently appear in the viewport's chain.
					List<string> viewportEnabledNames = new List<string>( items.Count );
					foreach( CompositorInstance instance in viewport.CompositorInstances )
					{
						string name = instance.Compositor.Name;
						if( viewportAppliedCompositors.Contains( name ) && settingsEnabled.Contains( name ) )
							viewportEnabledNames.Add( name );
					}

					// For example, settings A,B against chain B,A mismatch at the first index, so
					// both are removed and re-added below in the A,B order.
					bool needRebuild = false;
					{
						if( settingsEnabledNames.Count == viewportEnabledNames.Count )
						{
							for( int n = 0; n < settingsEnabledNames.Count; n++ )
							{
								if( settingsEnabledNames[ n ] != viewportEnabledNames[ n ] )
								{
									needRebuild = true;
									break;
								}
							}
						}
						else
							needRebuild = true;
					}

					if( needRebuild )
						RemoveViewportCompositors( viewport, viewportAppliedCompositors );

					//foreach from settings
					string last = null;
					// Each missing enabled compositor is inserted right after the last one placed.
					// If that one sits at index 2 of a five-entry chain, the position is 3. If it
					// is the final entry, the position would equal the count and becomes -1, which
					// appends.
					foreach( CompositorParameters p in items )
					{
						if( p.Enabled )
						{
							CompositorInstance instance = viewport.GetCompositorInstance( p.Name );
							if( instance == null )
							{
								//add
								int position = -1;
								if( last != null )
								{
									CompositorInstance lastInstance = viewport.GetCompositorInstance( last );
									if( lastInstance != null )
									{
										int n = viewport.CompositorInstances.IndexOf( lastInstance );
										if( n != -1 )
										{
											position = n + 1;
											if( position >= viewport.CompositorInstances.Count )
												position = -1;
										}
									}
								}

								Compositor compositor = CompositorManager.Instance.GetByName( p.Name );
								if( compositor != null )
								{
									if( compositor.IsSupported() )
									{
										instance = viewport.AddCompositor( p.Name, position );
										// The name is recorded only when the viewport actually
										// returned an instance.
										if( instance != null )
											viewportAppliedCompositors.Add( p.Name );
									}
									else
									{
										if( !notAddedCompositorsInformed.Contains( p.Name ) )
										{
											notAddedCompositorsInformed.Add( p.Name );
											Log.Info( "MapCompositorManager: \"{0}\" compositor is not supported.", p.Name );
										}
									}
								}
							}

							// An instance that already exists is enabled and gets fresh parameters
							// even if other code added it.
							if( instance != null )
							{
								last = p.Name;
								instance.Enabled = true;
								instance.UpdateParameters( p );
							}
						}
						else
						{
							// A disabled setting only disables its instance. Removal happens in
							// RemoveDisabledCompositorInstances.
							CompositorInstance instance = viewport.GetCompositorInstance( p.Name );
							if( instance != null )
								instance.Enabled = p.Enabled;
						}
					}

					// An empty record is dropped so the dictionary holds only viewports that carry
					// compositors of this manager.
					if( viewportAppliedCompositors.Count == 0 )
						viewportAppliedCompositorsBySelf.Remove( viewport );
				}
			}
		}

		/// <summary>
		/// Clears the record but leaves it in the dictionary, so later additions for this viewport
		/// are tracked again.
		/// </summary>
		void RemoveViewportCompositors( Viewport viewport, Set<string> viewportAppliedCompositors )
		{
			foreach( string name in viewportAppliedCompositors )
				viewport.RemoveCompositor( name );
			viewportAppliedCompositors.Clear();
		}

		/// <summary>
		/// Removes the compositors this manager added whose setting is missing or disabled, uses
		/// the same rescan-on-removal loop, and drops records that end up empty.
		/// </summary>
		public void RemoveDisabledCompositorInstances()
		{
			if( preventCompositorInstancesUpdate )
				return;

			Set<Viewport> cameraViewports = GetCurrentViewportsWithGameCameras();

			RemoveOldViewportCompositorsRecords( cameraViewports );

			foreach( Viewport viewport in cameraViewports )
			{
				Set<string> viewportAppliedCompositors;
				if( viewportAppliedCompositorsBySelf.TryGetValue( viewport, out viewportAppliedCompositors ) )
				{
					for( ; ; )
					{
						bool removed = false;

						foreach( string name in viewportAppliedCompositors )
						{
							CompositorParameters p = GetItem( name );
							if( p == null || !p.Enabled )
							{
								viewport.RemoveCompositor( name );
								viewportAppliedCompositors.Remove( name );
								removed = true;
								break;
							}
						}

						if( !removed )
							break;
					}
				}

				// A viewport left with no compositors of its own is dropped.
				if( viewportAppliedCompositors != null && viewportAppliedCompositors.Count == 0 )
					viewportAppliedCompositorsBySelf.Remove( viewport );
			}
		}

		Set<Viewport> GetCurrentViewportsWithGameCameras()
		{
			Set<Camera> cameras = new Set<Camera>( SceneManager.Instance.Cameras.Count );
			foreach( Camera camera in SceneManager.Instance.Cameras )
			{
				// Only visible, undisposed cameras with the MainCamera purpose are affected;
				// editor and other cameras are left alone.
				if( !camera.IsDisposed() && camera.Visible && camera.Purpose == Camera.Purposes.MainCamera )
					cameras.Add( camera );
			}

			// Keeps only viewports whose camera passed the filter above.
			Set<Viewport> viewports = new Set<Viewport>( Renderer.RendererWorld.Instance.Viewports.Count );
			foreach( Viewport viewport in Renderer.RendererWorld.Instance.Viewports )
			{
				if( cameras.Contains( viewport.ViewportCamera ) )
					viewports.Add( viewport );
			}

			return viewports;
		}

		void RemoveOldViewportCompositorsRecords( Set<Viewport> cameraViewports )
		{
			// Same restart pattern: removing a dictionary key during foreach would break the
			// enumeration.
			for( ; ; )
			{
				bool removed = false;

				foreach( KeyValuePair<Viewport, Set<string>> pair in viewportAppliedCompositorsBySelf )
				{
					if( !cameraViewports.Contains( pair.Key ) )
					{
						viewportAppliedCompositorsBySelf.Remove( pair.Key );
						removed = true;
						break;
					}
				}

				if( !removed )
					break;
			}
		}

		protected internal override void OnRenderFrame()
		{
			base.OnRenderFrame();

			// The base call runs even while updates are suspended.
			if( preventCompositorInstancesUpdate )
				return;

			Set<Viewport> cameraViewports = GetCurrentViewportsWithGameCameras();

			RemoveOldViewportCompositorsRecords( cameraViewports );

			foreach( Viewport viewport in cameraViewports )
				UpdateViewport( viewport );
		}

		/// <summary>
		/// Creates the parameters object through reflection, using the type the compositor manager
		/// reports for the name and allowing non-public constructors. Duplicate names are not
		/// rejected, and GetItem returns the first match.
		/// </summary>
		public CompositorParameters AddItem( string compositorName )
		{
			Type type = CompositorManager.Instance.GetCompositorParametersType( compositorName );

			CompositorParameters p = (CompositorParameters)type.InvokeMember( "",
				BindingFlags.CreateInstance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
				null, null, null );

			p._SetName( compositorName );

			// HDR goes to the front of a non-empty list, so it comes before every other compositor
			// in the chain.
			if( compositorName == "HDR" && items.Count != 0 )
			{
				items.Insert( 0, p );
			}
			else
				items.Add( p );

			return p;
		}

		/// <summary>
		/// Linear search returning the first item with the name, or null.
		/// </summary>
		public CompositorParameters GetItem( string compositorName )
		{
			for( int n = 0; n < items.Count; n++ )
			{
				CompositorParameters item = items[ n ];
				if( item.Name == compositorName )
					return item;
			}
			return null;
		}

		/// <summary>
		/// Viewports pick up the removal on the next render frame through UpdateViewport.
		/// </summary>
		public void RemoveItem( string compositorName )
		{
			CompositorParameters p = GetItem( compositorName );
			if( p != null )
				items.Remove( p );
		}

		[Browsable( false )]
		public static bool PreventCompositorInstancesUpdate
		{
			get { return preventCompositorInstancesUpdate; }
			set { preventCompositorInstancesUpdate = value; }
		}
	}
}
