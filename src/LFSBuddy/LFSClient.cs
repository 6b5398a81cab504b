/*
 * Connects to a racing simulator host over the InSim protocol and reads a settings file into many
 * action templates and limits. It then blocks in a receive loop that dispatches each packet by its
 * header. Per-connection state lives in listOfPlayers, which is indexed by UCID and PLID; lap and
 * split records live in lfsDb, and per-user preferences in miscUserInfo. Both stores are saved
 * from inside the loop once the delayed or immediate save flags are set. Action templates are
 * expanded by MyActionScript, which fills in placeholders and sends each piece either publicly or
 * privately; private text is first offered to executeCmdBuddy as a local command. Three timers run
 * on their own threads: one reloads the sync database, one runs scheduled Tasks every second, and
 * one sends a fixed command MessageTime milliseconds after any action containing "/rcm_".
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Threading;
using LFSDebug;
using System.Reflection;


namespace LFSBuddy
{

	class LFSClient
	{
		string[] autoActionLines;
		/// <summary>
		/// Same pair layout as autoActionLines, built from AdminCmds, GeneralCmds and MiscCmds in
		/// that order. Its actions go privately to the speaker, and only the first matching pair
		/// runs for each chat line.
		/// </summary>
		string[] autoMsgLinesPrivate;
		string BeginPitPrivMess;
		string databaseFilePath;
		/// <summary>
		/// Repeating timer that calls ReloadDBs on a timer thread; its interval is replaced by
		/// DBReloadTime just before it is enabled.
		/// </summary>
		System.Timers.Timer DatabaseReloader;
		bool debugmode = false;
		/// <summary>
		/// Set by the LAP, SPX and reload handlers and consumed by Loop, which saves lfsDb once the
		/// delayedSave window has passed and a packet arrives.
		/// </summary>
		bool delayedSaveDb;
		/// <summary>
		/// Same role as delayedSaveDb but for miscUserInfo; set whenever a player's preferences or
		/// license wins change.
		/// </summary>
		bool delayedSaveMiscDb;
		string EndPitPrivMess;
		string FtpLogin;
		string FtpPasswd;
		string FtpRemotePath;
		string FtpServer;
		string host;
		/// <summary>
		/// Forces Loop to save lfsDb on the next received packet without waiting for the delay; set
		/// when a lap is a new personal best.
		/// </summary>
		bool imediateSaveDb;
		bool imediateSaveMiscDb;
		/// <summary>
		/// Session state kept by the RST, CLR, CNL and RES handlers; together with InRace it gates
		/// idle actions and the vote minimum.
		/// </summary>
		bool InQualify;
		bool InRace;
		string[] onAdminConnectLines;
		string OnBeginPit;
		string[] onConnectLines;
		string OnEndPit;
		string OnIdleAction1;
		string OnIdleAction2;
		/// <summary>
		/// Compared against each player's idleticks; configured values are multiplied by ten, so
		/// these defaults match configured values of 6 and 12.
		/// </summary>
		int OnIdleTimeout1 = 60;
		int OnIdleTimeout2 = 120;
		string[] onModoConnectLines;
		string[] onVipConnectLines;
		string PBAction;
		int port;
		string PrivMessSpbLastLow;
		string PrivMessSpbLastUp;
		/// <summary>
		/// One template per split, indexed from zero. SplitNotify picks the Low entry when the
		/// player's "new best" flag for the chosen comparison mode is set, and the Up entry
		/// otherwise.
		/// </summary>
		string[] PrivMessSpbLow = new string[(int)paramBuddy.maxSplit];
		string[] PrivMessSpbUp = new string[(int)paramBuddy.maxSplit];
		int raceLaps;
		string RaceStartAction;
		/// <summary>
		/// One-second repeating timer that scans Tasks for commands that are due.
		/// </summary>
		System.Timers.Timer ScheduleTimer;
		string syncDBFilePath;
		/// <summary>
		/// One-shot timer that RestartTimer restarts; when it fires it sends "/rcc_all".
		/// </summary>
		System.Timers.Timer timer;
		/// <summary>
		/// Connection total from the latest NCN or CNL; the handlers subtract one from it before
		/// comparing it with their thresholds.
		/// </summary>
		int totalPlayers;
		trackCarData trackInfo;

		/// <summary>
		/// Acceleration window bounds. The km/h pair is used for players showing km/h; for the
		/// others the mph pair is converted to km/h before both go to UpdateState.
		/// </summary>
		double AccelerationEndSpeed = 10000;
		double AccelerationEndSpeedMph = 10000;
		double AccelerationPrivateMaxTime = 10;
		string AccelerationPrivateMessage = "";
		double AccelerationStartSpeed = 1000;
		double AccelerationStartSpeedMph = 1000;
		string AngleVelocityAction = "";
		string currentTrackName = "";
		/// <summary>
		/// In milliseconds; the SyncDatabaseReloadTime setting is given in minutes and converted.
		/// </summary>
		int DBReloadTime = 140000; // 2.3 minutes
		string DefaultTopCar = "";
		string DriveThroughPenaltyAction = "";
		string EnterPitAction = "";
		string FloodAction = "";
		InSim.Connect insimConnection = new InSim.Connect();
		string LeaveRaceAction = "";
		listPlayers listOfPlayers = new listPlayers();
		int MaxDriveThroughPenalties = 3;
		int MaxFloodLines = 3;
		int MaxFloodLinesTime = 3000;
		/// <summary>
		/// A value of -1 after parsing means no limit was configured, and the constructor then
		/// replaces it with 32768.
		/// </summary>
		int MaxNbInStunt = -1;
		string MaxNbInStuntAction = "";
		int MaxStopGoPenalties = 3;
		/// <summary>
		/// Milliseconds RestartTimer waits before the "/rcc_all" message goes out.
		/// </summary>
		int MessageTime = 10000;
		int MinAngleVelocity = 200;
		LFS.Db lfsDb;
		/// <summary>
		/// Handed to LFS.Db so that the database can share this lock.
		/// </summary>
		Mutex myMutex = new Mutex(false);
		System.Collections.Hashtable playerHandicap = new System.Collections.Hashtable();
		/// <summary>
		/// shortCarNames and longCarNames are parallel lists: the entry at each index of one names
		/// the same car as the entry at that index of the other.
		/// </summary>
		ArrayList shortCarNames = new ArrayList();
		ArrayList longCarNames = new ArrayList();
		ArrayList shortTrackNames = new ArrayList();
		ArrayList longTrackNames = new ArrayList();
		bool ShowSplitPB = true;
		string StopGoPenaltyAction = "";
		/// <summary>
		/// Shared between the receive loop and the ScheduleTimer thread; after construction every
		/// access is made under lock(Tasks).
		/// </summary>
		ArrayList Tasks = new ArrayList();
		/// <summary>
		/// True for a TCP connection. When false, Loop drops UDP packets that do not come from the
		/// configured port.
		/// </summary>
		bool TCPmode = true;
		string Time30PenaltyAction = "";
		string Time45PenaltyAction = "";
		debug debug;
		
		bool ShowPlayerControl;
		
		/// <summary>
		/// Master switch for the license checks done on PLA and LAP packets; toggled at runtime by
		/// "/licenseSystem".
		/// </summary>
		bool CheckLicense = false;
		string[] LicensedActionLines;
		string LicensedUsersFilePath;
		string LicenseSystemDownAction;
		string LicenseSystemUpAction;
		string[] NoLicenseActionLines;
		/// <summary>
		/// Single strings; MyActionScript splits them on '|' when a vote is cancelled.
		/// </summary>
		string noVoteInRaceActionLines;
		string noVoteMinRacersActionLines;
		string UserAccessFilePath;
		bool UseUsernameForAuthentication;
		
		bool voteEndRaceAllowed = true;
		
		/// <summary>
		/// A value of -1 disables the minimum-racer check for votes; VoteSwitch sets it to either
		/// -1 or 1000.
		/// </summary>
		int voteMinimumPlayers = -1;
		bool voteQualifyAllowed = true;
		bool voteRestartAllowed = true;
		/// <summary>
		/// Action strings chosen by ViewAction according to the camera number reported in CCH
		/// packets.
		/// </summary>
		string ViewCamActionLines;
		string ViewCustomActionLines;
		string ViewDriverActionLines;
		string ViewFollowActionLines;
		string ViewHeliActionLines;
		string ViewOtherActionLines;
		
		
		/// <summary>
		/// Each element is run separately through MyActionScript when a player beats the reference
		/// lap with licensing on.
		/// </summary>
		string[] WinLicenseSystemActionLines;
		string LicenseScoreCaption;
		bool ShowLicenseScore;
		string MiscUserInfoFilePath;
		/// <summary>
		/// Stores per-user preferences and license win counts; loaded in the constructor and saved
		/// by Loop.
		/// </summary>
		MiscUserInfo miscUserInfo;
		
		
		
		/// <summary>
		/// Decides whether UpButton offers the World Record comparison button.
		/// </summary>
		bool wrLoaded;

		/// <summary>
		/// Builds all state from the settings file, connects to the host, loads the database,
		/// starts the timers and sends the first requests. It then runs the receive loop on the
		/// calling thread, so construction does not finish while the client is running.
		/// </summary>
		public LFSClient (string settings, debug Pdebug, bool debugmode)
		{
			debug = Pdebug;
			this.debugmode = debugmode;
			// Created before any settings are read, so it receives the constructor's debugmode
			// argument rather than the DebugMode setting.
			lfsDb = new LFS.Db(myMutex, debugmode);
			
			try {
				// Register this close handler to know if close event
				ConsoleCtrl ctrlc = new ConsoleCtrl();
				// Console close events are routed to inputHandler so that the host is told the
				// client is leaving. If registration throws, the client runs without that notice.
				ctrlc.ControlEvent += new ConsoleCtrl.ControlEventHandler(inputHandler);
			}
			catch {
				Console.WriteLine("Intercept don't work");
			}
			
			// Track codes that Top recognises in an argument. Top skips a code when the argument
			// also contains that code followed by R: for "BL1R", "BL1" is skipped and the later
			// "BL1R" entry matches.
			shortTrackNames.Add("BL1");
			shortTrackNames.Add("SO4");
			shortTrackNames.Add("BL1R");
			shortTrackNames.Add("SO4R");
			shortTrackNames.Add("BL2");
			shortTrackNames.Add("AU1");
			shortTrackNames.Add("BL2R");
			shortTrackNames.Add("AU2");
			shortTrackNames.Add("FE1");
			shortTrackNames.Add("AU3");
			shortTrackNames.Add("FE1R");
			shortTrackNames.Add("AU4");
			shortTrackNames.Add("FE2");
			shortTrackNames.Add("KY1");
			shortTrackNames.Add("FE2R");
			shortTrackNames.Add("KY1R");
			shortTrackNames.Add("FE3");
			shortTrackNames.Add("KY2");
			shortTrackNames.Add("FE3R");
			shortTrackNames.Add("KY2R");
			shortTrackNames.Add("FE4");
			shortTrackNames.Add("KY3");
			shortTrackNames.Add("FE4R");
			shortTrackNames.Add("KY3R");
			shortTrackNames.Add("FE5");
			shortTrackNames.Add("WE1");
			shortTrackNames.Add("FE5R");
			shortTrackNames.Add("WE1R");
			shortTrackNames.Add("FE6");
			shortTrackNames.Add("AS1");
			shortTrackNames.Add("FE6R");
			shortTrackNames.Add("AS1R");
			shortTrackNames.Add("SO1");
			shortTrackNames.Add("AS2");
			shortTrackNames.Add("SO1R");
			shortTrackNames.Add("AS2R");
			shortTrackNames.Add("SO2R");
			shortTrackNames.Add("AS3");
			shortTrackNames.Add("SO3");
			shortTrackNames.Add("AS3R");
			shortTrackNames.Add("SO3R");
			shortTrackNames.Add("AS4");
			shortTrackNames.Add("AS4R");
			shortTrackNames.Add("AS6");
			shortTrackNames.Add("AS5");
			shortTrackNames.Add("AS6R");
			shortTrackNames.Add("AS5R");
			shortTrackNames.Add("AS7");
			shortTrackNames.Add("AS7R");
			shortTrackNames.Add("SO2");
            shortTrackNames.Add("SO6R");
            shortTrackNames.Add("SO6");

			
			// Car names
			shortCarNames.Add("UF1"); longCarNames.Add("UF 1000");
			shortCarNames.Add("XFG"); longCarNames.Add("XF GTI");
			shortCarNames.Add("XRG"); longCarNames.Add("XR GT");
			shortCarNames.Add("XRT"); longCarNames.Add("XR GT TURBO");
			shortCarNames.Add("RB4"); longCarNames.Add("RB4 GT");
			shortCarNames.Add("FXO"); longCarNames.Add("FXO TURBO");
			shortCarNames.Add("LX4"); longCarNames.Add("LX4");
			shortCarNames.Add("LX6"); longCarNames.Add("LX6");
			shortCarNames.Add("RAC"); longCarNames.Add("RA");
			shortCarNames.Add("FZ5"); longCarNames.Add("FZ50");
			shortCarNames.Add("MRT"); longCarNames.Add("MRT5");
			shortCarNames.Add("XFR"); longCarNames.Add("XF GTR");
			shortCarNames.Add("UFR"); longCarNames.Add("UF GTR");
			shortCarNames.Add("FOX"); longCarNames.Add("FORMULA XR");
			shortCarNames.Add("FO8"); longCarNames.Add("FORMULA V8");
			shortCarNames.Add("FXR"); longCarNames.Add("FXO GTR");
			shortCarNames.Add("XRR"); longCarNames.Add("XR GTR");
			shortCarNames.Add("FZR"); longCarNames.Add("FZ50 GTR");
			shortCarNames.Add("BF1"); longCarNames.Add("BMW SAUBER");
			shortCarNames.Add("FBM"); longCarNames.Add("FORMULA BMW FB02");

						
			// Load configuration
			Configurator settingsReader = new Configurator();
			// For every numeric or boolean setting below, a missing or unparsable value leaves the
			// field default in place, because each parse sits in its own empty catch.
			settingsReader.Load(settings);			

			string password = settingsReader.Get("Password");
			string PubStatIdk = settingsReader.Get("PubStatIdk");
			string PubStatLogin = settingsReader.Get("PubStatLogin");
			string PubStatPass = settingsReader.Get("PubStatPass");

			
			//Load WR
			Console.Write("Loading WR...");
			// Only the success flag is kept; it controls whether the World Record button is
			// offered.
			if(wr.load("","",PubStatIdk))
			{wrLoaded=true;Console.WriteLine("Ok");}
			else 
			{wrLoaded=false;Console.WriteLine("Not Loaded");}

			// The DebugMode setting overrides the constructor argument for everything except
			// lfsDb, which was created earlier.
			try {
				this.debugmode = Boolean.Parse(settingsReader.Get("DebugMode"));
			} catch (Exception) {}
			
			// Get Tracks Actions
			string s1Action = settingsReader.Get ("Split1Action");
			string s2Action = settingsReader.Get("Split2Action");
			string s3Action = settingsReader.Get("Split3Action");
			string lAction = settingsReader.Get("LapTimeAction");
			
			string trackInfoFilePath = settingsReader.Get("TrackInfoFile");
			// trackInfo supplies the reference, maximum and average-speed figures for each track
			// and car, and also the split and lap action templates built from these four settings.
			trackInfo = new trackCarData(trackInfoFilePath,s1Action,s2Action,s3Action,lAction,false);
			////// End of Track Actions

			databaseFilePath = settingsReader.Get("Database");
			if (databaseFilePath == "")
			{databaseFilePath="./PB.dat";}

			syncDBFilePath = settingsReader.Get("SyncDatabase");
			if (syncDBFilePath == "")
			{syncDBFilePath="./PBSync.dat";}
			
			FtpServer = settingsReader.Get("FtpServer");
			FtpLogin =  settingsReader.Get("FtpLogin");
			FtpPasswd = settingsReader.Get("FtpPasswd");
			FtpRemotePath = settingsReader.Get("FtpRemotePath");
			
			host = settingsReader.Get("Host");
			if (host == "")
			{host="127.0.0.1";}
			
			// 29999 stays in effect when Port is missing or not a number.
			port = 29999;
			try {
				port = int.Parse(settingsReader.Get("Port"));
			} catch (Exception) {}
			
			try {
				TCPmode = Boolean.Parse(settingsReader.Get("TCPmode"));
			} catch (Exception) {}
			
			UserAccessFilePath = settingsReader.Get("UserAccessFilePath");

			// Each '|' piece becomes one array element, and NCN passes the elements one by one to
			// MyActionScript as private messages.
			onAdminConnectLines = settingsReader.Get("ConnectAdminMsg").Split('|');
			onModoConnectLines = settingsReader.Get("ConnectModoMsg").Split('|');
			onVipConnectLines = settingsReader.Get("ConnectVipMsg").Split('|');
			onConnectLines = settingsReader.Get("ConnectMsg").Split('|');
			
			PBAction = settingsReader.Get("PBAction");
			EnterPitAction = settingsReader.Get("EnterPitAction");
			LeaveRaceAction = settingsReader.Get("LeaveRaceAction");
			DriveThroughPenaltyAction = settingsReader.Get("DriveThroughPenaltyAction");
			StopGoPenaltyAction = settingsReader.Get("StopGoPenaltyAction");
			Time45PenaltyAction = settingsReader.Get("Time45PenaltyAction");
			Time30PenaltyAction = settingsReader.Get("Time30PenaltyAction");
			
			try {
				MaxDriveThroughPenalties = int.Parse(settingsReader.Get("MaxDriveThroughPenalties"));
			} catch (Exception) {}
			
			try {
				MaxStopGoPenalties = int.Parse(settingsReader.Get("MaxStopGoPenalties"));
			} catch (Exception) {}
			FloodAction = settingsReader.Get("FloodAction");
			
			try {
				MaxFloodLinesTime = int.Parse(settingsReader.Get("MaxFloodLinesTime"));
			} catch (Exception) {}
			
			try {
				MaxFloodLines = int.Parse(settingsReader.Get("MaxFloodLines"));
			} catch (Exception) {}
			
			OnIdleAction1 = settingsReader.Get("OnIdleAction1");
			OnIdleAction2 = settingsReader.Get("OnIdleAction2");
			try {
				// The setting is multiplied by ten before being compared with idleticks; for
				// example, 30 becomes 300.
				OnIdleTimeout1 = 10*int.Parse(settingsReader.Get("OnIdleTimeout1"));
			} catch (Exception) {}
			try {
				OnIdleTimeout2 = 10*int.Parse(settingsReader.Get("OnIdleTimeout2"));
			} catch (Exception) {}
			
			try {
				MaxNbInStunt = int.Parse(settingsReader.Get("MaxNbInStunt"));
			} catch (Exception) {}
			// An unset or unparsable value, and an explicit -1, both become 32768.
			if (MaxNbInStunt == -1)
			{MaxNbInStunt = 32768;}
			MaxNbInStuntAction = settingsReader.Get("MaxNbInStuntAction");
			
			// A '|' is added when missing so the two settings join cleanly. Empty entries are
			// dropped, so "!hi|Hello" plus "!bye|Bye" gives four entries forming two pairs. If
			// AliasAction is empty, the lone leading '|' produces no entry. Pairing stays aligned
			// only while no trigger or action is empty.
			string s = settingsReader.Get("AliasAction");
			if (!s.EndsWith("|"))
			{s += '|';}
			autoActionLines = (s+settingsReader.Get("AutoAction")).Split('|',StringSplitOptions.RemoveEmptyEntries);
				
			// The three command settings are joined in the same way; the order sets which command
			// wins first when several triggers match a line.
			s = settingsReader.Get("AdminCmds");
			if (!s.EndsWith("|"))
			{s += '|';}
			s += settingsReader.Get("GeneralCmds");
			if (!s.EndsWith("|"))
			{s += '|';}
			s += settingsReader.Get("MiscCmds");
			autoMsgLinesPrivate = (s).Split('|',StringSplitOptions.RemoveEmptyEntries);
			

			RaceStartAction = settingsReader.Get("RaceStartAction");
			
			try {
				CheckLicense = Boolean.Parse(settingsReader.Get("CheckLicense"));
			} catch (Exception) {}
			
			NoLicenseActionLines = settingsReader.Get("NoLicenseAction").Split('|');
			LicensedActionLines = settingsReader.Get("LicensedAction").Split('|');
			LicensedUsersFilePath = settingsReader.Get("LicensedUsersFilePath");
			LicenseSystemUpAction = settingsReader.Get("LicenseSystemUpAction");
			LicenseSystemDownAction = settingsReader.Get("LicenseSystemDownAction");
			WinLicenseSystemActionLines = settingsReader.Get("WinLicenseAction").Split('|');
			
								
			// The caption shown beside the license score button; the key name is read exactly as
			// written.
			LicenseScoreCaption = settingsReader.Get("LicenseScroreCaption");
			try {
				ShowLicenseScore = Boolean.Parse(settingsReader.Get("ShowLicenseScore"));
			} catch (Exception) {}
			MiscUserInfoFilePath = settingsReader.Get("MiscUserInfoFilePath");
			// The default file is relative to the working directory.
			if (MiscUserInfoFilePath == "")
			{MiscUserInfoFilePath = "miscuserinfo.dat";}
			miscUserInfo = new MiscUserInfo();
			miscUserInfo.load(MiscUserInfoFilePath);
			
			ViewFollowActionLines = settingsReader.Get("ArcadeViewAction");
			ViewHeliActionLines = settingsReader.Get("HeliViewAction");
			ViewCamActionLines = settingsReader.Get("TVViewAction");
			ViewDriverActionLines = settingsReader.Get("CockpitViewAction");
			ViewCustomActionLines = settingsReader.Get("CustomViewAction");
			ViewOtherActionLines = settingsReader.Get("OtherViewAction");


			try {
				voteMinimumPlayers = int.Parse(settingsReader.Get("voteMinimumPlayers"));
			} catch (Exception) {}	
			try {
				voteQualifyAllowed = Boolean.Parse(settingsReader.Get("voteQualifyAllowed"));
			} catch (Exception) {}
			try {
				voteEndRaceAllowed = Boolean.Parse(settingsReader.Get("voteEndRaceAllowed"));
			} catch (Exception) {}
			try {
				voteRestartAllowed = Boolean.Parse(settingsReader.Get("voteRestartAllowed"));
			} catch (Exception) {}
			noVoteMinRacersActionLines = settingsReader.Get("noVoteMinRacersAction");
			noVoteInRaceActionLines = settingsReader.Get("noVoteInRaceAction");


			// Keys are numbered from one, so index 0 reads PrivMessSpb1Low and PrivMessSpb1Up.
			for (int x=0;x<(int)paramBuddy.maxSplit;x++)
			{
				PrivMessSpbLow[x] = settingsReader.Get("PrivMessSpb"+(x+1).ToString()+"Low");
				PrivMessSpbUp[x] = settingsReader.Get("PrivMessSpb"+(x+1).ToString()+"Up");
			}
			
			PrivMessSpbLastLow = settingsReader.Get("PrivMessSpbLastLow");
			PrivMessSpbLastUp = settingsReader.Get("PrivMessSpbLastUp");
			
			BeginPitPrivMess = settingsReader.Get("BeginPitPrivMess");
			EndPitPrivMess = settingsReader.Get("EndPitPrivMess");
			
			OnBeginPit = settingsReader.Get("OnBeginPit");
			OnEndPit = settingsReader.Get("OnEndPit");
						
			try {
				ShowPlayerControl = Boolean.Parse(settingsReader.Get("ShowPlayerControl"));
			} catch (Exception) {}	
			try {
				ShowSplitPB = Boolean.Parse(settingsReader.Get("ShowSplitPB"));
			} catch (Exception) {}
			
			try {
				UseUsernameForAuthentication = Boolean.Parse(settingsReader.Get("UseUsernameForAuthentication"));
			} catch (Exception) {}
			
			try {
				MinAngleVelocity = int.Parse(settingsReader.Get("MinAngleVelocity"));
			} catch (Exception) {}
			
			AngleVelocityAction = settingsReader.Get("AngleVelocityAction");
			
			// Acceleration Server
			try {
				// The '.' is swapped for the current culture's decimal separator, so "2.5" still
				// parses on systems that use a comma.
				AccelerationStartSpeed = double.Parse(settingsReader.Get("AccelerationStartSpeed").Replace(".",System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator));
			} catch (Exception) {}
			
			try {
				AccelerationEndSpeed = double.Parse(settingsReader.Get("AccelerationEndSpeed").Replace(".",System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator));
			} catch (Exception) {}
			
			try {
				AccelerationStartSpeedMph = double.Parse(settingsReader.Get("AccelerationStartSpeedMph").Replace(".",System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator));
			} catch (Exception) {}
			
			try {
				AccelerationEndSpeedMph = double.Parse(settingsReader.Get("AccelerationEndSpeedMph").Replace(".",System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator));
			} catch (Exception) {}
			
			try {
				AccelerationPrivateMaxTime = double.Parse(settingsReader.Get("AccelerationPrivateMaxTime").Replace(".",System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator));
			} catch (Exception) {}
			
			AccelerationPrivateMessage = settingsReader.Get("AccelerationPrivateMessage");
			
			DefaultTopCar = settingsReader.Get("DefaultTopCar");
			// XRT serves as the fallback car whenever a player has no car, for the top tables and
			// for stats lookups.
			if(DefaultTopCar == "")
				DefaultTopCar = "XRT";
			
			
						
			try {
				MessageTime = int.Parse(settingsReader.Get("MessageTime"));
			} catch (Exception) {}
			// The 10000 ms value never fires on its own: RestartTimer sets the interval to
			// MessageTime before each start. Because AutoReset is false, each restart gives
			// exactly one tick.
			timer = new System.Timers.Timer(10000);
			timer.AutoReset = false;
			timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);

			try
			{
				// Example: a setting of 5 gives 5*1000*60 = 300000 ms.
				DBReloadTime = int.Parse(settingsReader.Get("SyncDatabaseReloadTime"))*1000*60; /// Parametre compté en minutes
			}
			catch (Exception) {}
			// The interval given here is replaced by DBReloadTime before the timer is enabled.
			DatabaseReloader = new System.Timers.Timer(140000);
			DatabaseReloader.AutoReset = true;
			DatabaseReloader.Elapsed += new System.Timers.ElapsedEventHandler(Reload_DB); //Reload DB so much times
			
			string taskLine = settingsReader.Get("ScheduledAction");
			// The value alternates schedule entries and command entries separated by '|'. Within
			// each entry, ':' separates several values, and every command of a command entry is
			// paired with every value of the entry before it. For example, "a:b|x:y" yields the
			// tasks x@a, x@b, y@a and y@b. An empty setting yields no tasks.
			string[] taskTimeCmd = taskLine != string.Empty ? taskLine.Split('|') : null;
			string[] taskDays = new string[0];
			int timeCmdNum = 0;
			
			if (taskTimeCmd != null)
			{
				foreach(string timecmd in taskTimeCmd)
				{
					if (timeCmdNum % 2 == 0)
					{// Time or Days Entry
						taskDays = timecmd.Split(':');

					} else {// Actions Entry
						foreach(string cmd in timecmd.Split(':'))
						{
							foreach(string d in taskDays)
							{
								Tasks.Add(new Task(cmd,d));
							}
						}
					}
					timeCmdNum += 1;
				}
			}
			
			ScheduleTimer = new System.Timers.Timer(1000);
			ScheduleTimer.AutoReset = true;
			ScheduleTimer.Elapsed += new System.Timers.ElapsedEventHandler(ScheduleTimer_Elapsed);

			// Blocks until connected; the Product, Version and InSimVersion values printed next
			// come from this handshake.
			insimConnection.insimConnect(host,port,password,"U","LFSBuddy",false,TCPmode);

			Console.WriteLine("LFS:" + insimConnection.Product +
			                  " Version:"+ insimConnection.Version +
			                  " InSim Version:"+ insimConnection.InSimVersion);

			// A failed load only prints a warning, and the client continues with whatever lfsDb
			// holds.
			if (!lfsDb.Load(databaseFilePath, FtpServer, FtpLogin, FtpPasswd, FtpRemotePath))
			{Console.WriteLine("Warning:Error loading {0} or file does not exist yet!",databaseFilePath);}

			// The timers start only after the database is loaded, so a reload or scheduled task
			// never runs against an unloaded database.
			DatabaseReloader.Interval = DBReloadTime;
			DatabaseReloader.Enabled = true;
			ScheduleTimer.Enabled = true;
			
			// These packets are sent after the timers start and before Loop begins reading, so
			// their replies are among the first packets Loop handles.
			byte[] NCIpacket=InSim.Encoder.NLI(100);
			insimConnection.Send(NCIpacket,NCIpacket.Length);
			Console.WriteLine("LFSBuddy is running...");
			byte[] StatPacket=InSim.Encoder.SST();
			insimConnection.Send(StatPacket,StatPacket.Length);
                               
            // Loop blocks this thread for the life of the client; the closing packet and Close
            // below run only when Loop returns.
            Loop(insimConnection);
            
            byte[] packet=InSim.Encoder.ISC();
			insimConnection.Send(packet,packet.Length);		
			insimConnection.Close();
            
		}

		private class PlayerIdentity
		{
			public string nickName;
			public string userName;
			
			public PlayerIdentity(string userName, string nickName)
			{
				this.userName = userName;
				this.nickName = nickName;
			}
		}

		/// <summary>
		/// Click IDs sent with each button. The BTC handler compares incoming ClickID values
		/// against them, and AddButton picks a style from them for buttons that cannot be clicked,
		/// so each value must stay unique.
		/// </summary>
		private enum btnID : int
		{
			NOT_USED = 0,
			LIBEL_SPB = 1,
			BUT_SESS = 2,
			BUT_PB = 3,
			BUT_WR = 4,
			LIBEL_SHOW_SPB = 5,
			BUT_SHOW = 6,
			BUT_HIDE = 7,
			LIBEL_SPEED_UNIT = 8,
			BUT_KMH = 9,
			BUT_MPH = 10,
			BUT_CUP = 11,
			BUT_CUP1 = 12,
			BUT_CUP2 = 13,
		}

		/// <summary>
		/// Runs on every 30-second penalty without counting. Names are escaped before the split on
		/// '|', so a nickname such as "A|B" becomes "A{vbar}B", stays in one piece, and
		/// GlobalOptionsReplace turns it back into "A|B".
		/// </summary>
		private void ActionOn30SecondTimePenalty(infoPlayer currInfoPlayer)
		{
			try {

				if(debugmode) Console.WriteLine("PEN 30SecondTimePenalty: " + currInfoPlayer.nickName);

				// An action containing "/rcm_" restarts the message timer so that "/rcc_all"
				// follows MessageTime milliseconds later.
				if(Time30PenaltyAction.IndexOf("/rcm_") != -1)
					RestartTimer();

				string msgReplace = Time30PenaltyAction.Replace("{Nickname}",EscapeActionSeparators(currInfoPlayer.nickName)).Replace("{Username}",EscapeActionSeparators(currInfoPlayer.userName));
				foreach(string chat in msgReplace.Split('|'))
					SendMsg(GlobalOptionsReplace(chat));

			} catch (Exception sde) {
				Console.WriteLine(sde.ToString());
			}
		}
		
		/// <summary>
		/// Same flow as the 30-second handler, driven by Time45PenaltyAction.
		/// </summary>
		private void ActionOn45SecondTimePenalty(infoPlayer currInfoPlayer)
		{
			try {

				if(debugmode) Console.WriteLine("PEN 45SecondTimePenalty: " + currInfoPlayer.nickName);

				if(Time45PenaltyAction.IndexOf("/rcm_") != -1)
					RestartTimer();

				string msgReplace = Time45PenaltyAction.Replace("{Nickname}",EscapeActionSeparators(currInfoPlayer.nickName)).Replace("{Username}",EscapeActionSeparators(currInfoPlayer.userName));
				foreach(string chat in msgReplace.Split('|'))
					SendMsg(GlobalOptionsReplace(chat));

			} catch (Exception sde) {
				Console.WriteLine(sde.ToString());
			}
		}
		
		
		private void ActionOnDriveThroughPenalty(infoPlayer currInfoPlayer)
		//Will execute once over MaxDriveThroughPenalties
		{
			try {
				// The count is kept on the player object. With MaxDriveThroughPenalties at 3, the
				// first three penalties only count; the fourth runs the action and resets the
				// count to zero, so the eighth runs it again.
				currInfoPlayer.drivethroughcount++;

				if(debugmode) Console.WriteLine("PEN DriveThroughPenalty: " + currInfoPlayer.nickName);
					
				if (currInfoPlayer.drivethroughcount > MaxDriveThroughPenalties)
				{
					currInfoPlayer.drivethroughcount = 0;

					if(DriveThroughPenaltyAction.IndexOf("/rcm_") != -1)
						RestartTimer();

					string msgReplace = DriveThroughPenaltyAction.Replace("{Nickname}",EscapeActionSeparators(currInfoPlayer.nickName)).Replace("{Username}",EscapeActionSeparators(currInfoPlayer.userName));
					foreach(string chat in msgReplace.Split('|'))
						SendMsg(GlobalOptionsReplace(chat));
				}
			} catch (Exception e) {
 				Console.WriteLine(e.ToString());
			}
		}
				
		private void ActionOnStopGoPenalty(infoPlayer currInfoPlayer)
		//Will execute once over MaxStopGoPenalties
		{
			try { 
				// Same counting scheme as drive-through penalties, with MaxStopGoPenalties as the
				// limit.
				currInfoPlayer.stopgocount++;

				if(debugmode) Console.WriteLine("PEN StopGoPenalty: " + currInfoPlayer.nickName);
							
				if (currInfoPlayer.stopgocount > MaxStopGoPenalties)
				{
					currInfoPlayer.stopgocount = 0;

					if(StopGoPenaltyAction.IndexOf("/rcm_") != -1)
						RestartTimer();

					string msgReplace = StopGoPenaltyAction.Replace("{Nickname}",EscapeActionSeparators(currInfoPlayer.nickName)).Replace("{Username}",EscapeActionSeparators(currInfoPlayer.userName));
					foreach(string chat in msgReplace.Split('|'))
						SendMsg(GlobalOptionsReplace(chat));
				}
			} catch (Exception e) {
				Console.WriteLine(e.ToString());
			}
		}
		
		
		/// <summary>
		/// Clickable buttons get style 8 combined with 19 when selected or 18 otherwise, which
		/// works out to 27 or 26. Other buttons take a fixed style chosen by their ID.
		/// </summary>
		private void AddButton(int L, int T, int W, int H, int UCID, btnID ClickID, string Caption, string Text, bool ClickButton, bool Selected)
		{
			int BStyle;
			if (ClickButton) {
				BStyle = 8;
				if (Selected) {
					BStyle = BStyle | 19;
				} else {
					BStyle = BStyle | 18;
				}
			} else {
				switch(ClickID) {
					case btnID.BUT_CUP : BStyle=5;break;
					case btnID.BUT_CUP1 : BStyle=4;break;
					case btnID.BUT_CUP2 : BStyle=32;break;
					default : BStyle=96; break;
				}
			}
			byte[] BTNPack = InSim.Encoder.BTN(L, T, W, H, UCID, (int)ClickID, BStyle, Caption, Text);
			insimConnection.Send(BTNPack,BTNPack.Length);
		}

		private void ChangeView(int PLID, string cmd)
		{
			try {	
				// Expects "/carview <username> <view>"; the username is lower-cased before the
				// lookup, and any other word count does nothing.
				string[] spcmd=cmd.Split(' ');
				if (spcmd.Length == 3)
				{
					string cmdview=spcmd[2].ToLower();
					infoPlayer currInfoPlayer = listOfPlayers.getPlayerByUserName(spcmd[1].ToLower());
					if (currInfoPlayer != null)
					{
						// Each view word is checked in turn and a later match overwrites an
						// earlier one. A word matching nothing keeps 3, the same value as cockpit.
						// For example, "tv" gives 2.
						int ingameCam = 3;
						if (cmdview.IndexOf("arcade") != -1) {
							ingameCam = 0;
						}
						if (cmdview.IndexOf("heli") != -1) {
							ingameCam = 1;
						}
						if (cmdview.IndexOf("tv") != -1) {
							ingameCam = 2;
						}
						if (cmdview.IndexOf("cockpit") != -1) {
							ingameCam = 3;
						}
						if (cmdview.IndexOf("custom") != -1) {
							ingameCam = 4;
						}
						if (cmdview.IndexOf("other") != -1) {
							ingameCam = 5;
						}

						byte[] SCCpacket = InSim.Encoder.SCC(currInfoPlayer.PLID,ingameCam);
						insimConnection.Send(SCCpacket,SCCpacket.Length);
						if(debugmode)
						{
							Console.WriteLine(string.Format("PLID:{0} ViewCmd:{1} ingameCam:{2} scc:{3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2}",currInfoPlayer.PLID,cmdview,ingameCam,SCCpacket[0],SCCpacket[1],SCCpacket[2],SCCpacket[3],SCCpacket[4],SCCpacket[5],SCCpacket[6],SCCpacket[7]));
						}
					}
				}
			} catch {
				Console.WriteLine("Error on camview cmd");
			}
		}

		private void CheckForFlooding(infoPlayer currInfoPlayer)
		{
			try {
				// A line arriving within MaxFloodLinesTime ms of the previous one adds to
				// floodcount, and a slower line resets it to 1. With limits of 3 lines and 3000
				// ms, one slow line followed by three quick ones reaches 4, runs FloodAction
				// publicly and resets the count to zero.
				DateTime now = DateTime.Now;
				TimeSpan dateTimeSpan = now - currInfoPlayer.LastLine;
				currInfoPlayer.LastLine = now;

				if (dateTimeSpan.TotalMilliseconds < MaxFloodLinesTime) {
					currInfoPlayer.floodcount++;
				} else {
					currInfoPlayer.floodcount = 1;
					return;
				}
				if (currInfoPlayer.floodcount > MaxFloodLines) {
					currInfoPlayer.floodcount = 0;
					MyActionScript(currInfoPlayer, FloodAction, '|', false);
				}
			} catch (Exception e) {
				Console.WriteLine(e.ToString());
			}
		}

		private void ClearButton(infoPlayer currInfoPlayer)
		{
			// Clears every button shown to that connection, not only the split-info panel.
			byte[] packet=InSim.Encoder.BFN((int)InSim.ButtonFunction.BFN_CLEAR,currInfoPlayer.UCID,0);
			                insimConnection.Send(packet,packet.Length);
		}
		
		private void DefaultCar(int UCID, string cmd)
		{
			// Display Default Top Car
			string outmessage = "Error: No car with that name.";
			
			// Expects "!defaultcar CODE". The code must equal one of the short car names exactly,
			// including case, or the current default is kept.
			string descrUser = cmd.Split(' ')[1].Trim();
			
			if(shortCarNames.IndexOf(descrUser) != -1)
			{

				DefaultTopCar = descrUser;
				outmessage = string.Format("Default Car is {0}",DefaultTopCar);
			}
			
			SendMsgToConnection(UCID,outmessage);
		}
		
		private bool executeCmdBuddy(int UCID, string cmd)
		{	
			// Every private message passes through here, so action templates can contain these
			// slash commands. UCID names the connection the command acts for and must belong to a
			// known player. A true result means the text was consumed as a command; false lets the
			// caller send it on.
			infoPlayer User = listOfPlayers.getPlayerByUCID(UCID);
			
			if(cmd.IndexOf("/cleanspb") == 0)
			{
				// The rewrite to a '!' prefix keeps the form that the downstream parsers expect,
				// such as ShowStats searching for "!stats".
				cmd = "!"+cmd.Substring(1);
				User.splitLast = 0;
				
				for(int xx=0;xx<(int)paramBuddy.maxSplit;xx++)
				{
					User.sessBestSplitDiff[xx] = 0;
				}
				User.sessBestSplitDiffLast = 0;
				User.bestSpeed = 0;
				
				try
				{
					SendMsgToConnection(UCID,User.nickName + "^8 SPB Cleaned");
				}
				catch {}
				
				return true;
			}
			
			if(cmd.IndexOf("/spb") == 0)
			{
				cmd = "!"+cmd.Substring(1);
				
				string outmessage = "";
				
				try
				{
					// Both 'P' and 'W' modes list the stored PB split differences, 'S' lists the
					// session differences, and zero entries are skipped. The TPb line is sent in
					// every mode.
					switch(User.viewSPBSplit)
					{
						case 'P':
						case 'W':
							outmessage = "PB ";
							for(int xx=0;xx<(int)paramBuddy.maxSplit;xx++)
							{
								if(User.PBBestSplitDiff[xx] != 0)
								{
									outmessage = outmessage + "^7SP" + (xx+1).ToString()+ ":^8" + timeConv.LongToHMS(User.PBBestSplitDiff[xx]);
								}
							}
							if(User.PBBestSplitDiffLast != 0)
							{
								outmessage = outmessage + "^7SPL:^8" + timeConv.LongToHMS(User.PBBestSplitDiffLast);
							}
							break;
						
						case 'S':
							outmessage = "Sess ";
							for(int xx=0;xx<(int)paramBuddy.maxSplit;xx++)
							{
								if(User.sessBestSplitDiff[xx] != 0)
								{
									outmessage = outmessage + "^7SP" + (xx+1).ToString()+ ":^8" + timeConv.LongToHMS(User.sessBestSplitDiff[xx]);
								}
							}
							if(User.sessBestSplitDiffLast != 0)
							{
								outmessage = outmessage + "^7SPL:^8" + timeConv.LongToHMS(User.sessBestSplitDiffLast);
							}
							break;
					}
					
					SendMsgToConnection(UCID,outmessage);
					SendMsgToConnection(UCID,timeConv.LongToHMS(User.TPb));
				}
				catch {}
				
				return true;
			}
			
			
			if(cmd.IndexOf("/stats") == 0)
			{
				cmd = "!"+cmd.Substring(1);
				ShowStats(UCID,User.userName,User.nickName,cmd,false);
				return true;
			}
			
			
			if(cmd.IndexOf("/ver") == 0)
			{
				if (!User.admin)
				{
					try {
						SendMsgToConnection(UCID, User.nickName + " you do not have admin rights");
					} catch {}	
					return true;
				}
			
				Ver(UCID);
				return true;
			}
			
			if(cmd.IndexOf("/neartop") == 0)
			{
				cmd = "!"+cmd.Substring(1);
				// Opens a window that starts seven places above the player: position 20 starts at
				// row 13, while positions up to 8, or no entry at all, start at row 1.
				int position = getPosQual(User).posUser;
				if(position <= 0) position = 1;
				if(position > 8)
					position -= 7;
				else
					position = 1;
				string newcmd = "!top "+position.ToString();
				Top(UCID, User.PLID, User.userName, User.nickName, newcmd,false,"",0);
				return true;
			}
			
			if(cmd.IndexOf("/carview") == 0)
			{
				ChangeView(User.PLID, cmd);
				return true;
			}
			
			if(cmd.IndexOf("/vote") == 0) 
			{
				if (!User.admin)
				{
					try {
						SendMsgToConnection(UCID, User.nickName + " you do not have admin rights");
					} catch {}
					return true;
				}
				cmd = "!"+cmd.Substring(1);
				VoteSwitch(cmd);
				return true;
			}
			
			if(cmd.IndexOf("/lss") == 0 || cmd.IndexOf("/licensesystemstatus") == 0)
			{ 
				LicenseSystemStatus(UCID); 
				return true; 
			}
			
			if(cmd.IndexOf("/licenseSystem") == 0)
			{	
				if (!User.admin)
				{
					try {
						SendMsgToConnection(UCID, User.nickName + " you do not have admin rights");
					} catch {}
					return true;
				}
				cmd = "!"+cmd.Substring(1);
				LicenseSystemSwitch(UCID,cmd); 
				return true; 
			}
			
			if(cmd.IndexOf("/reloaddbs") == 0)
			{
				if (!User.admin)
				{
					try {
						SendMsgToConnection(UCID, User.nickName + " you do not have admin rights");
					} catch {}		
					return true;
				}
				ReloadDBs();
				return true;
			}
			
			if(cmd.IndexOf("/defaultcar") == 0)
			{
				if (!User.admin)
				{
					try {
						SendMsgToConnection(UCID, User.nickName + " you do not have admin rights");
					} catch {}
					return true;
				}
				cmd = "!"+cmd.Substring(1);
				DefaultCar(UCID,cmd);
				return true;
			}
			
			// Must be tested before "/top", because "/top" is a prefix of "/topgtr". Each table
			// here is passed a row count of 5 and starts at row 1, so each shows rows 1 through 6.
			if(cmd.IndexOf("/topgtr") == 0)
			{
				cmd = "!top FXR "+currentTrackName;
				Top(UCID, User.PLID, User.userName, User.nickName, cmd, false,"FXR",5);
				cmd = "!top XRR "+currentTrackName;
				Top(UCID, User.PLID, User.userName, User.nickName, cmd, false,"XRR",5);
				cmd = "!top FZR "+currentTrackName;
				Top(UCID, User.PLID, User.userName, User.nickName, cmd, false,"FZR",5);
				return true;
				
			}
			
			if(cmd.IndexOf("/top") == 0) 
			{
				cmd = "!"+cmd.Substring(1);
				Top(UCID, User.PLID, User.userName, User.nickName, cmd, false,"",0);
				return true;
			}
			
			return false;
		}

		private bool GetAuthentification(infoPlayer currInfoPlayer, string reqline)
		{
			// return true if authorized to process entry with pb
			// return false denied.
			
			// Allow with syntax = access rules @ username1,username2,nickname3
			//                   & path of file containing member to allow
			bool bResult = true;
			int a = reqline.IndexOf("@");
			if(a!=-1)
			{
				bResult = false;
				// The member list runs from '@' to the next '&'. Removing that segment leaves any
				// "&file" part in place for the file check below. For example,
				// "!kick@bob,amy&ops.txt" becomes "!kick&ops.txt".
				string[] p = reqline.Substring(a+1).Split('&')[0].Split(',');
				reqline = reqline.Remove(a,reqline.Substring(a).Split('&')[0].Length);
				foreach (string memberauth in p)
				{
					if(UseUsernameForAuthentication)
					{
						if(currInfoPlayer.userName.Trim().ToLower() == memberauth.Trim().ToLower())
						{
							bResult = true;
							break;
						}
					}
					else
					{
						if(currInfoPlayer.nickName.Trim() == memberauth.Trim())
						{
							bResult = true;
							break;
						}
					}
				}
				// A match in the member list grants access without reading the file. Without a
				// match, the file check below decides; if no file is given, access is denied.
				if(bResult) return true;
			}
			
			a = reqline.IndexOf("&");
			if(a!=-1)
			{
				bResult = false;
				string pf = reqline.Substring(a+1);
				reqline = reqline.Substring(0,a);
				if(pf != "")
				{
						// Each line of the file is one allowed name. Usernames are compared
						// case-insensitively and nicknames exactly, both trimmed. An unreadable
						// file denies access.
						try
						{
							using (StreamReader fr = new StreamReader(pf))
							{
								string authline;
								while((authline = fr.ReadLine()) != null)
								{
									if(UseUsernameForAuthentication)
									{
										if(currInfoPlayer.userName.Trim().ToLower() == authline.Trim().ToLower())
										{
											bResult = true;
											break;
										}
									}
									else
									{
										if(currInfoPlayer.nickName.Trim() == authline.Trim())
										{
											bResult = true;
											break;
										}
									}
								}
							}
						}
						catch
						{
							bResult = false;
						}
				}
			}
			return bResult;
		}

		//Get the relative rank position within the tops table based on personal best lap time
        private int GetNearPos(infoPlayer currInfoPly, string filtervalue)
        {
            int result = -1;
            int xpos = 1;
                foreach (LFS.Db.DriverLapEntry entry in lfsDb.GetTable(currentTrackName, currInfoPly.CName, filtervalue, false))
                {
                    if (entry.playerStats.userName.ToLower() == currInfoPly.userName.ToLower())
                    {
                        xpos = result + 1;
                        break;
                    }
                    else
                        result++;
                }

            if (result != -1 && xpos > 7)
                return xpos - 7;
            else
                return 1;

        }

		private posQualUser getPosQual(infoPlayer currInfoPlayer)
		{
			// Remove injected extra characters from nickname in cmd componant
			string realnickName = currInfoPlayer.nickName.Replace("^0","").Replace("^1","").Replace("^2","").Replace("^3","").Replace("^4","").Replace("^5","").Replace("^6","").Replace("^7","").Replace("^8","");
			try {
				string repCar;
				if (currInfoPlayer.CName == "") {
					repCar = DefaultTopCar;
				} else {
					repCar = currInfoPlayer.CName;
				}
				ArrayList table = lfsDb.GetTable(currentTrackName,repCar);

				int posqual = -1;
				int ixcpt = 0;
				int totlinesqual = table.Count;

				foreach (LFS.Db.DriverLapEntry entry in table)
				{
					string nickuserqualPos = entry.playerStats.nickName.Replace("^0","").Replace("^1","").Replace("^2","").Replace("^3","").Replace("^4","").Replace("^5","").Replace("^6","").Replace("^7","").Replace("^8","");
					if(nickuserqualPos == realnickName)
					{
						posqual = ixcpt;
						break;
					}
					ixcpt += 1;
				}

				if(posqual == -1)
				{
					return new posQualUser(0,0,-1);
				}

				// The position is 1-based, together with the table size and the entry's group.
				// When the player is not found, or on any error, the result is (0,0,-1).
				return new posQualUser(posqual+1,totlinesqual,(table[posqual] as LFS.Db.DriverLapEntry).group);
			}
			catch (Exception) {
				return new posQualUser(0,0,-1);
			}
		}

	
		/// <summary>
		/// give the speed in the right unit
		/// </summary>
		/// <param name="unitSpeedKmh"> true if the unit is km/h</param>
		/// <param name="speed"> speed in km/h </param>
		/// <returns>the real speed</returns>
		public double getSpeed(bool unitSpeedKmh, double speed)
		{
			// 1.609344 km per mile, so 160.9344 km/h returns 100.
			if (unitSpeedKmh)
				return speed;
			else
				return speed/1.609344;
		}
		
		private string getUnitSpeed(bool unitSpeedKmh)
		{
			if (unitSpeedKmh)
				return "Km/h";
			
			return "Mph";
				
		}

		private int GetUserAccessLevel(string uName)
		{
			// The first line whose first '|' field matches the username, case-insensitively,
			// decides the level. The second field must be exactly VIP, MODERATOR or ADMIN. An
			// empty path, no match or any read error gives 0.
			string lpath = UserAccessFilePath;
			
			if(lpath != "")
			{
				try
				{
					using (StreamReader fr = new StreamReader(lpath))
					{
						while (!fr.EndOfStream)
						{
							string[] freadline=fr.ReadLine().Split('|');
							if (freadline == null)
							{
								break;
							}
							if(uName.Trim().ToLower() == freadline[0].Trim().ToLower())
							{
								switch(freadline[1])
								{
									case "VIP":
										return 1;
									case "MODERATOR":
										return 2;
									case "ADMIN":
										return 3;
									default:
										return 0;
								}
							}
						}
					}
				}
				catch (Exception accessFileException)
				{
					Console.WriteLine("Error on reading access level file! # " + accessFileException.Message);
					return 0;
				}
			}
			return 0;
		}

		/// <summary>
		/// Replaces the two action separators with placeholders so that player text inserted into a
		/// template is not split apart; GlobalOptionsReplace restores them after splitting. A null
		/// input is returned as is.
		/// </summary>
		private static string EscapeActionSeparators(string text)
		{
			if (text == null)
				return text;
			return text.Replace(":","{colon}").Replace("|","{vbar}");
		}

		private string GlobalOptionsReplace(string action)
		{
			// Date and time values use the current culture's formats. The separator placeholders
			// are restored here, after the caller has already split the line, so the restored
			// characters stay inside their piece.
			action = action.Replace("{ShortTime}",DateTime.Now.ToShortTimeString());
			action = action.Replace("{LongTime}",DateTime.Now.ToLongTimeString());
			action = action.Replace("{ShortDate}",DateTime.Now.ToShortDateString());
			action = action.Replace("{LongDate}",DateTime.Now.ToLongDateString());
			action = action.Replace("{ShortTrackName}",currentTrackName);
			action = action.Replace("{LongTrackName}",InSim.Decoder.getLongTrackName(currentTrackName));
			action = action.Replace("{colon}",":");
			action = action.Replace("{vbar}","|");
			action = action.Replace("{at}","@");
			return action;
		}

		public void inputHandler(ConsoleCtrl.ConsoleEvent consoleEvent)
		{
			switch (consoleEvent)
			{
				case ConsoleCtrl.ConsoleEvent.CtrlC:
				case ConsoleCtrl.ConsoleEvent.CtrlClose:
				case ConsoleCtrl.ConsoleEvent.CtrlLogoff:
				case ConsoleCtrl.ConsoleEvent.CtrlShutdown:
				case ConsoleCtrl.ConsoleEvent.CtrlBreak:
				
					// Console is exiting
					byte[] Packet = InSim.Encoder.ISC();
					insimConnection.Send(Packet,Packet.Length);
					Environment.Exit(-1);

					break;
			}
		}
		
		private void LicenseActions(infoPlayer currInfoPlayer)
		{
			if (currInfoPlayer != null)
			{
				// licensedID caches the track+car combination already judged, so repeated PLA
				// packets run the license actions once per combination. "bypass" marks users found
				// in the licensed-users file, who are never judged again. PLL clears licensedID so
				// the check runs again on rejoin.
				long lpTime = trackInfo.getRefLapTime(currentTrackName,currInfoPlayer.CName);
				string TrackCarTest = currentTrackName+currInfoPlayer.CName;
				if (currInfoPlayer.licensedID != TrackCarTest && currInfoPlayer.licensedID != "bypass")
				{
						if(currInfoPlayer.licensedID != "bypass" || currentTrackName+currInfoPlayer.CName != currInfoPlayer.licensedID)
						{

							if(debugmode)
							{Console.WriteLine(string.Format("** Username:{0} Track:{1} CarName:{2}",currInfoPlayer.userName,currentTrackName,currInfoPlayer.CName));}
							currInfoPlayer.LicenseStatus = false;
							if(LicensedUsersFilePath != "")
							{
								if(MatchLicensedUser(LicensedUsersFilePath,currInfoPlayer.userName))
								{
									currInfoPlayer.LicenseStatus = true;
									currInfoPlayer.licensedID = "bypass";
								}
								else
								{
									// A lap counts only when it is nonzero and strictly faster
									// than the reference: with a reference of 1:30.00, a PB of
									// 1:29.50 passes and 1:30.00 fails.
									if(currInfoPlayer.PBLTime != 0 && currInfoPlayer.PBLTime < lpTime)
									{
										currInfoPlayer.LicenseStatus = true;
									}
								}
							}
							else
							{
								if(currInfoPlayer.PBLTime != 0 && currInfoPlayer.PBLTime < lpTime)
								{
									currInfoPlayer.LicenseStatus = true;
								}
							}
							
							if(currInfoPlayer.licensedID != "bypass")
							{
								if (!currInfoPlayer.LicenseStatus) {
									// A failed check also stores the combination, so
									// NoLicenseAction runs once per track and car rather than on
									// every pit exit.
									currInfoPlayer.licensedID = TrackCarTest;
									if(debugmode)
									{Console.WriteLine(string.Format("*** Username:{0} = Bad License: run the script",currInfoPlayer.userName));}
									foreach(string alineS in NoLicenseActionLines)
									{
										MyActionScript(currInfoPlayer,alineS,'|',true);
									}
									return;
								}
								
								currInfoPlayer.licensedID = currentTrackName+currInfoPlayer.CName;
								if(debugmode)
								{Console.WriteLine(string.Format("*** Username:{0} = good License: run the script",currInfoPlayer.userName));}
								foreach(string alineS in LicensedActionLines)
								{
									MyActionScript(currInfoPlayer,alineS,'|',true);
								}
							}
							
								
						}
				}
			}
		}
		
		private void LicenseSystemStatus(int UCID)
		{
			try {
				string status = string.Format("License System is {0}",(CheckLicense?"ON":"OFF"));
				SendMsgToConnection(UCID,status);
			}
			catch (Exception) {}
		}

		private void LicenseSystemSwitch(int UCID, string cmd)
		{
			string scmd = cmd.ToLower();
			string LicenseSystemActionLines = "";
			
			// " on" anywhere in the command, in any case, switches licensing on; any other text
			// switches it off. Switching off while already off returns silently.
			if(scmd.IndexOf(" on") != -1)
			{
				if(CheckLicense)
				{
					SendMsgToConnection(UCID,"License System Already ON!");
					return;
				}
				
				CheckLicense = true;
				LicenseSystemActionLines = LicenseSystemUpAction;
				if(LicenseSystemUpAction.IndexOf("/rcm_") != -1)
					RestartTimer();
			}
			else
			{
				if(!CheckLicense)
					return;
				
				CheckLicense = false;
				LicenseSystemActionLines = LicenseSystemDownAction;
				if(LicenseSystemDownAction.IndexOf("/rcm_") != -1)
					RestartTimer();
			}
			
			// Delayed so the command message is displayed before the LFSBuddy messages.
			if(LicenseSystemActionLines != "")
			{
				foreach(string alineS in LicenseSystemActionLines.Split('|'))
				{
					lock(Tasks) Tasks.Add(new Task(alineS, DateTime.Now + new TimeSpan(0,0,5)));
				}
			}
			
			if(debugmode)
				Console.WriteLine(string.Format("CheckLicense is {0} Cmd: {1}",(CheckLicense?"ON":"OFF"),scmd));
			
			// update license action for all players
			
			foreach(DictionaryEntry objPly in listOfPlayers.playersUCID)
			{
				infoPlayer currInfoPlayer = (infoPlayer) objPly.Value;
				if(currInfoPlayer.licensedID != "bypass")
				{
					LicenseActions(currInfoPlayer);
				}
			}
		}

		private void LicenseSystemWinAction(infoPlayer currInfoPlayer, long lpTime, long refLTime)
		{
			if(debugmode)
			{Console.WriteLine(string.Format("*** Username:{0} = Win License LAP Time: {1} RefLapTime: {2}",currInfoPlayer.userName,lpTime,refLTime));}

			foreach(string alineS in WinLicenseSystemActionLines)
			{
				string actionS = alineS;
				// {LapTime} and {AvgSpeed} are filled in here, in the player's speed unit, before
				// MyActionScript adds the per-player placeholders.
				actionS = actionS.Replace("{LapTime}",timeConv.LongToHMS(lpTime)).Replace("{AvgSpeed}",string.Format("{0:n}",getSpeed(currInfoPlayer.unitSpeedKmh,trackInfo.getAvgSpeed(currentTrackName,lpTime))));
				MyActionScript(currInfoPlayer,actionS,'|',false);
			}
		}

		private void Loop(InSim.Connect insimConnection)
		{
			bool _init = true;
			// The database and misc-info saves each keep their own deadline. After a save, the
			// deadline moves delayedSave seconds ahead, so a delayed save happens at most once per
			// window. Saves are checked only when a packet arrives.
			DateTime reloadtimeDB =  DateTime.Now.AddSeconds((int)paramBuddy.delayedSave);
			bool bCpt1 = false;
			bool bCpt2 = false;
			DateTime reloadtimeDB2 = DateTime.Now.AddSeconds((int)paramBuddy.delayedSave);
			string msgCpt1;
			infoPlayer currInfoPlayer;
			
			while(true)
			{
				byte[] packet = insimConnection.Receive();

				if(!TCPmode)
				{
					IPEndPoint fromIpEndPoint = insimConnection.remoteEP;
					// In UDP mode, a packet from another port is dropped before the save checks
					// and the decoding below.
					if(!(fromIpEndPoint.Port == port))
					{
						Console.WriteLine("Received UDP packet from unknown port {0}", fromIpEndPoint.Port);
						continue;
					}
				}
				
				// Take care of timing last loaded DB save.
				if (imediateSaveDb || (delayedSaveDb && DateTime.Now > reloadtimeDB))
				{
					delayedSaveDb = false;
					imediateSaveDb = false;
					reloadtimeDB = DateTime.Now.AddSeconds((int)paramBuddy.delayedSave);
					lfsDb.Save();
				}

				if (imediateSaveMiscDb || (delayedSaveMiscDb && DateTime.Now > reloadtimeDB2))
				{
					delayedSaveMiscDb = false;
					imediateSaveMiscDb = false;
					reloadtimeDB2 = DateTime.Now.AddSeconds((int)paramBuddy.delayedSave);
					miscUserInfo.save(MiscUserInfoFilePath);
				}
		
				// Packets of three bytes or fewer are ignored, but they still trigger the pending
				// saves above.
				if (packet.Length > 3)
				{
					#region Decoding Packets
					string idpack = insimConnection.packetHead(packet);
					insimConnection.verifyID(packet);
					switch ( idpack )
					{
						// ********************* SMALL                       X
						case "SMALL" :
							new InSim.Decoder.SMALL(packet);
							break;

					  // ********************* TINY                        X
						case "TINY":
							InSim.Decoder.TINY DecodTINY = new InSim.Decoder.TINY(packet);
							switch(DecodTINY.SubT)
							{
								// Sends a TINY_NONE back, the InSim keep-alive reply.
								case "TINY_NONE":
									byte[] Packet = InSim.Encoder.TINY_NONE();
									insimConnection.Send(Packet,Packet.Length);
									break;
								case "TINY_VTC":
									if (debugmode) {
										Console.WriteLine("TINY_VTC");
									}
									break;
								default:
									break;
							}
							break;

					  // ********************* RST                         X
						case "RST":
							InRace = true;
							InQualify = false;
							InSim.Decoder.RST Drst = new InSim.Decoder.RST(packet);
							debug.Add(idpack,Drst,Drst.GetType(),debugmode);				
							// A race with zero laps is treated as qualifying. RaceStartAction
							// pieces are queued five seconds ahead only when QualMins is zero.
							if (Drst.RaceLaps == 0)
							{
								InQualify = true;
								InRace = false;
							}
							raceLaps = Drst.RaceLaps;
							listOfPlayers.raceRestart();
							
							if(Drst.QualMins == 0)
							{
								foreach(string alineS in RaceStartAction.Split('|'))
								{
									lock(Tasks) Tasks.Add(new Task(alineS, DateTime.Now + new TimeSpan(0,0,5)));
								}
							}

							break;

					  // ********************* REN                         X
						case "REN":
							if (debugmode)
							{
								Console.WriteLine("Race ENd (return to entry screen)");
							}
							debug.Add(idpack, "Race ENd (return to entry screen)",debugmode);
							break;

					  // ********************* NCN                         X
						case "NCN":
							InSim.Decoder.NCN Dncn = new InSim.Decoder.NCN(packet);
							debug.Add(idpack,Dncn,Dncn.GetType(),debugmode);

							listOfPlayers.newPlayer(Dncn.UCID,Dncn.userName,Dncn.nickName,insimConnection.Product,(Dncn.Admin == 1),debugmode);
							currInfoPlayer = listOfPlayers.getPlayerByUCID(Dncn.UCID);
							if (currInfoPlayer != null)
							{
								totalPlayers = Dncn.Total;
								miscUserInfo.retreive(currInfoPlayer);
								string[] onConnectLinesUse = onConnectLines;
								// A player without a car gets DefaultTopCar, so their saved stats
								// can be loaded before they pick one.
								if(currInfoPlayer.CName == "")
								{
									currInfoPlayer.CName = DefaultTopCar;
								}
								
								if(currInfoPlayer.CName!="")
								{
									LFS.PlayerStats lfsps = lfsDb.retreiveRow(currInfoPlayer.userName,currInfoPlayer.CName,currentTrackName);
									currInfoPlayer.updateSaved(lfsps);
									if(debugmode)
									{
										Console.WriteLine(string.Format("License Won by {0}: {1}",currInfoPlayer.nickName,currInfoPlayer.winLicenseCount));
									}
								}

								try {
									int al = GetUserAccessLevel(currInfoPlayer.userName);
									currInfoPlayer.AccessLevel = al;
									// Access levels 1 and 2 select the VIP and moderator
									// greetings. Level 3 selects the admin greeting only if the
									// host also reports the connection as admin; otherwise the
									// plain greeting is used.
									switch(al)
									{
										case 1: // VIP
											onConnectLinesUse = onVipConnectLines; break;
										case 2: // MODERATOR
											onConnectLinesUse = onModoConnectLines; break;
										case 3: // ADMIN
											if (Dncn.Admin == 1)
											{
												onConnectLinesUse = onAdminConnectLines;
											}
											break;
										default:
											break;
									}
								}
								catch (Exception) {}
								
								foreach(string alineS in onConnectLinesUse)
								{
									MyActionScript(currInfoPlayer,alineS,'|',true);
								}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

					  // ********************* CNL                         X
						case "CNL":
							InSim.Decoder.CNL Dscnl = new InSim.Decoder.CNL(packet);
							debug.Add(idpack,Dscnl,Dscnl.GetType(),debugmode);
							if(listOfPlayers.getPlayerByUCID(Dscnl.UCID) != null)
							{
								listOfPlayers.removePlayer(Dscnl.UCID);
								totalPlayers = Dscnl.Total;
								// When the reported total minus one reaches zero, the race and
								// qualifying flags are cleared.
								if ((totalPlayers - 1 ) == 0 )
								{
									InQualify = false;
									InRace = false;
								}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

					  // ********************* NPL                         X
						case "NPL":
							InSim.Decoder.NPL Dnpl = new InSim.Decoder.NPL(packet);
							debug.Add(idpack,Dnpl,Dnpl.GetType(),debugmode);
							
							currInfoPlayer = listOfPlayers.getPlayerByUCID(Dnpl.UCID);
							if (currInfoPlayer != null)
							{
								listOfPlayers.majIndexPLID(Dnpl.UCID,Dnpl.PLID);
								// Changing car clears the session bests, because they only make
								// sense for one car. posPlayer -1 marks the player as racing and
								// not yet finished, which the RES check relies on.
								if (currInfoPlayer.CName != Dnpl.CName)
								{ // Clear session info
									currInfoPlayer.clearSessionInfo();
								}
								currInfoPlayer.CName = Dnpl.CName;
								currInfoPlayer.posPlayer = -1;
								LFS.PlayerStats lfsps = lfsDb.retreiveRow(currInfoPlayer.userName,currInfoPlayer.CName,currentTrackName);
								currInfoPlayer.updateSaved(lfsps);
								string playerFlags = "";
								// flagx runs from 1 to 12, so the masks 2<<flagx run from 4 up to
								// 8192. Each set bit adds that enum name, or its number if the
								// value is not named.
								for (int flagx=1;flagx<13;flagx++)
								{
									if ((Dnpl.Flags & 2<<flagx) != 0)
									{
										playerFlags += ((InSim.Decoder.NPL.PlayerFlags)((2<<flagx))).ToString()+" ";
									}
								}
								
								if (playerFlags.Length != 0)
								{
									if (ShowPlayerControl)
									{
										SendMsg("/msg "+playerFlags);
									}
								}

							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

					  // ********************* PLP                         X
						case "PLP":
							InSim.Decoder.PLP DPLP = new InSim.Decoder.PLP(packet);
							debug.Add(idpack,DPLP,DPLP.GetType(),debugmode);
							currInfoPlayer = listOfPlayers.getPlayerByPLID(DPLP.PLID);
							if (currInfoPlayer != null)
							{
								// Player entered PitLane
								MyActionScript(currInfoPlayer,EnterPitAction,'|',false);
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

					  // ********************* PLL                         X
						case "PLL":
							InSim.Decoder.PLL DPLL = new InSim.Decoder.PLL(packet);
							debug.Add(idpack,DPLL,DPLL.GetType(),debugmode);
							currInfoPlayer=listOfPlayers.getPlayerByPLID(DPLL.PLID);
							if (currInfoPlayer != null)
							{
								// 255 marks a player who has left the race. licensedID is reset so
								// the license is judged again on rejoin. The PLID index is removed
								// last, after LeaveRaceAction has used the player's data.
								currInfoPlayer.posPlayer=255;
								currInfoPlayer.licensedID = "";
								currInfoPlayer.showButton = false;
								
								ClearButton(currInfoPlayer);
								MyActionScript(currInfoPlayer,LeaveRaceAction,'|',false);
								listOfPlayers.removeIndexPLID(DPLL.PLID);
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

						// ********************* CPR              X
						case "CPR" :
							InSim.Decoder.CPR DCpr = new InSim.Decoder.CPR(packet);
							debug.Add(idpack,DCpr,DCpr.GetType(),debugmode);

							currInfoPlayer=listOfPlayers.getPlayerByUCID(DCpr.UCID);
							if (currInfoPlayer != null)
							{
								string nickname_before = currInfoPlayer.nickName;
								currInfoPlayer.Rename(DCpr.newNickName);
								
								// Stored stats are reloaded only for demo players, using
								// DefaultTopCar when no car is set.
								if (currInfoPlayer.demoPlayer)
								{
									if(currInfoPlayer.CName == "")
									{currInfoPlayer.CName = DefaultTopCar;}
									
									if(currInfoPlayer.CName!="")
									{
										LFS.PlayerStats lfsps = lfsDb.retreiveRow(currInfoPlayer.userName,currInfoPlayer.CName,currentTrackName);
										currInfoPlayer.updateSaved(lfsps);
									}
								}
								
								
								if(debugmode)
								{Console.WriteLine(string.Format("Conn Player {0} Rename from {1} to {2}, id:{3}",currInfoPlayer.userName,nickname_before,DCpr.newNickName,DCpr.UCID));}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

						// ********************* CLR              X
						case "CLR" :
							InRace = false;
							InQualify = false;
							debug.Add(idpack, "CLear Race - all players removed from race in one go",debugmode);
							break;

					  // ********************* LAP                         X
						case "LAP":
							InSim.Decoder.LAP DLAP = new InSim.Decoder.LAP(packet);
							debug.Add(idpack,DLAP,DLAP.GetType(),debugmode);
							currInfoPlayer=listOfPlayers.getPlayerByPLID(DLAP.PLID);
							if (currInfoPlayer != null)
							{
								delayedSaveDb = true;
								// Laps whose time equals timeConv.HMSToLong(60,0,0) skip all
								// processing except the speed reset at the end.
								if (DLAP.LTime != timeConv.HMSToLong(60,0,0))
								{
									string LapAction = trackInfo.getLapAction(currentTrackName,currInfoPlayer.CName,DLAP.LTime);
									if (LapAction != "")
									{
										LapAction = LapAction.Replace("{LapTime}",timeConv.LongToHMS(DLAP.LTime));
										MyActionScript(currInfoPlayer,LapAction,'|',true);
									}
									
									// updateLap must run before the code below, because the
									// new-best flags and isNewPBLtime read afterward are the
									// values it leaves.
									currInfoPlayer.updateLap(DLAP.LTime,trackInfo.getMaxLapTime(currentTrackName,currInfoPlayer.CName),trackInfo.getRefLapTime(currentTrackName,currInfoPlayer.CName),currentTrackName);
									lfsDb.updateRow(currInfoPlayer,currentTrackName);

									string SPBaction = "";
									switch(currInfoPlayer.viewSPBSplit)
									{
										case 'P':
											if (currInfoPlayer.newPBBestSplit)
											{
												SPBaction = PrivMessSpbLastLow;
											}
											else
											{
												SPBaction = PrivMessSpbLastUp;
											}
											break;
										
										case 'S':
											if (currInfoPlayer.newSessBestSplit)
											{
												SPBaction = PrivMessSpbLastLow;
											}
											else
											{
												SPBaction = PrivMessSpbLastUp;
											}
											break;
										
										case 'W':
											if (currInfoPlayer.newWRBestSplit)
											{
												SPBaction = PrivMessSpbLastLow;
											}
											else
											{
												SPBaction = PrivMessSpbLastUp;
											}
											break;
										
										default:
											break;
									}
									
									
									if(ShowSplitPB && currInfoPlayer.showSplitPB && SPBaction != "")
									{
										// The lap time is escaped because this template is split
										// on ':'.
										SPBaction = SPBaction.Replace("{AvgSpeed}",string.Format("{0:n}",getSpeed(currInfoPlayer.unitSpeedKmh,trackInfo.getAvgSpeed(currentTrackName,DLAP.LTime)))).Replace("{LapTime}",EscapeActionSeparators(timeConv.LongToHMS(DLAP.LTime)));
										MyActionScript(currInfoPlayer,SPBaction,':',true);
									}
									
									if (currInfoPlayer.isNewPBLtime)
									{	// Show new PB Lap
										imediateSaveDb = true;

										try {
											long refLTime = trackInfo.getRefLapTime(currentTrackName,currInfoPlayer.CName);
											// With licensing on, a PB under the reference counts
											// as a license win instead of an ordinary PB. Car and
											// track codes are added to '+'-joined lists only if
											// not already present, so "XRG" is not added twice.
											if (currInfoPlayer.PBLTime < refLTime && CheckLicense)
											{
												currInfoPlayer.winLicenseCount++;
												if (currInfoPlayer.winLicenseCars == "")
												{currInfoPlayer.winLicenseCars = currInfoPlayer.CName;}
												else // Avoid clones
												{if(currInfoPlayer.winLicenseCars.IndexOf(currInfoPlayer.CName) == -1)
												{currInfoPlayer.winLicenseCars +=  "+"+currInfoPlayer.CName;}}
												
												if (currInfoPlayer.winLicenseTracks == "")
												{currInfoPlayer.winLicenseTracks = currentTrackName;}
												else // Avoid clones
												{if(currInfoPlayer.winLicenseTracks.IndexOf(currentTrackName) == -1)
												{currInfoPlayer.winLicenseTracks +=  "+"+currentTrackName;}}
												
												miscUserInfo.update(currInfoPlayer);
												delayedSaveMiscDb = true;
												
												UpdtProChallengeButton(currInfoPlayer);
												LicenseSystemWinAction(currInfoPlayer,DLAP.LTime,refLTime);
											}
											else
											{
												string PBaction = PBAction.Replace("{LapTime}",timeConv.LongToHMS(DLAP.LTime)).Replace("{AvgSpeed}",string.Format("{0:n}",getSpeed(currInfoPlayer.unitSpeedKmh,trackInfo.getAvgSpeed(currentTrackName,DLAP.LTime))));
												MyActionScript(currInfoPlayer,PBaction,'|',false);
											}
										} catch (Exception e) {
											Console.WriteLine(e.ToString());
										}
									}
								}
							
								// Top speeds are reset after every lap, including skipped ones, so
								// the next lap's figures start fresh.
								currInfoPlayer.maxLapSpeed = 0;
								currInfoPlayer.bestSpeed = 0;
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

					  // ********************* SP1 SP2 SP3 SPX            X
						case "SP1":
						case "SP2":
						case "SP3":
						case "SPX":
							InSim.Decoder.SPX DSPX = new InSim.Decoder.SPX(packet);
							debug.Add(idpack,DSPX,DSPX.GetType(),debugmode);
							currInfoPlayer = listOfPlayers.getPlayerByPLID(DSPX.PLID);
							if (currInfoPlayer != null)
							{
								if (DSPX.STime != timeConv.HMSToLong(60,0,0))
								{
									debug.Add(idpack,"Before Update Split",debugmode);
									// The row is stored only when this split is a new PB split;
									// the save is delayed, not immediate.
									currInfoPlayer.updateSplit(DSPX.Split,DSPX.STime,currentTrackName);
									debug.Add(idpack,"After Update Split",debugmode);
									if (currInfoPlayer.newPBBestSplit)
									{
										lfsDb.updateRow(currInfoPlayer,currentTrackName);
										delayedSaveDb = true;
									}
									debug.Add(idpack,"Before SplitNotify",debugmode);
									SplitNotify(currInfoPlayer,DSPX);
									debug.Add(idpack,"After SplitNotify",debugmode);
								}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

					  // ********************* RES                         X
						case "RES":
							InSim.Decoder.RES DRES = new InSim.Decoder.RES(packet);
							debug.Add(idpack,DRES,DRES.GetType(),debugmode);
							// ResultNum is zero-based, so the first finisher gets position 1.
							int resultPos = DRES.ResultNum + 1;
							currInfoPlayer = listOfPlayers.getPlayerByPLID(DRES.PLID);
							if (currInfoPlayer != null)
							{
								currInfoPlayer.posPlayer = resultPos;
								if (InRace)
								{
									try {
										bool allFinished = true;
										foreach(System.Collections.DictionaryEntry de in listOfPlayers.playersUCID)
										{
											infoPlayer racer = (infoPlayer) de.Value;
											// The race counts as finished when no connection with
											// a nonzero UCID and an assigned PLID still has
											// posPlayer -1.
											if (racer != null && racer.UCID != 0 && racer.PLID != -1 && racer.posPlayer == -1)
											{
												allFinished = false;
												break;
											}
										}
										if (allFinished)
										{
											InRace = false;
											InQualify = false;
										}
									} catch (Exception) {}
								}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

					  // ********************* FIN                         X
						case "FIN":
							InSim.Decoder.FIN DFIN = new InSim.Decoder.FIN(packet);
							debug.Add(idpack,DFIN,DFIN.GetType(),debugmode);
							if (listOfPlayers.getPlayerByPLID(DFIN.PLID) == null)
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

					  // ********************* REO                         X
						case "REO":
							InSim.Decoder.REO DREO = new InSim.Decoder.REO(packet);
							debug.Add(idpack,DREO,DREO.GetType(),debugmode);
							break;

					  // ********************* STA                         X
						case "STA":
							InSim.Decoder.STA DSTA = new InSim.Decoder.STA(packet);
							debug.Add(idpack,DSTA,DSTA.GetType(),debugmode);
							// A track change moves every player's stored data over through lfsDb
							// before currentTrackName is updated.
							if (currentTrackName != DSTA.ShortTrackName)
							{
								listOfPlayers.changeTrack(DSTA.ShortTrackName,lfsDb);
							}
							currentTrackName = DSTA.ShortTrackName;
							// The connection and player lists are requested only once, on the
							// first STA with bit 512 set.
							if (_init && (DSTA.Flags & 512) == 512)
							{
								_init = false;
								byte[] requestNCN=InSim.Encoder.NCN();
								insimConnection.Send(requestNCN,requestNCN.Length);
								byte[] requestNPL=InSim.Encoder.NPL();
								insimConnection.Send(requestNPL,requestNPL.Length);
							}
							raceLaps = DSTA.RaceLaps;
							break;

					  // ********************* MSO                         X
						case "MSO":
							InSim.Decoder.MSO DMSO = new InSim.Decoder.MSO(packet);
							debug.Add(idpack,DMSO,DMSO.GetType(),debugmode);
							currInfoPlayer=listOfPlayers.getPlayerByUCID(DMSO.UCID);

							if (currInfoPlayer != null)
							{
								// Only messages with user type 1 or 2 are handled; admins are
								// never checked for flooding.
								if(DMSO.UserType == 1 || DMSO.UserType == 2)
								{
									if (!currInfoPlayer.admin)
									{// Block flood if demand
										CheckForFlooding(currInfoPlayer);
									}
								
									// Auto-Actions
									try {
										for (int x=0;x<autoActionLines.Length;x+=2)
										{
											string PlineU = autoActionLines[x];

											bool isAuthorized = GetAuthentification(currInfoPlayer,PlineU);
											
											int cpt11 = PlineU.IndexOf("@");
											if(cpt11!=-1)
											{PlineU = PlineU.Substring(0,cpt11);}
											
											cpt11 = PlineU.IndexOf("&");
											if(cpt11!=-1)
											{PlineU = PlineU.Substring(0,cpt11);}
											string [] autoactionD = PlineU.Split(':');
											
											string actionA = autoActionLines[x+1];
											if(isAuthorized)
											{
												foreach(string alst in autoactionD)
												{
													// A trigger matches wherever it is followed by a
													// space or the end of the line, in any case. For the
													// line "!Hello there" and the trigger "!hello", {*}
													// becomes "there". A later trigger in the same entry
													// can run the action again.
													int actionpos = (DMSO.message.ToUpper()+" ").IndexOf(alst.ToUpper()+" ");
													if (actionpos != -1)
													{
														actionA = actionA.Replace("{*}",EscapeActionSeparators((DMSO.message.Substring(actionpos+alst.Length)).Trim())).Trim();
														if(debugmode)
														{
															Console.WriteLine("-- Auto-Action to exec:");
														}
														MyActionScript(currInfoPlayer,actionA,':',false);
													}
												}
											}
										}
									} catch (Exception) {
										// An odd number of entries makes x+1 run past the array.
										// The warning is sent at most once for this Loop. The
										// break leaves the MSO case, so the private commands are
										// skipped for that line.
										if (!bCpt1)
										{
											SendMsg("Parameter PB on AutoAction contact admin Server");
											bCpt1 = true;
										}
										break;
									}


									// Auto-ActionsPrivate
									try {
										bool privateDone = false;
										// Unlike the public actions, only the first matching
										// private command runs, and its pieces are split on ':'.
										for (int x=0;x<autoMsgLinesPrivate.Length && !privateDone;x+=2) {
											string PlineA = autoMsgLinesPrivate[x];

											bool isAuthorized = GetAuthentification(currInfoPlayer,PlineA);
											int cpt11 = PlineA.IndexOf("@");
											if(cpt11!=-1)
											{PlineA = PlineA.Substring(0,cpt11);}
											
											cpt11 = PlineA.IndexOf("&");
											if(cpt11!=-1)
											{PlineA = PlineA.Substring(0,cpt11);}
											string [] autoactionP = PlineA.Split(':');
											
											string actionP = autoMsgLinesPrivate[x+1];
											if(isAuthorized)
											{
												foreach(string alst in autoactionP)
												{
													int actionpos = (DMSO.message.ToUpper()+" ").IndexOf(alst.ToUpper()+" ");
													if (actionpos != -1)
													{
														actionP = actionP.Replace("{*}",EscapeActionSeparators((DMSO.message.Substring(actionpos+alst.Length)).Trim())).Trim();
														if(debugmode)
														{
															Console.WriteLine("-- PrivateAction to exec: {0}",actionP);
														}
														MyActionScript(currInfoPlayer,actionP,':',true);
														privateDone = true;
														break;
													}
												}
											}
										}
									} catch (Exception) {
										if (!bCpt2)
										{
											SendMsg("Parameter PB on autoMsgLinesPrivate contact admin server");
											bCpt2 = true;
										}
										break;
									}
								}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

						// ********************* MCI                         X
						case "MCI":
							InSim.Decoder.MCI DMCI = new InSim.Decoder.MCI(packet);

							// At most eight cars are read from one packet.
							for (int count=0; count< Math.Min(8,DMCI.numOfPlayers); count+= 1 )
							{
								currInfoPlayer = listOfPlayers.getPlayerByPLID(DMCI.compCar[count].PLID);

								// Speed: raw/327.68 gives metres per second, and *3.6 gives km/h,
								// so a raw 32768 is 360 km/h. Angular velocity: raw*180/8192, so a
								// raw 4096 becomes 90.
								double decoded_X = Convert.ToDouble(DMCI.compCar[count].x)/65536; //Position (65536 = 1m)
								double decoded_Y = Convert.ToDouble(DMCI.compCar[count].y)/65536;
								double decoded_Z = Convert.ToDouble(DMCI.compCar[count].z)/65536;
								double decoded_Speed = Convert.ToDouble(DMCI.compCar[count].speed)/327.68*3.6;
								double decoded_Dir = Convert.ToDouble(DMCI.compCar[count].direction)*180/32768; //Direction of travel. 0..65535 = 0..360 degrees
								double decoded_Head = Convert.ToDouble(DMCI.compCar[count].heading)*180/32768; //Heading, 0..65535 = 0..360 degrees
								double decoded_AngVel = Convert.ToDouble(DMCI.compCar[count].angvel)*180/8192;

								if (currInfoPlayer != null)
								{
									double accelerationStartSpeed;
									double accelerationEndSpeed;
									
									if(currInfoPlayer.unitSpeedKmh)
									{
										accelerationStartSpeed = AccelerationStartSpeed;
										accelerationEndSpeed = AccelerationEndSpeed;
									}
									else
									{
										// 60 mph becomes 96.56 km/h, matching the km/h speed
										// passed to UpdateState.
										accelerationStartSpeed = AccelerationStartSpeedMph*1.609344;
										accelerationEndSpeed = AccelerationEndSpeedMph*1.609344;
									}
									
									currInfoPlayer.UpdateState(decoded_X,decoded_Y,decoded_Z,decoded_Speed, decoded_Dir, decoded_Head, decoded_AngVel,0,0,0,MinAngleVelocity,accelerationStartSpeed,accelerationEndSpeed);
								}
							}
							
							foreach(System.Collections.DictionaryEntry de in listOfPlayers.playersUCID)
							{
								currInfoPlayer = (infoPlayer) de.Value;
								// The stunt limit action runs only on the exact tick where
								// stuntticks equals MaxNbInStunt; AngleVelocityAction runs on the
								// first tick.
								if (currInfoPlayer.stuntticks == MaxNbInStunt)
								{
									if(MaxNbInStuntAction.IndexOf("/rcm_") != -1)
										RestartTimer();

									string msgReplace = MaxNbInStuntAction.Replace("{Nickname}",EscapeActionSeparators(currInfoPlayer.nickName)).Replace("{AngleVelocity}",currInfoPlayer.AngVel.ToString("F0")).Replace("{Username}",EscapeActionSeparators(currInfoPlayer.userName));
									foreach(string chat in msgReplace.Split('|'))
										SendMsg(GlobalOptionsReplace(chat));
								}
								else if (currInfoPlayer.stuntticks == 1)
								{
									if(AngleVelocityAction.IndexOf("/rcm_") != -1)
										RestartTimer();

									string msgReplace = AngleVelocityAction.Replace("{Nickname}",EscapeActionSeparators(currInfoPlayer.nickName)).Replace("{AngleVelocity}",currInfoPlayer.AngVel.ToString("F0")).Replace("{Username}",EscapeActionSeparators(currInfoPlayer.userName));
									foreach(string chat in msgReplace.Split('|'))
										SendMsg(GlobalOptionsReplace(chat));
								}

								// Réinit du délai avant prochain effet.
								if (!InRace && !InQualify) currInfoPlayer.idleticks = 0;
								
								// Action restart serveur ou coureur AFK
								if (currInfoPlayer.idleticks > OnIdleTimeout2)
								{
									if(OnIdleAction2.IndexOf("/rcm_") != -1)
										RestartTimer();

									string msgReplace = OnIdleAction2.Replace("{Nickname}",EscapeActionSeparators(currInfoPlayer.nickName)).Replace("{Username}",EscapeActionSeparators(currInfoPlayer.userName));
									foreach(string chat in msgReplace.Split('|'))
										SendMsg(GlobalOptionsReplace(chat));
									
									currInfoPlayer.idleticks = 0;
									currInfoPlayer.OnIdleAction1Sended = false;
								}
								
								if (currInfoPlayer.idleticks > OnIdleTimeout1 && !currInfoPlayer.OnIdleAction1Sended)
								{
									if(OnIdleAction1.IndexOf("/rcm_") != -1)
										RestartTimer();

									string msgReplace = OnIdleAction1.Replace("{Nickname}",EscapeActionSeparators(currInfoPlayer.nickName)).Replace("{Username}",EscapeActionSeparators(currInfoPlayer.userName));
									foreach(string chat in msgReplace.Split('|'))
										SendMsg(GlobalOptionsReplace(chat));

									currInfoPlayer.OnIdleAction1Sended = true;
								}
								
								// The acceleration message is sent once per valid measurement no
								// slower than AccelerationPrivateMaxTime seconds, and the flag is
								// cleared so it is not repeated.
								if((currInfoPlayer.accelerationTimeValid) && ((currInfoPlayer.accelerationTime.TotalSeconds <= AccelerationPrivateMaxTime)))
								{
									currInfoPlayer.accelerationTimeValid = false;
									
									string prTxt = AccelerationPrivateMessage;
									if(currInfoPlayer.unitSpeedKmh)
									{
										prTxt = prTxt.Replace("{AccelerationStartSpeed}",AccelerationStartSpeed.ToString("F0")).Replace("{AccelerationEndSpeed}",AccelerationEndSpeed.ToString("F0"));
									}
									else
									{
										prTxt = prTxt.Replace("{AccelerationStartSpeed}",AccelerationStartSpeedMph.ToString("F0")).Replace("{AccelerationEndSpeed}",AccelerationEndSpeedMph.ToString("F0"));
									}

									prTxt = prTxt.Replace("{UnitSpeed}",getUnitSpeed(currInfoPlayer.unitSpeedKmh)).Replace("{AccelerationTime}",currInfoPlayer.accelerationTime.TotalSeconds.ToString("F1"));
									SendMsgToConnection(currInfoPlayer.UCID,GlobalOptionsReplace(prTxt));
								}
							}
							break;

						// ********************* ISM              X
						case "ISM" :
							InSim.Decoder.ISM DIsm = new InSim.Decoder.ISM(packet);
							debug.Add(idpack,DIsm,DIsm.GetType(),debugmode);
							// The 100 ms pauses between the list requests block the receive loop
							// for that time.
							System.Threading.Thread.Sleep(100);
							byte[] packetNCN=InSim.Encoder.NCN();
							insimConnection.Send(packetNCN,packetNCN.Length);
							System.Threading.Thread.Sleep(100);
							byte[] packetNPL=InSim.Encoder.NPL();
							insimConnection.Send(packetNPL,packetNPL.Length);
							break;

					  // ********************* PEN                         X
						case "PEN":
							InSim.Decoder.PEN DPen = new InSim.Decoder.PEN(packet);
							debug.Add(idpack,DPen,DPen.GetType(),debugmode);
							currInfoPlayer = listOfPlayers.getPlayerByPLID(DPen.PLID);
							if (currInfoPlayer != null)
							{
								if (DPen.NewPen == (int)InSim.PenaltyType.PENALTY_SG) {
									ActionOnStopGoPenalty(currInfoPlayer);
								}
								if (DPen.NewPen == (int)InSim.PenaltyType.PENALTY_DT) {
									ActionOnDriveThroughPenalty(currInfoPlayer);
								}
								if (DPen.NewPen == (int)InSim.PenaltyType.PENALTY_30) {
									ActionOn30SecondTimePenalty(currInfoPlayer);
								}
								if (DPen.NewPen == (int)InSim.PenaltyType.PENALTY_45) {
									ActionOn45SecondTimePenalty(currInfoPlayer);
								}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

						// ********************* BFN              X
						case "BFN":
							InSim.Decoder.BFN DecodBFN = new InSim.Decoder.BFN(packet);
							debug.Add(idpack,DecodBFN,DecodBFN.GetType(),debugmode);
							currInfoPlayer = listOfPlayers.getPlayerByUCID(DecodBFN.UCID);
							if (currInfoPlayer != null)
							{
								// Buttons are toggled only for connections that are currently in
								// the race.
								if (currInfoPlayer.PLID != -1) {
									currInfoPlayer.showButton = !currInfoPlayer.showButton;
									UpButton(currInfoPlayer);
								}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;
						
						// ********************* BTC              X
						case "BTC":
							InSim.Decoder.BTC DecodBTC = new InSim.Decoder.BTC(packet);
							debug.Add(idpack,DecodBTC,DecodBTC.GetType(),debugmode);
							currInfoPlayer = listOfPlayers.getPlayerByUCID(DecodBTC.UCID);
							if (currInfoPlayer != null)
							{
								if (DecodBTC.ClickID == (int)btnID.BUT_SESS)
								{
									currInfoPlayer.viewSPBSplit = 'S';
								}
								
								if (DecodBTC.ClickID == (int)btnID.BUT_PB)
								{
									currInfoPlayer.viewSPBSplit = 'P';
								}
								
                                if (DecodBTC.ClickID == (int)btnID.BUT_WR)
								{
									currInfoPlayer.viewSPBSplit = 'W';
								}
								
								if (DecodBTC.ClickID == (int)btnID.BUT_SHOW)
								{
									currInfoPlayer.showSplitPB = true;
								}
								
								if (DecodBTC.ClickID == (int)btnID.BUT_HIDE)
								{
									currInfoPlayer.showSplitPB = false;
								}
								if (DecodBTC.ClickID == (int)btnID.BUT_KMH)
								{
									currInfoPlayer.unitSpeedKmh = true;
								}
								if (DecodBTC.ClickID == (int)btnID.BUT_MPH)
								{
									currInfoPlayer.unitSpeedKmh = false;
								}
								
								// Any click stores the preferences and redraws the panel, even for
								// clicks that match none of the IDs.
								miscUserInfo.update(currInfoPlayer);
								delayedSaveMiscDb = true;
								UpButton(currInfoPlayer);
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;
						
						// ********************* TOC              X
						case "TOC" :
							InSim.Decoder.TOC DTOC = new InSim.Decoder.TOC(packet);
							debug.Add(idpack,DTOC,DTOC.GetType(),debugmode);

							currInfoPlayer = listOfPlayers.getPlayerByPLID(DTOC.PLID);
							if (currInfoPlayer != null)
							{
								// A driver change moves the PLID to the new connection, then
								// copies the handicaps and car from the old driver's record. The
								// new driver's stored stats are loaded for that car.
								listOfPlayers.removeIndexPLID(DTOC.PLID);
								listOfPlayers.majIndexPLID(DTOC.NewUCID,DTOC.PLID);
								infoPlayer currInfoPlayerTOC = listOfPlayers.getPlayerByPLID(DTOC.PLID);

								currInfoPlayerTOC.H_Mass = currInfoPlayer.H_Mass;
								currInfoPlayerTOC.H_TRes = currInfoPlayer.H_TRes;
								currInfoPlayerTOC.CName = currInfoPlayer.CName;
								LFS.PlayerStats lfsps = lfsDb.retreiveRow(currInfoPlayerTOC.userName,currInfoPlayerTOC.CName,currentTrackName);
								currInfoPlayerTOC.updateSaved(lfsps);
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

						// ********************* PIT              X
						case "PIT" :
							InSim.Decoder.PIT DPIT = new InSim.Decoder.PIT(packet);
							debug.Add(idpack,DPIT,DPIT.GetType(),debugmode);
							currInfoPlayer = listOfPlayers.getPlayerByPLID(DPIT.PLID);
							if (currInfoPlayer != null)
							{
								if(BeginPitPrivMess != "")
								{
									// Both templates are sent privately and split on ':'; {Work}
									// is replaced before splitting.
									msgCpt1 = BeginPitPrivMess.Replace("{Work}",DPIT.sWork);
									MyActionScript(currInfoPlayer,msgCpt1,':',true);
								}
								
								if(OnBeginPit != "")
								{
									msgCpt1 = OnBeginPit.Replace("{Work}",DPIT.sWork);
									MyActionScript(currInfoPlayer,msgCpt1,':',true);
								}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

						// ********************* PSF              X
						case "PSF" :
							InSim.Decoder.PSF DPSF = new InSim.Decoder.PSF(packet);
							debug.Add(idpack,DPSF,DPSF.GetType(),debugmode);
							currInfoPlayer = listOfPlayers.getPlayerByPLID(DPSF.PLID);

							if (currInfoPlayer != null)
							{
								// Pit stop time adds to the running total used by {TotalPitTime}.
								currInfoPlayer.totalPitTime += DPSF.STime;

								if(EndPitPrivMess != "")
								{
									msgCpt1 = EndPitPrivMess.Replace("{PitTime}",EscapeActionSeparators(timeConv.LongToHMS(DPSF.STime)));
									MyActionScript(currInfoPlayer,msgCpt1,':',true);
								}
								
								if(OnEndPit != "")
								{
									msgCpt1 = OnEndPit.Replace("{PitTime}",EscapeActionSeparators(timeConv.LongToHMS(DPSF.STime)));
									MyActionScript(currInfoPlayer,msgCpt1,':',true);
								}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;
							
					  // ********************* NLP                         X
						case "NLP":
							debug.Add(idpack,"",debugmode);
							break;

						// ********************* VTC              X
						case "VTC" :
							debug.Add(idpack,"",debugmode);
							break;

						// ********************* VTN              X
						case "VTN" :
							// vote allowed
							InSim.Decoder.VTN DVTN = new InSim.Decoder.VTN(packet);
							debug.Add(idpack,DVTN,DVTN.GetType(),debugmode);
							
							currInfoPlayer = listOfPlayers.getPlayerByUCID(DVTN.UCID);
							if (currInfoPlayer != null)
							{
								// Votes by admins are never touched, and nothing is checked while
								// the connection total minus one is 1 or less.
								if (currInfoPlayer.admin) break;

								// No vote handling while too few players are connected
								if ((totalPlayers - 1) <= 1) break;
								
								if ((voteMinimumPlayers != -1 && InRace) ||
								    (voteMinimumPlayers != -1 && InQualify))
								{
									// The minimum applies only during a race or qualifying. With
									// voteMinimumPlayers at 4 and a total of 4, 3 < 4 and the vote
									// is cancelled.
									if((totalPlayers - 1) < voteMinimumPlayers)
									{
										// Cancel the vote and notify the voter
										try {
											byte[] Packet = InSim.Encoder.IS_TINY((int)InSim.TypePack.ISP_TINY,0,5);
											insimConnection.Send(Packet,Packet.Length);
											
											MyActionScript(currInfoPlayer, noVoteMinRacersActionLines,'|',true);
										} catch {}
										break;
									}
								}
								
								bool allowed = true;
								
								switch(DVTN.action)
								{
									case (int)InSim.VoteAction.VOTE_END:
										allowed = voteEndRaceAllowed; break;
									case (int)InSim.VoteAction.VOTE_RESTART:
										allowed = voteRestartAllowed; break;
									case (int)InSim.VoteAction.VOTE_QUALIFY:
										allowed = voteQualifyAllowed; break;
									default:
										break;
								}
								
								if(debugmode)
								{Console.WriteLine(string.Format("TINY_VTN Vote Allowed: {0} In Race: {1} In Qualify: {2}",allowed,InRace,InQualify));}
								
								// A disallowed vote type is cancelled only while InRace; during
								// qualifying it is let through.
								if(!allowed)
								{
									if(InRace)
									{
										byte[] Packet = InSim.Encoder.IS_TINY((int)InSim.TypePack.ISP_TINY,0,5);
									insimConnection.Send(Packet,Packet.Length);
									
										MyActionScript(currInfoPlayer, noVoteInRaceActionLines,'|',true);
									} 
								}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

						// ********************* VTA              X
						case "VTA" :
							debug.Add(idpack,"",debugmode);
							break;
							
						// ********************* III              X
						case "III" :
							debug.Add(idpack,"",debugmode);
							break;

					  // ********************* PLA                         X
						case "PLA":
							InSim.Decoder.PLA DPLA = new InSim.Decoder.PLA(packet);
							debug.Add(idpack,DPLA,DPLA.GetType(),debugmode);
							
							currInfoPlayer = listOfPlayers.getPlayerByPLID(DPLA.PLID);
							if (currInfoPlayer != null)
							{
								if (debugmode) {Console.WriteLine(string.Format("PLA Check License: {0} PITLANE_State: {1}",currInfoPlayer.nickName,DPLA.state));}
								if(CheckLicense)
								{
									// License checks run only for state 1 and skip admins, but the
									// score button is shown to everyone.
									if(DPLA.state == 1)
									{
										if (!currInfoPlayer.admin)
										{
											LicenseActions(currInfoPlayer);
										}
										UpdtProChallengeButton(currInfoPlayer);
									}
								}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

						// ********************* FLG              X
						case "FLG" :
							InSim.Decoder.FLG DFLG = new InSim.Decoder.FLG(packet);
							debug.Add(idpack,DFLG,DFLG.GetType(),debugmode);
							currInfoPlayer = listOfPlayers.getPlayerByPLID(DFLG.PLID);
							if (currInfoPlayer != null)
							{
								// Only flag value 2 being raised is counted in YellowFlagsCount.
								if (DFLG.OffOn == 1)
								{
									if (DFLG.Flag == 2)
									{
										currInfoPlayer.YellowFlagsCount +=1;
									}
								}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

						// ********************* PFL              X
						case "PFL" :
							debug.Add(idpack,"",debugmode);
							break;

						// ********************* CCH              X
						case "CCH" :
							InSim.Decoder.CCH DCCH = new InSim.Decoder.CCH(packet);
							debug.Add(idpack,DCCH,DCCH.GetType(),debugmode);
							currInfoPlayer = listOfPlayers.getPlayerByPLID(DCCH.PLID);
							if (currInfoPlayer != null)
							{
								// Admins get no view actions; the other view actions go privately.
								if (currInfoPlayer.admin) break;
								
								if (currInfoPlayer != null)
								{
									ViewAction(currInfoPlayer, DCCH.Camera);
								}
							}
							else
							{
								debug.Add(idpack,"Warning, player not found",true);
							}
							break;

					  ///////////////// Other packet
						default:
							debug.Add(idpack,"Unknown packet received",debugmode);
							break;
					}
					#endregion
				}
			}
		}

		private bool MatchLicensedUser(string fPath,string uName)
		{
			if(debugmode)
			{Console.WriteLine(string.Format("** Enter Match Licensed Handler Username:{0} FilePath:{1}",uName,fPath));}
			
			// Each line is one username, compared trimmed and case-insensitively; an empty path or
			// name, or an unreadable file, gives false.
			if(fPath != "" && uName != "")
			{
				try {
					using (StreamReader fr = new StreamReader(fPath))
					{
						string freadline;
						while ((freadline=fr.ReadLine()) != null)
						{                                           
							if(uName.Trim().ToLower() == freadline.Trim().ToLower())
							{
								if(debugmode)
								{Console.WriteLine("* Match Licensed User Name!");}
								return true;
							}
						}
					}
				}
				catch {
					return false;
				}
			}
			
			return false;
		}

		private void MyActionScript(infoPlayer currInfoPlayer, string actionlines, char spltChar, bool multi)
		{
			try {
				// Placeholders are replaced across the whole string before splitting on spltChar.
				// Inserted player text and time strings are escaped, so any ':' or '|' they hold
				// does not split the line. For example, with ':' splitting, "Hi {Nickname}:PB
				// {BestLapTime}" for the nickname "A:B" sends "Hi A:B" and the PB line as two
				// messages.
				if (actionlines != "")
				{
					long refLTime = trackInfo.getRefLapTime(currentTrackName,currInfoPlayer.CName);

					string workedLine = actionlines;
					workedLine = workedLine.Replace("{Username}",EscapeActionSeparators(currInfoPlayer.userName));
					workedLine = workedLine.Replace("{Nickname}",EscapeActionSeparators(currInfoPlayer.nickName));
					workedLine = workedLine.Replace("{Car}",currInfoPlayer.CName);
					workedLine = workedLine.Replace("{Laps}",currInfoPlayer.laps.ToString());
					workedLine = workedLine.Replace("{RaceLaps}",raceLaps.ToString());
					workedLine = workedLine.Replace("{SessLaps}",currInfoPlayer.sessLaps.ToString());
					workedLine = workedLine.Replace("{TotalPitTime}",EscapeActionSeparators(timeConv.LongToHMS(currInfoPlayer.totalPitTime)));
					
					workedLine = workedLine.Replace("{UnitSpeed}",getUnitSpeed(currInfoPlayer.unitSpeedKmh));
					
					workedLine = workedLine.Replace("{BestLapTime}",EscapeActionSeparators(timeConv.LongToHMS(currInfoPlayer.PBLTime)));
					

					workedLine = workedLine.Replace("{voteMinimumPlayers}",voteMinimumPlayers.ToString());
					workedLine = workedLine.Replace("{RefLapTime}",EscapeActionSeparators(timeConv.LongToHMS(refLTime)));
					
					workedLine = workedLine.Replace("{CurSplit}",EscapeActionSeparators(timeConv.LongToHMS(currInfoPlayer.currSplit)));

					workedLine = workedLine.Replace("{BestSplit}",EscapeActionSeparators(timeConv.LongToHMS(currInfoPlayer.bestSplit)));
					workedLine = workedLine.Replace("{DiffSplit}",EscapeActionSeparators(timeConv.LongToHMS(currInfoPlayer.diffSplit)));	
					
					workedLine = workedLine.Replace("{BestSpeed}",string.Format("{0:n}",getSpeed(currInfoPlayer.unitSpeedKmh,currInfoPlayer.bestSpeed)));
					workedLine = workedLine.Replace("{Tpb}",EscapeActionSeparators(timeConv.LongToHMS(currInfoPlayer.TPb)));
					
					if(currInfoPlayer.viewSPBSplit == 'P')
					{
						workedLine = workedLine.Replace("{typ}","PB");
					}
					
					if(currInfoPlayer.viewSPBSplit == 'S')
					{
						workedLine = workedLine.Replace("{typ}","Sess");
					}
					
					if(currInfoPlayer.viewSPBSplit == 'W')
					{
						// The WR label keeps its trailing space.
						workedLine = workedLine.Replace("{typ}","WR ");
					}
					
					// {Posabs} reads the player's table position on every call; an unranked player
					// shows "0/0".
					posQualUser pq1 = getPosQual(currInfoPlayer);
					workedLine = workedLine.Replace("{Posabs}",pq1.posUser + "/" + pq1.totalUser);
					
					// The timer is restarted once per template, no matter how many of the pieces
					// contain "/rcm_".
					if(workedLine.IndexOf("/rcm_") != -1)
						RestartTimer();

					string[] autolines = workedLine.Split(spltChar);
						
					try {
	                    foreach(string alineC in autolines)
						{
							string newline = GlobalOptionsReplace(alineC);
							// With multi, each piece is sent privately and may be run as a local
							// command or passed to the host; otherwise it is sent publicly.
							if(multi) {
								SendMsgToConnection(currInfoPlayer.UCID,newline);
							} else {
								SendMsg(newline);
							}
						}
					} catch {}
				}
			} catch (Exception er) {
				Console.WriteLine(er.ToString());
			}
		}

		private void Reload_DB(object sender, System.Timers.ElapsedEventArgs e)
		{
			ReloadDBs();
		}

		private void ReloadDBs()
		{
			// Reloads only when lfsDb reports that the sync file needs it. A successful reload
			// schedules a delayed save and records the file's write time for the next comparison.
			if(syncDBFilePath != "" && lfsDb.updtPBNeeded(syncDBFilePath)) {
				try {
					if (!lfsDb.ReLoad(syncDBFilePath, FtpServer, FtpLogin, FtpPasswd, FtpRemotePath))
					{
						Console.WriteLine("Warning:Error loading {0} or file does not exist yet!",syncDBFilePath);
					}
					else
					{
						delayedSaveDb = true;
						if(debugmode)
						{
							Console.WriteLine("PB_DB has been reloaded succesfully!");
						}

						// Keep track of lastwriteTime sync file
						lfsDb.oldLastWritedDataTime = File.GetLastWriteTime(syncDBFilePath).ToString();
					}
				}
				catch {
					Console.WriteLine("Warning:Error loading {0} or file does not exist yet or Busy!",syncDBFilePath);
				}
			}
		}

		private void RestartTimer()
		{
			// Stopping before starting restarts the countdown, so only the last of several quick
			// "/rcm_" actions sends "/rcc_all". With MessageTime at 10000, actions at 0 s and 4 s
			// send it at 14 s.
			timer.Stop();
			timer.Interval = MessageTime;
			timer.Start();
		}

		private void ScheduleTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			try {
				// Runs on the timer thread under the Tasks lock. After a one-shot task is removed,
				// the index steps back so the task that slid into its place is not skipped.
				lock(Tasks)
				for (int x=0;x<Tasks.Count;x++)
				{
					Task task = (Task)Tasks[x];
					if (task.IsToExecuteNow())
					{ // Scheduled actions run as the UCID=0 (host) connection.
						MyActionScript(listOfPlayers.getPlayerByUCID(0),GlobalOptionsReplace(task.Command),'|',false);
						if (task.IsOnceToExecuteOnly)
						{Tasks.RemoveAt(x--);}
					}
				}
			} catch (Exception ex) {
				Console.WriteLine(ex.ToString());
			}
		}

		private void SendMsg(byte[] msg)
		{
			byte[] Packet = InSim.Encoder.MST(msg);
			insimConnection.Send(Packet,Packet.Length);
		}

		private void SendMsg(string msg)
		{
			// Empty strings are never sent.
			if (msg.Length > 0)
			{
			    if(debugmode)
			    {Console.WriteLine(string.Format("~SndMsg msg: {0} ",msg));}
				byte[] Packet = InSim.Encoder.MST(msg);
				insimConnection.Send(Packet,Packet.Length);
			}
		}

		private void SendMsgToConnection(int UCID, byte[] msg)
		{
			byte[] Packet = InSim.Encoder.MTC(UCID,0,msg);
			insimConnection.Send(Packet,Packet.Length);
		}

		private void SendMsgToConnection(int UCID, string msg)
		{
			if (msg.Length > 0)
			{
				// Local slash commands are consumed first. Any other text starting with "/" goes
				// to the host as a command instead of a private message, so private templates can
				// still issue host commands.
				bool isCmdBuddy = executeCmdBuddy(UCID,msg);
				if(!isCmdBuddy)
				{
					if (msg.StartsWith("/"))
					{ SendMsg(msg); return; }	// Force message is admin command
					
					if(debugmode)
					{Console.WriteLine(string.Format("~SndMsgConnect UCID: {0} Msg: {1} ",UCID,msg));}
					byte[] Packet = InSim.Encoder.MTC(UCID,0,msg);
					insimConnection.Send(Packet,Packet.Length);
				}
			}
		}
		
		/// <summary>
		/// dynamic display of previous time
		/// </summary>
		/// <param name="UCID">connection id of the player</param>
		/// <param name="username">The name of the player</param>
		/// <param name="nickname">nickname of the player</param>
		/// <param name="cmd">commande !stats</param>
		/// <param name="flagqual">if the qualification</param>
		private void ShowStats(int UCID, string username, string nickname, string cmd, bool flagqual)
		{
			string statSearch = "";
			try {
				// The +7 skips "!stats" and the space after it. With no argument, the speaker's
				// own nickname, stripped of colour codes, is used.
				statSearch = cmd.Substring(cmd.IndexOf("!stats")+7);
			} catch (Exception) {}
			if (statSearch.Trim() == "") {
				statSearch = nickname.Replace("^0","").Replace("^1","").Replace("^2","").Replace("^3","").Replace("^4","").Replace("^5","").Replace("^6","").Replace("^7","").Replace("^8","");
			}
			try
			{
                foreach (string shCName in lfsDb.GetCars(currentTrackName))
                    {
						ArrayList foundusers = lfsDb.GetTable(currentTrackName,shCName);
						int usfoundpos = -1;
						int ixcpt = 0;
						int totlinesqual = foundusers.Count;

						// For each car on the current track, the first entry whose stripped
						// nickname contains the search text, case-sensitively, is reported.
						// "!stats Bo" matches "^7Bob".
						foreach (LFS.Db.DriverLapEntry entry in foundusers)
						{
							if (entry.playerStats.nickName.Replace("^0","").Replace("^1","").Replace("^2","").Replace("^3","").Replace("^4","").Replace("^5","").Replace("^6","").Replace("^7","").Replace("^8","").IndexOf(statSearch) != -1)
						    {
						        usfoundpos = ixcpt;
						        break;
						    }
							ixcpt+=1;
						}
						
						if (usfoundpos != -1)
						{
							StringBuilder log1 = new StringBuilder();
							string searchNickname = (foundusers[usfoundpos] as LFS.Db.DriverLapEntry).playerStats.nickName;
						
				            log1.Append(searchNickname);
							SendMsgToConnection(UCID,string.Format("{3}/{4}. {0}^8 {1} {2}",log1,timeConv.LongToHMS((foundusers[usfoundpos] as LFS.Db.DriverLapEntry).playerStats.personalBestLapTime),shCName,usfoundpos+1,totlinesqual));
							
                            StringBuilder log2 = new StringBuilder();
                            for(int xx=0;xx<(int)paramBuddy.maxSplit;xx++)
                            {
                            	long Gsplit = (foundusers[usfoundpos] as LFS.Db.DriverLapEntry).playerStats.splitTime[xx];
                                if (Gsplit != 0)
                                {
                                    log2.Append(" ");
                                    log2.Append(timeConv.LongToHMS(Gsplit));
                                }
                            }
                            SendMsgToConnection(UCID, log2.ToString());
						}
					}
			}
			catch (Exception)
			{}
		}
		

		private bool SplitNotify(infoPlayer currInfoPlayer, InSim.Decoder.SPX splitdec)
		{
			string actionS = "";
			string actionSPB = "";
			
			try {
				// Split numbers start at 1, so split 1 uses index 0 of the template arrays.
				int splitCounter = splitdec.Split-1;
	
				switch(currInfoPlayer.viewSPBSplit)
				{
					case 'P':
						if (currInfoPlayer.newPBBestSplit)
						{
							actionSPB = PrivMessSpbLow[splitCounter];
						}
						else
						{
							actionSPB = PrivMessSpbUp[splitCounter];
						}
						break;
					
					case 'S':
						if (currInfoPlayer.newSessBestSplit)
						{
							actionSPB = PrivMessSpbLow[splitCounter];
						}
						else
						{
							actionSPB = PrivMessSpbUp[splitCounter];
						}
						break;

					case 'W':
						if (currInfoPlayer.newWRBestSplit)
						{
							actionSPB = PrivMessSpbLow[splitCounter];
						}
						else
						{
							actionSPB = PrivMessSpbUp[splitCounter];
						}
						break;
					
					default:
						break;
				}
			}
			catch {
				Console.WriteLine("Error on take SpbAction");
			}
				
			// Show Split Action
			actionS = trackInfo.getSplitAction(currentTrackName, currInfoPlayer.CName, splitdec.Split, splitdec.STime);
			if (actionS != "")
			{
				actionS = actionS.Replace("{SplitTime}",timeConv.LongToHMS(splitdec.STime));
				MyActionScript(currInfoPlayer,actionS,'|',false);
			}

			// Show Split
			try {
				if(ShowSplitPB && currInfoPlayer.showSplitPB && actionSPB != "")
				{
					MyActionScript(currInfoPlayer,actionSPB,':',true);
				}
			} catch {
				Console.WriteLine("Error on SpbAction");
			}
			return true;
		}

	 	private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			SendMsg("/rcc_all");
		}
		
		private void Top(int UCID, int PLID, string username, string nickname, string cmd, bool flagqual, string carN, int sx)
		{
			string scarglob;
			string lrepTrack = currentTrackName;
			string lrepFilter = "";
			if (carN == "") {
				scarglob = DefaultTopCar;
			} else {
				scarglob = carN;
			}
				
			int postotuserglobal = 1;
			string[] packettop = cmd.Split(' ');
			// Arguments are parsed in order: "filter" takes the next word, a car code is tried
			// before a track code, and anything else that parses as an integer sets the start row.
			// For example, "!top 10 FXR AS3R" shows FXR on AS3R from row 10.
			for (int x = 1; x <= packettop.GetUpperBound(0); x++) {
				if (packettop[x].Trim() != "") {
					if (packettop[x] == "filter") {
						x +=1;
						try	{lrepFilter = packettop[x];}
						catch	{lrepFilter = "";}
					} else {
						bool isfound = false;
						foreach (string shCName in shortCarNames)
						{
							if (packettop[x].IndexOf(shCName) != -1)
							{   
								scarglob = shCName;
								isfound = true;
								break;
							}
						}
						
						if (!isfound)
						{
							foreach (string shCTName in shortTrackNames)
							{
								if (packettop[x].IndexOf(shCTName) != -1 && packettop[x].IndexOf(shCTName+"R") == -1)
								{   
									lrepTrack = shCTName;
									isfound = true;
									break;
								}
							}
							
							if (!isfound) {
								try {
									postotuserglobal = int.Parse(packettop[x]);
								} catch (Exception) {}
							}
						}
					}
				}
			}
			
			if(debugmode)
			{Console.WriteLine(string.Format("Track: {0} Car: {1} Filter: {2}",lrepTrack,scarglob,lrepFilter));}
			
			{
				ArrayList table = lfsDb.GetTable(lrepTrack,scarglob,lrepFilter,false);

				SendMsgToConnection(UCID,"^7"+scarglob + " ^5/^7 " + lrepTrack);
				if(sx == 0) { sx = 14; }
					// The rows shown run from the start row to start plus sx, inclusive, clipped
					// to the table; with the default of 14, starting at 10 shows rows 10 to 24. A
					// start of 0 or less shows no rows.
					for (int x=postotuserglobal-1;x>=0 && x<Math.Min(table.Count,postotuserglobal+sx);x+=1)
					{
						StringBuilder log1 = new StringBuilder();
						string typUser = (table[x] as LFS.Db.DriverLapEntry).userName;
						string nickUser = (table[x] as LFS.Db.DriverLapEntry).playerStats.nickName;
					
						log1.Append(nickUser);
						StringBuilder log1b = new StringBuilder();
						if(username.ToLower() == typUser.ToLower())
						{
							
							string groupname = "";
							// group letter of the entry
							if((table[x] as LFS.Db.DriverLapEntry).group != -1)
							{
								// The group number becomes a letter: 0 gives 'A' and 1 gives 'B';
								// -1 means no group and shows nothing.
								groupname =((char)((table[x] as LFS.Db.DriverLapEntry).group+65)).ToString();
							}
							
							log1b.AppendFormat("^3{0:00}. {3}^8 {1} {2}^8",
								x+1,
								timeConv.LongToHMS((table[x] as LFS.Db.DriverLapEntry).playerStats.personalBestLapTime),
								log1,
								groupname
							);
						}
						else
						{
							string groupname = "";
							// group letter of the entry
							if((table[x] as LFS.Db.DriverLapEntry).group != -1)
							{
								groupname =((char)((table[x] as LFS.Db.DriverLapEntry).group+65)).ToString();
							}
							
							
							log1b.AppendFormat("^7{0:00}. {3}^8 {1} {2}^8",
								x+1,
								timeConv.LongToHMS((table[x] as LFS.Db.DriverLapEntry).playerStats.personalBestLapTime),
								log1,
								groupname
							);
						}
						
                        for(int xx=0;xx<(int)paramBuddy.maxSplit;xx++)
                        {
                        	long Gsplit = (table[x] as LFS.Db.DriverLapEntry).playerStats.splitTime[xx];
                            if (Gsplit != 0)
                            {
                                log1b.Append(" ");
                                log1b.Append(timeConv.LongToHMS(Gsplit));
                            }
                        }
                        
                        // The requester's own row is drawn in ^3 with an arrow so it stands out.
                        if(username.ToLower() == typUser.ToLower())
                        {
                        	log1b.Append("^3 <--------------");
                        }
                        
						SendMsgToConnection(UCID,log1b.ToString());
					}
			}
		}

		private void UpButton(infoPlayer currInfoPlayer)
		{
			// Draws the panel only when the player has it switched on. The selected flag of each
			// button shows the current mode, show/hide choice and speed unit.
			if (currInfoPlayer.showButton)
			{
				bool splitSpb = false;
				bool splitSess = false;
				bool splitWR = false;

                switch (currInfoPlayer.viewSPBSplit)
                {
                    case 'P': splitSpb = true; break;
					case 'S': splitSess = true; break;
					case 'W': splitWR = true; break;
				}

				AddButton(60, 30, 30, 5, currInfoPlayer.UCID, btnID.LIBEL_SPB, "", "Sector time relative to: ", false, false);
				AddButton(90, 30, 20, 5, currInfoPlayer.UCID, btnID.BUT_SESS, "", "Session", true, splitSess);
				AddButton(110, 30, 20, 5, currInfoPlayer.UCID, btnID.BUT_PB, "", "Server", true, splitSpb);
				if(wrLoaded)
				{
					AddButton(130, 30, 20, 5, currInfoPlayer.UCID, btnID.BUT_WR, "", "World Record", true, splitWR);
				}
				AddButton(60, 35, 30, 5, currInfoPlayer.UCID, btnID.LIBEL_SHOW_SPB, "", "Show splitting info: ", false, false);
				AddButton(90, 35, 20, 5, currInfoPlayer.UCID, btnID.BUT_SHOW, "", "Show", true, currInfoPlayer.showSplitPB);
				AddButton(110, 35, 20, 5, currInfoPlayer.UCID, btnID.BUT_HIDE, "", "Hide", true, !currInfoPlayer.showSplitPB);
				AddButton(60, 40, 30, 5, currInfoPlayer.UCID, btnID.LIBEL_SPEED_UNIT, "", "Speed Unit: ", false, false);
				AddButton(90, 40, 20, 5, currInfoPlayer.UCID, btnID.BUT_KMH, "", "Km/h", true, currInfoPlayer.unitSpeedKmh);
				AddButton(110, 40, 20, 5, currInfoPlayer.UCID, btnID.BUT_MPH, "", "Mph", true, !currInfoPlayer.unitSpeedKmh);
			}
		}
		
		private void UpdtProChallengeButton(infoPlayer currInfoPlayer)
		{
			if(CheckLicense && ShowLicenseScore)
			{
				AddButton(58, 0, 40, 10, currInfoPlayer.UCID, btnID.BUT_CUP2, "", "", false, false);

				// The score is zero-padded to three digits, so 7 shows as "007".
				string pcL = string.Format("{0:000}",currInfoPlayer.winLicenseCount);
				
				AddButton(60, 2, 30, 5, currInfoPlayer.UCID, btnID.BUT_CUP1, "", LicenseScoreCaption, false, false);
				AddButton(90, 2, 5, 5, currInfoPlayer.UCID, btnID.BUT_CUP, "", pcL, false, false);
			}
		}
		
		/// <summary>
		/// Version
		/// </summary>
		/// <param name="UCID"></param>
		private void Ver(int UCID)
		{
			try {
				// The second comma-separated field of the assembly's display name is its Version
				// part.
				string[] ver = Assembly.GetExecutingAssembly().ToString().Split(',');
				SendMsgToConnection(UCID,"LFSBuddy By J. Doe " + ver[1].Trim());
			} catch (Exception) {}
		}

		private void ViewAction(infoPlayer currInfoPlayer, int camview)
		{
			// Camera numbers 0 to 5 match the values ChangeView sends; any other number runs
			// nothing.
			if(camview == 0)
			{
				MyActionScript(currInfoPlayer, ViewFollowActionLines, '|',true);
			}
			if(camview == 1)
			{
				MyActionScript(currInfoPlayer, ViewHeliActionLines, '|',true);
			}
			if(camview == 2)
			{
				MyActionScript(currInfoPlayer, ViewCamActionLines, '|',true);
			}
			if(camview == 3)
			{
				MyActionScript(currInfoPlayer, ViewDriverActionLines, '|',true);
			}
			if(camview == 4)
			{
				MyActionScript(currInfoPlayer, ViewCustomActionLines, '|',true);
			}
			if(camview == 5)
			{
				MyActionScript(currInfoPlayer, ViewOtherActionLines, '|',true);
			}
		}
		
		private void VoteSwitch(string cmd)
		{
			string scmd = cmd.ToLower();
			// Make OPPOSITE Vote Allowed Switch
			if(scmd.IndexOf(" on") != -1)
				voteMinimumPlayers = -1;
			else
				voteMinimumPlayers = 1000;

			if(debugmode)
				Console.WriteLine(string.Format("VoteSwitch is {0} MinPlayers: {1} Cmd: {2}",((voteMinimumPlayers == -1)?"Allowed":"Not Allowed"),voteMinimumPlayers,scmd));
		}
	}
}
