/*
 * Keeps best laps and splits in a table keyed by "track|car|lowercased user"; changes and scans of
 * the table lock rows. Load reads the main file and remembers its path and upload settings, and
 * ReLoad merges a second file, keeping the faster row. updateRow overwrites a row with a player's
 * current bests. Save writes the whole table back under the shared mutex and, when an upload
 * server is set, starts a thread to send the file. Load must run before Save, which needs the path
 * Load stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LFSBuddy;

namespace LFS
{
	/// <summary>
	/// A driver's personal best on a track with a car: lap and split times in ms.
	/// </summary>
	public class PlayerStats
	{
		public string userName = "";
		public string nickName = "";
		public long personalBestLapTime;
		public long[] splitTime = new long[3];
	}

	/// <summary>
	/// The personal-best database: a row by track, car and user, kept in a text file, one row a line:
	/// track|car|username|nickname|lap|split1|split2|split3|group (the group a letter, or empty).
	/// </summary>
	public class Db
	{
		public class DriverLapEntry
		{
			public string userName;
			public PlayerStats playerStats = new PlayerStats();
			public int group = -1;
		}

		/// <summary>
		/// Compared with the sync file's last write time by updtPBNeeded; callers set this field,
		/// and nothing in this class does.
		/// </summary>
		public string oldLastWritedDataTime = "";
		Hashtable rows = new Hashtable();
		Mutex myMutex;
		string path;
		string ftpServer;
		string ftpLogin;
		string ftpPasswd;
		string ftpRemotePath;

		public Db(Mutex mut, bool debug)
		{
			myMutex = mut;
		}

		/// <summary>
		/// Only the user part is lowercased, so user names match in any case while track and car
		/// must match exactly.
		/// </summary>
		static string Key(string track, string car, string user)
		{
			return track + "|" + car + "|" + user.ToLower();
		}

		// A group's letter, or "" for no group.
		static string Group(int group)
		{
			// 0 gives "A" and 1 gives "B"; Read maps the letter back by subtracting 'A'.
			return group == -1 ? "" : ((char)(group + 'A')).ToString();
		}

		// The rows of a database file, or null when it can't be read.
		static Hashtable Read(string file)
		{
			// Lines without nine fields are skipped, and a later line with the same key replaces
			// an earlier one. Any read or number-parsing failure discards the whole file.
			Hashtable read = new Hashtable();
			try
			{
				foreach (string line in File.ReadAllLines(file))
				{
					string[] f = line.Split('|');
					if (f.Length != 9)
						continue;
					DriverLapEntry entry = new DriverLapEntry();
					entry.userName = entry.playerStats.userName = f[2];
					entry.playerStats.nickName = f[3];
					entry.playerStats.personalBestLapTime = long.Parse(f[4]);
					for (int i = 0; i < 3; i++)
						entry.playerStats.splitTime[i] = long.Parse(f[5 + i]);
					entry.group = f[8] == "" ? -1 : f[8][0] - 'A';
					read[Key(f[0], f[1], f[2])] = entry;
				}
			}
			catch (Exception)
			{
				return null;
			}
			return read;
		}

		public bool Load(string path, string ftpServer, string ftpLogin, string ftpPasswd, string ftpRemotePath)
		{
			this.path = path;
			this.ftpServer = ftpServer;
			this.ftpLogin = ftpLogin;
			this.ftpPasswd = ftpPasswd;
			this.ftpRemotePath = ftpRemotePath;
			Hashtable read = Read(path);
			if (read == null)
				return false;
			// The rows read are merged in without clearing the table, so rows found only in an
			// earlier load are kept.
			lock (rows)
			{
				foreach (DictionaryEntry row in read)
					rows[row.Key] = row.Value;
			}
			return true;
		}

		/// <summary>
		/// Merges the sync file: a row is taken when it is new or faster than ours.
		/// </summary>
		public bool ReLoad(string syncPath, string ftpServer, string ftpLogin, string ftpPasswd, string ftpRemotePath)
		{
			Hashtable read = Read(syncPath);
			if (read == null)
				return false;
			lock (rows)
			{
				foreach (DictionaryEntry row in read)
				{
					DriverLapEntry ours = rows[row.Key] as DriverLapEntry;
					long theirLap = ((DriverLapEntry)row.Value).playerStats.personalBestLapTime;
					// A zero lap time means no time. Theirs replaces ours only when ours is
					// missing, or when theirs is nonzero and ours is zero or slower; for example,
					// 89500 replaces 90000. The whole entry is taken, including its splits and
					// group.
					if (ours == null || (theirLap != 0 && (ours.playerStats.personalBestLapTime == 0 || theirLap < ours.playerStats.personalBestLapTime)))
						rows[row.Key] = row.Value;
				}
			}
			return true;
		}

		public bool updtPBNeeded(string syncPath)
		{
			return File.Exists(syncPath) && File.GetLastWriteTime(syncPath).ToString() != oldLastWritedDataTime;
		}

		public void Save()
		{
			// The mutex is held while the file is written, and the same mutex is handed to the
			// upload thread, which starts only after it is released.
			myMutex.WaitOne();
			try
			{
				using (StreamWriter writer = new StreamWriter(path))
				{
					lock (rows)
					{
						foreach (DictionaryEntry row in rows)
						{
							string[] key = ((string)row.Key).Split('|');
							DriverLapEntry entry = (DriverLapEntry)row.Value;
							PlayerStats stats = entry.playerStats;
							writer.WriteLine(string.Join("|", key[0], key[1], entry.userName, stats.nickName, stats.personalBestLapTime,
								stats.splitTime[0], stats.splitTime[1], stats.splitTime[2], Group(entry.group)));
						}
					}
				}
			}
			finally
			{
				myMutex.ReleaseMutex();
			}
			if (ftpServer != "")
				new Thread(new ThreadUpload(ftpServer, ftpRemotePath, ftpLogin, ftpPasswd, path, myMutex).UpLoad).Start();
		}

		public PlayerStats retreiveRow(string user, string car, string track)
		{
			// Returns the stored PlayerStats itself, not a copy, or a fresh empty one for an
			// unknown row; this read takes no lock.
			DriverLapEntry entry = rows[Key(track, car, user)] as DriverLapEntry;
			return entry == null ? new PlayerStats() : entry.playerStats;
		}

		public void updateRow(infoPlayer player, string track)
		{
			string key = Key(track, player.CName, player.userName);
			lock (rows)
			{
				DriverLapEntry entry = rows[key] as DriverLapEntry;
				if (entry == null)
				{
					entry = new DriverLapEntry();
					rows[key] = entry;
				}
				// The row is overwritten whatever its old time, so the caller decides whether the
				// lap is a best; the group is left as it was. CopyTo needs PBSplit to fit in the
				// three split slots.
				entry.userName = entry.playerStats.userName = player.userName;
				entry.playerStats.nickName = player.nickName;
				entry.playerStats.personalBestLapTime = player.PBLTime;
				player.PBSplit.CopyTo(entry.playerStats.splitTime, 0);
			}
		}

		public ArrayList GetCars(string track)
		{
			ArrayList cars = new ArrayList();
			lock (rows)
			{
				foreach (string key in rows.Keys)
				{
					string[] f = key.Split('|');
					if (f[0] == track && !cars.Contains(f[1]))
						cars.Add(f[1]);
				}
			}
			cars.Sort();
			return cars;
		}

		public ArrayList GetTable(string track, string car)
		{
			return GetTable(track, car, "", false);
		}

		/// <summary>
		/// The rows with a lap time, fastest first; a filter keeps the rows of that group letter.
		/// </summary>
		public ArrayList GetTable(string track, string car, string filter, bool unused)
		{
			List<DriverLapEntry> table = new List<DriverLapEntry>();
			string prefix = track + "|" + car + "|";
			lock (rows)
			{
				foreach (DictionaryEntry row in rows)
				{
					DriverLapEntry entry = (DriverLapEntry)row.Value;
					if (((string)row.Key).StartsWith(prefix, StringComparison.Ordinal) && entry.playerStats.personalBestLapTime != 0
						&& (filter == "" || Group(entry.group) == filter))
						table.Add(entry);
				}
			}
			// Sorts fastest first; List.Sort does not keep the order of equal times.
			table.Sort(delegate(DriverLapEntry a, DriverLapEntry b) { return a.playerStats.personalBestLapTime.CompareTo(b.playerStats.personalBestLapTime); });
			return new ArrayList(table);
		}
	}
}
