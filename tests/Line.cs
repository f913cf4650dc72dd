using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

// The classes keep their state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELRARIO.FileTransfer.Tests
{
    // A serial line for one test: a socat pty pair, A for the library, B for the peer (lrzsz, the example
    // or the test itself), in a folder of its own. The library's files go to Dir, the peer's to Peer.
    sealed class Line : IDisposable
    {
        /// <summary>
        /// Ends in '/', because names are appended straight to it.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("zmodem").FullName + "/";
        public string Peer => Dir + "peer/";
        public string A => Dir + "A";
        public string B => Dir + "B";
        public readonly StringWriter Log = new StringWriter();
        private readonly Process socat;
        private readonly List<Process> peers = new List<Process>();
        private SerialPort port, peerPort;

        public Line()
        {
            Directory.CreateDirectory(Peer);
            // raw,echo=0: bytes pass unchanged and nothing is echoed back.
            socat = Process.Start("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}");
            // socat makes the links once the ptys exist; this waits up to 100 × 50 ms = 5 s and
            // goes on regardless.
            for (int n = 0; n < 100 && !(File.Exists(A) && File.Exists(B)); n++)
                Thread.Sleep(50);
            // Tests read this log, e.g. for the resume position.
            Console.SetError(Log);    // Debug.Print's messages
        }

        /// <summary>
        /// Opened on first use, so a test that gives B to lrzsz or the example never holds it.
        /// </summary>
        public SerialPort Port => port ??= Open(A);
        public SerialPort PeerPort => peerPort ??= Open(B);

        private static SerialPort Open(string path)
        {
            SerialPort p = new SerialPort(path);
            p.Open();
            return p;
        }

        // Starts lrzsz's sz or rz on B, in Peer.
        public void Start(string command)
        {
            // exec makes sz or rz itself the process that Dispose kills, not the shell.
            peers.Add(Process.Start(new ProcessStartInfo("sh", new[] { "-c", $"exec {command} <{B} >{B} 2>/dev/null" }) { WorkingDirectory = Peer }));
        }

        // Starts the library's example: "send PORT FILE" or "receive PORT [PREFIX]".
        public void Example(string args)
        {
            peers.Add(Process.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll") + " " + args));
        }

        // The exit code of the peer started first.
        public int Wait()
        {
            Assert.True(peers[0].WaitForExit(60000), "peer still running");
            return peers[0].ExitCode;
        }

        // Calls doTasks() until it returns false.
        public static void Run(Func<bool> doTasks)
        {
            // The limit is checked only between calls; a call that blocks is not cut short.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (doTasks())
                Assert.True(DateTime.Now < end, "doTasks() still true after 60 s");
        }

        // Receives what the peer sends with a ZmodemReceiver set up by setup; its files go to Dir.
        public ZmodemReceiver Receive(Action<ZmodemReceiver> setup = null)
        {
            ZmodemReceiver receiver = new ZmodemReceiver(Port, false);
            receiver.filePrefix = Dir;
            setup?.Invoke(receiver);
            Run(receiver.doTasks);
            return receiver;
        }

        public static byte[] Data(int length, int seed)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        public void Dispose()
        {
            // Restores standard error so later messages do not go to a Log that is being dropped.
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            foreach (Process p in peers)
                if (!p.HasExited)
                    p.Kill();
            port?.Close();
            peerPort?.Close();
            // The ports are closed before socat goes, and the folder is deleted only after every
            // process is gone.
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
