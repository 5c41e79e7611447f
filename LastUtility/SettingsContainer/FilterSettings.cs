namespace LastUtility.SettingsContainer {
    /// <summary>The filters, in the order of the filter list; OFF lies outside it.</summary>
    public enum FilterSettings {
        ARTIST,
        ALBUM,
        COMPLEX,
        FILE,
        OFF = -1
    }
}
