using System;

namespace LastSharp.Audio {
    public class StreamFileFactory {
        public static void CloseAllInternetStreams() {
            throw new NotImplementedException();
        }
    }
}
