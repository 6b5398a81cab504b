/*
 * Checks the rules the program relies on: the byte layout of outgoing InSim packets and the
 * parsing of incoming ones, time formatting, split and lap comparison for each player, the
 * lap-time store and its merge, scheduled tasks, rights matching, settings parsing, limits per
 * track and car, and option files for each user. Each fact builds its own byte arrays, temp files
 * or objects, so facts share no state and can run in any order. Only the rights fact goes through
 * Run, by chaining Start, Send, Expect and None.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LFS;
using Xunit;
using Decoder = InSim.Decoder;
using Encoder = InSim.Encoder;

namespace LFSBuddy.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Reads a zero-terminated Latin-1 string from offset, so every text field checked with it
        /// must be followed by a zero byte inside the array.
        /// </summary>
        static string Text(byte[] p, int offset) => Encoding.Latin1.GetString(p, offset, Array.IndexOf(p, (byte)0, offset) - offset);

        [Fact]
        public void Encoder_PutsFieldsAtTheirOffsetsAndSizesTexts()
        {
            // The first three bytes read 44, 1, 1 and the 16-bit words at 4, 6 and 10 read 1234,
            // 36 and 5; no argument is 36, so the encoder sets that word itself.
            byte[] isi = Encoder.ISI("pw", 1234, 5, "Name", true);
            Assert.Equal(new[] { 44, 1, 1 }, isi.Take(3).Select(b => (int)b));
            Assert.Equal(new[] { 1234, 36, 5 }, new[] { 4, 6, 10 }.Select(o => (int)BitConverter.ToUInt16(isi, o)));
            Assert.Equal("pw", Text(isi, 12));
            Assert.Equal("Name", Text(isi, 28));
            // A 100-character text comes back as 63 characters: 8 header bytes plus 64 text bytes
            // give the size byte 72, and the last text byte stays zero.
            byte[] mtc = Encoder.MTC(3, 4, new string('x', 100));
            Assert.Equal(new[] { 72, 14, 3, 4 }, new[] { 0, 1, 4, 5 }.Select(o => (int)mtc[o]));
            Assert.Equal(63, Text(mtc, 8).Length);
            // The length is padded to a multiple of four: 12 header bytes plus "abc" and its zero
            // fill exactly 16, while "abcd" needs 17 and grows to 20.
            Assert.Equal(16, Encoder.BTN(1, 2, 3, 4, 5, 6, 7, "", "abc")[0]);
            Assert.Equal(20, Encoder.BTN(1, 2, 3, 4, 5, 6, 7, "", "abcd")[0]);
            byte[] btn = Encoder.BTN(1, 2, 3, 4, 5, 6, 7, "Cap", "Txt");
            // The first four arguments land at offsets 8 to 11 and the last three at 3, 4 and 6;
            // byte 12 is zero, and the caption follows at 13.
            Assert.Equal(new[] { 5, 6, 7, 1, 2, 3, 4, 0 }, new[] { 3, 4, 6, 8, 9, 10, 11, 12 }.Select(o => (int)btn[o]));
            Assert.Equal("Cap", Text(btn, 13));
            Assert.Equal("Txt", Text(btn, 17));
            // A 300-character text is cut so the packet stops at 252 bytes, with its last byte
            // kept zero.
            byte[] full = Encoder.BTN(1, 2, 3, 4, 5, 6, 7, "", new string('x', 300));
            Assert.Equal(252, full[0]);
            Assert.Equal(0, full[251]);
        }

        [Fact]
        public void Decoder_ReadsEveryCarMessageTextAndPitWork()
        {
            // The second car's PLID at 36, x at 40, speed at 52 and angvel at 58 fit 28-byte
            // records after a 4-byte header, and byte 3 gives two cars. The values check
            // signedness: x and angvel are signed, and speed 40000 is beyond short range, so it is
            // read unsigned.
            byte[] mci = new byte[60];
            mci[3] = 2;
            mci[36] = 7;
            BitConverter.GetBytes(-65536).CopyTo(mci, 40);
            BitConverter.GetBytes((ushort)40000).CopyTo(mci, 52);
            BitConverter.GetBytes((short)-100).CopyTo(mci, 58);
            Decoder.MCI.CompCar car = new Decoder.MCI(mci).compCar[1];
            Assert.Equal(new[] { 7, -65536, 40000, -100 }, new[] { car.PLID, car.x, car.speed, car.angvel });
            byte[] mso = new byte[20];
            // Byte 7 holds 4, the length of "Al: ", so the message is read from that point in the
            // text.
            mso[7] = 4;
            Encoding.Latin1.GetBytes("Al: !top").CopyTo(mso, 8);
            Assert.Equal("!top", new Decoder.MSO(mso).message);
            // An all-zero PIT reads as no work, and an unknown TINY subtype falls back to its
            // number. Unknown track codes are returned unchanged, and empty stays empty.
            Assert.Equal("PSE_NOTHING", new Decoder.PIT(new byte[24]).sWork);
            Assert.Equal("TINY_99", new Decoder.TINY(new byte[] { 4, 3, 0, 99 }).SubT);
            Assert.Equal(new[] { "Blackwood GP", "South City Long Reversed", "XX9", "" },
                new[] { "BL1", "SO4R", "XX9", "" }.Select(Decoder.getLongTrackName));
        }

        [Fact]
        public void TimeConv_FormatsTimes()
        {
            // 65439 gives "1:05.43", so hundredths are cut, not rounded. The sign is put in front,
            // and hours appear only from one hour on (3725000 is 1 h 2 min 5 s).
            Assert.Equal(new[] { "0:00.00", "1:05.43", "-0:01.50", "1:02:05.00" }, new long[] { 0, 65439, -1500, 3725000 }.Select(timeConv.LongToHMS));
            // A first argument of 60 yields 3,600,000 ms, so it counts as minutes.
            Assert.Equal(3600000, timeConv.HMSToLong(60, 0, 0));
        }

        [Fact]
        public void InfoPlayer_ComparesSplitsWithPersonalSessionAndBestTimes()
        {
            // The saved PB is 90000 with splits 30000 and 60000. Split 1 at 31000 is 1000 behind
            // the PB split but is the first split of the session, so it becomes a new session best
            // with diff 0.
            infoPlayer p = new infoPlayer(1, "al", "Al", false, false);
            p.updateSaved(new PlayerStats { personalBestLapTime = 90000, splitTime = new long[] { 30000, 60000, 0 } });
            p.updateSplit(1, 31000, "BL1");
            Assert.True(!p.newPBBestSplit && p.newSessBestSplit && p.newWRBestSplit);
            Assert.Equal(new long[] { 1000, 0, 30000, 1000 }, new[] { p.PBBestSplitDiff[0], p.sessBestSplitDiff[0], p.bestSplit, p.diffSplit });
            // With view 'S', split 2 at 59000 beats the PB split by 1000 and replaces it, and
            // bestSplit and diffSplit read 0.
            p.viewSPBSplit = 'S';
            p.updateSplit(2, 59000, "BL1");
            Assert.True(p.newPBBestSplit);
            Assert.Equal(new long[] { -1000, 59000, 0, 0 }, new[] { p.PBBestSplitDiff[1], p.PBSplit[1], p.bestSplit, p.diffSplit });
            // TPb adds the best sector times. This lap's sectors are 31000, 28000 and 33000, which
            // make 92000. Later laps have sectors 30000, 31000 and 28000, so the best ones give
            // 30000 + 28000 + 28000 = 86000.
            p.updateLap(92000, 100000, 0, "BL1");
            Assert.True(!p.isNewPBLtime && !p.newPBBestSplit && p.newSessBestSplit);
            Assert.Equal(new long[] { 2000, 0, 90000, 92000 }, new[] { p.PBBestSplitDiffLast, p.sessBestSplitDiffLast, p.PBLTime, p.TPb });
            p.updateSplit(1, 30000, "BL1");
            p.updateSplit(2, 61000, "BL1");
            p.updateLap(89000, 100000, 0, "BL1");
            Assert.True(p.isNewPBLtime && p.newSessBestSplit);
            // 89000 beats the PB by 1000 and the session best of 92000 by 3000.
            Assert.Equal(new long[] { -1000, -3000, 89000, 86000 }, new[] { p.PBBestSplitDiffLast, p.sessBestSplitDiffLast, p.PBLTime, p.TPb });
            p.clearSessionInfo();
            // After clearSessionInfo, TPb is just this lap. 101000 is above the 100000 passed
            // second, and unlike the earlier laps it sets no session or WR best.
            p.updateLap(101000, 100000, 0, "BL1");
            Assert.True(!p.isNewPBLtime && !p.newSessBestSplit && !p.newWRBestSplit);
            Assert.Equal(new long[] { 89000, 0, 101000 }, new[] { p.PBLTime, p.sessBestSplitDiffLast, p.TPb });
        }

        [Fact]
        public void InfoPlayer_CountsIdleStuntAndAccelerationSamples()
        {
            infoPlayer p = new infoPlayer(1, "al", "Al", false, false);
            // The fourth argument is the speed. Two samples at 0.5 with a seventh argument of ±250
            // raise both idle and stunt counts to 2, and a sample at 50 with 100 clears both.
            p.UpdateState(0, 0, 0, 0.5, 0, 0, -250, 0, 0, 0, 200, 10, 100);
            p.UpdateState(0, 0, 0, 0.5, 0, 0, 250, 0, 0, 0, 200, 10, 100);
            Assert.Equal(new[] { 2, 2 }, new[] { p.idleticks, p.stuntticks });
            p.UpdateState(0, 0, 0, 50, 0, 0, 100, 0, 0, 0, 200, 10, 100);
            Assert.Equal(new[] { 0, 0 }, new[] { p.idleticks, p.stuntticks });
            Assert.False(p.accelerationTimeValid);
            // Only the step from 50 to 120 sets the flag. After it is cleared by hand, a rise from
            // 120 to 130 leaves it false, while bestSpeed still keeps the highest speed.
            p.UpdateState(0, 0, 0, 120, 0, 0, 0, 0, 0, 0, 200, 10, 100);
            Assert.True(p.accelerationTimeValid);
            p.accelerationTimeValid = false;
            p.UpdateState(0, 0, 0, 130, 0, 0, 0, 0, 0, 0, 200, 10, 100);
            Assert.False(p.accelerationTimeValid);
            Assert.Equal(130, p.bestSpeed);
        }

        [Fact]
        public void Db_OrdersFiltersMergesAndSaves()
        {
            string dir = Directory.CreateTempSubdirectory("lfsdb").FullName, file = Path.Combine(dir, "PB.dat"), sync = Path.Combine(dir, "S.dat");
            Db db = new Db(new Mutex(), false);
            // Loading a file that does not exist returns false.
            Assert.False(db.Load(file, "", "", "", ""));
            // "bad line" is skipped. Cy's 0 lap time keeps cy out of the ordered table, and the
            // last field is the tag that the filtered GetTable matches.
            File.WriteAllLines(file, new[] { "BL1|XRT|Al|Al|95000|1|2|3|A", "BL1|XRT|bo|Bo|90000|0|0|0|B", "BL1|XRT|cy|Cy|0|30000|0|0|",
                "BL1|FZR|al|Al|80000|0|0|0|A", "SO1|XRR|al|Al|80000|0|0|0|", "bad line" });
            Assert.True(db.Load(file, "", "", "", ""));
            Assert.Equal(new[] { "bo", "Al" }, db.GetTable("BL1", "XRT").Cast<Db.DriverLapEntry>().Select(e => e.userName));
            Assert.Equal(new[] { "Al" }, db.GetTable("BL1", "XRT", "A", false).Cast<Db.DriverLapEntry>().Select(e => e.userName));
            Assert.Equal(new[] { "FZR", "XRT" }, db.GetCars("BL1").Cast<string>());
            // User names match without regard to case ("AL" finds "Al"), and an unknown user gives
            // a zero PB.
            PlayerStats alXrt = db.retreiveRow("AL", "XRT", "BL1");
            Assert.Equal(new long[] { 95000, 1, 2, 3 }, alXrt.splitTime.Prepend(alXrt.personalBestLapTime));
            Assert.Equal(0, db.retreiveRow("zed", "XRT", "BL1").personalBestLapTime);
            Assert.True(db.updtPBNeeded(file) && !db.updtPBNeeded(sync));
            Assert.False(db.ReLoad(sync, "", "", "", ""));
            // Merging keeps the faster time for each user: bo's 89000 and tag C replace 90000,
            // cy's 99000 replaces 0, dee is added, and al's slower 97000 is ignored.
            File.WriteAllLines(sync, new[] { "BL1|XRT|al|Al|97000|0|0|0|", "BL1|XRT|bo|Bo|89000|0|0|0|C", "BL1|XRT|cy|Cy|99000|0|0|0|", "BL1|XRT|dee|Dee|0|1|0|0|" });
            Assert.True(db.ReLoad(sync, "", "", "", ""));
            // Storing the sync file's write time makes updtPBNeeded report no change for it.
            db.oldLastWritedDataTime = File.GetLastWriteTime(sync).ToString();
            Assert.False(db.updtPBNeeded(sync));
            infoPlayer al = new infoPlayer(1, "Al", "^1Al", false, false) { CName = "XRT", PBLTime = 94000 };
            // The row keeps tag A and takes the new nickname and time. The six saved rows are the
            // four merged XRT users plus the FZR and SO1 rows.
            db.updateRow(al, "BL1");
            db.Save();
            string[] saved = File.ReadAllLines(file);
            Assert.Equal(6, saved.Length);
            foreach (string row in new[] { "BL1|XRT|Al|^1Al|94000|0|0|0|A", "BL1|XRT|bo|Bo|89000|0|0|0|C", "BL1|XRT|cy|Cy|99000|0|0|0|", "BL1|XRT|dee|Dee|0|1|0|0|" })
                Assert.Contains(row, saved);
        }

        [Fact]
        public void Task_RunsOncePerMatchingMinute()
        {
            DateTime now = DateTime.Now;
            // Waits out the last seconds of a minute, so every check below sees the same "H'h'mm"
            // value.
            if (now.Second > 57) { Thread.Sleep(3000); now = DateTime.Now; }
            Task daily = new Task("x", now.ToString("H'h'mm"));
            // A daily task fires once in its minute; a second call in that minute returns false.
            Assert.True(daily.IsToExecuteNow());
            Assert.False(daily.IsToExecuteNow());
            Assert.True(new Task("x", now.DayOfWeek + " " + now.ToString("H'h'mm")).IsToExecuteNow());
            Assert.False(new Task("x", now.AddDays(1).DayOfWeek + " " + now.ToString("H'h'mm")).IsToExecuteNow());
            Assert.False(new Task("x", now.AddMinutes(2).ToString("H'h'mm")).IsToExecuteNow());
            // An unknown day name, a colon separator and three parts never match.
            foreach (string bad in new[] { "Someday " + now.ToString("H'h'mm"), now.ToString("H:mm"), "a b " + now.ToString("H'h'mm") })
                Assert.False(new Task("x", bad).IsToExecuteNow());
            // A one-time task due in a second is not yet due, then fires after 1.1 s.
            Task once = new Task("x", now.AddSeconds(1));
            Assert.True(once.IsOnceToExecuteOnly && !once.IsToExecuteNow());
            Thread.Sleep(1100);
            Assert.True(once.IsToExecuteNow());
        }

        [Fact]
        public void Rights_MatchNicknamesWhenNotUsernamesAndRefuseAMissingFile()
        {
            using Run r = new Run("UseUsernameForAuthentication=false", "AliasAction=!hi@Bob|/msg hi {Nickname}", "AutoAction=!go&missing.txt|/msg go");
            // With usernames off, "@Bob" matches nicknames: player 2 (nickname Bob) gets the reply
            // and player 1 (bob) does not. "!go" needs a rights file that does not exist, so no
            // reply is sent.
            r.Start().Send("ncn 1 bob bob", "ncn 2 x Bob", "mso 1 !hi", "mso 2 !go", "mso 2 !hi").Expect("MST /msg hi Bob");
            // Rewinds to the first packet, so None checks everything sent.
            r.Cursor = 0;
            r.None("hi bob", 0);
            r.None("go", 0);
        }

        [Fact]
        public void Settings_AreReadByKeyAtTheFirstEqualSign()
        {
            string file = Path.GetTempFileName();
            // Lines are split at the first '=' and trimmed, so " A = x=y " gives "x=y". A line
            // without '=', a '#' line and a missing key all read as "".
            File.WriteAllLines(file, new[] { "# A=comment", " A = x=y ", "B=", "junk" });
            Configurator c = new Configurator();
            c.Load(file);
            Assert.Equal(new[] { "x=y", "", "", "" }, new[] { "A", "B", "# A", "C" }.Select(c.Get));
        }

        [Fact]
        public void TrackData_GivesTimesSpeedsAndGatesActionsByMaximumLap()
        {
            string file = Path.GetTempFileName();
            // The '#' line is skipped. The car line gives the reference and maximum lap times, and
            // the two-field line gives the value behind average speed: 3.6 × 3,600,000 / 90,000 =
            // 144. An unknown track or a zero time gives 0.
            File.WriteAllLines(file, new[] { "# BL1|XRT|0:01.00|0:02.00", "BL1|XRT|1:30.00|2:00.00", "BL1|3.6" });
            trackCarData t = new trackCarData(file, "s1", "s2", "s3", "lap", false);
            Assert.Equal(new[] { 90000L, 120000, 0 }, new[] { t.getRefLapTime("BL1", "XRT"), t.getMaxLapTime("BL1", "XRT"), t.getMaxLapTime("BL1", "FZR") });
            Assert.Equal(new[] { 144.0, 0, 0 }, new[] { t.getAvgSpeed("BL1", 90000), t.getAvgSpeed("SO1", 90000), t.getAvgSpeed("BL1", 0) });
            // The maximum is inclusive: a split at exactly 120000 still runs "s2", 120001 does
            // not. A car with no maximum always gets the lap action.
            Assert.Equal(new[] { "s2", "", "lap", "", "lap" }, new[] { t.getSplitAction("BL1", "XRT", 2, 120000), t.getSplitAction("BL1", "XRT", 2, 120001),
                t.getLapAction("BL1", "XRT", 100000), t.getLapAction("BL1", "XRT", 130000), t.getLapAction("BL1", "FZR", 999999) });
        }

        [Fact]
        public void MiscUserInfo_KeepsEachUsersOptionsInItsFile()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory("lfsmisc").FullName, "misc.dat");
            MiscUserInfo saved = new MiscUserInfo(), loaded = new MiscUserInfo();
            // Loads a file that is not there yet before updating and saving.
            saved.load(file);
            saved.update(new infoPlayer(1, "Al", "Al", false, false) { viewSPBSplit = 'W', showSplitPB = false, unitSpeedKmh = false, winLicenseCount = 2, winLicenseCars = "XRT", winLicenseTracks = "BL1+SO1" });
            saved.save(file);
            loaded.load(file);
            infoPlayer back = new infoPlayer(2, "al", "x", false, false), other = new infoPlayer(3, "bo", "x", false, false);
            // Users are matched without regard to case ("Al" saved, "al" found). A user with no
            // saved row keeps the defaults 'P' and km/h.
            loaded.retreive(back);
            loaded.retreive(other);
            Assert.Equal(("W", false, false, 2, "XRT", "BL1+SO1"), (back.viewSPBSplit.ToString(), back.showSplitPB, back.unitSpeedKmh, back.winLicenseCount, back.winLicenseCars, back.winLicenseTracks));
            Assert.Equal(('P', true), (other.viewSPBSplit, other.unitSpeedKmh));
        }
    }
}
