using System;

namespace LastSharp.Audio {
    public delegate void IAudioPlayerEndingHandler(IAudioTrack track, bool finished);

    public interface IAudioTrack {
        bool IsFinished { get; }
        bool IsPaused { get; }
        /// <summary>Position in ms.</summary>
        int Position { get; }
    }

    public interface IAudioPlayer {
        event IAudioPlayerEndingHandler OnAudioPlayerEnding;
        bool IsPlaying { get; }
        IAudioTrack CurrentTrack { get; }
        void Play(String file);
        void Stop();
        void StopAll();
        void Pause();
        void Resume();
        /// <summary>0.0 to 1.0.</summary>
        void Volume(double volume);
        void SetPosition(int ms);
    }
}
