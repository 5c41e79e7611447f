using System;
using IrrKlang;

namespace LastSharp.Audio {
    /// <summary>
    /// Plays through irrKlang's engine; web addresses are opened by StreamFileFactory. Every stop
    /// of a sound is reported, finished only when it played to its end.
    /// </summary>
    public class IrrKlangAudioPlayer : IAudioPlayer, ISoundStopEventReceiver {
        private class IrrKlangTrack : IAudioTrack {
            public ISound Sound;
            public bool IsFinished { get { return Sound.Finished; } }
            public bool IsPaused { get { return Sound.Paused && !Sound.Finished; } }
            public int Position { get { return (int)Sound.PlayPosition; } }
        }

        private ISoundEngine engine = new ISoundEngine();
        private IrrKlangTrack current = null;

        public event IAudioPlayerEndingHandler OnAudioPlayerEnding;

        public IrrKlangAudioPlayer() {
            engine.AddFileFactory(new StreamFileFactory());
        }

        public bool IsPlaying {
            get { return current != null && !current.Sound.Finished && !current.Sound.Paused; }
        }

        public IAudioTrack CurrentTrack {
            get { return current; }
        }

        public void Play(String file) {
            ISound sound = engine.Play2D(file);
            if (sound != null) {
                current = new IrrKlangTrack { Sound = sound };
                sound.setSoundStopEventReceiver(this, current);
            }
        }

        public void OnSoundStopped(ISound sound, StopEventCause reason, object userData) {
            if (OnAudioPlayerEnding != null) {
                OnAudioPlayerEnding((IAudioTrack)userData, reason == StopEventCause.SoundFinishedPlaying);
            }
        }

        public void Stop() {
            if (current != null) {
                current.Sound.Stop();
            }
        }

        public void StopAll() {
            engine.StopAllSounds();
        }

        public void Pause() {
            if (current != null) {
                current.Sound.Paused = true;
            }
        }

        public void Resume() {
            if (current != null) {
                current.Sound.Paused = false;
            }
        }

        public void Volume(double volume) {
            engine.SoundVolume = (float)volume;
        }

        public void SetPosition(int ms) {
            if (current != null) {
                current.Sound.PlayPosition = (uint)ms;
            }
        }
    }
}
