using System;
using System.Runtime.InteropServices;
using System.Threading;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Enc;

namespace BASS_NFX
{
    /// <summary>
    /// The buffered encoders' ring buffer: it holds the last bufferSize bytes that the encoder
    /// wrote, and each reader reads them from its own position.
    /// </summary>
    public sealed class EncodingBufferHandler : IDisposable
    {
        private byte[] _ring;
        private readonly int _size;
        private readonly long[] _readers; // each reader's position in the written stream
        private long _written;
        private int _encoder;
        private bool _stopped;
        private readonly ENCODEPROC _proc; // referenced while the native side may call it

        public EncodingBufferHandler(int bufferSize, int readerCount)
        {
            this._size = bufferSize;
            this._ring = new byte[bufferSize];
            this._readers = new long[readerCount];
            this._proc = new ENCODEPROC(this.Write);
        }

        /// <summary>
        /// The bytes that the encoder has written so far.
        /// </summary>
        public long ByteSend
        {
            get { lock (this) return this._written; }
        }

        /// <summary>
        /// Starts the command-line encoder on the channel, its output into the ring.
        /// </summary>
        /// <returns>The encoder handle, 0 when it failed.</returns>
        public int Start(int channel, IntPtr cmdline, int flags)
        {
            this._encoder = BassEnc.BASS_Encode_Start(channel, cmdline, (BASSEncode)flags, this._proc, IntPtr.Zero);
            return this._encoder;
        }

        /// <summary>
        /// Stops the encoder once its last output is in the ring; readers then get what is left.
        /// </summary>
        public void Stop()
        {
            BassEnc.BASS_Encode_Stop(this._encoder);
            this.Release(false);
        }

        /// <summary>
        /// Frees the ring and wakes every waiting reader.
        /// </summary>
        public void Dispose()
        {
            this.Release(true);
        }

        private void Release(bool free)
        {
            lock (this)
            {
                this._stopped = true;
                if (free)
                    this._ring = null;
                Monitor.PulseAll(this);
            }
        }

        private long Held
        {
            get { return Math.Min(this._written, this._size); }
        }

        private void Write(int handle, int channel, IntPtr buffer, int length, IntPtr user)
        {
            lock (this)
            {
                if (this._ring == null)
                    return;
                // only the last _size bytes of a larger block are kept
                for (int done = Math.Max(0, length - this._size); done < length; )
                {
                    int at = (int)((this._written + done) % this._size);
                    int n = Math.Min(length - done, this._size - at);
                    Marshal.Copy(buffer + done, this._ring, at, n);
                    done += n;
                }
                this._written += length;
                Monitor.PulseAll(this);
            }
        }

        /// <summary>
        /// How far the reader lags behind the write position: the bytes that it has not read yet.
        /// </summary>
        public int ReaderPos(int reader)
        {
            lock (this)
                return (int)Math.Min(this._written - this._readers[reader], this.Held);
        }

        /// <summary>
        /// Puts the reader pos bytes behind the write position, no further back than the bytes held.
        /// </summary>
        public void ReaderPos(int reader, int pos)
        {
            lock (this)
                this._readers[reader] = this._written - Math.Min(Math.Max(pos, 0), this.Held);
        }

        public unsafe int Read(byte* buffer, int length, int reader, int offset)
        {
            return this.Read((IntPtr)buffer, length, reader, offset);
        }

        /// <summary>
        /// Copies the reader's next length bytes to buffer at offset and moves it on. It waits until
        /// they are there, and returns fewer only once the encoder has stopped. A reader that the
        /// writer has lapped moves to the oldest byte still held.
        /// </summary>
        public int Read(IntPtr buffer, int length, int reader, int offset)
        {
            lock (this)
            {
                while (!this._stopped && this._written - this._readers[reader] < length
                    && BassEnc.BASS_Encode_IsActive(this._encoder) != BASSActive.BASS_ACTIVE_STOPPED)
                    Monitor.Wait(this, 100);
                if (this._ring == null)
                    return 0;
                this._readers[reader] = Math.Max(this._readers[reader], this._written - this.Held);
                int count = (int)Math.Min(length, this._written - this._readers[reader]);
                for (int done = 0; done < count; )
                {
                    int at = (int)((this._readers[reader] + done) % this._size);
                    int n = Math.Min(count - done, this._size - at);
                    Marshal.Copy(this._ring, at, buffer + offset + done, n);
                    done += n;
                }
                this._readers[reader] += count;
                return count;
            }
        }
    }
}
