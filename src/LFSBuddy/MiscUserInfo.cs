/*
 * Keeps each user's saved fields as a string array keyed by lowercased user name. load reads the
 * arrays from the file, update replaces one from a player, retreive copies one back into a player,
 * and save writes every array as a '|'-joined line.
 */
using System;
using System.Collections;
using System.IO;

namespace LFSBuddy
{
	/// <summary>
	/// Each user's saved options and licence wins, a line a user:
	/// username|view|showSplitPB|unitSpeedKmh|winLicenseCount|winLicenseCars|winLicenseTracks
	/// </summary>
	public class MiscUserInfo
	{
		Hashtable users = new Hashtable();

		public void load(string path)
		{
			// A missing file leaves the table as it is. Lines without seven fields are skipped,
			// and a repeated user keeps its last line.
			if (!File.Exists(path))
				return;
			foreach (string line in File.ReadAllLines(path))
			{
				string[] fields = line.Split('|');
				if (fields.Length == 7)
					users[fields[0].ToLower()] = fields;
			}
		}

		public void save(string path)
		{
			using (StreamWriter writer = new StreamWriter(path))
			{
				foreach (string[] fields in users.Values)
					writer.WriteLine(string.Join("|", fields));
			}
		}

		public void retreive(infoPlayer player)
		{
			string[] fields = users[player.userName.ToLower()] as string[];
			if (fields == null)
				return;
			// The view is the first character of its field. The bool fields parse the
			// "True"/"False" text that update writes, and any other text throws.
			player.viewSPBSplit = fields[1][0];
			player.showSplitPB = bool.Parse(fields[2]);
			player.unitSpeedKmh = bool.Parse(fields[3]);
			player.winLicenseCount = int.Parse(fields[4]);
			player.winLicenseCars = fields[5];
			player.winLicenseTracks = fields[6];
		}

		public void update(infoPlayer player)
		{
			users[player.userName.ToLower()] = new string[] { player.userName, player.viewSPBSplit.ToString(), player.showSplitPB.ToString(),
				player.unitSpeedKmh.ToString(), player.winLicenseCount.ToString(), player.winLicenseCars, player.winLicenseTracks };
		}
	}
}
