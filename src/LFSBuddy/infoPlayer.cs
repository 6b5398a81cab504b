/*
 * Holds one connection's state and is updated as race data arrives. updateSplit and updateLap
 * compare each time with the stored personal best, the session best and the wr value, record any
 * new bests, and keep per-sector bests for a theoretical best. UpdateState counts idle and
 * spinning ticks and times acceleration from the car's state. Splits are numbered from one, and
 * splitLast is the time of the previous split in the current lap, reset to 0 when the lap ends.
 */
using System;

namespace LFSBuddy
{
	/// <summary>
	/// A connection and, while it races, its player: who it is, its personal, session and world-record
	/// comparisons, and the state of its car.
	/// </summary>
	public class infoPlayer
	{
		public int UCID;
		public int PLID = -1;
		public string userName = "";
		public string nickName = "";
		public bool admin;
		public bool demoPlayer;
		public int AccessLevel;
		public string CName = "";
		public int H_Mass;
		public int H_TRes;
		public int posPlayer = -1;
		public int laps;
		public int sessLaps;

		// Options the player chooses with the buttons, kept by MiscUserInfo
		public char viewSPBSplit = 'P';
		public bool showSplitPB = true;
		public bool unitSpeedKmh = true;
		public bool showButton;

		// Licence system
		public bool LicenseStatus;
		public string licensedID = "";
		public int winLicenseCount;
		public string winLicenseCars = "";
		public string winLicenseTracks = "";

		// Counters for the flood guard, penalties, flags and pits
		public DateTime LastLine;
		public int floodcount;
		public int drivethroughcount;
		public int stopgocount;
		public int YellowFlagsCount;
		public long totalPitTime;

		// Laps and splits
		public long PBLTime;
		public long[] PBSplit = new long[(int)paramBuddy.maxSplit];
		public long sessBestLap;
		public long[] sessBestSplit = new long[(int)paramBuddy.maxSplit];
		public long[] PBBestSplitDiff = new long[(int)paramBuddy.maxSplit];
		public long PBBestSplitDiffLast;
		public long[] sessBestSplitDiff = new long[(int)paramBuddy.maxSplit];
		public long sessBestSplitDiffLast;
		public bool newPBBestSplit;
		public bool newSessBestSplit;
		public bool newWRBestSplit;
		public bool isNewPBLtime;
		public long currSplit;
		public long bestSplit;
		public long diffSplit;
		public long splitLast;
		public long TPb;
		long[] bestSector = new long[4];
		int splitCount;

		// Car state, from MCI
		public int idleticks;
		public bool OnIdleAction1Sended;
		public int stuntticks;
		public double AngVel;
		public double bestSpeed;
		public double maxLapSpeed;
		public TimeSpan accelerationTime;
		public bool accelerationTimeValid;
		DateTime accelerationStart;
		bool accelerationStarted;

		public infoPlayer(int UCID, string userName, string nickName, bool admin, bool demoPlayer)
		{
			this.UCID = UCID;
			this.userName = userName;
			this.nickName = nickName;
			this.admin = admin;
			this.demoPlayer = demoPlayer;
		}

		public void Rename(string nick)
		{
			nickName = nick;
			// Demo connections keep a user name made from the nick with its colour codes removed,
			// the same way listPlayers.newPlayer sets it.
			if (demoPlayer)
				userName = listPlayers.StripColours(nick);
		}

		public void updateSaved(LFS.PlayerStats stats)
		{
			PBLTime = stats.personalBestLapTime;
			stats.splitTime.CopyTo(PBSplit, 0);
		}

		public void clearSessionInfo()
		{
			sessBestLap = 0;
			sessBestSplitDiffLast = 0;
			sessLaps = 0;
			// Personal bests are kept; only session values and the sector bests behind TPb are
			// cleared.
			Array.Clear(sessBestSplit);
			Array.Clear(sessBestSplitDiff);
			Array.Clear(bestSector);
			splitCount = 0;
			TPb = 0;
		}

		// The difference to a best time, 0 when there is none yet.
		static long Diff(long time, long best)
		{
			// For example, a time of 31500 against a best of 31000 gives 500; with no best yet,
			// the result is 0 rather than the whole time.
			return best == 0 ? 0 : time - best;
		}

		public void updateSplit(int split, long time, string track)
		{
			int i = split - 1;
			long wrSplit = wr.getSplit(track, CName, split);
			// The sector time is the time since the previous split, so splits at 30000 and 62000
			// give a second sector of 32000. split must be 1 to 3, because index 3 of bestSector
			// holds the last sector.
			if (bestSector[i] == 0 || time - splitLast < bestSector[i])
				bestSector[i] = time - splitLast;
			splitCount = Math.Max(splitCount, split);

			// The flags and differences are worked out before the bests are replaced, so a new
			// best shows its gain over the old one.
			newPBBestSplit = PBSplit[i] == 0 || time < PBSplit[i];
			newSessBestSplit = sessBestSplit[i] == 0 || time < sessBestSplit[i];
			newWRBestSplit = wrSplit == 0 || time < wrSplit;
			PBBestSplitDiff[i] = Diff(time, PBSplit[i]);
			sessBestSplitDiff[i] = Diff(time, sessBestSplit[i]);
			// 'S' compares with the session best, 'W' with the wr value, and any other letter with
			// the personal best.
			switch (viewSPBSplit)
			{
				case 'S': bestSplit = sessBestSplit[i]; diffSplit = sessBestSplitDiff[i]; break;
				case 'W': bestSplit = wrSplit; diffSplit = Diff(time, wrSplit); break;
				default: bestSplit = PBSplit[i]; diffSplit = PBBestSplitDiff[i]; break;
			}
			if (newPBBestSplit)
				PBSplit[i] = time;
			if (newSessBestSplit)
				sessBestSplit[i] = time;
			currSplit = time;
			splitLast = time;
		}

		public void updateLap(long time, long maxLapTime, long refLapTime, string track)
		{
			laps++;
			sessLaps++;
			// A lap over maxLapTime still counts in laps and sessLaps but cannot set a best; a
			// maxLapTime of 0 means no limit.
			bool counts = maxLapTime == 0 || time <= maxLapTime;
			long wrLap = wr.getLap(track, CName);

			newPBBestSplit = counts && (PBLTime == 0 || time < PBLTime);
			newSessBestSplit = counts && (sessBestLap == 0 || time < sessBestLap);
			newWRBestSplit = counts && (wrLap == 0 || time < wrLap);
			PBBestSplitDiffLast = Diff(time, PBLTime);
			sessBestSplitDiffLast = Diff(time, sessBestLap);
			isNewPBLtime = newPBBestSplit;
			if (isNewPBLtime)
				PBLTime = time;
			if (newSessBestSplit)
				sessBestLap = time;

			// Theoretical best: the sum of the best sectors seen, once each sector has one
			if (bestSector[3] == 0 || time - splitLast < bestSector[3])
				bestSector[3] = time - splitLast;
			// TPb becomes 0 if any sector seen has no time, and it stays 0 once it is 0. Sectors
			// of 30000, 32000 and 28000 plus a last sector of 25000 give 115000.
			TPb = bestSector[3];
			for (int i = 0; i < splitCount; i++)
				TPb = bestSector[i] == 0 || TPb == 0 ? 0 : TPb + bestSector[i];
			splitLast = 0;
		}

		public void UpdateState(double x, double y, double z, double speed, double direction, double heading, double angVel, double unused1, double unused2, double unused3, double minAngVel, double accelerationStartSpeed, double accelerationEndSpeed)
		{
			// Both counters count consecutive calls and reset to 0 as soon as their condition
			// breaks.
			idleticks = speed < 1 ? idleticks + 1 : 0;
			stuntticks = Math.Abs(angVel) > minAngVel ? stuntticks + 1 : 0;
			AngVel = angVel;
			bestSpeed = Math.Max(bestSpeed, speed);
			maxLapSpeed = Math.Max(maxLapSpeed, speed);
			// Each update at or below the start speed restarts the clock. The first update at or
			// above the end speed after that records the wall-clock time in between, so the
			// result's resolution follows the update rate.
			if (speed <= accelerationStartSpeed)
			{
				accelerationStart = DateTime.Now;
				accelerationStarted = true;
			}
			else if (accelerationStarted && speed >= accelerationEndSpeed)
			{
				accelerationTime = DateTime.Now - accelerationStart;
				accelerationTimeValid = true;
				accelerationStarted = false;
			}
		}
	}
}
