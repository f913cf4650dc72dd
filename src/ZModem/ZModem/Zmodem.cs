using System;
using System.IO;
using System.IO.Ports;
using Microsoft.SPOT;

namespace ELRARIO.FileTransfer
{
    /// The ZMODEM protocol layer that ZmodemSender and ZmodemReceiver share:
    /// frame types and flags, hex and binary headers, data subpackets, escaping and timeouts.
    public class Zmodem
    {
        // Return codes
        public const int ERROR = -1;
        public const int TIMEOUT = -2;
        public const int RCDO = -3;        // carrier lost, port closed

        // Bytes
        public const byte ZPAD = (byte)'*';
        /// <summary>
        /// ZDLE and CAN are the same byte, 0x18, so a run of five ZDLEs is read as a cancel, by
        /// zdlread and zgethdr alike.
        /// </summary>
        public const byte ZDLE = 0x18;
        public const byte CAN = 0x18;
        public const byte DLE = 0x10;
        public const byte XON = 0x11;
        public const byte XOFF = 0x13;
        public const byte ZBIN = (byte)'A';
        public const byte ZHEX = (byte)'B';
        public const byte ZBIN32 = (byte)'C';
        public const byte NullByte = 0;
        public const byte SpaceByte = (byte)' ';

        // Frame types
        public const int ZRQINIT = 0;
        public const int ZRINIT = 1;
        public const int ZSINIT = 2;
        public const int ZACK = 3;
        public const int ZFILE = 4;
        public const int ZSKIP = 5;
        public const int ZNAK = 6;
        public const int ZABORT = 7;
        public const int ZFIN = 8;
        public const int ZRPOS = 9;
        public const int ZDATA = 10;
        public const int ZEOF = 11;
        public const int ZFERR = 12;
        public const int ZCRC = 13;
        public const int ZCHALLENGE = 14;
        public const int ZCOMPL = 15;
        public const int ZCAN = 16;
        public const int ZFREECNT = 17;
        public const int ZCOMMAND = 18;

        // Frame ends of a data subpacket, after ZDLE
        public const byte ZCRCE = (byte)'h';   // frame ends, header follows, no reply
        public const byte ZCRCG = (byte)'i';   // frame goes on, no reply
        public const byte ZCRCQ = (byte)'j';   // frame goes on, ZACK expected
        public const byte ZCRCW = (byte)'k';   // frame ends, ZACK expected
        public const byte ZRUB0 = (byte)'l';   // 0x7F
        public const byte ZRUB1 = (byte)'m';   // 0xFF

        // What zrdata returns for a good subpacket
        private const int GOTOR = 0x100;
        public const int GOT_ZCRCE = GOTOR | ZCRCE;
        public const int GOT_ZCRCG = GOTOR | ZCRCG;
        public const int GOT_ZCRCQ = GOTOR | ZCRCQ;
        public const int GOT_ZCRCW = GOTOR | ZCRCW;
        private const int GOTCAN = GOTOR | CAN;

        // Header byte indexes
        public const int ZF0 = 3;
        public const int ZF1 = 2;
        public const int ZF2 = 1;
        public const int ZF3 = 0;
        public const int ZP0 = 0;
        public const int ZP1 = 1;
        public const int ZP2 = 2;
        public const int ZP3 = 3;

        // ZRINIT flags (ZF0)
        public const int CANFDX = 0x01;
        public const int CANOVIO = 0x02;
        public const int CANFC32 = 0x20;
        public const int ESCCTL = 0x40;

        // ZSINIT flag (ZF0)
        public const int TESCCTL = 0x40;

        // ZFILE conversion (ZF0), management (ZF1)
        public const int ZCBIN = 1;
        public const int ZCNL = 2;
        public const int ZCRESUM = 3;
        public const int ZMNEWL = 1;
        public const int ZMCRC = 2;
        public const int ZMAPND = 3;
        public const int ZMCLOB = 4;
        public const int ZMNEW = 5;
        public const int ZMCHNG = 8;
        public const int ZMMASK = 0x1F;
        public const int ZMSKNOLOC = 0x80;

        // Mode bit of a Unix regular file in the ZFILE data
        public const uint UNIXFILE = 0x8000;

        // Longest attention string
        public const int ZATTNLEN = 32;

        /// <summary>
        /// All protocol state is static and shared by every caller in the process; two transfers at
        /// once would share it.
        /// </summary>
        public static byte[] Txhdr = new byte[4];
        public static byte[] Rxhdr = new byte[4];
        public static byte[] Attn = new byte[ZATTNLEN];

        public static bool Txfcs32;      // send binary headers with CRC-32
        public static bool Crc32t;       // the header last sent was ZBIN32: its subpackets take CRC-32
        public static bool Crc32;        // the header last read was ZBIN32: its subpackets take CRC-32
        public static bool Zctlesc;      // escape all control characters
        public static int Rxtimeout = 100;   // tenths of a second to wait for a byte, 0: no limit

        private static byte[] zsendline_tab = new byte[256];
        private static MemoryStream Txbuf = new MemoryStream();
        private static byte lastsent;
        private static byte[] Rxbuf = new byte[1024];
        private static int rxleft;
        private static int rxptr;

        /// <summary>
        /// Zctlesc is set before the table is built because the table reads it; changing Zctlesc
        /// later alters sending only once zsendline_init runs again.
        /// </summary>
        public static void Init(bool zctlesc)
        {
            Zctlesc = zctlesc;
            zsendline_init();
        }

        // How zsendline sends each byte: 0 as it is, 1 escaped, 2 escaped after '@'.
        public static void zsendline_init()
        {
            for (int i = 0; i < 256; i++)
            {
                // The high bit is ignored, so 0x98, 0x90, 0x91 and 0x93 are escaped as well as
                // 0x18, 0x10, 0x11 and 0x13.
                switch (i & 0x7F)
                {
                    case ZDLE:
                    case DLE:
                    case XON:
                    case XOFF:
                        zsendline_tab[i] = 1;
                        break;
                    // CR is escaped only when it follows '@' (zsendline checks lastsent), unless
                    // Zctlesc escapes every control character.
                    case 0x0D:
                        zsendline_tab[i] = (byte)(Zctlesc ? 1 : 2);
                        break;
                    default:
                        // (i & 0x60) == 0 holds for 0x00-0x1F and 0x80-0x9F: the control
                        // characters, with or without the high bit.
                        zsendline_tab[i] = (byte)((Zctlesc && (i & 0x60) == 0) ? 1 : 0);
                        break;
                }
            }
        }

        #region Sending
        private static void xsendline(byte c)
        {
            Txbuf.WriteByte(c);
            lastsent = c;
        }

        private static void zsendline(byte c)
        {
            if (zsendline_tab[c] == 1 || (zsendline_tab[c] == 2 && (lastsent & 0x7F) == '@'))
            {
                xsendline(ZDLE);
                // After ZDLE the byte goes flipped by 0x40, e.g. 0x11 as ZDLE 'Q' (0x51) and 0x98
                // as ZDLE 0xD8; zdlread flips it back.
                c ^= 0x40;
            }
            xsendline(c);
        }

        private static void zputhex(int c)
        {
            // Lowercase only, since zgethex rejects 'A'-'F'.
            const string digits = "0123456789abcdef";
            xsendline((byte)digits[(c >> 4) & 0x0F]);
            xsendline((byte)digits[c & 0x0F]);
        }

        private static void flushmo(SerialPort port)
        {
            // GetBuffer gives the whole backing array, which may be longer than what was written,
            // so only Length bytes go out; SetLength(0) keeps the array for the next frame.
            port.Write(Txbuf.GetBuffer(), 0, (int)Txbuf.Length);
            Txbuf.SetLength(0);
        }

        private static uint updcrc(bool crc32, byte c, uint crc)
        {
            return crc32 ? CRC.UPDC32(c, crc) : CRC.updcrc(c, (ushort)crc);
        }

        // Sends length bytes of buf escaped, then ZDLE and the frame end for a subpacket (frameend >= 0),
        // then the CRC of both: CRC-16 high byte first, or CRC-32 low byte first; after ZCRCW an XON.
        private static void zsendcrc(SerialPort port, byte[] buf, int length, int frameend, bool crc32)
        {
            // CRC-32 starts from all ones and is inverted before sending; CRC-16 starts from zero
            // and is sent as it is.
            uint crc = crc32 ? 0xFFFFFFFF : 0;
            for (int n = 0; n < length; n++)
            {
                zsendline(buf[n]);
                crc = updcrc(crc32, buf[n], crc);
            }
            if (frameend >= 0)
            {
                // The frame end counts in the CRC but the ZDLE before it does not; zrdata does the
                // same on reading.
                xsendline(ZDLE);
                xsendline((byte)frameend);
                crc = updcrc(crc32, (byte)frameend, crc);
            }
            if (crc32)
            {
                crc = ~crc;
                // Low byte first: 0x11223344 goes as 44 33 22 11, each byte escaped like data.
                for (int n = 0; n < 4; n++, crc >>= 8)
                    zsendline((byte)crc);
            }
            else
            {
                zsendline((byte)(crc >> 8));
                zsendline((byte)crc);
            }
            // zdlread and noxrd7 drop XON, so it never reaches the data.
            if (frameend == ZCRCW)
                xsendline(XON);
            flushmo(port);
        }

        // Sends a hex header: ZPAD ZPAD ZDLE ZHEX, type, 4 bytes and CRC-16 as lowercase hex, CR LF (XON).
        public static void zshhdr(SerialPort port, int type, ref byte[] hdr)
        {
            // Always CRC-16, over the type and the four bytes as values, not over their hex
            // digits; Txfcs32 plays no part.
            ushort crc = CRC.updcrc((byte)type, 0);
            xsendline(ZPAD); xsendline(ZPAD); xsendline(ZDLE); xsendline(ZHEX);
            zputhex(type);
            for (int n = 0; n < 4; n++)
            {
                zputhex(hdr[n]);
                crc = CRC.updcrc(hdr[n], crc);
            }
            zputhex(crc >> 8);
            zputhex(crc);
            xsendline(0x0D);
            // LF with the high bit set; readers mask with 0x7F.
            xsendline(0x8A);
            if (type != ZFIN && type != ZACK)
                xsendline(XON);
            // Subpackets after a hex header take CRC-16.
            Crc32t = false;
            flushmo(port);
        }

        // Sends a binary header, with CRC-32 (ZBIN32) when Txfcs32.
        public static void zsbhdr(SerialPort port, int type, ref byte[] hdr)
        {
            // Kept so the caller can pick zsda32 or zsdata to match.
            Crc32t = Txfcs32;
            xsendline(ZPAD); xsendline(ZDLE); xsendline(Crc32t ? ZBIN32 : ZBIN);
            // frameend -1: a header has no frame end, its CRC follows the fifth byte.
            zsendcrc(port, new byte[] { (byte)type, hdr[0], hdr[1], hdr[2], hdr[3] }, 5, -1, Crc32t);
        }

        // Sends a data subpacket with CRC-16.
        public static void zsdata(SerialPort port, ref byte[] buf, ushort length, byte frameend)
        {
            zsendcrc(port, buf, length, frameend, false);
        }

        // Sends a data subpacket with CRC-32.
        public static void zsda32(SerialPort port, ref byte[] buf, ushort length, byte frameend)
        {
            zsendcrc(port, buf, length, frameend, true);
        }

        /// <summary>
        /// Position low byte first: 0x12345678 is stored as 78 56 34 12.
        /// </summary>
        public static void stohdr(uint pos)
        {
            Txhdr[ZP0] = (byte)pos;
            Txhdr[ZP1] = (byte)(pos >> 8);
            Txhdr[ZP2] = (byte)(pos >> 16);
            Txhdr[ZP3] = (byte)(pos >> 24);
        }

        /// <summary>
        /// The inverse of stohdr.
        /// </summary>
        public static uint rclhdr(ref byte[] hdr)
        {
            return (uint)(hdr[ZP0] | (hdr[ZP1] << 8) | (hdr[ZP2] << 16) | (hdr[ZP3] << 24));
        }
        #endregion

        #region Receiving
        // The next byte, or TIMEOUT after timeout tenths of a second (0: no limit), or RCDO.
        // Reads what the line has into Rxbuf: one SerialPort read a byte is slow.
        public static int readline(SerialPort port, int timeout)
        {
            if (rxleft == 0)
            {
                try
                {
                    // timeout is in tenths, ReadTimeout in milliseconds: Rxtimeout 100 gives 10000
                    // ms.
                    port.ReadTimeout = (timeout > 0) ? timeout * 100 : SerialPort.InfiniteTimeout;
                    rxleft = port.Read(Rxbuf, 0, Rxbuf.Length);
                    rxptr = 0;
                    // A read that brings nothing counts as a timeout.
                    if (rxleft == 0)
                        return TIMEOUT;
                }
                catch (TimeoutException)
                {
                    return TIMEOUT;
                }
                catch (Exception)
                {
                    // Any other failure, such as a closed port, is reported as RCDO.
                    return RCDO;
                }
            }
            rxleft--;
            return Rxbuf[rxptr++];
        }

        // Drops what has come in and not been read.
        public static void purgeline(SerialPort port)
        {
            // The bytes already pulled into Rxbuf must go too, or readline would still hand them
            // out after the port's buffer is emptied.
            rxleft = 0;
            port.DiscardInBuffer();
        }

        // The next byte without its high bit, XON and XOFF dropped.
        private static int noxrd7(SerialPort port)
        {
            int c;
            // A negative code from readline ends the loop and is returned unmasked.
            while ((c = readline(port, Rxtimeout)) >= 0)
            {
                c &= 0x7F;
                if (c != XON && c != XOFF)
                    break;
            }
            return c;
        }

        // A byte written as two lowercase hex digits.
        private static int zgethex(SerialPort port)
        {
            int n = 0;
            for (int k = 0; k < 2; k++)
            {
                int c = noxrd7(port);
                if (c < 0)
                    return c;
                // Uppercase digits and any other byte give ERROR; "0a" gives 10.
                c = "0123456789abcdef".IndexOf((char)c);
                if (c < 0)
                    return ERROR;
                n = (n << 4) | c;
            }
            return n;
        }

        // The next byte unescaped, or GOTOR|frame end, GOTCAN after five CANs, ERROR, TIMEOUT, RCDO.
        private static int zdlread(SerialPort port)
        {
            int c;
            // Counts ZDLEs within one call only; XON and XOFF between them do not break the run.
            int cancount = 0;
            bool escaped = false;
            while ((c = readline(port, Rxtimeout)) >= 0)
            {
                if (c == ZDLE)
                {
                    if (++cancount == 5)
                        return GOTCAN;
                    escaped = true;
                    continue;
                }
                // Flow control, and with Zctlesc bare control characters, are dropped even right
                // after ZDLE; a sender that escapes them sends them as 0x40-0x5F.
                if ((c & 0x7F) == XON || (c & 0x7F) == XOFF || (Zctlesc && (c & 0x60) == 0))
                    continue;
                if (!escaped)
                    return c;
                switch (c)
                {
                    case ZCRCE:
                    case ZCRCG:
                    case ZCRCQ:
                    case ZCRCW:
                        return GOTOR | c;
                    case ZRUB0:
                        return 0x7F;
                    case ZRUB1:
                        return 0xFF;
                }
                // Plain escapes: ZDLE 'X' (0x58) gives 0x18, ZDLE 0xD8 gives 0x98.
                if ((c & 0x60) == 0x40)
                    return c ^ 0x40;
                Debug.Print("zdlread(): bad escape sequence " + c.ToString());
                // Any other escaped byte, such as a digit, breaks the frame.
                return ERROR;
            }
            return c;
        }

        // Reads count bytes of a header or CRC (hex digits after ZHEX, else escaped) into buf, when given,
        // and into crc: 0, or ERROR, TIMEOUT, RCDO, ZCAN.
        private static int zrdbytes(SerialPort port, int kind, byte[] buf, int count, ref uint crc)
        {
            for (int n = 0; n < count; n++)
            {
                int c = (kind == ZHEX) ? zgethex(port) : zdlread(port);
                if (c < 0)
                    return c;
                // A frame end inside a header or CRC is an error, and GOTCAN becomes ZCAN; zgethex
                // never returns above 0xFF.
                if (c > 0xFF)
                    return (c == GOTCAN) ? ZCAN : ERROR;
                if (buf != null)
                    buf[n] = (byte)c;
                // Hex headers count with CRC-16, like ZBIN; only ZBIN32 takes CRC-32.
                crc = updcrc(kind == ZBIN32, (byte)c, crc);
            }
            return 0;
        }

        // Reads the CRC that follows a header or subpacket and checks it against crc, that of what came before:
        // 0, or ERROR, TIMEOUT, RCDO, ZCAN.
        private static int zrdcrc(SerialPort port, int kind, uint crc)
        {
            int ret = zrdbytes(port, kind, null, (kind == ZBIN32) ? 4 : 2, ref crc);
            // The CRC bytes run through the CRC as well, which leaves 0 for CRC-16 and the fixed
            // residue 0xDEBB20E3 for CRC-32, whose sent value was inverted.
            if (ret == 0 && crc != ((kind == ZBIN32) ? 0xDEBB20E3 : 0))
            {
                Debug.Print("Bad CRC");
                return ERROR;
            }
            return ret;
        }

        // Reads a header of this kind after ZPAD ZDLE kind: its type, or ERROR, TIMEOUT, RCDO, ZCAN.
        private static int zrhdr(SerialPort port, int kind, byte[] hdr)
        {
            // frame[0] is the type and frame[1..4] go to hdr, which keeps its old bytes if
            // anything fails.
            uint crc = (kind == ZBIN32) ? 0xFFFFFFFF : 0;
            byte[] frame = new byte[5];
            int ret = zrdbytes(port, kind, frame, 5, ref crc);
            if (ret == 0)
                ret = zrdcrc(port, kind, crc);
            if (ret != 0)
                return ret;
            Array.Copy(frame, 1, hdr, 0, 4);
            // The byte after a hex header's CRC is read and dropped whatever it is; if it is CR,
            // the next one (LF) is dropped too. Each read waits at most a tenth of a second.
            if (kind == ZHEX && (readline(port, 1) & 0x7F) == 0x0D)
                readline(port, 1);      // throw away CR LF
            return frame[0];
        }

        // Skips what comes before a header, reads it into hdr and rxpos, and remembers its kind for zrdata.
        public static int zgethdr(SerialPort port, ref byte[] hdr, int eflag, ref uint rxpos)
        {
            int c;
            int cancount = 0;
            while ((c = readline(port, Rxtimeout)) >= 0)
            {
                // Five CANs in a row cancel; any other byte restarts the count.
                if (c == CAN)
                {
                    if (++cancount == 5)
                        return ZCAN;
                    continue;
                }
                cancount = 0;
                // Masked, so ZPAD with the high bit also starts a header.
                if ((c & 0x7F) != ZPAD)
                    continue;
                while ((c = noxrd7(port)) == ZPAD)
                    ;
                // A ZDLE before the kind is skipped when present; a kind byte straight after ZPAD
                // is taken too.
                if (c == ZDLE)
                    c = noxrd7(port);
                if (c == ZBIN || c == ZBIN32 || c == ZHEX)
                {
                    // Set before the header is checked, so even a broken header changes the CRC
                    // that zrdata expects.
                    Crc32 = (c == ZBIN32);
                    c = zrhdr(port, c, hdr);
                    if (c >= 0)
                        rxpos = rclhdr(ref hdr);
                    return c;
                }
                // Anything else after ZPAD: search on, unless the line failed.
                if (c < 0)
                    break;
            }
            return c;
        }

        // Reads a data subpacket into buf and nbytes: GOT_ZCRCE, GOT_ZCRCG, GOT_ZCRCQ, GOT_ZCRCW, or ERROR, TIMEOUT, RCDO, ZCAN.
        public static int zrdata(SerialPort port, ref byte[] buf, ref ushort nbytes)
        {
            int c;
            // The CRC kind is that of the last header zgethdr read.
            uint crc = Crc32 ? 0xFFFFFFFF : 0;
            nbytes = 0;
            while ((c = zdlread(port)) >= 0 && c <= 0xFF)
            {
                // buf.Length bounds the subpacket; nbytes is a ushort.
                if (nbytes >= buf.Length)
                {
                    Debug.Print("zrdata(): data subpacket too long");
                    return ERROR;
                }
                buf[nbytes++] = (byte)c;
                crc = updcrc(Crc32, (byte)c, crc);
            }
            if (c < 0)
                return c;
            if (c == GOTCAN)
                return ZCAN;
            // The frame end's low byte goes into the CRC, as zsendcrc put it there; ZBIN selects
            // escaped bytes with CRC-16.
            int ret = zrdcrc(port, Crc32 ? ZBIN32 : ZBIN, updcrc(Crc32, (byte)c, crc));
            return (ret != 0) ? ret : c;
        }
        #endregion
    }
}
