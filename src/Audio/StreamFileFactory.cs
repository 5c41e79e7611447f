using System;
using System.Collections.Generic;
using System.IO;
using IrrKlang;
using LastUtility.Static;

namespace LastSharp.Audio {
    /// <summary>
    /// Opens for irrKlang the web addresses it is to play, with the connection settings, and keeps
    /// the streams so that they can be closed; files are left to irrKlang.
    /// </summary>
    public class StreamFileFactory : IFileFactory {
        private static readonly List<Stream> Streams = new List<Stream>();

        public Stream openFile(String filename) {
            if (!filename.StartsWith("http://") && !filename.StartsWith("https://")) {
                return null;
            }
            Stream stream = Utilities.CreateRequest(filename, true).GetResponse().GetResponseStream();
            lock (Streams) Streams.Add(stream);
            return stream;
        }

        public static void CloseAllInternetStreams() {
            lock (Streams) {
                foreach (Stream stream in Streams) {
                    stream.Close();
                }
                Streams.Clear();
            }
        }
    }
}
