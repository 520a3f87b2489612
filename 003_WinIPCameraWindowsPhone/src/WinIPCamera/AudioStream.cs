/*
 * Acts as a write-only sink that forwards each written audio buffer to DataReading subscribers
 * instead of storing it. WriteAsync advances a position counter and grows Size. A write that
 * begins at position 0 is scanned for a RIFF/WAVE header, which is cut off so subscribers get
 * sample bytes only. Seek just moves the counter, so a write after seeking back to 0 is scanned
 * again. Reads yield an empty buffer, and flush and dispose do nothing.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace WinIPCamera
{
    /// <summary>
    /// Gets a fresh array per write, holding only the bytes after any stripped header.
    /// </summary>
    public delegate void DataReadingEventHandler(byte[] abData);

    /// <summary>
    /// The stream that MediaCapture records the PCM (WAV) audio into: it keeps nothing, it hands each buffer written to DataReading
    /// </summary>
    public sealed class AudioStream : IRandomAccessStream
    {
        public event DataReadingEventHandler DataReading;

        /// <summary>
        /// Offset of the next write; only WriteAsync and Seek change it.
        /// </summary>
        ulong _ulPosition = 0;
        ulong _ulSize = 0;

        public bool CanRead { get { return false; } }
        public bool CanWrite { get { return true; } }
        public ulong Position { get { return _ulPosition; } }
        public ulong Size { get { return _ulSize; } set { _ulSize = value; } }

        public IRandomAccessStream CloneStream()
        {
            throw new NotSupportedException();
        }

        public IInputStream GetInputStreamAt(ulong position)
        {
            Seek(position);
            return this;
        }

        public IOutputStream GetOutputStreamAt(ulong position)
        {
            Seek(position);
            return this;
        }

        public void Seek(ulong position)
        {
            // No bounds check; setting 0 makes the next write go through header detection.
            _ulPosition = position;
        }

        public IAsyncOperationWithProgress<IBuffer, uint> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            // Always completes with a zero-length buffer, matching CanRead being false.
            return AsyncInfo.Run<IBuffer, uint>((token, progress) => Task.FromResult<IBuffer>(new Windows.Storage.Streams.Buffer(0)));
        }

        public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer)
        {
            byte[] abData = buffer.ToArray();
            // The position before this write decides whether a header can be present.
            ulong ulPosition = _ulPosition;
            _ulPosition += (ulong)abData.Length;
            // Example: at position 44 a 100-byte write moves the position to 144 and lifts Size to
            // at least 144.
            _ulSize = Math.Max(_ulSize, _ulPosition);

            int iHeaderLength = (ulPosition == 0) ? GetWaveHeaderLength(abData) : 0;
            // When the whole buffer is header, nothing is raised for this write.
            if (abData.Length > iHeaderLength && DataReading != null)
            {
                byte[] abPCM = new byte[abData.Length - iHeaderLength];
                Array.Copy(abData, iHeaderLength, abPCM, 0, abPCM.Length);
                DataReading(abPCM);
            }
            // Reports the full buffer length as written, header bytes included.
            return AsyncInfo.Run<uint, uint>((token, progress) => Task.FromResult((uint)abData.Length));
        }

        public IAsyncOperation<bool> FlushAsync()
        {
            return Task.FromResult(true).AsAsyncOperation();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The length of the RIFF/WAVE header up to the samples of the "data" chunk, 0 when the buffer does not start with one
        /// </summary>
        static int GetWaveHeaderLength(byte[] abData)
        {
            // Needs the 12-byte RIFF preamble; the form type in bytes 8 to 11 is not checked.
            if (abData.Length < 12 || abData[0] != 'R' || abData[1] != 'I' || abData[2] != 'F' || abData[3] != 'F')
            {
                return 0;
            }
            int i = 12;
            while (i + 8 <= abData.Length)
            {
                // Each chunk has a 4-byte id and a 4-byte size read by BitConverter in host byte
                // order.
                int iChunkSize = BitConverter.ToInt32(abData, i + 4);
                if (abData[i] == 'd' && abData[i + 1] == 'a' && abData[i + 2] == 't' && abData[i + 3] == 'a')
                {
                    // Example: a 16-byte "fmt " chunk at 12 puts the next chunk at 36; "data"
                    // found there gives 44.
                    return i + 8;
                }
                i += 8 + iChunkSize;
            }
            // With no "data" chunk inside the buffer, all of it counts as header and nothing is
            // forwarded.
            return abData.Length;
        }
    }
}
