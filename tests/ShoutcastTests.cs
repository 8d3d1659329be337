/*
 * Runs SHOUTcastServer on a loopback port against a buffered LAME encoder whose channel is a
 * generated WAV file, and checks what TCP listeners receive. The helpers pick a free port, open
 * clients, send requests, poll conditions against a 10 s deadline, and split a reply into the ICY
 * header and the body bytes. Each test calls Disconnect in its finally block so the server's
 * threads do not outlive it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Un4seen.Bass.AddOn.Tags;
using Un4seen.Bass.Misc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SHOUTcastServer on a loopback port of its own, serving a buffered LAME encoder to listeners.
    /// </summary>
    public class ShoutcastTests
    {
        /// <summary>
        /// Code page 1252 is single-byte, so a character index in the decoded reply equals its byte
        /// offset, which Receive relies on.
        /// </summary>
        static readonly Encoding Latin = Encoding.GetEncoding(1252);

        static SHOUTcastServer Server(EncoderLAMEBuffered encoder)
        {
            // Binding port 0 makes the OS pick a free port; the listener is stopped again so the
            // server can bind that port itself.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return new SHOUTcastServer(encoder) { NetworkPort = port, NetworkClients = 2, StreamDescription = "Test stream" };
        }

        static TcpClient Listen(SHOUTcastServer server, string request = null)
        {
            TcpClient client = new TcpClient("127.0.0.1", server.NetworkPort) { ReceiveTimeout = 10000 };
            if (request != null)
                Send(client, request);
            return client;
        }

        static void Send(TcpClient client, string request)
        {
            byte[] bytes = Latin.GetBytes(request);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms and fails the test once 10 s have passed without the condition
            // holding.
            for (Stopwatch watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(20))
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
        }

        /// <summary>
        /// The ICY header, and then the given number of bytes.
        /// </summary>
        static (string header, byte[] body) Receive(TcpClient client, int length)
        {
            MemoryStream received = new MemoryStream();
            byte[] buffer = new byte[4096];
            int end;
            // Reads until the blank line ending the header has arrived and at least length bytes
            // follow it; for example, a header ending at 150 with length 16450 needs 150 + 4 +
            // 16450 bytes.
            while ((end = Latin.GetString(received.ToArray()).IndexOf("\r\n\r\n")) < 0 || received.Length < end + 4 + length)
            {
                int n = client.GetStream().Read(buffer, 0, buffer.Length);
                // Read returns 0 once the server has closed the connection, which would otherwise
                // loop forever.
                Assert.True(n > 0, "the server closed the stream");
                received.Write(buffer, 0, n);
            }
            byte[] all = received.ToArray(), body = new byte[length];
            Array.Copy(all, end + 4, body, 0, length);
            return (Latin.GetString(all, 0, end), body);
        }

        [Fact]
        public void ServesTheStreamAndItsTitleToListeners()
        {
            EncoderLAMEBuffered encoder = new EncoderLAMEBuffered(Audio.Open(Audio.Wav(2, seconds: 8))) { LAMEBuffered_ReaderCount = 2 };
            Assert.True(encoder.Start(null, IntPtr.Zero, false));
            SHOUTcastServer server = Server(encoder);
            Assert.True(server.Connect());
            Assert.True(server.IsConnected);
            server.UpdateTitle(new TAG_INFO { artist = "Artist", title = "Song" }, null);
            // the server's threads keep the process alive until it is disconnected
            try
            {
                TcpClient titles = Listen(server, "GET /sid:1 HTTP/1.0\r\nIcy-MetaData: 1\r\n\r\n");
                WaitFor(() => server.GetListeners(null) == 1);
                // 80 blocks of 8192 bytes are 655360 bytes, and at 44100 × 2 channels × 2 bytes =
                // 176400 bytes/s that is about 3.7 s of audio.
                Audio.Feed(encoder.ChannelHandle, 80); // 3.7 s: more MP3 than the 0xE000 bytes a listener starts behind

                // 8192 bytes of MP3, then "StreamTitle='Artist - Song';" padded to 32 bytes after its length byte
                (string header, byte[] body) = Receive(titles, 8192 + 33 + 8192 + 33);
                Assert.Contains("icy-name:Test stream\r\n", header);
                Assert.Contains("icy-br:128\r\n", header);
                Assert.Contains("icy-sr:44100\r\nicy-bitdepth:16\r\nicy-channels:2\r\nicy-metaint:8192", header);
                Assert.True(Audio.IsMp3(body));
                // The metadata length byte counts 16-byte units, so 2 means 32 bytes; the
                // 28-character title is zero-padded up to 32.
                Assert.Equal(2, body[8192]);
                Assert.Equal("StreamTitle='Artist - Song';".PadRight(32, '\0'), Latin.GetString(body, 8193, 32));
                // A second metadata block comes after the next 8192 audio bytes, again 32 bytes
                // long.
                Assert.Equal(2, body[8192 + 33 + 8192]);

                // a listener that joins the live stream and asks while the encoder writes on
                TcpClient plain = Listen(server);
                WaitFor(() => server.GetListeners(null) == 2);
                Audio.Feed(encoder.ChannelHandle, 40);
                Send(plain, "GET /sid:1 HTTP/1.0\r\n\r\n");
                (string plainHeader, byte[] plainBody) = Receive(plain, 16384);
                // Without the Icy-MetaData request header, metaint is 0 and the body is pure audio
                // with no title blocks.
                Assert.EndsWith("icy-metaint:0", plainHeader);
                Assert.DoesNotContain("StreamTitle", Latin.GetString(plainBody));

                Assert.Contains("<b>Current Listeners: </b>2<br/>", server.GetStats(null));

                // the first listener leaves, and the next one gets a reader of its own with the whole backlog
                titles.Close();
                Audio.Feed(encoder.ChannelHandle);
                WaitFor(() => server.GetListeners(null) == 1);
                TcpClient next = Listen(server);
                WaitFor(() => server.GetListeners(null) == 2);
                Thread.Sleep(200); // time for a listener that shared its reader to take the backlog
                Send(next, "GET /sid:1 HTTP/1.0\r\n\r\n");
                // 0xE000 is 57344 bytes, the backlog that the comment above says a new listener
                // starts behind.
                Receive(next, 0xE000);

                Assert.True(server.Disconnect());
                Assert.False(server.IsConnected);
                // Disconnect is expected to stop the encoder as well.
                Assert.False(encoder.IsActive);
                // the listeners end, and the count with them
                plain.GetStream().CopyTo(Stream.Null);
                next.GetStream().CopyTo(Stream.Null);
                Thread.Sleep(100);
                // Both remaining streams have been read to their end, so the listener count should
                // have fallen to zero.
                Assert.Equal(0, server.GetListeners(null));
            }
            finally
            {
                server.Disconnect();
            }
        }

        [Fact]
        public void RefusesWhatItCannotServe()
        {
            // A null encoder is rejected in the constructor.
            Assert.Throws<ArgumentNullException>(() => new SHOUTcastServer(null));

            EncoderLAMEBuffered encoder = new EncoderLAMEBuffered(Audio.OpenWav());
            SHOUTcastServer server = Server(encoder);
            // The encoder has not been started yet, so Connect must fail and report an encoder
            // error.
            Assert.False(server.Connect());
            Assert.Equal(StreamingServer.STREAMINGERROR.Error_EncoderError, server.LastError);
            Assert.False(server.IsConnected);

            Assert.True(encoder.Start(null, IntPtr.Zero, false));
            Assert.True(server.Connect());
            try
            {
                using (TcpClient client = Listen(server, "GET /stream HTTP/1.0\r\n\r\n"))
                    Assert.Equal(0, client.GetStream().Read(new byte[16], 0, 16));
                WaitFor(() => server.GetListeners(null) == 0);

                // a listener that asks once the encoder has stopped gets the header and the end
                using (TcpClient late = Listen(server))
                {
                    WaitFor(() => server.GetListeners(null) == 1);
                    // Stopping the encoder before the request is sent means the reply holds only
                    // the header followed by the end of the stream.
                    Assert.True(encoder.Stop());
                    Send(late, "GET /sid:1 HTTP/1.0\r\n\r\n");
                    Assert.EndsWith("icy-metaint:0\r\n\r\n", new StreamReader(late.GetStream(), Latin).ReadToEnd());
                }
                WaitFor(() => server.GetListeners(null) == 0);
            }
            finally
            {
                server.Disconnect();
            }
        }
    }
}
