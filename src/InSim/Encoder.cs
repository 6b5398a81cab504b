/*
 * Builds outgoing packets as byte arrays. Pack allocates a zeroed array and fills in the size,
 * type and request-id header, and Text and Word then write fields into it at fixed offsets. Text
 * keeps the last byte of each field zero, so every string arrives terminated. Each returned array
 * is exactly as long as its own size byte.
 */
using System;
using System.Text;

namespace InSim
{
    /// <summary>
    /// Builds the InSim 4 packets sent to the game's host.
    /// </summary>
    public static class Encoder
    {
        /// <summary>
        /// The size is stored in one byte, so it must be at most 255. The rest of the array starts
        /// at zero, which the text fields rely on for their terminators.
        /// </summary>
        private static Byte[] Pack(int size, TypePack type, int reqi)
        {
            Byte[] packet = new Byte[size];
            packet[0] = (Byte)size;
            packet[1] = (Byte)type;
            packet[2] = (Byte)reqi;
            return packet;
        }

        // Text is cut to leave its zero terminator inside the field.
        private static void Text(Byte[] packet, int offset, int length, Byte[] text)
        {
            Array.Copy(text, 0, packet, offset, Math.Min(text.Length, length - 1));
        }

        /// <summary>
        /// Writes the low byte first whatever the machine's byte order: 29999 (0x752F) is written
        /// as 0x2F, then 0x75. Values above 65535 lose their high bits.
        /// </summary>
        private static void Word(Byte[] packet, int offset, int value)
        {
            packet[offset] = (Byte)value;
            packet[offset + 1] = (Byte)(value >> 8);
        }

        public static Byte[] ISI(string admin, int udpPort, int interval, string name, bool isLocal)
        {
            Byte[] packet = Pack(44, TypePack.ISP_ISI, 1);
            Word(packet, 4, udpPort);
            Word(packet, 6, 32 | (isLocal ? 4 : 0));
            Word(packet, 10, interval);
            Text(packet, 12, 16, Encoding.Latin1.GetBytes(admin));
            Text(packet, 28, 16, Encoding.Latin1.GetBytes(name));
            return packet;
        }

        /// <summary>
        /// Builds a four-byte packet: the three header bytes plus the subtype in byte 3.
        /// </summary>
        public static Byte[] IS_TINY(int type, int reqi, int subt)
        {
            return new Byte[] { 4, (Byte)type, (Byte)reqi, (Byte)subt };
        }

        public static Byte[] TINY_NONE() { return IS_TINY((int)TypePack.ISP_TINY, 0, 0); }
        /// <summary>
        /// The subtypes 2, 7, 13 and 14 used here are the positions of "CLOSE", "SST", "NCN" and
        /// "NPL" in Decoder.TINY's name table.
        /// </summary>
        public static Byte[] ISC() { return IS_TINY((int)TypePack.ISP_TINY, 0, 2); }
        public static Byte[] SST() { return IS_TINY((int)TypePack.ISP_TINY, 1, 7); }
        public static Byte[] NCN() { return IS_TINY((int)TypePack.ISP_TINY, 1, 13); }
        public static Byte[] NPL() { return IS_TINY((int)TypePack.ISP_TINY, 1, 14); }

        public static Byte[] NLI(int interval)
        {
            Byte[] packet = Pack(8, TypePack.ISP_SMALL, 0);
            packet[3] = 7;
            BitConverter.GetBytes((uint)interval).CopyTo(packet, 4);
            return packet;
        }

        public static Byte[] MST(string msg) { return MST(Encoding.Latin1.GetBytes(msg)); }

        public static Byte[] MST(Byte[] msg)
        {
            Byte[] packet = Pack(68, TypePack.ISP_MST, 0);
            Text(packet, 4, 64, msg);
            return packet;
        }

        public static Byte[] MTC(int UCID, int PLID, string msg) { return MTC(UCID, PLID, Encoding.Latin1.GetBytes(msg)); }

        public static Byte[] MTC(int UCID, int PLID, Byte[] msg)
        {
            Byte[] packet = Pack(72, TypePack.ISP_MTC, 0);
            packet[4] = (Byte)UCID;
            packet[5] = (Byte)PLID;
            Text(packet, 8, 64, msg);
            return packet;
        }

        public static Byte[] BTN(int L, int T, int W, int H, int UCID, int ClickID, int BStyle, string Caption, string Text)
        {
            // With a caption, the text is a zero byte, the caption, another zero byte and then the
            // text; without one, it is just the text.
            Byte[] text = Encoding.Latin1.GetBytes(Caption != "" ? "\0" + Caption + "\0" + Text : Text);
            // Rounds up to a multiple of four that leaves at least one zero byte after the text: 5
            // bytes give 8, and 8 bytes give 12. The cap of 240 keeps the packet size, 12 +
            // length, within one byte.
            int length = Math.Min(240, (text.Length + 4) / 4 * 4);
            Byte[] packet = Pack(12 + length, TypePack.ISP_BTN, 1);
            packet[3] = (Byte)UCID;
            packet[4] = (Byte)ClickID;
            packet[6] = (Byte)BStyle;
            packet[8] = (Byte)L;
            packet[9] = (Byte)T;
            packet[10] = (Byte)W;
            packet[11] = (Byte)H;
            // The method name is qualified here because the parameter named Text hides it.
            Encoder.Text(packet, 12, length, text);
            return packet;
        }

        public static Byte[] BFN(int subT, int UCID, int ClickID)
        {
            Byte[] packet = Pack(8, TypePack.ISP_BFN, 0);
            packet[3] = (Byte)subT;
            packet[4] = (Byte)UCID;
            packet[5] = (Byte)ClickID;
            return packet;
        }

        public static Byte[] SCC(int PLID, int cam)
        {
            Byte[] packet = Pack(8, TypePack.ISP_SCC, 0);
            packet[4] = (Byte)PLID;
            packet[5] = (Byte)cam;
            return packet;
        }
    }
}
