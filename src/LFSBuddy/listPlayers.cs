/*
 * Indexes connections by UCID and maps each racing PLID to its UCID, so finding a player by PLID
 * takes two lookups. majIndexPLID and removeIndexPLID keep this map and the player's own PLID
 * field in step, with -1 meaning not racing.
 */
using System.Collections;
using System.Text.RegularExpressions;

namespace LFSBuddy
{
	/// <summary>
	/// The connections by UCID, and an index of the players in the race by PLID.
	/// </summary>
	public class listPlayers
	{
		public Hashtable playersUCID = new Hashtable();
		Hashtable UCIDbyPLID = new Hashtable();

		public static string StripColours(string nick)
		{
			// Removes each '^' followed by a digit, so "^1Bob^7" gives "Bob".
			return Regex.Replace(nick, @"\^[0-9]", "");
		}

		public void newPlayer(int UCID, string userName, string nickName, string product, bool admin, bool debug)
		{
			bool demo = product == "DEMO";
			// A product of "DEMO" makes the user name the stripped nick; an existing entry with
			// the same UCID is replaced.
			playersUCID[UCID] = new infoPlayer(UCID, demo ? StripColours(nickName) : userName, nickName, admin, demo);
		}

		public infoPlayer getPlayerByUCID(int UCID)
		{
			return playersUCID[UCID] as infoPlayer;
		}

		public infoPlayer getPlayerByPLID(int PLID)
		{
			object UCID = UCIDbyPLID[PLID];
			return UCID == null ? null : getPlayerByUCID((int)UCID);
		}

		public infoPlayer getPlayerByUserName(string userName)
		{
			foreach (infoPlayer player in playersUCID.Values)
			{
				// Only the stored name is lowercased, so the argument must already be lowercase to
				// match.
				if (player.userName.ToLower() == userName)
					return player;
			}
			return null;
		}

		public void majIndexPLID(int UCID, int PLID)
		{
			UCIDbyPLID[PLID] = UCID;
			// The UCID must be known; otherwise the map is updated first and then this line
			// throws.
			getPlayerByUCID(UCID).PLID = PLID;
		}

		public void removeIndexPLID(int PLID)
		{
			infoPlayer player = getPlayerByPLID(PLID);
			if (player != null)
				player.PLID = -1;
			UCIDbyPLID.Remove(PLID);
		}

		public void removePlayer(int UCID)
		{
			infoPlayer player = getPlayerByUCID(UCID);
			// The UCID must be known, or reading PLID throws.
			if (player.PLID != -1)
				UCIDbyPLID.Remove(player.PLID);
			playersUCID.Remove(UCID);
		}

		public void raceRestart()
		{
			foreach (infoPlayer player in playersUCID.Values)
			{
				if (player.PLID != -1)
				{
					player.posPlayer = -1;
					player.sessLaps = 0;
				}
			}
		}

		public void changeTrack(string track, LFS.Db db)
		{
			foreach (infoPlayer player in playersUCID.Values)
			{
				player.clearSessionInfo();
				// Runs for every connection, racing or not, and reloads its personal bests for its
				// current car on the new track.
				player.updateSaved(db.retreiveRow(player.userName, player.CName, track));
			}
		}
	}
}
