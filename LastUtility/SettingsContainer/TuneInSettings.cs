namespace LastUtility.SettingsContainer {
    /// <summary>The stations, in the order of the station list.</summary>
    public enum TuneInSettings {
        GLOBALTAG,
        SIMILAR,
        PLAYLIST,
        DIRECTPLAYLIST,
        NEIGHBOURS,
        LIBRARY,
        RECOMMENDED,
        MYTAGS,
        LOVED
    }
}
