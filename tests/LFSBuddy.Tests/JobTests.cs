using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace LFSBuddy.Tests
{
    /// <summary>One test a job of the program, driven through the stand-in host.</summary>
    public class JobTests
    {
        const string Alice = "ncn 1 alice Alice", AliceXrt = "npl 1 1 XRT";

        [Fact]
        public void ConnectsOverTcpAsksForStateAndAnswersKeepAlive()
        {
            using Run r = new Run().Start();
            // With the cursor back at 0, the checks cover the handshake from its first line. No
            // world-record key is set, so loading reports Not Loaded; then state, connections and
            // players are asked for, and the host connection UCID 0 is welcomed.
            r.Cursor = 0;
            foreach (string line in new[] { "Loading WR...Not Loaded", "ISI LFSBuddy 32", "LFS:S2 Version:0.5Z InSim Version:4",
                "SMALL 7 100", "TINY SST", "TINY NCN", "TINY NPL", "MTC 0 ^7Welcome Host" })
                r.Expect(line);
            r.Send("tiny 0").Expect("TINY NONE");
        }

        [Fact]
        public void WorksOverUdp()
        {
            using Run r = new Run("TCPmode=false").Start();
            r.Send("ncn 1 alice Alice", "mso 1 !lss").Expect("MTC 1 ^7Welcome Alice");
            r.Expect("MTC 1 License System is OFF");
            r.None("unknown port");
        }

        [Fact]
        public void WelcomesByAccessLevel()
        {
            using Run r = new Run("ConnectMsg=Hi {Nickname}", "ConnectVipMsg=VIP {Nickname}", "ConnectModoMsg=Mod {Nickname}",
                "ConnectAdminMsg=Admin {Nickname}|Car {Car}");
            // Vic and Mo get their level from useraccess.txt alone, but Boss, listed as ADMIN,
            // still gets the plain greeting. Only Root, also connected with the host's admin flag,
            // gets the admin message, split at '|' into two, where {Car} reads XRT though Root has
            // no car.
            r.Write("useraccess.txt", "vic|VIP", "mo|MODERATOR", "boss|ADMIN", "root|ADMIN");
            r.Start().Send("ncn 2 bob Bob", "ncn 3 vic Vic", "ncn 4 mo Mo", "ncn 5 boss Boss", "ncn 6 root Root admin");
            foreach (string line in new[] { "MTC 2 Hi Bob", "MTC 3 VIP Vic", "MTC 4 Mod Mo", "MTC 5 Hi Boss", "MTC 6 Admin Root", "MTC 6 Car XRT" })
                r.Expect(line);
        }

        [Fact]
        public void KeepsConnectionsAndPlayers()
        {
            using Run r = new Run("PBAction=/msg PB {Nickname} {Car} {LapTime}", "EnterPitAction=/msg Pit {Nickname}", "LeaveRaceAction=/msg Left {Nickname}");
            r.Start().Send(Alice, "ncn 2 bob Bob", AliceXrt, "cpr 1 Ally", "lap 1 1:40.00").Expect("MST /msg PB Ally XRT 1:40.00");
            // toc hands PLID 1 to UCID 2, so a 1:45.00 lap, though slower than Ally's 1:40.00, is
            // still Bob's personal best.
            r.Send("toc 1 2", "lap 1 1:45.00").Expect("MST /msg PB Bob XRT 1:45.00");
            r.Send("plp 1").Expect("MST /msg Pit Bob");
            r.Send("pll 1").Expect("BFN 1 2");
            r.Expect("MST /msg Left Bob");
            r.Send("sta KY1", "npl 1 3 XRT", "lap 3 2:00.00").Expect("MST /msg PB Ally XRT 2:00.00");
            // Back on BL1, 1:42.00 doesn't beat Ally's 1:40.00 but 1:39.00 does; after cnl 2,
            // Bob's !lss must get no answer.
            r.Send("sta BL1", "lap 3 1:42.00", "cnl 2", "mso 2 !lss", "lap 3 1:39.00").Expect("MST /msg PB Ally XRT 1:39.00");
            r.Cursor = 0;
            r.None("PB Ally XRT 1:42.00", 0);
            r.None("License System", 0);
        }

        [Fact]
        public void SavesLapsAndPersonalBests()
        {
            using Run r = new Run("LapTimeAction=Lap {LapTime}", "PBAction=/msg PB {LapTime} {BestLapTime}");
            r.Write("trackinfo.txt", "BL1|XRT|1:30.00|2:00.00");
            r.Start().Send(Alice, AliceXrt, "lap 1 1:50.00").Expect("MTC 1 Lap 1:50.00");
            r.Expect("MST /msg PB 1:50.00 1:50.00");
            r.Send("lap 1 1:55.00", "lap 1 1:45.00").Expect("MST /msg PB 1:45.00");
            // 2:10.00 is over the 2:00.00 maximum, so neither the lap action nor a PB follows;
            // 1:55.00 was no PB against 1:50.00 either.
            r.Send("lap 1 2:10.00", "tiny 0").Expect("TINY NONE");
            r.Cursor = 0;
            r.None("PB 1:55.00", 0);
            r.None("PB 2:10.00", 0);
            r.None("Lap 2:10.00", 0);
            // PB.dat keeps the best lap, 1:45.00 as 105000 ms, after track, car, user name and
            // nickname, followed by three split fields and an empty last field.
            Assert.Equal("BL1|XRT|alice|Alice|105000|0|0|0|", r.Read("PB.dat").Trim());
        }

        [Fact]
        public void SendsSplitMessagesByView()
        {
            using Run r = new Run("Split1Action=/msg S1 {SplitTime}", "Split3Action=/msg S3 {SplitTime}", "PrivMessSpb1Low=Low {typ} {CurSplit}",
                "PrivMessSpb1Up=Up {typ} {DiffSplit}", "PrivMessSpb3Low=Low3 {typ}", "PrivMessSpbLastLow=LastLow {LapTime}", "PrivMessSpbLastUp=LastUp {LapTime}");
            // In the default PB view the first 0:30.00 split counts as lower, and 0:31.00 is then
            // 0:01.00 above it.
            r.Start().Send(Alice, AliceXrt, "spx 1 1 0:30.00").Expect("MST /msg S1 0:30.00");
            r.Expect("MTC 1 Low PB 0:30.00");
            r.Send("spx 1 1 0:31.00").Expect("MTC 1 Up PB 0:01.00");
            // Button 2 picks session times, where 0:30.50 is 0:00.50 above the 0:30.00 session
            // best. Button 4 picks world records, and button 3 the view whose last-lap messages
            // compare 1:41.00 with 1:40.00.
            r.Send("btc 1 2", "spx 1 1 0:30.50").Expect("MTC 1 Up Sess 0:00.50");
            r.Send("btc 1 4", "spx 1 3 1:10.00").Expect("MST /msg S3 1:10.00");
            r.Expect("MTC 1 Low3 WR");
            r.Send("btc 1 3", "lap 1 1:40.00").Expect("MTC 1 LastLow 1:40.00");
            r.Send("lap 1 1:41.00").Expect("MTC 1 LastUp 1:41.00");
        }

        [Fact]
        public void ShowsTablesAndStats()
        {
            using Run r = new Run();
            // Fields are track, car, user, nickname, lap ms, three split ms and a tag. Here 95000,
            // 30000, 60000 and 80000 print as 1:35.00, 0:30.00, 1:00.00 and 1:20.00, and tag A
            // prints after the rank.
            r.Write("PB.dat", "BL1|XRT|alice|Alice|95000|30000|60000|80000|A", "BL1|XRT|bob|Bob|90000|0|0|0|B", "BL1|XRT|carl|Carl|99000|0|0|0|A",
                "BL1|FZR|bob|Bob|85000|0|0|0|", "BL1|XRR|dan|Dan|88000|0|0|0|", "KY1|XRT|eve|Eve|70000|0|0|0|", "KY1R|XRT|fay|Fay|72000|0|0|0|");
            // The table is for the asker's car and track, fastest first, with Alice's own row in
            // ^3 and marked by an arrow; KY1R is kept apart from KY1.
            r.Start().Send("ncn 1 alice Alice admin", AliceXrt, "mso 1 !top").Expect("MTC 1 ^7XRT ^5/^7 BL1");
            r.Expect("MTC 1 ^701. B^8 1:30.00 Bob^8");
            r.Expect("MTC 1 ^302. A^8 1:35.00 Alice^8 0:30.00 1:00.00 1:20.00^3 <---");
            r.Expect("MTC 1 ^703. A^8 1:39.00 Carl^8");
            r.Send("mso 1 !top FZR").Expect("MTC 1 ^701. ^8 1:25.00 Bob");
            r.Send("mso 1 !top KY1").Expect("MTC 1 ^701. ^8 1:10.00 Eve");
            r.Send("mso 1 !top KY1R").Expect("MTC 1 ^701. ^8 1:12.00 Fay");
            r.Send("mso 1 !top 3").Expect("MTC 1 ^7XRT");
            Assert.StartsWith("MTC 1 ^703.", r.Expect("MTC 1 ^7"));
            r.Send("mso 1 !top filter A").Expect("MTC 1 ^301. A^8 1:35.00 Alice");
            r.Expect("MTC 1 ^702. A^8 1:39.00 Carl");
            r.Send("mso 1 !neartop").Expect("MTC 1 ^701. B");
            r.Send("mso 1 !topgtr").Expect("MTC 1 ^7FXR");
            r.Expect("MTC 1 ^7XRR");
            r.Expect("MTC 1 ^701. ^8 1:28.00 Dan");
            r.Expect("MTC 1 ^7FZR");
            // Bob is first of one on FZR and first of three on XRT. Alice's 0:29.00 split against
            // her stored 0:30.00 then shows as -0:01.00.
            r.Send("mso 1 !stats Bob").Expect("MTC 1 1/1. Bob^8 1:25.00 FZR");
            r.Expect("MTC 1 1/3. Bob^8 1:30.00 XRT");
            r.Send("spx 1 1 0:29.00", "mso 1 !spb").Expect("MTC 1 PB ^7SP1:^8-0:01.00");
            r.Send("mso 1 !cleanspb").Expect("MTC 1 Alice^8 SPB Cleaned");
        }

        [Fact]
        public void AnswersAdminCommandsToAdminsOnly()
        {
            using Run r = new Run("MiscCmds=!vmp|Min {voteMinimumPlayers}", "LicenseSystemUpAction=");
            r.Start().Send("ncn 1 root Root admin", "ncn 2 bob Bob", "mso 2 !ver").Expect("MTC 2 Bob you do not have admin rights");
            r.Send("mso 1 !ver").Expect("MTC 1 LFSBuddy By J. Doe Version=");
            // !vote off sets voteMinimumPlayers to 1000 and !vote on sets it to -1, read back
            // through the !vmp command defined in MiscCmds.
            r.Send("mso 1 !vote off", "mso 1 !vmp").Expect("MTC 1 Min 1000");
            r.Send("mso 1 !vote on", "mso 1 !vmp").Expect("MTC 1 Min -1");
            r.Send("mso 1 !licenseSystem on", "mso 1 !lss").Expect("MTC 1 License System is ON");
            r.Send("mso 1 !licenseSystem on").Expect("MTC 1 License System Already ON!");
            r.Send("mso 1 !defaultcar FZR").Expect("MTC 1 Default Car is FZR");
            r.Send("mso 1 !defaultcar ABC").Expect("MTC 1 Error: No car with that name.");
        }

        [Fact]
        public void ChangesAPlayersCamera()
        {
            using Run r = new Run();
            // The camera is set on Bob's car, PLID 5; heli goes out as 1, the number that cch
            // reports as HeliView in ActsOnCameraViews.
            r.Start().Send(Alice, "ncn 2 bob Bob", "npl 2 5 XRT", "mso 1 !carview bob heli").Expect("SCC 5 1");
        }

        [Fact]
        public void RunsAutoAndAliasActionsForAllowedUsers()
        {
            using Run r = new Run("AliasAction=!hi@bob,carl|/msg hi {*}|!yo@carl&names.txt|/msg yo", "AutoAction=!go:!run&names.txt|/msg go:/msg now");
            r.Write("names.txt", "Bob");
            // Alice is in neither allowed list, so !hi, !go and !yo do nothing for her; names.txt
            // lets Bob use !yo and !run.
            r.Start().Send(Alice, "ncn 2 bob Bob", "ncn 3 carl Carl", "mso 1 !hi x", "mso 1 !go", "mso 1 !yo").None("MST /msg");
            // {*} takes the rest of the line, colon included, and !run, the AutoAction's second
            // trigger, runs both ':'-separated actions in order.
            r.Send("mso 2 !hi a:b").Expect("MST /msg hi a:b");
            r.Send("mso 2 !run").Expect("MST /msg go");
            r.Expect("MST /msg now");
            r.Send("mso 2 !yo").Expect("MST /msg yo");
            r.Send("mso 3 !yo").Expect("MST /msg yo");
        }

        [Fact]
        public void GuardsAgainstFlooding()
        {
            using Run r = new Run("MaxFloodLines=2", "MaxFloodLinesTime=5000", "FloodAction=/msg flood {Nickname}");
            r.Start().Send(Alice, "mso 1 a", "mso 1 b").None("flood");
            r.Send("mso 1 c").Expect("MST /msg flood Alice");
        }

        [Fact]
        public void ActsOnPenalties()
        {
            using Run r = new Run("MaxDriveThroughPenalties=1", "MaxStopGoPenalties=1", "DriveThroughPenaltyAction=/msg DT {Nickname}",
                "StopGoPenaltyAction=/msg SG", "Time30PenaltyAction=/msg P30", "Time45PenaltyAction=/msg P45");
            // With both maxima at 1, the first drive-through (1) and stop-go (3) bring no action,
            // but the second of each does; 5 and 6 bring the 30 and 45 second actions.
            r.Start().Send(Alice, AliceXrt, "pen 1 1", "pen 1 3").None("MST");
            r.Send("pen 1 1", "pen 1 3", "pen 1 5", "pen 1 6").Expect("MST /msg DT Alice");
            r.Expect("MST /msg SG");
            r.Expect("MST /msg P30");
            r.Expect("MST /msg P45");
        }

        [Fact]
        public void WatchesIdleStuntAndAcceleration()
        {
            using Run r = new Run("OnIdleTimeout1=1", "OnIdleTimeout2=2", "OnIdleAction1=/msg idle1 {Nickname}", "OnIdleAction2=/msg idle2",
                "MinAngleVelocity=100", "AngleVelocityAction=/msg spin {AngleVelocity}", "MaxNbInStunt=3", "MaxNbInStuntAction=/msg stunt",
                "AccelerationStartSpeed=5", "AccelerationEndSpeed=100", "AccelerationPrivateMessage={AccelerationStartSpeed}-{AccelerationEndSpeed} {UnitSpeed}");
            // The stub sends 120 km/h as 10923, from m/s times 327.68; going from standstill past
            // 100 km/h gives the 5-100 message.
            r.Start().Send(Alice, AliceXrt, "mci 1 0 0", "mci 1 120 0").Expect("MTC 1 5-100 Km/h");
            // An angle velocity of 200, sent as 9102 by the stub's 8192/180 scale, is over
            // MinAngleVelocity=100; the third such reading reaches MaxNbInStunt=3.
            r.Send("mci 1 50 200").Expect("MST /msg spin 200");
            r.Send("mci 1 50 200", "mci 1 50 200").Expect("MST /msg stunt");
            // Idle is not counted before a race start; after rst, 11 still readings bring the
            // first idle action and 10 more bring the second.
            for (int i = 0; i < 11; i++) r.Send("mci 1 0 0");
            r.None("idle");
            r.Send("rst BL1 3 1");
            for (int i = 0; i < 11; i++) r.Send("mci 1 0 0");
            r.Expect("MST /msg idle1 Alice");
            for (int i = 0; i < 10; i++) r.Send("mci 1 0 0");
            r.Expect("MST /msg idle2");
        }

        [Fact]
        public void KeepsButtonChoicesPerUser()
        {
            using Run r = new Run("AdminCmds=", "GeneralCmds=", "MiscCmds=!opt|{typ} {UnitSpeed}");
            // A bfn with 3 from UCID 1 opens the options: session and server views at click IDs 2
            // and 3, show and hide at 6 and 7, and units at 9 and 10.
            r.Start().Send(Alice, AliceXrt, "bfn 1 3").Expect("BTN 1 1 Sector time relative to: ");
            foreach (string button in new[] { "BTN 1 2 Session", "BTN 1 3 Server", "BTN 1 6 Show", "BTN 1 7 Hide", "BTN 1 9 Km/h", "BTN 1 10 Mph" })
                r.Expect(button);
            // Choices made by clicks survive cnl and a new connection of the same user.
            r.Send("btc 1 2", "btc 1 10", "cnl 1", Alice, "mso 1 !opt").Expect("MTC 1 Sess Mph");
            // Button 3 restores the PB view and button 9 km/h; with 7 (Hide) chosen, the 0:30.00
            // split must print no time.
            r.Send("btc 1 3", "btc 1 9", "btc 1 7", "mso 1 !opt").Expect("MTC 1 PB Km/h");
            r.Send("spx 1 1 0:30.00", "mso 1 !opt").Expect("MTC 1 PB");
            r.Cursor -= 2;
            r.None("0:30.00", 0);
        }

        [Fact]
        public void GivesAndWinsLicences()
        {
            using Run r = new Run("CheckLicense=true", "NoLicenseAction=NoLic {Nickname}", "LicensedAction=Lic {Nickname}",
                "WinLicenseAction=/msg Win {Nickname} {LapTime}", "LicenseScroreCaption=Cups", "PBAction=/msg PB");
            // The reference 1:40.00 is 100000 ms. Fast's stored 99000 beats it, Lic is listed in
            // licensedusers.txt, and Slow has neither.
            r.Write("trackinfo.txt", "BL1|XRT|1:40.00|3:00.00");
            r.Write("licensedusers.txt", "lic");
            r.Write("PB.dat", "BL1|XRT|fast|Fast|99000|0|0|0|");
            r.Start().Send("ncn 1 slow Slow", "npl 1 1 XRT", "pla 1 1").Expect("MTC 1 NoLic Slow");
            r.Expect("BTN 1 13 ");
            r.Expect("BTN 1 12 Cups");
            r.Expect("BTN 1 11 000");
            r.Send("ncn 2 lic Lic", "npl 2 2 XRT", "pla 2 1", "ncn 3 fast Fast", "npl 3 3 XRT", "pla 3 1").Expect("MTC 3 Lic Fast");
            // Slow's 1:35.00 beats the reference, so the score goes to 001 and the licence is won
            // and kept on rejoining; no PB action may appear.
            r.Send("lap 1 1:35.00").Expect("BTN 1 11 001");
            r.Expect("MST /msg Win Slow 1:35.00");
            r.Send("pll 1", "npl 1 1 XRT", "pla 1 1").Expect("MTC 1 Lic Slow");
            r.Cursor = 0;
            r.None("MST /msg PB", 0);
            r.None("NoLic Lic", 0);
        }

        [Fact]
        public void ControlsVotes()
        {
            using Run r = new Run("voteMinimumPlayers=5", "voteRestartAllowed=false", "noVoteMinRacersAction=TooFew", "noVoteInRaceAction=NoRestart");
            // Before a race start the vote passes; after rst, too few racers for
            // voteMinimumPlayers=5 get it cancelled with TINY VTC.
            r.Start().Send(Alice, "ncn 2 bob Bob", "vtn 1 2").None("TINY VTC");
            r.Send("rst BL1 3 0", "vtn 1 1").Expect("TINY VTC");
            r.Expect("MTC 1 TooFew");
            // !vote on drops the minimum to -1, so vote 1 passes, but vote 2 is still cancelled
            // because restarts are not allowed.
            r.Send("ncn 3 root Root admin", "mso 3 !vote on", "vtn 1 1").None("TINY VTC");
            r.Send("vtn 1 2").Expect("TINY VTC");
            r.Expect("MTC 1 NoRestart");
        }

        [Fact]
        public void TellsPitStops()
        {
            using Run r = new Run("BeginPitPrivMess=Begin {Work}", "OnBeginPit=/msg OB {Work}", "EndPitPrivMess=End {PitTime}", "OnEndPit=/msg OE {PitTime}");
            r.Start().Send(Alice, AliceXrt, "pit 1 131080").Expect("MTC 1 Begin PSE_FR_WHL PSE_REFUEL");
            r.Expect("MST /msg OB PSE_FR_WHL PSE_REFUEL");
            r.Send("psf 1 0:22.50").Expect("MTC 1 End 0:22.50");
            r.Expect("MST /msg OE 0:22.50");
        }

        [Fact]
        public void ActsOnCameraViews()
        {
            string[] keys = { "ArcadeViewAction", "HeliViewAction", "TVViewAction", "CockpitViewAction", "CustomViewAction" };
            using Run r = new Run(Array.ConvertAll(keys, k => k + "=" + k));
            r.Start().Send(Alice, AliceXrt);
            for (int camera = 0; camera < keys.Length; camera++)
                r.Send("cch 1 " + camera).Expect("MTC 1 " + keys[camera]);
        }

        [Fact]
        public void StartsRacesAndSeesThemEnd()
        {
            using Run r = new Run("RaceStartAction=/msg Go", "voteRestartAllowed=false", "noVoteInRaceAction=NoRestart");
            r.Start().Send(Alice, "ncn 2 bob Bob", AliceXrt, "npl 2 2 XRT");
            Stopwatch watch = Stopwatch.StartNew();
            r.Send("rst BL1 2 0").Expect("MST /msg Go", 8000);
            Assert.InRange(watch.ElapsedMilliseconds, 4000, 7000);
            // The stub puts the second res argument at byte 80 and the player count at byte 81.
            // After PLID 1's result 0, restarts are still refused; after PLID 2's result 1, they
            // are not.
            r.Send("res 1 0", "vtn 1 2").Expect("MTC 1 NoRestart");
            r.Send("res 2 1", "vtn 1 2").None("NoRestart");
        }

        [Fact]
        public void RunsScheduledActionsOnceAtTheirMinute()
        {
            // Past second 50 the test sleeps into the next minute, so the minute read below can't
            // change while it waits.
            if (DateTime.Now.Second > 50) Thread.Sleep((61 - DateTime.Now.Second) * 1000);
            using Run r = new Run("ScheduledAction=" + DateTime.Now.AddMinutes(1).ToString("H'h'mm") + ":" + DateTime.Now.DayOfWeek + DateTime.Now.ToString(" H'h'mm") + "|/msg Now");
            // At 14:05 on a Monday the setting reads 14h06:Monday 14h05|/msg Now; the action must
            // come once within 2.5 s and not again in the next 2.5 s.
            r.Start().Expect("MST /msg Now", 2500);
            r.None("MST /msg Now", 2500);
        }

        [Fact]
        public void ClearsRaceControlMessages()
        {
            using Run r = new Run("MessageTime=300", "AliasAction=", "AutoAction=!rc|/rcm Hi:/rcm_all");
            r.Start().Send(Alice, "mso 1 !rc").Expect("MST /rcm_all");
            r.Expect("MST /rcc_all", 2000);
        }

        [Fact]
        public void MergesTheSyncDatabase()
        {
            using Run r = new Run("PBAction=/msg PB");
            r.Write("PB.dat", "BL1|XRT|alice|Alice|95000|0|0|0|", "BL1|XRT|carl|Carl|92000|0|0|0|");
            r.Start().Send("ncn 1 root Root admin", "npl 1 1 XRT");
            // The sync file has Alice 90000, Bob 99000 tagged C and Carl 97000. After !reloaddbs
            // the table keeps each user's better time, Alice 1:30.00 from sync and Carl 1:32.00
            // from PB.dat, adds Bob, and the next save writes Alice's 90000 to PB.dat.
            r.Write("PBSync.dat", "BL1|XRT|alice|Alice|90000|0|0|0|", "BL1|XRT|bob|Bob|99000|0|0|0|C", "BL1|XRT|carl|Carl|97000|0|0|0|");
            r.Send("mso 1 !reloaddbs", "mso 1 !top").Expect("MTC 1 ^701. ^8 1:30.00 Alice");
            r.Expect("MTC 1 ^702. ^8 1:32.00 Carl");
            r.Expect("MTC 1 ^703. C^8 1:39.00 Bob");
            r.Send("lap 1 1:50.00").Expect("MST /msg PB");
            r.Send("tiny 0").Expect("TINY NONE");
            Assert.Contains("BL1|XRT|alice|Alice|90000|0|0|0|", r.Read("PB.dat"));
        }

        [Fact]
        public void ReloadsTheSyncDatabaseOnItsTimer()
        {
            using Run r = new Run("SyncDatabaseReloadTime=1");
            r.Start().Send("ncn 1 root Root admin");
            r.Write("PBSync.dat", "BL1|XRT|bob|Bob|99000|0|0|0|");
            Thread.Sleep(61000);
            r.Send("mso 1 !top").Expect("MTC 1 ^701. ^8 1:39.00 Bob");
        }

        [Fact]
        public void UploadsTheDatabaseByFtp()
        {
            // A local pyftpdlib server on a free port, with login u and password p, writes uploads
            // into the run folder's ftp folder.
            int port = Run.FreePort();
            using Run r = new Run("FtpServer=127.0.0.1:" + port, "FtpLogin=u", "FtpPasswd=p", "FtpRemotePath=/", "PBAction=/msg PB");
            string dir = Directory.CreateDirectory(Path.Combine(r.Dir, "ftp")).FullName, uploaded = Path.Combine(dir, "PB.dat");
            using Process ftp = Process.Start("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -u u -P p -d {dir}");
            Run.WaitForPort(port);
            try
            {
                r.Start().Send(Alice, AliceXrt, "lap 1 1:50.00").Expect("MST /msg PB");
                r.Send("tiny 0").Expect("TINY NONE");
                // Polls up to 100 times at 100 ms until the upload matches the local PB.dat;
                // 1:50.00 is saved as 110000.
                for (int i = 0; i < 100 && !(File.Exists(uploaded) && File.ReadAllText(uploaded) == r.Read("PB.dat")); i++) Thread.Sleep(100);
                Assert.Equal("BL1|XRT|alice|Alice|110000|0|0|0|", File.ReadAllText(uploaded).Trim());
            }
            finally { ftp.Kill(); }
        }

        [Fact]
        public void ComparesWithWorldRecords()
        {
            int port = Run.FreePort();
            using Process pubstat = Process.Start("python3", $"{Run.Root}/stubs/PubStat/pubstat.py {port}");
            try
            {
                Run.WaitForPort(port);
                // HttpClient.DefaultProxy is process-wide, so HTTP requests made in this process
                // from here on go to the PubStat stub.
                HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + port);
                using Run r = new Run("PubStatIdk=key", "PrivMessSpb1Low=Low {typ} {BestSplit}", "PrivMessSpb1Up=Up {typ} {DiffSplit}");
                r.Start();
                r.Cursor = 0;
                r.Expect("Loading WR...Ok");
                r.Send(Alice, AliceXrt, "bfn 1 3").Expect("BTN 1 4 World Record");
                r.Send("btc 1 4", "spx 1 1 0:31.00").Expect("MTC 1 Up WR  0:01.00");
                r.Send("spx 1 1 0:29.00").Expect("MTC 1 Low WR  0:30.00");
            }
            finally { pubstat.Kill(); }
        }

        [Fact]
        public void ClosesOnCtrlC()
        {
            using Run r = new Run();
            // The program runs as its own dotnet process in the run folder so that kill -INT can
            // send it SIGINT. Once its handshake ends with TINY NPL, it must send TINY CLOSE and
            // exit within 5 s.
            r.Start(false);
            using Process program = Process.Start(new ProcessStartInfo("dotnet", typeof(LFSClient).Assembly.Location + " LFSBuddy.cfg") { WorkingDirectory = r.Dir, RedirectStandardOutput = true });
            r.Expect("TINY NPL", 15000);
            Process.Start("kill", "-INT " + program.Id).WaitForExit();
            r.Expect("TINY CLOSE");
            Assert.True(program.WaitForExit(5000));
        }

        [Fact]
        public void TellsThePlayersHelps()
        {
            using Run r = new Run("ShowPlayerControl=true");
            r.Start().Send(Alice, "npl 1 1 XRT 520").Expect("MST /msg PIF_AUTOGEARS PIF_AUTOCLUTCH");
        }

        [Fact]
        public void PrintsDecodedPacketsInDebugMode()
        {
            using Run r = new Run("DebugMode=true");
            r.Start().Send(Alice, AliceXrt).Expect("NCN UCID=1 Admin=0 Total=2 userName=alice nickName=Alice");
            r.Send("lap 1 1:00.00").Expect("LAP PLID=1 LapsDone=1 LTime=60000 ETime=60000");
        }

        [Fact]
        public void AsksForPlayersAgainWhenTheHostRestarts()
        {
            using Run r = new Run();
            r.Start().Send("ism").Expect("TINY NCN");
            r.Expect("TINY NPL");
        }
    }
}
