// Stand-in for the engine's billboards, particle systems, ribbon trails and in-scene GUI renderer.
// A particle system is read from its text block file (material; "emitter" blocks) and counts its live particles.
using System;
using System.Collections.Generic;
using Engine.MathEx;
using Engine.Utils;
using Engine.FileSystem;

namespace Engine.Renderer
{
	public class Billboard
	{
		public enum Type { Point, OrientedCommon, OrientedSelf, PerpendicularCommon, PerpendicularSelf }

		public Vec3 Position { get; set; }
		public ColorValue Color { get; set; }
	}

	public class BillboardSet : MovableObject
	{
		List<Billboard> billboards = new List<Billboard>();

		internal BillboardSet() : base( MovableTypes.BillboardSet ) { }

		public IList<Billboard> Billboards { get { return billboards.AsReadOnly(); } }
		public Vec2 DefaultSize { get; set; } = new Vec2( 1, 1 );
		public string MaterialName { get; set; } = "";
		public Billboard.Type BillboardType { get; set; }
		public Vec3 CommonDirection { get; set; } = Vec3.ZAxis;
		public Vec3 CommonUpVector { get; set; } = Vec3.YAxis;

		public Billboard CreateBillboard( Vec3 position, ColorValue color )
		{
			Billboard billboard = new Billboard();
			billboard.Position = position;
			billboard.Color = color;
			billboards.Add( billboard );
			return billboard;
		}

		public Billboard CreateBillboard( Vec3 position )
		{
			return CreateBillboard( position, new ColorValue( 1, 1, 1 ) );
		}

		internal override Bounds LocalBounds
		{
			get
			{
				Bounds bounds = Bounds.Cleared;
				float size = Math.Max( DefaultSize.X, DefaultSize.Y ) * .5f;
				foreach( Billboard billboard in billboards )
					bounds.Add( new Bounds( billboard.Position - new Vec3( size, size, size ),
						billboard.Position + new Vec3( size, size, size ) ) );
				return bounds.IsCleared() ? base.LocalBounds : bounds;
			}
		}
	}

	// An emitter with a duration of 0 emits all the time; otherwise it stops after the duration or
	// waits the repeat delay and starts again.
	public class ParticleEmitter
	{
		float time;
		float pending;

		public bool Enable { get; set; } = true;
		public float Duration { get; set; }
		public float RepeatDelay { get; set; }
		public float RepeatDelayRemain { get; private set; }
		public float EmissionRate { get; set; } = 10;
		public float TimeToLive { get; set; } = 1;

		public bool IsAlwaysEmitted()
		{
			return Duration == 0;
		}

		// The number of particles emitted during the step.
		internal int Update( float delta )
		{
			if( !Enable )
				return 0;
			if( RepeatDelayRemain > 0 )
			{
				RepeatDelayRemain = Math.Max( 0, RepeatDelayRemain - delta );
				return 0;
			}
			time += delta;
			pending += EmissionRate * delta;
			int count = (int)pending;
			pending -= count;
			if( Duration != 0 && time >= Duration )
			{
				time = 0;
				if( RepeatDelay > 0 )
					RepeatDelayRemain = RepeatDelay;
				else
					Enable = false;
			}
			return count;
		}
	}

	public class ParticleSystem : MovableObject
	{
		/// <summary>
		/// Only each particle's remaining life is kept; the engine's particles also have a
		/// position, velocity, colour and size.
		/// </summary>
		List<float> particleLives = new List<float>();

		internal ParticleSystem( string name ) : base( MovableTypes.ParticleSystem )
		{
			Name = name;
			string error;
			TextBlock block = VirtualFile.Exists( name ) ? TextBlockUtils.LoadFromVirtualFile( name, out error ) : null;
			List<ParticleEmitter> emitters = new List<ParticleEmitter>();
			if( block != null )
			{
				MaterialName = block.GetAttribute( "material" );
				foreach( TextBlock child in block.Children )
				{
					if( child.Name != "emitter" )
						continue;
					ParticleEmitter emitter = new ParticleEmitter();
					emitter.Duration = float.Parse( child.GetAttribute( "duration", "0" ) );
					emitter.RepeatDelay = float.Parse( child.GetAttribute( "repeatDelay", "0" ) );
					emitter.EmissionRate = float.Parse( child.GetAttribute( "emissionRate", "10" ) );
					emitter.TimeToLive = float.Parse( child.GetAttribute( "timeToLive", "1" ) );
					emitters.Add( emitter );
				}
			}
			Emitters = emitters.ToArray();
		}

		public string Name { get; private set; }
		public string MaterialName { get; set; } = "";
		public ParticleEmitter[] Emitters { get; private set; }
		public bool UpdateWhenItNotInView { get; set; }
		public int ParticleCount { get { return particleLives.Count; } }

		public bool IsAlwaysEmitted()
		{
			return Array.Exists( Emitters, delegate( ParticleEmitter e ) { return e.IsAlwaysEmitted(); } );
		}

		public void SetEmittersEnable( bool enable )
		{
			foreach( ParticleEmitter emitter in Emitters )
				emitter.Enable = enable;
		}

		// Ages the particles and adds the newly emitted ones.
		internal void Update( float delta )
		{
			for( int n = 0; n < particleLives.Count; n++ )
				particleLives[ n ] -= delta;
			particleLives.RemoveAll( delegate( float life ) { return life <= 0; } );
			foreach( ParticleEmitter emitter in Emitters )
			{
				int count = emitter.Update( delta );
				for( int n = 0; n < count; n++ )
					particleLives.Add( emitter.TimeToLive );
			}
		}
	}

	public class RibbonTrail : MovableObject
	{
		public class Chain
		{
			public ColorValue InitialColor { get; set; } = new ColorValue( 1, 1, 1 );
			public float InitialWidth { get; set; } = 1;
			public ColorValue ChangeColor { get; set; }
			public float ChangeWidth { get; set; }
		}

		/// <summary>
		/// Only the tracked nodes are kept, and no trail geometry is built from their movement,
		/// unlike the engine's ribbon trail.
		/// </summary>
		List<SceneNode> nodes = new List<SceneNode>();

		internal RibbonTrail() : base( MovableTypes.RibbonTrail ) { }

		public float TrailLength { get; set; }
		public int MaxChainElements { get; set; }
		public string MaterialName { get; set; } = "";
		public Chain[] Chains { get; private set; } = new Chain[ 0 ];
		public IList<SceneNode> Nodes { get { return nodes.AsReadOnly(); } }

		public int ChainCount
		{
			get { return Chains.Length; }
			set { Chains = Array.ConvertAll( new int[ value ], delegate( int n ) { return new Chain(); } ); }
		}

		public void AddNode( SceneNode node )
		{
			nodes.Add( node );
		}

		public void RemoveNode( SceneNode node )
		{
			nodes.Remove( node );
		}
	}

	public enum HorizontalAlign { Left, Center, Right }

	public enum VerticalAlign { Top, Center, Bottom }

	// Draws a GUI on the screen, or in the scene at a node; there is no drawing, so it only keeps its settings.
	public class GuiRenderer
	{
		public GuiRenderer( SceneNode sceneNode = null )
		{
			SceneNode = sceneNode;
		}

		public SceneNode SceneNode { get; private set; }
		public float AspectRatio { get; set; } = 1;

		public void AddQuad( Rect rectangle, ColorValue color ) { }
		public void AddRectangle( Rect rectangle, ColorValue color ) { }
		public void AddText( string text, Vec2 position, HorizontalAlign horizontalAlign, VerticalAlign verticalAlign,
			ColorValue color ) { }
		public void AddTextLines( IList<string> lines, Vec2 position, HorizontalAlign horizontalAlign,
			VerticalAlign verticalAlign, float textVerticalIndention, ColorValue color ) { }
		public void _AddToRenderQueue( Camera camera, RenderQueueGroups group ) { }

		public void Dispose()
		{
		}
	}
}
