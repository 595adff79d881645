// Stand-in for the map editor's message box: prints the message and takes the answer from the host, or the default button.
using System;

namespace Engine.Utils
{
	public static class EditorMessageBox
	{
		public enum Buttons
		{
			OK,
			YesNo,
		}

		public enum Icon
		{
			Information,
			Question,
		}

		public enum Result
		{
			OK,
			Yes,
			No,
		}

		public delegate Result AnswerDelegate( string text, string caption, Buttons buttons, Icon icon );

		/// <summary>
		/// Set by the host (the editor's part) to answer; when null, the first button answers.
		/// </summary>
		public static AnswerDelegate Answer;

		public static Result Show( string text, string caption, Buttons buttons, Icon icon )
		{
			Console.Out.WriteLine( "{0}: {1}", caption, text );
			if( Answer != null )
				return Answer( text, caption, buttons, icon );
			return buttons == Buttons.YesNo ? Result.Yes : Result.OK;
		}
	}
}
