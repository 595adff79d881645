// Stand-in for the engine's GUI system: a tree of controls with screen rectangles, and the manager that
// places a control tree in 3D space. Controls keep their settings; nothing is drawn.
using System.Collections.Generic;
using Engine.MathEx;
using Engine.Renderer;

namespace Engine.UISystem
{
	public class Control
	{
		List<Control> controls = new List<Control>();

		public delegate void TickDelegate( Control sender, float delta );
		public event TickDelegate Tick;

		public List<Control> Controls
		{
			get { return controls; }
		}

		// In screen coordinates, 0 to 1.
		public Rect Rectangle { get; set; } = new Rect( 0, 0, 1, 1 );
		public ColorValue BackColor { get; set; }
		public Texture BackTexture { get; set; }

		public Rect GetScreenRectangle()
		{
			return Rectangle;
		}

		// Raises Tick on this control and then on its children.
		public void DoTick( float delta )
		{
			if( Tick != null )
				Tick( this, delta );
			foreach( Control control in controls )
				control.DoTick( delta );
		}
	}

	public class In3dControlManager : Control
	{
		public In3dControlManager( GuiRenderer guiRenderer )
		{
			GuiRenderer = guiRenderer;
		}

		public GuiRenderer GuiRenderer { get; private set; }
		public Vec3 Position3D { get; set; }
		public Quat Rotation3D { get; set; } = Quat.Identity;
		public Vec3 Scale3D { get; set; } = new Vec3( 1, 1, 1 );

		// The stand-in draws nothing.
		public void DoRenderUI( GuiRenderer renderer )
		{
		}
	}
}
