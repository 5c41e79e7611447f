// Stand-in for irrKlang's .NET binding (irrKlang.NET4.dll, namespace IrrKlang), which NuGet does
// not serve and which drives a sound device. It holds only the members that LastSharp calls and
// plays no sound: a sound's position runs with the clock, its length comes from the MP3's tags
// (or the stream a file factory opens), it pauses, seeks and ends, and its stop event receiver
// hears of its end from another thread, as from irrKlang's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Stubs;

namespace IrrKlang {
    public enum StopEventCause {
        SoundFinishedPlaying,
        SoundStoppedByUser,
        SoundStoppedBySourceRemoval
    }

    public interface ISoundStopEventReceiver {
        void OnSoundStopped(ISound sound, StopEventCause reason, object userData);
    }

    /// <summary>Opens the files that the engine is to play; null leaves the name to the engine.</summary>
    public interface IFileFactory {
        Stream openFile(String filename);
    }

    public class ISoundEngine {
        private readonly List<IFileFactory> factories = new List<IFileFactory>();
        private readonly List<ISound> sounds = new List<ISound>();

        /// <summary>Volume of all sounds, 0 to 1.</summary>
        public float SoundVolume { get; set; } = 1;

        public void AddFileFactory(IFileFactory factory) {
            factories.Insert(0, factory);
        }

        /// <summary>Plays the file at once; null where it can't be opened or read.</summary>
        public ISound Play2D(String soundFilename) {
            try {
                Stream stream = null;
                foreach (IFileFactory factory in factories) {
                    if ((stream = factory.openFile(soundFilename)) != null) {
                        break;
                    }
                }
                ISound sound = new ISound(this, soundFilename, stream);
                lock (sounds) sounds.Add(sound);
                return sound;
            } catch {
                return null;
            }
        }

        public void StopAllSounds() {
            ISound[] all;
            lock (sounds) all = sounds.ToArray();
            foreach (ISound sound in all) {
                sound.Stop();
            }
        }

        internal void Remove(ISound sound) {
            lock (sounds) sounds.Remove(sound);
        }
    }

    public class ISound {
        private readonly ISoundEngine engine;
        private readonly SoundClock clock;
        private ISoundStopEventReceiver receiver = null;
        private object userData = null;
        private bool paused = false;

        internal ISound(ISoundEngine engine, String name, Stream stream) {
            this.engine = engine;
            clock = new SoundClock(name, stream, () => End(StopEventCause.SoundFinishedPlaying));
            clock.Run(true);
        }

        public bool Finished { get; private set; }

        /// <summary>In ms.</summary>
        public uint PlayLength {
            get { return (uint)clock.Length; }
        }

        /// <summary>In ms; setting it seeks.</summary>
        public uint PlayPosition {
            get { return (uint)clock.Position; }
            set { clock.Position = (int)value; }
        }

        public bool Paused {
            get { return paused; }
            set {
                lock (this) {
                    paused = value;
                    clock.Run(!value && !Finished);
                }
            }
        }

        public void setSoundStopEventReceiver(ISoundStopEventReceiver receiver, object userData) {
            this.receiver = receiver;
            this.userData = userData;
        }

        public void Stop() {
            End(StopEventCause.SoundStoppedByUser);
        }

        private void End(StopEventCause reason) {
            lock (this) {
                if (Finished) {
                    return;
                }
                Finished = true;
                clock.Run(false);
            }
            engine.Remove(this);
            ISoundStopEventReceiver r = receiver;
            if (r != null) {
                ThreadPool.QueueUserWorkItem(o => r.OnSoundStopped(this, reason, userData));
            }
        }
    }
}
