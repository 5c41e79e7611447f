namespace LastUtility.Interfaces {
    /// <summary>
    /// What the Last.fm classes ask the program that uses them.
    /// </summary>
    public interface ILastFMHelper {
        /// <summary>Pause in milliseconds between two playlist requests.</summary>
        int GetTuneInPause();
    }
}
