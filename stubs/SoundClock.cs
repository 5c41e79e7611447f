// Part of the stand-ins for irrKlang (stubs/irrKlang) and Managed DirectX (stubs/DirectX), which
// play no sound: the clock that stands for a sound, compiled into both.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Stubs {
    /// <summary>
    /// A sound that is not heard: its position runs with the clock from 0 to the length that the
    /// MP3's tags (or its frames) give, and on reaching the length the clock halts and calls ended.
    /// </summary>
    internal class SoundClock {
        private class Source : TagLib.File.IFileAbstraction {
            public String Name { get; set; }
            public Stream ReadStream { get; set; }
            public Stream WriteStream { get { return ReadStream; } }
            public void CloseStream(Stream stream) { }
        }

        /// <summary>In ms.</summary>
        public readonly int Length;
        private readonly Stopwatch watch = new Stopwatch();
        private readonly Timer timer;
        private readonly Action ended;
        private int start = 0;

        /// <summary>The MP3 file of that name, or the stream where one is given.</summary>
        public SoundClock(String name, Stream stream, Action ended) {
            Source source = new Source { Name = name, ReadStream = new MemoryStream() };
            using (Stream s = stream ?? File.OpenRead(name)) {
                s.CopyTo(source.ReadStream);
            }
            source.ReadStream.Position = 0;
            using (TagLib.File file = TagLib.File.Create(source, "audio/mpeg", TagLib.ReadStyle.Average)) {
                Length = (int)file.Properties.Duration.TotalMilliseconds;
            }
            this.ended = ended;
            timer = new Timer(Elapsed);
        }

        public bool Running {
            get { return watch.IsRunning; }
        }

        /// <summary>In ms; setting it seeks.</summary>
        public int Position {
            get { lock (watch) return Math.Min(Length, start + (int)watch.ElapsedMilliseconds); }
            set { lock (watch) Seek(value, watch.IsRunning); }
        }

        /// <summary>Starts or halts the clock at its position.</summary>
        public void Run(bool run) {
            lock (watch) Seek(Position, run);
        }

        private void Seek(int position, bool run) {
            start = Math.Max(0, Math.Min(Length, position));
            watch.Reset();
            if (run) {
                watch.Start();
            }
            timer.Change(run ? Length - start : Timeout.Infinite, Timeout.Infinite);
        }

        private void Elapsed(object state) {
            lock (watch) {
                if (!watch.IsRunning || Position < Length) {
                    Seek(Position, watch.IsRunning);
                    return;
                }
                Run(false);
            }
            ended();
        }
    }
}
