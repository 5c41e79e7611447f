using System;

namespace LastSharp.Audio {
    /// <summary>
    /// Plays nothing: used when no audio engine is chosen or irrKlang fails. Nothing is ever
    /// playing, so there is no current track and no end to report.
    /// </summary>
    public class DummyAudioPlayer : IAudioPlayer {
        public event IAudioPlayerEndingHandler OnAudioPlayerEnding { add { } remove { } }
        public bool IsPlaying { get { return false; } }
        public IAudioTrack CurrentTrack { get { return null; } }
        public void Play(String file) { }
        public void Stop() { }
        public void StopAll() { }
        public void Pause() { }
        public void Resume() { }
        public void Volume(double volume) { }
        public void SetPosition(int ms) { }
    }
}
