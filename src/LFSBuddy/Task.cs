using System;

namespace LFSBuddy
{
	/// <summary>
	/// A command to run once at a given time, or at a time of day ("20h30"), on a given day too
	/// ("Sunday 20h30"): once in each matching minute. An entry that can't be read never runs.
	/// </summary>
	public class Task
	{
		public string Command;
		public bool IsOnceToExecuteOnly;
		DateTime at;
		int minuteOfDay = -1;
		int day = -1;
		DateTime lastRun = DateTime.MinValue;

		public Task(string command, DateTime at)
		{
			Command = command;
			this.at = at;
			IsOnceToExecuteOnly = true;
		}

		public Task(string command, string entry)
		{
			Command = command;
			string[] parts = entry.Trim().Split(' ');
			try
			{
				string[] time = parts[parts.Length - 1].Split('h');
				if (parts.Length == 2)
					day = (int)Enum.Parse(typeof(DayOfWeek), parts[0], true);
				if (parts.Length <= 2 && time.Length == 2)
					minuteOfDay = int.Parse(time[0]) * 60 + int.Parse(time[1]);
			}
			catch (Exception)
			{
				Console.WriteLine("Warning:Scheduled time not understood: " + entry);
			}
		}

		public bool IsToExecuteNow()
		{
			DateTime now = DateTime.Now;
			if (IsOnceToExecuteOnly)
				return now >= at;
			if (minuteOfDay != now.Hour * 60 + now.Minute || (day != -1 && day != (int)now.DayOfWeek) || (now - lastRun).TotalSeconds < 60)
				return false;
			lastRun = now;
			return true;
		}
	}
}
