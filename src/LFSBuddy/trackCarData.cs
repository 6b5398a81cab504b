/*
 * Loads, per track and car, a reference and a maximum lap time from a '|' separated file, and a
 * length per track. It then answers lookups: lap times in milliseconds, with 0 for an unknown
 * pair, and average speed in km/h. It also gives the split or lap action, which becomes an empty
 * string once the time is over the maximum.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;

namespace LFSBuddy
{
	/// <summary>
	/// The track info file: "TRACK|CAR|reference lap|maximum lap" (m:ss.hh) and "TRACK|length in km"
	/// lines, '#' for comments; and the split and lap actions that a lap under the maximum runs.
	/// </summary>
	public class trackCarData
	{
		Hashtable lapTimes = new Hashtable();
		Hashtable lengths = new Hashtable();
		string[] splitActions;
		string lapAction;

		public trackCarData(string path, string split1Action, string split2Action, string split3Action, string lapAction, bool debug)
		{
			splitActions = new string[] { split1Action, split2Action, split3Action };
			this.lapAction = lapAction;
			try
			{
				foreach (string line in File.ReadAllLines(path))
				{
					string[] fields = line.Split('|');
					if (line.StartsWith("#"))
						continue;
					if (fields.Length == 4)
						lapTimes[fields[0] + "|" + fields[1]] = new long[] { ToLong(fields[2]), ToLong(fields[3]) };
					if (fields.Length == 2)
						lengths[fields[0]] = double.Parse(fields[1], CultureInfo.InvariantCulture);
				}
			}
			catch (Exception e)
			{
				// One bad line, such as a time not in m:ss.hh, ends loading, but the lines read
				// before it stay loaded.
				Console.WriteLine("Warning:Error loading track info file " + path + ": " + e.Message);
			}
		}

		static long ToLong(string time)
		{
			// For example, "1:30.00" gives 90000 ms.
			return (long)TimeSpan.ParseExact(time.Trim(), @"m\:ss\.ff", CultureInfo.InvariantCulture).TotalMilliseconds;
		}

		long LapTime(string track, string car, int which)
		{
			long[] times = lapTimes[track + "|" + car] as long[];
			return times == null ? 0 : times[which];
		}

		public long getRefLapTime(string track, string car)
		{
			return LapTime(track, car, 0);
		}

		public long getMaxLapTime(string track, string car)
		{
			return LapTime(track, car, 1);
		}

		public double getAvgSpeed(string track, long lapTime)
		{
			if (!lengths.Contains(track) || lapTime <= 0)
				return 0;
			// Length in km times 3,600,000 over the lap in ms gives km/h: 3.3 km in 90000 ms is
			// 132 km/h.
			return (double)lengths[track] * 3600000 / lapTime;
		}

		bool OverMaximum(string track, string car, long time)
		{
			long max = getMaxLapTime(track, car);
			// With no maximum (0), a time is never over it.
			return max != 0 && time > max;
		}

		public string getSplitAction(string track, string car, int split, long time)
		{
			// split runs from 1 to 3.
			return OverMaximum(track, car, time) ? "" : splitActions[split - 1];
		}

		public string getLapAction(string track, string car, long time)
		{
			return OverMaximum(track, car, time) ? "" : lapAction;
		}
	}
}
