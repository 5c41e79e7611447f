// Stand-in for Managed DirectX's AudioVideoPlayback (Microsoft.DirectX.AudioVideoPlayback.dll),
// which NuGet does not serve and which drives a sound device. It holds only the members that
// LastSharp calls and plays no sound: the position runs with the clock, the length comes from
// the MP3's tags (or the web stream), it pauses, seeks, stops, and raises Ending at the end.
using System;
using System.IO;
using System.Net;
using Stubs;

namespace Microsoft.DirectX.AudioVideoPlayback {
    public class Audio : IDisposable {
        private readonly SoundClock clock;

        public event EventHandler Ending;

        /// <summary>Opens the file or web address.</summary>
        public Audio(String fileName) {
            Stream web = fileName.StartsWith("http") ? WebRequest.Create(fileName).GetResponse().GetResponseStream() : null;
            clock = new SoundClock(fileName, web, () => {
                if (Ending != null) {
                    Ending(this, EventArgs.Empty);
                }
            });
        }

        public bool Playing {
            get { return clock.Running; }
        }

        public bool Paused { get; private set; }

        /// <summary>In seconds; setting it seeks.</summary>
        public double CurrentPosition {
            get { return clock.Position / 1000.0; }
            set { clock.Position = (int)(value * 1000); }
        }

        /// <summary>In hundredths of a decibel, from -10000 (silent) to 0 (full).</summary>
        public int Volume { get; set; }

        public void Play() {
            Paused = false;
            clock.Run(true);
        }

        public void Pause() {
            Paused = true;
            clock.Run(false);
        }

        /// <summary>Halts and goes back to the start.</summary>
        public void Stop() {
            Paused = false;
            clock.Run(false);
            clock.Position = 0;
        }

        public void Dispose() {
            clock.Run(false);
        }
    }
}
