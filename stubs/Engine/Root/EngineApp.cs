// Stand-in for the engine's application layer: the application object the host creates, debug switches,
// version and runtime information, the long-operation callback, the map editor's interface and the
// editor property editors named in attributes (plain UITypeEditors) and the editor's resource picker.
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using Engine.EntitySystem;
using Engine.Renderer;
using Engine.SoundSystem;

namespace Engine
{
	public class EngineApp
	{
		public enum ApplicationTypes
		{
			Simulation,
			MapEditor,
			ShaderCacheCompiler,
		}

		static EngineApp instance;

		// The host creates the application; it becomes the instance.
		public EngineApp( ApplicationTypes applicationType )
		{
			instance = this;
			ApplicationType = applicationType;
			DefaultSoundChannelGroup = new ChannelGroup();
			IsCreated = true;
		}

		public static EngineApp Instance
		{
			get { return instance; }
		}

		public ApplicationTypes ApplicationType { get; private set; }
		public ChannelGroup DefaultSoundChannelGroup { get; private set; }
		public bool IsCreated { get; set; }
		public bool WebPlayerMode { get; set; }
		// Set by the host when it has a screen to draw text on.
		public GuiRenderer ScreenGuiRenderer { get; set; }

		public event Action BeforeUpdateShadowSettings;

		public void _CallBeforeUpdateShadowSettings()
		{
			if( BeforeUpdateShadowSettings != null )
				BeforeUpdateShadowSettings();
		}
	}

	public static class EngineDebugSettings
	{
		public static bool DrawGui = true;
		public static bool DrawDynamicPhysics;
		public static bool DrawStaticPhysics;
		public static bool DrawLights;
		public static bool DrawMapObjectBounds;
		public static bool DrawRegions;
		public static bool DrawSceneGraphInfo;
		public static bool DrawSceneNodeBounds;
		public static bool DrawStaticGeometry = true;
		public static bool DrawStaticMeshObjectBounds;
		public static bool DrawWireframe;
		public static bool DrawZonesPortalsOccluders;
		public static bool FrustumTest;
	}

	public static class EngineVersionInformation
	{
		public const string Version = "1.0";
	}

	public static class RuntimeFramework
	{
		public enum RuntimeType
		{
			DotNet,
			Mono,
		}

		public static RuntimeType Runtime
		{
			get { return Type.GetType( "Mono.Runtime" ) != null ? RuntimeType.Mono : RuntimeType.DotNet; }
		}
	}

	// Lets the host show progress during long loads: CallCallback hands the text to Callback.
	public static class LongOperationCallbackManager
	{
		public static Action<string> Callback;

		public static bool DuringCallingCallback { get; private set; }

		public static void CallCallback( string text )
		{
			if( Callback == null )
				return;
			DuringCallingCallback = true;
			try
			{
				Callback( text );
			}
			finally
			{
				DuringCallingCallback = false;
			}
		}
	}

	// What the map editor offers the module; null unless an editor sets it.
	public abstract class MapEditorInterface
	{
		public static MapEditorInterface Instance { get; set; }

		public abstract List<Entity> GetSelectedEntities();
	}

	// The editor's resource picker: an editor sets EditValueDelegate; without one nothing is picked.
	public static class ResourceUtils
	{
		public delegate bool EditValueDelegateType( string resourceType, ref string resourceName, object owner );
		public static EditValueDelegateType EditValueDelegate;

		public static bool DoUITypeEditorEditValueDelegate( string resourceType, ref string resourceName, object owner )
		{
			return EditValueDelegate != null && EditValueDelegate( resourceType, ref resourceName, owner );
		}
	}

	public class EditorMeshUITypeEditor : UITypeEditor
	{
	}

	public class EditorMaterialUITypeEditor : UITypeEditor
	{
	}

	public class EditorSoundUITypeEditor : UITypeEditor
	{
	}

	public class EditorParticleUITypeEditor : UITypeEditor
	{
	}

	public class EditorPhysicsModelUITypeEditor : UITypeEditor
	{
	}

	public class EditorAnimationTreeUITypeEditor : UITypeEditor
	{
	}

	// The texture type a texture property's editor offers.
	[AttributeUsage( AttributeTargets.Property )]
	public class EditorTextureTypeAttribute : Attribute
	{
		public EditorTextureTypeAttribute( Texture.Type type )
		{
			Type = type;
		}

		public Texture.Type Type { get; private set; }
	}
}
