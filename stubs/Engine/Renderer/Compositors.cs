// Stand-in for the engine's compositors: every name is a compositor with plain parameters; instances keep their state.
using System;
using System.Collections.Generic;
using Engine.Utils;

namespace Engine.Renderer
{
	public class Compositor
	{
		internal Compositor( string name )
		{
			Name = name;
		}

		public string Name { get; private set; }

		public bool IsSupported()
		{
			// Always true in this stub; the engine checks whether the hardware supports the
			// compositor.
			return true;
		}
	}

	public class CompositorManager
	{
		public static readonly CompositorManager Instance = new CompositorManager();

		Dictionary<string, Compositor> compositors = new Dictionary<string, Compositor>();

		public Compositor GetByName( string name )
		{
			Compositor compositor;
			if( !compositors.TryGetValue( name, out compositor ) )
			{
				compositor = new Compositor( name );
				compositors.Add( name, compositor );
			}
			return compositor;
		}

		public Type GetCompositorParametersType( string name )
		{
			// The name is ignored; the engine gives each compositor's own parameters class.
			return typeof( CompositorParameters );
		}
	}

	public class CompositorParameters
	{
		public string Name { get; private set; }
		public bool Enabled { get; set; } = true;

		public void _SetName( string name )
		{
			Name = name;
		}

		public virtual bool Load( TextBlock block )
		{
			Enabled = bool.Parse( block.GetAttribute( "enabled", "True" ) );
			return true;
		}

		public virtual void Save( TextBlock block )
		{
			if( !Enabled )
				block.SetAttribute( "enabled", Enabled.ToString() );
		}
	}

	public class CompositorInstance
	{
		internal CompositorInstance( Compositor compositor )
		{
			Compositor = compositor;
		}

		public Compositor Compositor { get; private set; }
		public bool Enabled { get; set; }
		public CompositorParameters Parameters { get; private set; }

		public void UpdateParameters( CompositorParameters parameters )
		{
			Parameters = parameters;
		}
	}
}
