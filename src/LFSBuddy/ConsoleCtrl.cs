/*
 * Turns the console's interrupt keys into ControlEvent calls instead of letting them end the
 * process; only CtrlC and CtrlBreak are ever raised here.
 */
using System;

namespace LFSBuddy
{
	/// <summary>
	/// Tells its handlers when the console is interrupted (Ctrl-C, Ctrl-Break).
	/// </summary>
	public class ConsoleCtrl
	{
		public enum ConsoleEvent
		{
			CtrlC = 0,
			CtrlBreak = 1,
			CtrlClose = 2,
			CtrlLogoff = 5,
			CtrlShutdown = 6
		}

		public delegate void ControlEventHandler(ConsoleEvent consoleEvent);

		public event ControlEventHandler ControlEvent;

		public ConsoleCtrl()
		{
			Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
			{
				// Setting Cancel stops the default termination, which leaves the handlers to
				// decide what happens.
				e.Cancel = true;
				if (ControlEvent != null)
					ControlEvent(e.SpecialKey == ConsoleSpecialKey.ControlBreak ? ConsoleEvent.CtrlBreak : ConsoleEvent.CtrlC);
			};
		}
	}
}
