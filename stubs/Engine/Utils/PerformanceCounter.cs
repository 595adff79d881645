// Stand-in for the engine's performance counters: a named counter measures the time between Start and End.
using System.Diagnostics;
using Engine.MathEx;

namespace Engine.Utils
{
	public static class PerformanceCounter
	{
		public class TimeCounter
		{
			string name;
			ColorValue color;
			Stopwatch stopwatch = new Stopwatch();

			public TimeCounter( string name, bool inherited, ColorValue color, float priority )
			{
				this.name = name;
				this.color = color;
			}

			public void Start()
			{
				stopwatch.Reset();
				stopwatch.Start();
			}

			public void End()
			{
				stopwatch.Stop();
			}
		}
	}
}
