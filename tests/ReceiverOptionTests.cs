/*
 * Each test puts files under Dir, starts lrzsz's sz (or the example's sender) on the peer side,
 * and runs a ZmodemReceiver set up by a setup action. It then checks the bytes, write times or log
 * that result. SzOverOld holds the shared arrangement, so most tests only choose sz's arguments
 * and the option under test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ELRARIO.FileTransfer.Tests
{
    // What ZmodemReceiver does with files that already exist, resume, ASCII and the name prefix.
    public class ReceiverOptionTests
    {
        /// <summary>
        /// Old is 5000 bytes and New 1000 bytes, from different seeds, so any mix of the two shows
        /// in both length and content.
        /// </summary>
        private static readonly byte[] Old = Line.Data(5000, 10);
        private static readonly byte[] New = Line.Data(1000, 11);

        // sz sends New as a, and b when named; the local a holds Old.
        private static Line SzOverOld(string sz, Action<ZmodemReceiver> setup)
        {
            Line line = new Line();
            // The peer's a and b both hold New while the local a holds Old, so one name conflicts
            // and the other is fresh.
            File.WriteAllBytes(line.Peer + "a", New);
            File.WriteAllBytes(line.Peer + "b", New);
            File.WriteAllBytes(line.Dir + "a", Old);
            line.Start(sz);
            // Receive sets filePrefix to Dir and then runs setup before the first doTasks(), so
            // setup can change local files under filePrefix.
            line.Receive(setup);
            Assert.Equal(0, line.Wait());
            return line;
        }

        [Fact]
        public void ExistingFileIsSkipped()
        {
            using Line line = SzOverOld("sz a b", null);
            Assert.Equal(Old, File.ReadAllBytes(line.Dir + "a"));
            Assert.Equal(New, File.ReadAllBytes(line.Dir + "b"));
        }

        [Fact]
        public void ClobberReplacesLongerFile()
        {
            using Line line = SzOverOld("sz -b a", r => r.RxClob = true);
            // New is shorter than Old, so equality also proves that no tail of the old 5000 bytes
            // survives.
            Assert.Equal(New, File.ReadAllBytes(line.Dir + "a"));
        }

        [Fact]
        public void RenameKeepsExistingFile()
        {
            using Line line = SzOverOld("sz a", r => r.RenameExistingFiles = true);
            Assert.Equal(Old, File.ReadAllBytes(line.Dir + "a"));
            Assert.Equal(New, File.ReadAllBytes(line.Dir + "a1"));
        }

        [Fact]
        public void AppendAddsToExistingFile()
        {
            using Line line = SzOverOld("sz a", r => r.LocalManagement = ZmodemReceiver.ManageOpts.APPEND);
            // The expected 6000 bytes are the 5000 old ones followed by the 1000 sent.
            Assert.Equal(Old.Concat(New), File.ReadAllBytes(line.Dir + "a"));
        }

        [Fact]
        public void NewerSkipsOnlyNewerFile()
        {
            using Line line = SzOverOld("sz a b", r =>
            {
                // The local a is made newer than the sender's copy, so it must stay; b gets Old
                // with an older time, so the sender's b must win.
                File.SetLastWriteTimeUtc(r.filePrefix + "a", DateTime.UtcNow.AddDays(1));
                File.WriteAllBytes(r.filePrefix + "b", Old);
                File.SetLastWriteTimeUtc(r.filePrefix + "b", new DateTime(2000, 1, 1));
                r.LocalManagement = ZmodemReceiver.ManageOpts.NEWER;
            });
            Assert.Equal(Old, File.ReadAllBytes(line.Dir + "a"));
            Assert.Equal(New, File.ReadAllBytes(line.Dir + "b"));
        }

        [Fact]
        public void CrcSkipsOnlyIdenticalFile()
        {
            DateTime past = new DateTime(2000, 1, 1);
            using Line line = SzOverOld("sz a b", r =>
            {
                File.WriteAllBytes(r.filePrefix + "a", New);
                File.SetLastWriteTimeUtc(r.filePrefix + "a", past);
                File.WriteAllBytes(r.filePrefix + "b", Line.Data(1000, 12));
                r.LocalManagement = ZmodemReceiver.ManageOpts.CRC;
            });
            // The local a already equals New, and its unchanged write time shows it was not
            // rewritten; b holds other content from seed 12, so it is replaced.
            Assert.Equal(past, File.GetLastWriteTimeUtc(line.Dir + "a"));
            Assert.Equal(New, File.ReadAllBytes(line.Dir + "b"));
        }

        [Fact]
        public void ResumeStartsAtWholeKilobytes()
        {
            using Line line = new Line();
            File.WriteAllBytes(line.Peer + "a", Old);
            File.WriteAllBytes(line.Dir + "a", Old.Take(2100).ToArray());
            line.Start("sz -r a");
            line.Receive(r => r.ResumeEnable = true);
            Assert.Equal(0, line.Wait());
            Assert.Equal(Old, File.ReadAllBytes(line.Dir + "a"));
            // The local a has 2100 bytes, and the receiver is expected to resume at 2048, the
            // largest multiple of 1024 not above it, never from zero.
            Assert.Contains("BYTES SO FAR: 2048 of 5000", line.Log.ToString());
            Assert.DoesNotContain("BYTES SO FAR: 0 of", line.Log.ToString());
        }

        [Fact]
        public void AsciiDropsCrAndStopsAtCtrlZ()
        {
            using Line line = new Line();
            File.WriteAllText(line.Peer + "t", "one\r\ntwo\r\n\u001amore");
            line.Example($"send {line.B} {line.Peer}t");
            line.Receive(r => r.RxASCII = true);
            // The CR of each line is gone, and nothing after the Ctrl-Z byte is kept.
            Assert.Equal("one\ntwo\n", File.ReadAllText(line.Dir + "t"));
        }

        [Fact]
        public void PrefixFolderIsCreated()
        {
            using Line line = new Line();
            File.WriteAllBytes(line.Peer + "a", New);
            line.Start("sz --full-path a ../peer/a");    // the second name leads out of the prefix's folder
            line.Receive(r => r.filePrefix += "in/sub/");
            Assert.Equal(0, line.Wait());
            // The prefix's two missing folders are created.
            Assert.Equal(New, File.ReadAllBytes(line.Dir + "in/sub/a"));
            Assert.False(Directory.Exists(line.Dir + "in/peer"));
        }
    }
}
