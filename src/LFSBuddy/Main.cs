using LFSDebug;

namespace LFSBuddy
{
	/// <summary>
	/// Starts the program on the settings file given, or LFSBuddy.cfg.
	/// </summary>
	class MainClass
	{
		public static void Main(string[] args)
		{
			new LFSClient(args.Length > 0 ? args[0] : "LFSBuddy.cfg", new debug(), false);
		}
	}
}
