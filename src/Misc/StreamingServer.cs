using System;
using Un4seen.Bass.AddOn.Tags;

namespace Un4seen.Bass.Misc
{
    /// <summary>
    /// Base of the streaming servers that serve an encoder's output.
    /// </summary>
    [Serializable]
    public abstract class StreamingServer
    {
        public enum STREAMINGERROR
        {
            Ok = 0,
            Error_EncoderError = 1,
            Error_CreatingConnection = 2
        }

        /// <summary>
        /// The encoder may be null here; a server checks it itself.
        /// </summary>
        protected StreamingServer(IBaseEncoder encoder, bool useBASS)
        {
            this.Encoder = encoder;
        }

        public IBaseEncoder Encoder { get; private set; }
        public STREAMINGERROR LastError { get; protected set; }
        public string LastErrorMessage { get; protected set; }
        public string SongTitle { get; protected set; }

        /// <summary>
        /// Send titles as UTF-8 rather than in the server's own code page.
        /// </summary>
        public bool ForceUTF8TitleUpdates { get; set; }

        public abstract bool IsConnected { get; }
        public abstract bool Connect();
        public abstract bool Disconnect();
        public abstract bool Login();
        public abstract int SendData(IntPtr buffer, int length);
        public abstract bool UpdateTitle(string song, string url);
        public abstract bool UpdateTitle(TAG_INFO tag, string url);
        public abstract int GetListeners(string password);
        public abstract string GetStats(string password);
    }
}
