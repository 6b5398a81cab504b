using System;
using System.Collections;
using System.Net.Http;

namespace LFSBuddy
{
	/// <summary>
	/// The world records, read from the records service for the server's idk.
	/// </summary>
	public class wr
	{
		static Hashtable records = new Hashtable();
		static string[] trackFamilies = { "BL", "SO", "FE", "AU", "KY", "WE", "AS" };

		/// <summary>
		/// Each answer line is "id track car split1 split2 split3 lap flags name", the track as three
		/// digits (family, configuration from 0, 1 when reversed) and the times in ms.
		/// </summary>
		public static bool load(string login, string password, string idk)
		{
			if (idk == "")
				return false;
			try
			{
				string answer = new HttpClient().GetStringAsync("http://www.lfsworld.net/pubstat/get_stat2.php?version=1.4&idk=" + Uri.EscapeDataString(idk) + "&action=wr").Result;
				foreach (string line in answer.Split('\n'))
				{
					string[] fields = line.Trim().Split(' ');
					if (fields.Length < 9 || fields[1].Length != 3)
						continue;
					string track = trackFamilies[fields[1][0] - '0'] + (fields[1][1] - '0' + 1) + (fields[1][2] == '1' ? "R" : "");
					records[track + "|" + fields[2]] = new long[] { long.Parse(fields[3]), long.Parse(fields[4]), long.Parse(fields[5]), long.Parse(fields[6]) };
				}
			}
			catch (Exception e)
			{
				Console.Write(e.Message + " ");
			}
			return records.Count > 0;
		}

		static long Time(string track, string car, int index)
		{
			long[] times = records[track + "|" + car] as long[];
			return times == null ? 0 : times[index];
		}

		public static long getSplit(string track, string car, int split)
		{
			return Time(track, car, split - 1);
		}

		public static long getLap(string track, string car)
		{
			return Time(track, car, 3);
		}
	}
}
