/*
 * Each test drives a ZmodemReceiver on Line's port A. The peer side is sz, no sender at all, the
 * example's sender after a check of the ZRINIT flag, or hand-built frames written with Zmodem on
 * the peer port while the replies are read back byte by byte.
 */
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace ELRARIO.FileTransfer.Tests
{
    // ZmodemReceiver's session: long batches, a silent sender, control-character escaping, the attention string.
    public class SessionTests
    {
        [Fact]
        public void TwelveFilesInOneSession()
        {
            using Line line = new Line();
            string[] names = Enumerable.Range(1, 12).Select(n => "f" + n).ToArray();
            foreach (string name in names)
                File.WriteAllBytes(line.Peer + name, Line.Data(100, name.Length));
            line.Start("sz " + string.Join(" ", names));
            line.Receive();
            Assert.Equal(0, line.Wait());
            Assert.All(names, name => Assert.Equal(File.ReadAllBytes(line.Peer + name), File.ReadAllBytes(line.Dir + name)));
        }

        [Fact]
        public void SilentSenderTimesOut()
        {
            using Line line = new Line();
            // No peer is started, so nothing answers; the test passes once doTasks() turns false
            // within Line.Run's 60 s.
            line.Receive(r => r.Timeout = 1);    // doTasks() turns false after ten ZRINITs
        }

        [Fact]
        public void ZctlEscAsksSenderToEscape()
        {
            using Line line = new Line();
            ZmodemReceiver receiver = new ZmodemReceiver(line.Port, false) { filePrefix = line.Dir, ZctlEsc = true, Timeout = 1 };
            Assert.True(receiver.doTasks());
            byte[] hdr = new byte[4];
            uint pos = 0;
            Assert.Equal(Zmodem.ZRINIT, Zmodem.zgethdr(line.PeerPort, ref hdr, 0, ref pos));
            // ZF0 is hdr[3], and the receiver's ZctlEsc shows up there as the ESCCTL bit.
            Assert.Equal(Zmodem.ESCCTL, hdr[Zmodem.ZF0] & Zmodem.ESCCTL);
            line.PeerPort.Close();

            // control characters the receiver drops unless they come escaped
            byte[] data = Enumerable.Range(0, 4000).Select(i => (byte)(i % 64)).ToArray();
            File.WriteAllBytes(line.Peer + "c", data);
            line.Example($"send {line.B} {line.Peer}c");
            Line.Run(receiver.doTasks);
            Assert.Equal(data, File.ReadAllBytes(line.Dir + "c"));
        }

        [Fact]
        public void AnswersToSubpackets()
        {
            using Line line = new Line();
            ZmodemReceiver receiver = new ZmodemReceiver(line.Port, false) { filePrefix = line.Dir };
            SerialPort sender = line.PeerPort;
            byte[] attn = Encoding.ASCII.GetBytes("AB");
            byte[] info = Encoding.ASCII.GetBytes("f\0" + "6\0");
            byte[] data = Encoding.ASCII.GetBytes("xyz");
            // The static Txfcs32 may still be true from an earlier test. Setting it false keeps
            // these headers ZBIN, so zrdata expects the CRC-16 that zsdata sends.
            Zmodem.Txfcs32 = false;
            Zmodem.stohdr(0);
            Zmodem.zsbhdr(sender, Zmodem.ZSINIT, ref Zmodem.Txhdr);
            Zmodem.zsdata(sender, ref attn, 2, Zmodem.ZCRCW);
            Zmodem.zsbhdr(sender, Zmodem.ZFILE, ref Zmodem.Txhdr);
            Zmodem.zsdata(sender, ref info, (ushort)info.Length, Zmodem.ZCRCW);
            Zmodem.zsbhdr(sender, Zmodem.ZDATA, ref Zmodem.Txhdr);
            Zmodem.zsdata(sender, ref data, 3, Zmodem.ZCRCW);
            // The second ZDATA starts at offset 3, after the first subpacket's three bytes.
            Zmodem.stohdr(3);
            Zmodem.zsbhdr(sender, Zmodem.ZDATA, ref Zmodem.Txhdr);
            sender.Write("xyz\x18h\0\0");    // broken CRC

            // a ZACK for the good ZCRCW subpacket, then the attention string and a ZRPOS for the broken one
            Task receiving = Task.Run(() => Line.Run(receiver.doTasks));
            // Read with rclhdr, both headers carry position 3: one is a ZACK (type 03), the other
            // a ZRPOS (type 09).
            string zack = "**\u0018B0303000000", zrpos = "**\u0018B0903000000";
            StringBuilder seen = new StringBuilder();
            // ReadByte throws after 5 s instead of waiting forever if the ZRPOS never comes.
            sender.ReadTimeout = 5000;
            while (!seen.ToString().EndsWith(zrpos))
                seen.Append((char)sender.ReadByte());
            // Five CANs end the session, so receiving.Wait() can return.
            sender.Write("\x18\x18\x18\x18\x18");
            receiving.Wait();
            Assert.Matches(Regex.Escape(zack) + ".*AB\0*" + Regex.Escape(zrpos) + "$", seen.ToString());
        }
    }
}
