using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LastUtility.Classes;
using LastUtility.Interfaces;
using Xunit;

namespace LastSharp.Tests {
    public class DownloadTests {
        /// <summary>A server that answers the first bytes of a long file and then sends nothing.</summary>
        private static String StallingServer() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() => {
                var client = listener.AcceptTcpClient();
                var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n" + new String('x', 2000));
                client.GetStream().Write(head, 0, head.Length);
                Thread.Sleep(15000);
                client.Close();
                listener.Stop();
            }) {IsBackground = true}.Start();
            return "http://127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port + "/a.mp3";
        }

        private static Tuple<Boolean, Boolean, Exception> Download(Track track, String dir, Action<Track> whileLoading) {
            Tuple<Boolean, Boolean, Exception> result = null;
            var progress = new ManualResetEvent(false);
            track.OnDownloadProgress += p => progress.Set();
            track.OnDownloadFinished += (s, c, e, t) => result = Tuple.Create(s, c, e);
            track.Download(dir);
            Assert.True(progress.WaitOne(10000));
            whileLoading(track);
            UI.WaitFor(() => result != null, 20000);
            Assert.False(track.IsBusy);
            return result;
        }

        [Fact]
        public void StopEndsTheDownloadAsCanceledAndRemovesThePartialFile() {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            var track = new Track("Waterloo", "Abba", "Gold", 1000, StallingServer(), "");
            var result = Download(track, dir, t => t.StopDownload());

            Assert.False(result.Item1);
            Assert.True(result.Item2);
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void DownloadThatReceivesNothingEndsInATimeout() {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            Track.CheckForDownloadTimeout = true;
            Track.DownloadTimeout = 1500;
            var result = Download(new Track("SOS", "Abba", "Gold", 1000, StallingServer(), ""), dir, t => {});
            Track.DownloadTimeout = 30000;

            Assert.False(result.Item1);
            Assert.False(result.Item2);
            Assert.IsType<TimeoutException>(result.Item3);
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
