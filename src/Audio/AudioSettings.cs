namespace LastSharp.Audio {
    public enum AudioSettings {
        NONE,
        IRRKLANG,
        DIRECTX
    }
}
