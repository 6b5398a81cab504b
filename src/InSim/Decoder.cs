/*
 * Turns raw received packets into plain objects. Each nested class takes one whole packet and
 * copies its fields from fixed byte offsets in its constructor; byte 0 is the size, byte 1 the
 * type and byte 2 the request id. Three static helpers do the reading: Str for zero-terminated
 * Latin-1 text, Word for 16-bit values and Time for 32-bit unsigned values. A static table, built
 * once, maps three-letter track codes to long names for getLongTrackName. No constructor checks
 * lengths, so each packet must reach the highest offset its class reads.
 */
using System;
using System.Collections;
using System.Text;

namespace InSim
{
    /// <summary>
    /// Reads the InSim 4 packets received from the game's host: one nested class a packet, whose
    /// fields are filled from the packet's bytes.
    /// </summary>
    public class Decoder
    {
        /// <summary>
        /// Reads a text field of at most length bytes and stops at the first zero byte. The length
        /// is first cut to the bytes left in the packet, so a field running past the end stops
        /// there. For a 6-byte field holding "BL1R" and two zeros, the zero is found at offset + 4
        /// and "BL1R" is returned. An offset past the end of the packet leaves a negative length,
        /// which Array.IndexOf rejects with an exception.
        /// </summary>
        private static string Str(Byte[] packet, int offset, int length)
        {
            length = Math.Min(length, packet.Length - offset);
            int end = Array.IndexOf(packet, (Byte)0, offset, length);
            return Encoding.Latin1.GetString(packet, offset, (end == -1 ? offset + length : end) - offset);
        }

        /// <summary>
        /// Returns two bytes at offset as an unsigned value from 0 to 65535, in the byte order
        /// BitConverter uses on this machine.
        /// </summary>
        private static int Word(Byte[] packet, int offset)
        {
            return BitConverter.ToUInt16(packet, offset);
        }

        /// <summary>
        /// Returns four bytes as an unsigned value held in a long, so values above int.MaxValue
        /// stay positive; the lap and split classes read their times with it.
        /// </summary>
        private static long Time(Byte[] packet, int offset)
        {
            return BitConverter.ToUInt32(packet, offset);
        }

        /// <summary>
        /// Filled once by the static constructor and only read after that; its keys are
        /// three-character codes.
        /// </summary>
        private static Hashtable longTrackNames = new Hashtable();

        static Decoder()
        {
            // Each entry has the form "code=name". The code must be exactly three characters,
            // because the key is the first three characters and the name starts at index 4. So
            // "KY2=Kyoto National" stores "Kyoto National" under "KY2", and a repeated code keeps
            // its last name.
            foreach (string track in ("BL1=Blackwood GP|BL2=Blackwood Rallycross|BL3=Blackwood Car Park|SO1=South City Classic|" +
                "SO2=South City Sprint 1|SO3=South City Sprint 2|SO4=South City Long|SO5=South City Town|SO6=South City Chicane|" +
                "FE1=Fern Bay Club|FE2=Fern Bay Green|FE3=Fern Bay Gold|FE4=Fern Bay Black|FE5=Fern Bay Rallycross|" +
                "FE6=Fern Bay RallyX Green|AU1=Autocross|AU2=Skid Pad|AU3=Drag Strip|AU4=Eight Lane Drag|KY1=Kyoto Oval|" +
                "KY2=Kyoto National|KY3=Kyoto GP Long|WE1=Westhill|AS1=Aston Cadet|AS2=Aston Club|AS3=Aston National|" +
                "AS4=Aston Historic|AS5=Aston Grand Prix|AS6=Aston Grand Touring|AS7=Aston North").Split('|'))
            {
                longTrackNames[track.Substring(0, 3)] = track.Substring(4);
            }
        }

        /// <summary>
        /// Strips every trailing 'R' before the lookup, then adds " Reversed" when the input ended
        /// in 'R', so "BL1R" gives "Blackwood GP Reversed". An unknown code comes back unchanged,
        /// and a null argument throws on TrimEnd.
        /// </summary>
        public static string getLongTrackName(string shortTrackName)
        {
            string name = longTrackNames[shortTrackName.TrimEnd('R')] as string;
            if (name == null) return shortTrackName;
            return shortTrackName.EndsWith("R") ? name + " Reversed" : name;
        }

        public class VER
        {
            public string Version, Product;
            public int InSimVersion;
            public VER(Byte[] packet) { Version = Str(packet, 4, 8); Product = Str(packet, 12, 6); InSimVersion = Word(packet, 18); }
        }

        public class TINY
        {
            /// <summary>
            /// Indexed by the subtype byte, so each name's position is its subtype number.
            /// </summary>
            private static string[] names = { "NONE", "VER", "CLOSE", "PING", "REPLY", "VTC", "SCP", "SST", "GTH", "MPE", "ISM",
                "REN", "CLR", "NCN", "NPL", "RES", "NLP", "MCI", "REO", "RST", "AXI", "AXC" };
            public string SubT;
            /// <summary>
            /// A subtype past the end of the table is shown as its number; for example 30 gives
            /// "TINY_30".
            /// </summary>
            public TINY(Byte[] packet) { SubT = "TINY_" + (packet[3] < names.Length ? names[packet[3]] : packet[3].ToString()); }
        }

        public class SMALL
        {
            public int SubT;
            public long UVal;
            public SMALL(Byte[] packet) { SubT = packet[3]; UVal = Time(packet, 4); }
        }

        public class STA
        {
            public int Flags, QualMins, RaceLaps;
            public string ShortTrackName;
            public STA(Byte[] packet) { Flags = Word(packet, 8); QualMins = packet[16]; RaceLaps = packet[17]; ShortTrackName = Str(packet, 20, 6); }
        }

        public class ISM
        {
            public int Host;
            public string HName;
            public ISM(Byte[] packet) { Host = packet[4]; HName = Str(packet, 8, 32); }
        }

        public class MSO
        {
            public int UCID, PLID, UserType, TextStart;
            public string message;
            /// <summary>
            /// The text begins TextStart bytes into the 128-byte message field. Str clamps the read
            /// to the packet, so the shorter remaining text is still read up to its zero or to the
            /// end.
            /// </summary>
            public MSO(Byte[] packet) { UCID = packet[4]; PLID = packet[5]; UserType = packet[6]; TextStart = packet[7]; message = Str(packet, 8 + TextStart, 128); }
        }

        public class VTN
        {
            public int UCID, action;
            public VTN(Byte[] packet) { UCID = packet[4]; action = packet[5]; }
        }

        public class RST
        {
            public int RaceLaps, QualMins;
            public string Track;
            public RST(Byte[] packet) { RaceLaps = packet[4]; QualMins = packet[5]; Track = Str(packet, 8, 6); }
        }

        public class NCN
        {
            public int UCID, Admin, Total;
            public string userName, nickName;
            public NCN(Byte[] packet) { UCID = packet[3]; userName = Str(packet, 4, 24); nickName = Str(packet, 28, 24); Admin = packet[52]; Total = packet[53]; }
        }

        public class CNL
        {
            public int UCID, Reason, Total;
            public CNL(Byte[] packet) { UCID = packet[3]; Reason = packet[4]; Total = packet[5]; }
        }

        public class CPR
        {
            public int UCID;
            public string newNickName;
            public CPR(Byte[] packet) { UCID = packet[3]; newNickName = Str(packet, 4, 24); }
        }

        public class NPL
        {
            public enum PlayerFlags
            {
                PIF_SWAPSIDE = 1, PIF_RESERVED_2 = 2, PIF_RESERVED_4 = 4, PIF_AUTOGEARS = 8, PIF_SHIFTER = 16,
                PIF_RESERVED_32 = 32, PIF_HELP_B = 64, PIF_AXIS_CLUTCH = 128, PIF_INPITS = 256, PIF_AUTOCLUTCH = 512,
                PIF_MOUSE = 1024, PIF_KB_NO_HELP = 2048, PIF_KB_STABILISED = 4096, PIF_CUSTOM_VIEW = 8192
            }
            public int PLID, UCID, Flags, H_Mass, H_TRes;
            public string nickName, CName;
            public NPL(Byte[] packet)
            {
                PLID = packet[3]; UCID = packet[4]; Flags = Word(packet, 6); nickName = Str(packet, 8, 24);
                CName = Str(packet, 40, 4); H_Mass = packet[64]; H_TRes = packet[65];
            }
        }

        public class PLP
        {
            public int PLID;
            public PLP(Byte[] packet) { PLID = packet[3]; }
        }

        public class PLL
        {
            public int PLID;
            public PLL(Byte[] packet) { PLID = packet[3]; }
        }

        public class LAP
        {
            public int PLID, LapsDone;
            public long LTime, ETime;
            public LAP(Byte[] packet) { PLID = packet[3]; LTime = Time(packet, 4); ETime = Time(packet, 8); LapsDone = Word(packet, 12); }
        }

        public class SPX
        {
            public int PLID, Split;
            public long STime, ETime;
            public SPX(Byte[] packet) { PLID = packet[3]; STime = Time(packet, 4); ETime = Time(packet, 8); Split = packet[12]; }
        }

        public class PIT
        {
            public int PLID;
            public long Work;
            public string sWork = "";
            /// <summary>
            /// Work is a 32-bit set of bits at offset 16. Every PIT_work value that shares a bit
            /// with it is appended by name, with single spaces between, in the order Enum.GetValues
            /// returns them. When nothing matches, sWork holds the name PSE_NOTHING, so it is never
            /// empty.
            /// </summary>
            public PIT(Byte[] packet)
            {
                PLID = packet[3];
                Work = Time(packet, 16);
                foreach (PIT_work work in Enum.GetValues(typeof(PIT_work)))
                {
                    if (((long)work & Work) != 0) sWork += (sWork == "" ? "" : " ") + work;
                }
                if (sWork == "") sWork = PIT_work.PSE_NOTHING.ToString();
            }
        }

        public class PSF
        {
            public int PLID;
            public long STime;
            public PSF(Byte[] packet) { PLID = packet[3]; STime = Time(packet, 4); }
        }

        public class PLA
        {
            public int PLID, state;
            public PLA(Byte[] packet) { PLID = packet[3]; state = packet[4]; }
        }

        public class CCH
        {
            public int PLID, Camera;
            public CCH(Byte[] packet) { PLID = packet[3]; Camera = packet[4]; }
        }

        public class PEN
        {
            public int PLID, OldPen, NewPen, Reason;
            public PEN(Byte[] packet) { PLID = packet[3]; OldPen = packet[4]; NewPen = packet[5]; Reason = packet[6]; }
        }

        public class TOC
        {
            public int PLID, OldUCID, NewUCID;
            public TOC(Byte[] packet) { PLID = packet[3]; OldUCID = packet[4]; NewUCID = packet[5]; }
        }

        public class FLG
        {
            public int PLID, OffOn, Flag;
            public FLG(Byte[] packet) { PLID = packet[3]; OffOn = packet[4]; Flag = packet[5]; }
        }

        public class FIN
        {
            public int PLID;
            public long TTime, BTime;
            public FIN(Byte[] packet) { PLID = packet[3]; TTime = Time(packet, 4); BTime = Time(packet, 8); }
        }

        public class RES
        {
            public int PLID, ResultNum, NumRes;
            /// <summary>
            /// Only the player id and the two bytes at 80 and 81 are taken; the rest of the packet
            /// is skipped.
            /// </summary>
            public RES(Byte[] packet) { PLID = packet[3]; ResultNum = packet[80]; NumRes = packet[81]; }
        }

        public class REO
        {
            public int NumP;
            public int[] PLID;
            public REO(Byte[] packet)
            {
                // The count in byte 3 is followed by one PLID byte per player, starting at offset
                // 4 and in the order given; a NumP of 3 reads bytes 4, 5 and 6.
                NumP = packet[3];
                PLID = new int[NumP];
                for (int i = 0; i < NumP; i++) PLID[i] = packet[4 + i];
            }
        }

        public class BFN
        {
            public int SubT, UCID, ClickID;
            public BFN(Byte[] packet) { SubT = packet[3]; UCID = packet[4]; ClickID = packet[5]; }
        }

        public class BTC
        {
            public int UCID, ClickID, CFlags;
            public BTC(Byte[] packet) { UCID = packet[3]; ClickID = packet[4]; CFlags = packet[6]; }
        }

        public class MCI
        {
            public class CompCar
            {
                public int PLID, x, y, z, speed, direction, heading, angvel;
            }
            public int numOfPlayers;
            public CompCar[] compCar;
            /// <summary>
            /// Each car takes 28 bytes, starting at offset 4. Inside a record, the PLID is at +4;
            /// x, y and z are signed 32-bit at +8, +12 and +16; speed, direction and heading are
            /// unsigned 16-bit at +20, +22 and +24; angvel is signed 16-bit at +26. For the second
            /// car (i = 1) c is 32, so its PLID is byte 36 and its x starts at byte 40.
            /// </summary>
            public MCI(Byte[] packet)
            {
                numOfPlayers = packet[3];
                compCar = new CompCar[numOfPlayers];
                for (int i = 0; i < numOfPlayers; i++)
                {
                    int c = 4 + 28 * i;
                    compCar[i] = new CompCar();
                    compCar[i].PLID = packet[c + 4];
                    compCar[i].x = BitConverter.ToInt32(packet, c + 8);
                    compCar[i].y = BitConverter.ToInt32(packet, c + 12);
                    compCar[i].z = BitConverter.ToInt32(packet, c + 16);
                    compCar[i].speed = Word(packet, c + 20);
                    compCar[i].direction = Word(packet, c + 22);
                    compCar[i].heading = Word(packet, c + 24);
                    compCar[i].angvel = BitConverter.ToInt16(packet, c + 26);
                }
            }
        }
    }
}
