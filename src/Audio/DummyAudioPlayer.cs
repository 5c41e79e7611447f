using System;

namespace LastSharp.Audio {
    public class DummyAudioPlayer : IAudioPlayer {
        public event IAudioPlayerEndingHandler OnAudioPlayerEnding;
        public bool IsPlaying { get { throw new NotImplementedException(); } }
        public IAudioTrack CurrentTrack { get { throw new NotImplementedException(); } }
        public void Play(String file) { throw new NotImplementedException(); }
        public void Stop() { throw new NotImplementedException(); }
        public void StopAll() { throw new NotImplementedException(); }
        public void Pause() { throw new NotImplementedException(); }
        public void Resume() { throw new NotImplementedException(); }
        public void Volume(double volume) { throw new NotImplementedException(); }
        public void SetPosition(int ms) { throw new NotImplementedException(); }
    }
}
