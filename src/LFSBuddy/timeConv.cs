namespace LFSBuddy
{
	/// <summary>
	/// Times in milliseconds to and from text.
	/// </summary>
	public class timeConv
	{
		/// <summary>
		/// "m:ss.hh", or "h:mm:ss.hh" from one hour; a negative time gets a "-".
		/// </summary>
		public static string LongToHMS(long time)
		{
			if (time < 0)
				return "-" + LongToHMS(-time);
			long hours = time / 3600000;
			long minutes = time / 60000 % 60;
			string rest = string.Format("{0:00}.{1:00}", time / 1000 % 60, time / 10 % 100);
			if (hours > 0)
				return string.Format("{0}:{1:00}:{2}", hours, minutes, rest);
			return minutes + ":" + rest;
		}

		public static long HMSToLong(long minutes, long seconds, long thousandths)
		{
			return minutes * 60000 + seconds * 1000 + thousandths;
		}
	}
}
