using System;
// Inside LastSharp.Audio the name Audio is the namespace.
using DirectXAudio = Microsoft.DirectX.AudioVideoPlayback.Audio;

namespace LastSharp.Audio {
    /// <summary>
    /// Plays through Managed DirectX's AudioVideoPlayback, one Audio at a time. Only the end of a
    /// file (Audio's Ending) is reported; a stop is not.
    /// </summary>
    public class DirectXAudioPlayer : IAudioPlayer {
        private class DirectXTrack : IAudioTrack {
            public DirectXAudio Audio;
            public bool Finished = false;
            public bool IsFinished { get { return Finished; } }
            public bool IsPaused { get { return !Finished && Audio.Paused; } }
            public int Position { get { return (int)(Audio.CurrentPosition * 1000); } }
        }

        private DirectXTrack current = null;
        /// <summary>In hundredths of a decibel, as Audio takes it.</summary>
        private int volume = 0;

        public event IAudioPlayerEndingHandler OnAudioPlayerEnding;

        public bool IsPlaying {
            get { return current != null && !current.Finished && current.Audio.Playing; }
        }

        public IAudioTrack CurrentTrack {
            get { return current; }
        }

        public void Play(String file) {
            if (current != null) {
                End(current);
                current.Audio.Dispose();
            }
            DirectXTrack track = new DirectXTrack { Audio = new DirectXAudio(file) };
            track.Audio.Ending += delegate {
                if (End(track) && OnAudioPlayerEnding != null) {
                    OnAudioPlayerEnding(track, true);
                }
            };
            track.Audio.Volume = volume;
            current = track;
            track.Audio.Play();
        }

        /// <summary>Stops the track; false if it had ended already.</summary>
        private bool End(DirectXTrack track) {
            lock (track) {
                if (track.Finished) {
                    return false;
                }
                track.Finished = true;
            }
            track.Audio.Stop();
            return true;
        }

        public void Stop() {
            if (current != null) {
                End(current);
            }
        }

        public void StopAll() {
            Stop();
        }

        public void Pause() {
            if (IsPlaying) {
                current.Audio.Pause();
            }
        }

        public void Resume() {
            if (current != null && !current.Finished) {
                current.Audio.Play();
            }
        }

        public void Volume(double volume) {
            // 20 * log10 of the share gives decibels; 0.5 is about -6 dB.
            this.volume = volume <= 0.0001 ? -10000 : (int)(2000 * Math.Log10(volume));
            if (current != null) {
                current.Audio.Volume = this.volume;
            }
        }

        public void SetPosition(int ms) {
            if (current != null && !current.Finished) {
                current.Audio.CurrentPosition = ms / 1000.0;
            }
        }
    }
}
