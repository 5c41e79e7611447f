namespace LastUtility.LastFM {
    public enum ScrobbleAction {
        LISTENED,
        NOWPLAYING,
        LOVED,
        BANNED
    }

    public enum ScrobbleResponse {
        SUCCESS,
        FAILED
    }
}
