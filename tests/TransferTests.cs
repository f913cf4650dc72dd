/*
 * Runs file transfers in both directions between this library and the lrzsz tools rz and sz, and
 * between two runs of the example program. Each test uses a fresh Line, writes source files into
 * Dir or Peer, and checks that the copy on the other side matches byte for byte. Most tests also
 * check for a zero result from Wait.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ELRARIO.FileTransfer.Tests
{
    // Sending and receiving files against lrzsz and between the example's two sides.
    public class TransferTests
    {
        [Fact]
        public void SenderToRz()
        {
            using Line line = new Line();
            // Casting to byte wraps modulo 256, so i = 256 becomes 0, and every byte value from 0
            // to 255 appears in the data.
            byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(line.Dir + "all-äöü.bin", data);
            line.Start("rz");
            Line.Run(new ZmodemSender(line.Port, line.Dir + "all-äöü.bin").doTasks);
            Assert.Equal(0, line.Wait());
            Assert.Equal(data, File.ReadAllBytes(line.Peer + "all-äöü.bin"));
            Assert.DoesNotContain("Jumping", line.Log.ToString());    // rz asked for nothing again
        }

        [Fact]
        public void SzBatchToReceiver()
        {
            using Line line = new Line();
            File.WriteAllBytes(line.Peer + "a", Line.Data(5000, 1));
            // The two files differ in size and fill value, so a mix-up between them fails the
            // comparison.
            File.WriteAllBytes(line.Peer + "b", Line.Data(70000, 2));
            line.Start("sz a b");
            line.Receive();
            Assert.Equal(0, line.Wait());
            Assert.Equal(File.ReadAllBytes(line.Peer + "a"), File.ReadAllBytes(line.Dir + "a"));
            Assert.Equal(File.ReadAllBytes(line.Peer + "b"), File.ReadAllBytes(line.Dir + "b"));
        }

        [Fact]
        public void ExampleSendToExampleReceive()
        {
            using Line line = new Line();
            byte[] data = Line.Data(20000, 3);
            File.WriteAllBytes(line.Dir + "f", data);
            line.Example($"receive {line.B} {line.Peer}");
            line.Example($"send {line.A} {line.Dir}f");
            Assert.Equal(0, line.Wait());
            Assert.Equal(data, File.ReadAllBytes(line.Peer + "f"));
        }

        [Fact]
        public void SenderWithoutFileStops()
        {
            using Line line = new Line();
            line.Start("rz");
            Line.Run(new ZmodemSender(line.Port, line.Dir + "missing").doTasks);
            // Only the logged message is checked here; this test never calls Wait.
            Assert.Contains("File Does Not Exist, exiting", line.Log.ToString());
        }
    }
}
