// Stand-in for the engine's log: prints messages to the console; Fatal throws so that a fatal path stops.
using System;

namespace Engine.Utils
{
	public static class Log
	{
		/// <summary>
		/// Thrown by <see cref="Fatal"/>.
		/// </summary>
		public class FatalException : Exception
		{
			public FatalException( string message )
				: base( message )
			{
			}
		}

		static string Format( string format, object[] args )
		{
			return args.Length != 0 ? string.Format( format, args ) : format;
		}

		public static void Info( string format, params object[] args )
		{
			Console.Out.WriteLine( Format( format, args ) );
		}

		public static void InvisibleInfo( string format, params object[] args )
		{
			Console.Out.WriteLine( Format( format, args ) );
		}

		public static void Warning( string format, params object[] args )
		{
			Console.Error.WriteLine( "Warning: " + Format( format, args ) );
		}

		public static void Error( string format, params object[] args )
		{
			Console.Error.WriteLine( "Error: " + Format( format, args ) );
		}

		public static void Fatal( string format, params object[] args )
		{
			throw new FatalException( Format( format, args ) );
		}
	}
}
