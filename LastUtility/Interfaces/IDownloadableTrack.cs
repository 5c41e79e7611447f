/*
 * Declares a track that downloads itself into a folder. It reports progress in percent and, at the
 * end, whether it succeeded, was canceled or failed with an error.
 */
using System;

namespace LastUtility.Interfaces {
    public delegate void DownloadProgressHandler(int percent);
    public delegate void DownloadFinishedHandler(Boolean success, Boolean canceled, Exception error, IDownloadableTrack track);

    public interface IDownloadableTrack : ILastFMTrack {
        event DownloadProgressHandler OnDownloadProgress;
        event DownloadFinishedHandler OnDownloadFinished;
        Boolean IsBusy { get; }
        void Download(String dir);
        void StopDownload();
    }
}
