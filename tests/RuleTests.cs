/*
 * The CRC tables are checked against the standard check values for 123456789. Then Zmodem sends on
 * the peer port and reads back on the library port, covering hex and ZBIN32 headers, a full-range
 * subpacket, bad CRCs and cancellation.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace ELRARIO.FileTransfer.Tests
{
    // The rules the transfers rest on: CRCs, and how headers and subpackets are read, good or broken.
    public class RuleTests
    {
        [Fact]
        public void CrcCheckValues()
        {
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x31C3, check.Aggregate((ushort)0, (crc, c) => CRC.updcrc(c, crc)));
            Assert.Equal(0xCBF43926, ~check.Aggregate(0xFFFFFFFF, (crc, c) => CRC.UPDC32(c, crc)));
        }

        [Fact]
        public void HeadersAndSubpackets()
        {
            using Line line = new Line();
            byte[] hdr = new byte[4];
            uint pos = 0;
            ushort n = 0;
            byte[] buf = new byte[300];
            // All 256 byte values are sent, so every byte zsendline escapes passes through; buf
            // has room for them.
            byte[] data = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();

            Zmodem.Init(false);
            Zmodem.stohdr(0x12345678);
            Zmodem.zshhdr(line.PeerPort, Zmodem.ZRPOS, ref Zmodem.Txhdr);
            Assert.Equal(Zmodem.ZRPOS, Zmodem.zgethdr(line.Port, ref hdr, 0, ref pos));
            Assert.Equal(0x12345678u, pos);

            // With Txfcs32 set, zsbhdr sends ZBIN32, so zgethdr sets Crc32 and zrdata checks the
            // subpacket with CRC-32.
            Zmodem.Txfcs32 = true;
            Zmodem.zsbhdr(line.PeerPort, Zmodem.ZDATA, ref Zmodem.Txhdr);
            Zmodem.zsda32(line.PeerPort, ref data, (ushort)data.Length, Zmodem.ZCRCW);
            Assert.Equal(Zmodem.ZDATA, Zmodem.zgethdr(line.Port, ref hdr, 0, ref pos));
            Assert.Equal(Zmodem.GOT_ZCRCW, Zmodem.zrdata(line.Port, ref buf, ref n));
            Assert.Equal(data, buf.Take(n));

            // a hex header whose CRC is wrong, then a subpacket after a ZBIN32 header whose CRC is wrong
            line.PeerPort.Write("**\u0018B0a0000000000ff\r\n");
            // zrhdr returns before reading the trailing CR LF; the next zgethdr skips those bytes
            // while looking for ZPAD.
            Assert.Equal(Zmodem.ERROR, Zmodem.zgethdr(line.Port, ref hdr, 0, ref pos));
            Zmodem.zsbhdr(line.PeerPort, Zmodem.ZDATA, ref Zmodem.Txhdr);
            // Txfcs32 is still set, so this header is ZBIN32; abc then ends with ZDLE k (ZCRCW),
            // and abcd stands where the four CRC-32 bytes belong.
            line.PeerPort.Write("abc\x18kabcd");
            Assert.Equal(Zmodem.ZDATA, Zmodem.zgethdr(line.Port, ref hdr, 0, ref pos));
            Assert.Equal(Zmodem.ERROR, Zmodem.zrdata(line.Port, ref buf, ref n));

            // five CANs cancel, before a header and within a subpacket
            line.PeerPort.Write("\x18\x18\x18\x18\x18");
            Assert.Equal(Zmodem.ZCAN, Zmodem.zgethdr(line.Port, ref hdr, 0, ref pos));
            line.PeerPort.Write("ab\x18\x18\x18\x18\x18");
            // CAN is the same byte as ZDLE, so zdlread counts these five toward GOTCAN, which
            // zrdata turns into ZCAN.
            Assert.Equal(Zmodem.ZCAN, Zmodem.zrdata(line.Port, ref buf, ref n));
        }
    }
}
