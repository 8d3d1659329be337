/*
 * Serves the buffered MP3 encoder's output straight to TCP clients using the ICY protocol, with no
 * separate streaming server involved. Connect needs an encoder that is already running; it binds a
 * listening socket and starts an accept thread. That thread gives each client the lowest free
 * encoder reader index and a ListenerConnection thread of its own. The listener thread reads the
 * client's GET request and sends an ICY header. It then pulls 512-byte chunks from its reader and
 * sends them, adding a StreamTitle block after every metadata interval if the client asked for
 * metadata. The reader list and the listener count are shared between threads under a lock, and
 * _doStop tells every loop to end when Disconnect runs.
 */
namespace Un4seen.Bass.Misc
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Text;
    using System.Threading;
    using Un4seen.Bass;
    using Un4seen.Bass.AddOn.Tags;

    [Serializable]
    [SuppressUnmanagedCodeSecurity]
    public sealed class SHOUTcastServer : StreamingServer
    {
        private IBaseBufferedEncoder _mp3Encoder;
        private bool _isStarted;
        private int _listenerCount;
        /// <summary>
        /// Holds the reader indices that are in use. Locking the list itself also guards
        /// _listenerCount, so the two always change together.
        /// </summary>
        private readonly System.Collections.Generic.List<int> _readers = new System.Collections.Generic.List<int>();
        private System.Net.Sockets.Socket _serverSocket;
        private Thread _serverAcceptThread;
        /// <summary>
        /// Volatile because the accept thread and every listener thread poll this flag while
        /// StopServer sets it from another thread.
        /// </summary>
        private volatile bool _doStop;
        public string StreamDescription;
        public string StreamGenre;
        public string StreamUrl;
        public int NetworkPort;
        /// <summary>
        /// NetworkClients is the maximum number of simultaneous listeners, and it is also used as
        /// the listen backlog.
        /// </summary>
        public int NetworkClients;

        public SHOUTcastServer(IBaseBufferedEncoder encoder) : base(encoder, true)
        {
            // These defaults are assigned before the null check runs, but by then the base
            // constructor has already received the encoder.
            this.StreamDescription = "BASS Audio Source";
            this.StreamGenre = "";
            this.StreamUrl = "";
            this.NetworkPort = 8000;
            this.NetworkClients = 1;
            if (encoder == null)
            {
                throw new ArgumentNullException("The encoder may not be null");
            }
            if (encoder.EncoderType != BASSChannelType.BASS_CTYPE_STREAM_MP3)
            {
                throw new ArgumentException("The encoder must be MP3 or MP3 surround!");
            }
            this._mp3Encoder = encoder;
            // The file paths are cleared because listeners take the output from the encoder's
            // buffer.
            this._mp3Encoder.InputFile = null;
            this._mp3Encoder.OutputFile = null;
        }

        public override bool Connect()
        {
            // Connect does not start the encoder; it must already be running. If it is not, the
            // BASS error code selects the message, and any code not listed keeps the generic
            // encoder start error.
            if (!this._mp3Encoder.IsActive)
            {
                base.LastError = StreamingServer.STREAMINGERROR.Error_EncoderError;
                base.LastErrorMessage = "encoder start error";
                switch (Bass.BASS_ErrorGetCode())
                {
                    case BASSError.BASS_ERROR_UNKNOWN:
                        base.LastError = StreamingServer.STREAMINGERROR.Error_CreatingConnection;
                        base.LastErrorMessage = "internal BASS error";
                        break;

                    case BASSError.BASS_ERROR_FILEOPEN:
                        base.LastError = StreamingServer.STREAMINGERROR.Error_CreatingConnection;
                        base.LastErrorMessage = "file open error";
                        break;

                    case BASSError.BASS_ERROR_HANDLE:
                        base.LastError = StreamingServer.STREAMINGERROR.Error_EncoderError;
                        base.LastErrorMessage = "encoder channel error";
                        break;
                }
                this._isStarted = false;
            }
            else
            {
                this._isStarted = this.StartServer();
            }
            return this._isStarted;
        }

        private bool StartServer()
        {
            try
            {
                this._doStop = false;
                IPEndPoint localEP = new IPEndPoint(IPAddress.Any, this.NetworkPort);
                // A socket left over from an earlier Connect is closed first so the port can be
                // bound again; errors while closing it are ignored.
                if (this._serverSocket != null)
                {
                    try
                    {
                        this._serverSocket.Close(200);
                        this._serverSocket = null;
                    }
                    catch
                    {
                    }
                }
                this._serverSocket = new System.Net.Sockets.Socket(localEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // ExclusiveAddressUse keeps other sockets from sharing the port. Turning lingering
                // off lets Close return at once. NoDelay turns off Nagle batching, so small title
                // blocks go out immediately.
                this._serverSocket.ExclusiveAddressUse = true;
                this._serverSocket.LingerState = new LingerOption(false, 0);
                this._serverSocket.NoDelay = true;
                this._serverSocket.Bind(localEP);
                this._serverSocket.Listen(this.NetworkClients);
                // Accepting runs on its own thread so that Connect returns as soon as the socket
                // is listening.
                this._serverAcceptThread = new Thread(new ThreadStart(this.ServerListenerThread));
                this._serverAcceptThread.Priority = ThreadPriority.BelowNormal;
                this._serverAcceptThread.Start();
                return true;
            }
            catch (SocketException exception)
            {
                // 10004 is the WinSock code for a blocking call interrupted by a close.
                if ((exception.ErrorCode != 10004) && (exception.SocketErrorCode == SocketError.AddressAlreadyInUse))
                {
                    this._serverSocket.Close(200);
                    this._serverSocket = null;
                }
                base.LastError = StreamingServer.STREAMINGERROR.Error_CreatingConnection;
                base.LastErrorMessage = exception.Message;
                return false;
            }
            catch (Exception exception)
            {
                base.LastError = StreamingServer.STREAMINGERROR.Error_CreatingConnection;
                base.LastErrorMessage = exception.Message;
                return false;
            }
        }

        private void ServerListenerThread()
        {
            try
            {
                while (!this._doStop)
                {
                    // Accept blocks until a client connects. When StopServer closes the socket,
                    // Accept throws and the outer catch ends the thread quietly.
                    System.Net.Sockets.Socket accepted = this._serverSocket.Accept();
                    // A new listener takes the lowest reader index that no other listener holds,
                    // so readers are numbered 0 to NetworkClients - 1.
                    if (this._listenerCount < this.NetworkClients)
                    {
                        int reader = 0;
                        lock (this._readers)
                        {
                            // Example: with readers {0, 2} in use, 0 is taken and 1 is free, so
                            // the new listener gets reader 1.
                            while (this._readers.Contains(reader))
                            {
                                reader++;
                            }
                        }
                        // Creating the connection resets that reader's position before the index
                        // is registered.
                        ListenerConnection connection = new ListenerConnection(accepted, reader, this);
                        // If a stop was requested during setup, the new socket is closed instead
                        // of being registered.
                        if (!this._doStop)
                        {
                            lock (this._readers)
                            {
                                // Registering under the same lock that ReleaseReader uses keeps
                                // _readers and _listenerCount in step.
                                this._readers.Add(reader);
                                this._listenerCount++;
                            }
                            new Thread(new ThreadStart(connection.Run)) { Priority = ThreadPriority.BelowNormal }.Start();
                        }
                        else
                        {
                            accepted.Close();
                        }
                    }
                    else
                    {
                        // Clients beyond NetworkClients are closed at once without any reply.
                        accepted.Close();
                    }
                }
            }
            catch
            {
            }
        }

        public override bool Disconnect()
        {
            // The server stops before the encoder. Once IsActive turns false, any listener loops
            // still running end as well.
            this.StopServer();
            if (this._mp3Encoder.IsActive)
            {
                this._mp3Encoder.Stop();
            }
            this._isStarted = false;
            return true;
        }

        private bool StopServer()
        {
            // The flag is set first so that the accept loop and every listener loop see it by the
            // time the socket is closed.
            this._doStop = true;
            if (this._serverSocket != null)
            {
                try
                {
                    // Closing the listening socket makes the pending Accept throw, which ends the
                    // accept loop.
                    this._serverSocket.Close(200);
                    this._serverSocket = null;
                }
                catch
                {
                }
            }
            if (this._serverAcceptThread != null)
            {
                // Waits up to 10 × 100 ms = 1 s for the accept thread to finish on its own, then
                // aborts it and waits up to 20 × 100 ms = 2 s more.
                int tries = 10;
                while ((tries-- > 0) && this._serverAcceptThread.IsAlive)
                {
                    Thread.Sleep(100);
                }
            }
            if (this._serverAcceptThread != null)
            {
                try
                {
                    this._serverAcceptThread.Abort();
                }
                catch
                {
                }
            }
            if (this._serverAcceptThread != null)
            {
                int tries = 20;
                while ((tries-- > 0) && this._serverAcceptThread.IsAlive)
                {
                    Thread.Sleep(100);
                }
            }
            this._serverAcceptThread = null;
            // Listener threads are not waited for; each one ends when it sees _doStop or finds its
            // socket closed.
            return true;
        }

        /// <summary>
        /// A listener that ends gives back its reader index and its place in the count.
        /// </summary>
        private void ReleaseReader(int reader)
        {
            lock (this._readers)
            {
                this._readers.Remove(reader);
                this._listenerCount--;
            }
        }

        public override int GetListeners(string password)
        {
            // Includes listeners that hold a reader but are still waiting for their request.
            return this._listenerCount;
        }

        public override string GetStats(string password)
        {
            // Builds a small HTML status page from the current fields, with Server Running showing
            // IsConnected as 1 or 0.
            StringBuilder builder = new StringBuilder();
            builder.Append("<html><body>");
            builder.Append("<b>Stream-Info</b><br/>");
            builder.Append("<b>Current Listeners: </b>");
            builder.Append(this.GetListeners(password));
            builder.Append("<br/>");
            builder.Append("<b>Max Listeners: </b>");
            builder.Append(this.NetworkClients);
            builder.Append("<br/>");
            builder.Append("<b>Description: </b>");
            builder.Append(this.StreamDescription);
            builder.Append("<br/>");
            builder.Append("<br/>Song-Title: ");
            builder.Append(base.SongTitle);
            builder.Append("<br/>");
            builder.Append("<br/>Server Running: ");
            builder.Append(this.IsConnected ? 1 : 0);
            builder.Append("<br/>");
            builder.Append("<br/>Bitrate: ");
            builder.Append(this.Encoder.EffectiveBitrate);
            builder.Append("");
            builder.Append("<br/>");
            builder.Append("<br/>");
            builder.Append("<br/>");
            builder.Append("<b>Hz:</b> ");
            builder.Append(this.Encoder.ChannelSampleRate);
            builder.Append("<br/>");
            builder.Append("<b>Channels:</b> ");
            builder.Append(this.Encoder.ChannelNumChans);
            builder.Append("<br/>");
            builder.Append("</body></html>");
            return builder.ToString();
        }

        public override int SendData(IntPtr buffer, int length)
        {
            // Nothing is sent here because listener threads pull encoded data from the encoder's
            // buffer, so every byte is reported as handled.
            return length;
        }

        public override bool UpdateTitle(string song, string url)
        {
            // The title is only stored; each listener sends it with its next metadata block.
            base.SongTitle = song;
            return true;
        }

        public override bool UpdateTitle(TAG_INFO tag, string url)
        {
            // A null tag leaves the current title unchanged and returns false.
            if (tag == null)
            {
                return false;
            }
            base.SongTitle = tag.ToString();
            return true;
        }

        public override bool Login()
        {
            // There is no upstream server here, so there is nothing to log in to.
            return true;
        }

        public override bool IsConnected
        {
            get
            {
                // True only while the encoder holds a handle and the last Connect succeeded.
                return ((this._mp3Encoder != null) && (this._mp3Encoder.EncoderHandle != 0) && this._isStarted);
            }
        }

        private class ListenerConnection
        {
            /// <summary>
            /// Number of audio bytes between title blocks; it becomes 0 when the client does not
            /// ask for metadata.
            /// </summary>
            private int _metaInterval;
            private Socket _socket;
            private int _reader;
            private SHOUTcastServer _server;
            private IPEndPoint _remoteEndPoint;
            private Encoding _encoding;
            public DateTime Created;

            public ListenerConnection(Socket socket, int readerIndex, SHOUTcastServer parent)
            {
                this._metaInterval = 8192;
                // Code page 1252 decodes the request, and it also encodes the header and titles
                // unless UTF-8 is forced.
                this._encoding = Encoding.GetEncoding(1252);
                this.Created = DateTime.Now;
                this._socket = socket;
                this._reader = readerIndex;
                this._server = parent;
                // Places the new reader 0xE000 (57,344) bytes behind the write position, the same
                // lag the send loop later treats as its limit.
                this._server._mp3Encoder.ReaderPos(this._reader, 0xe000);
            }

            public void Run()
            {
                string request = string.Empty;
                // Polls every 100 ms for up to 5 s, reading whatever bytes are available at that
                // moment. An empty poll receives 0 bytes and the loop continues; a receive error
                // closes the socket.
                for (DateTime time = DateTime.Now; this._socket.Connected && (DateTime.Now.Subtract(time) <= TimeSpan.FromSeconds(5.0)); Thread.Sleep(100))
                {
                    try
                    {
                        byte[] buffer = new byte[this._socket.Available];
                        if (this._socket.Receive(buffer, 0, buffer.Length, SocketFlags.None) > 0)
                        {
                            request = this._encoding.GetString(buffer);
                            break;
                        }
                    }
                    catch
                    {
                        try
                        {
                            this._socket.Close();
                        }
                        catch
                        {
                        }
                        break;
                    }
                }
                // A client that hung up while the request was awaited is closed here, and its
                // reader is released.
                if (!this._socket.Connected)
                {
                    try
                    {
                        this._socket.Close();
                    }
                    catch
                    {
                    }
                    this._server.ReleaseReader(this._reader);
                }
                else
                {
                    int sidIndex = -1;
                    string sid = "1";
                    try
                    {
                        this._remoteEndPoint = this._socket.RemoteEndPoint as IPEndPoint;
                        // A request shorter than 12 characters skips parsing, so sidIndex stays -1
                        // and the request is refused.
                        if (!string.IsNullOrEmpty(request) && (request.Length >= 12))
                        {
                            sidIndex = request.IndexOf("sid:");
                            // Takes 8 characters starting at "sid:". If "sid:" is missing (index
                            // -1) or fewer than 8 characters remain, Substring throws, and the
                            // catch nulls the endpoint, which also leads to refusal.
                            sid = request.Substring(sidIndex, 8);
                        }
                    }
                    catch
                    {
                        this._remoteEndPoint = null;
                    }
                    // Only GET requests that carry "sid:" are served; every rejected path must
                    // give back the reader and count taken in the accept thread.
                    if ((this._remoteEndPoint == null) || ((sidIndex < 0) || (request.Substring(0, 3).ToUpper() != "GET")))
                    {
                        try
                        {
                            this._socket.Close();
                        }
                        catch
                        {
                        }
                        this._server.ReleaseReader(this._reader);
                    }
                    else
                    {
                        // The metadata request is matched without regard to case, with or without
                        // a space after the colon.
                        if ((request.ToLower().IndexOf("icy-metadata:1") < 0) && (request.ToLower().IndexOf("icy-metadata: 1") < 0))
                        {
                            this._metaInterval = 0;
                        }
                        // Both branches give 8192, so without metadata the block only sets how
                        // often the reader lag is checked.
                        int blockSize = (this._metaInterval == 0) ? 8192 : this._metaInterval;
                        int bytesLeft = blockSize;
                        byte[] src = new byte[512];
                        // No audio is sent unless the whole ICY header went out.
                        if (this._socket.Connected && this.SendIcyHeader(sid))
                        {
                            try
                            {
                                while (!this._server._doStop && this._socket.Connected)
                                {
                                    // A reader that lags more than 0xE000 bytes behind (the encoder
                                    // wrote on while the request was awaited, or the client is slow)
                                    // is moved up to 0xE000 behind again; waiting would only let the
                                    // lag grow.
                                    while (this._socket.Connected && (this._server._mp3Encoder.ReaderPos(this._reader) > 0xe000))
                                    {
                                        this._server._mp3Encoder.ReaderPos(this._reader, 0xe000);
                                    }
                                    // Each block takes 8192 / 512 = 16 reads of one chunk each.
                                    bytesLeft = blockSize;
                                    while (this._socket.Connected && (this._server._mp3Encoder.IsActive && (bytesLeft > 0)))
                                    {
                                        // Reads fixed 512-byte chunks; a short read closes the
                                        // connection, so exactly blockSize bytes go out between
                                        // title blocks.
                                        int length = this._server._mp3Encoder.Read(src, src.Length, this._reader, 0);
                                        if (length != src.Length)
                                        {
                                            try
                                            {
                                                this._socket.Close();
                                                break;
                                            }
                                            catch
                                            {
                                                break;
                                            }
                                        }
                                        if (!this.SendBytes(src, length))
                                        {
                                            try
                                            {
                                                this._socket.Close();
                                                break;
                                            }
                                            catch
                                            {
                                                break;
                                            }
                                        }
                                        bytesLeft -= length;
                                    }
                                    // A stopped encoder ends the stream; no title follows the
                                    // unfinished block.
                                    if (!this._server._mp3Encoder.IsActive)
                                    {
                                        break;
                                    }
                                    if (this._socket.Connected && (this._metaInterval > 0))
                                    {
                                        string s = "StreamTitle='" + this._server.SongTitle + "';";
                                        // Example: a 30-byte string gives (30 / 16 + 1) × 16 = 32
                                        // padded bytes and a count of 33. A string of exactly 32
                                        // bytes pads to 48, and the unused bytes stay zero from
                                        // the new array.
                                        int paddedLength = (((this._server.ForceUTF8TitleUpdates ? Encoding.UTF8.GetByteCount(s) : this._encoding.GetByteCount(s)) / 16) + 1) * 16;
                                        int count = paddedLength + 1;
                                        byte[] bytes = new byte[count];
                                        // The first byte gives the metadata length in 16-byte
                                        // units, as ICY clients read it. Because count is one more
                                        // than a multiple of 16, count / 16 equals paddedLength /
                                        // 16; for 33 it is 2, meaning 32 bytes follow.
                                        bytes[0] = (byte)(count / 16);
                                        if (this._server.ForceUTF8TitleUpdates)
                                        {
                                            Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 1);
                                        }
                                        else
                                        {
                                            this._encoding.GetBytes(s, 0, s.Length, bytes, 1);
                                        }
                                        if (!this.SendBytes(bytes, count))
                                        {
                                            try
                                            {
                                                this._socket.Close();
                                                break;
                                            }
                                            catch
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Every way out of streaming ends here: the socket is closed and the
                        // reader is given back.
                        try
                        {
                            this._socket.Close();
                        }
                        catch
                        {
                        }
                        this._server.ReleaseReader(this._reader);
                    }
                }
            }

            private bool SendIcyHeader(string sid)
            {
                StringBuilder builder = new StringBuilder();
                // Each header line ends with CRLF and an empty line ends the header. icy-metaint
                // tells the client how many audio bytes come between title blocks, and 0 means
                // there are none.
                builder.Append("ICY 200 OK\r\n");
                builder.Append("Content-Type: audio/mpeg\r\n");
                builder.Append("Server: Bass.SHOUTcastServer\r\n");
                builder.Append(string.Format("icy-name:{0}\r\n", this._server.StreamDescription));
                builder.Append(string.Format("icy-genre:{0}\r\n", this._server.StreamGenre));
                builder.Append(string.Format("icy-url:{0}\r\n", this._server.StreamUrl));
                builder.Append("icy-pub:1\r\n");
                builder.Append("icy-br:0\r\n");
                builder.Append(string.Format("icy-br:{0}\r\n", this._server._mp3Encoder.EffectiveBitrate));
                builder.Append(string.Format("icy-sr:{0}\r\n", this._server._mp3Encoder.TargetSamplerate));
                builder.Append(string.Format("icy-bitdepth:{0}\r\n", this._server._mp3Encoder.ChannelBitwidth));
                builder.Append(string.Format("icy-channels:{0}\r\n", this._server._mp3Encoder.ChannelNumChans));
                builder.Append(string.Format("icy-metaint:{0}\r\n", this._metaInterval));
                builder.Append("\r\n");
                // With ForceUTF8TitleUpdates set, the header is encoded as UTF-8 to match the
                // titles; otherwise code page 1252 is used.
                if (this._server.ForceUTF8TitleUpdates)
                {
                    return this.SendString(builder.ToString(), Encoding.UTF8);
                }
                return this.SendIcyResponse(builder.ToString());
            }

            private bool SendIcyResponse(string icyResponse)
            {
                return this.SendString(icyResponse, this._encoding);
            }

            private bool SendString(string response, Encoding enc)
            {
                byte[] bytes = enc.GetBytes(response);
                return this.SendBytes(bytes, bytes.Length);
            }

            private bool SendBytes(byte[] bytes, int length)
            {
                int sent = 0;
                try
                {
                    int total = 0;
                    while (this._socket.Connected && (total < length))
                    {
                        // Send may accept only part of the data, so the loop resumes from total
                        // and pauses 20 ms between partial sends.
                        sent = this._socket.Send(bytes, total, length - total, SocketFlags.None);
                        total += sent;
                        if (this._socket.Connected && (total < length))
                        {
                            Thread.Sleep(20);
                        }
                    }
                }
                catch
                {
                    sent = 0;
                }
                // Returns true when the last Send call moved at least one byte; an exception or a
                // zero length gives false.
                return (sent > 0);
            }
        }
    }
}
