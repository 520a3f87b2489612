/*
 * Text and raw bytes are read asynchronously from a CircularByteBuffer that is handed the
 * constructor's stream. Line reads gather bytes up to a CR or LF, skip any following run of CR/LF
 * bytes, and keep the first byte after that run in listReadAlready. The next line read or block
 * read uses that byte first. The _bDispose flag stops every read loop. A failed single-byte read
 * disposes the reader and throws IOException, which the line readers pass on to the caller. The
 * synchronous TextReader members only throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PCLMellavan;

namespace ClassLibraryUniversal
{
    internal class UnbufferedStreamReader : TextReader, IDisposable
    {
        /// <summary>
        /// Size passed to the CircularByteBuffer constructor; it also caps iByteToRead in
        /// ReadAsync(buffer, offset, count).
        /// </summary>
        private const int iFrameDataSizeMax = 1048576;
        /// <summary>
        /// Bytes already pulled from the buffer but not yet returned, such as the byte that ended a
        /// CR/LF run. Every read method checks it first.
        /// </summary>
        private List<byte> listReadAlready = new List<byte>();
        private CircularByteBuffer cbb = new CircularByteBuffer(iFrameDataSizeMax);

        /// <summary>
        /// Set only by Dispose(bool); every read loop tests it so that reads stop once the reader
        /// is disposed.
        /// </summary>
        private bool _bDispose = false;

        public int iBufferedDataSize
        {
            set
            {
                cbb.iDataBufferSize = value;
            }
        }

        public int iAvailableDataSize
        {
            get
            {
                return cbb.getDataLength();
            }
        }

        public UnbufferedStreamReader(Stream stream) : base()
        {
            cbb.StartAutoWriteAsync(stream);
        }

        /// <summary>
        /// Disposes only the buffer and leaves _bDispose unchanged.
        /// </summary>
        ~UnbufferedStreamReader()
        {
            cbb.Dispose();
        }

        /// <summary>
        /// base.Dispose() reaches the Dispose(bool) override, which already disposes cbb, so cbb is
        /// disposed twice on this path.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            cbb.Dispose();
        }

        /// <summary>
        /// Example: with "ab\r\ncd" pending, the first loop collects 'a' and 'b' and stops at '\r'.
        /// The second loop skips '\n' and stops at 'c', which is saved for the next call. The call
        /// returns "ab".
        /// </summary>
        public override async Task<string> ReadLineAsync()
        {
            string sReadLine = string.Empty;
            List<byte> listAllRead = new List<byte>();

            try
            {
                listAllRead.AddRange(listReadAlready);
                listReadAlready.Clear();

                int iRead = 0;
                while (!_bDispose)
                {
                    iRead = await ReadAsync();
                    if (iRead == -1 || iRead == '\n' || iRead == '\r')
                        break;
                    listAllRead.Add((byte)iRead);
                }

                while (!_bDispose)
                {
                    iRead = await ReadAsync();
                    if (iRead == -1 || iRead != '\n' && iRead != '\r')
                        break;
                }
                listReadAlready.Add((byte)iRead);

                return System.Text.Encoding.UTF8.GetString(listAllRead.ToArray(), 0, listAllRead.Count);
            }
            catch (System.IO.IOException ex)
            {
                // End of data from ReadAsync() reaches the caller this way. Other exceptions are
                // only logged and give an empty string.
                throw ex;
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in ReadLine():", ex);
            }

            return sReadLine;
        }

        public override string ReadLine()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Like ReadLineAsync, but the byte bMark also ends the text and is returned by itself as
        /// its own one-character string.
        /// </summary>
        internal async Task<string> ReadLineOrMarkAsync(byte bMark)
        {
            string sReadLine = string.Empty;
            List<byte> listAllRead = new List<byte>();
            bool bMarkRead = false;

            try
            {
                int iRead = 0;
                // A lone pending mark from the previous call is returned now without reading
                // anything new.
                if (listReadAlready.Count == 1 && listReadAlready.First() == bMark)
                {
                    bMarkRead = true;
                }
                else
                {
                    listAllRead.AddRange(listReadAlready);
                    listReadAlready.Clear();

                    while (!_bDispose && !bMarkRead)
                    {
                        iRead = await ReadAsync();
                        if (iRead == -1 || iRead == '\n' || iRead == '\r')
                            break;
                        
                        var bRead = (byte)iRead;
                        if (bRead == bMark)
                            bMarkRead = true;
                        else
                            listAllRead.Add(bRead);
                    }

                    while (!_bDispose && !bMarkRead)
                    {
                        iRead = await ReadAsync();
                        if (iRead == -1 || iRead != '\n' && iRead != '\r')
                            break;
                        if ((byte)iRead == bMark)
                            bMarkRead = true;
                    }
                }

                // Example with mark '#' and input "ab#": 'a' and 'b' are collected and '#' ends
                // the loop, so "ab" is returned and '#' is kept as pending. The next call then
                // returns "#" through the check above.
                if (bMarkRead && listAllRead.Count == 0)
                {
                    sReadLine = Encoding.UTF8.GetString(new Byte[] { bMark }, 0, 1);
                    listReadAlready.Clear();
                }
                else
                {
                    listReadAlready.Add((byte)iRead);
                    sReadLine = Encoding.UTF8.GetString(listAllRead.ToArray(), 0, listAllRead.Count);
                }
            }
            catch (System.IO.IOException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in ReadLine():", ex);
            }

            return sReadLine;
        }

        /// <summary>
        /// Returns a byte value from 0 to 255. When there is no more data, it disposes the reader
        /// and throws instead of returning -1.
        /// </summary>
        public async Task<int> ReadAsync()
        {
            int iByteRead = -1;
            try
            {
                iByteRead = await cbb.takeByteAsync();
            }
            catch (IOException)
            {
                // takeByteAsync() signals the end of the stream
            }

            if (iByteRead == -1)
            {
                Dispose();
                throw new IOException("Reading has reached the end.");
            }
            return iByteRead;
        }

        public override int Read()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Pending bytes are copied in first, and ReadData then fills the rest of count. If there
        /// are more pending bytes than count, or the reader is disposed with nothing pending, it
        /// returns -1 without reading.
        /// </summary>
        public async Task<int> ReadAsync(Byte[] buffer, int offset, int count)
        {
            int iReadRet = -1;

            try
            {
                int iByteToRead = Math.Min(count, iFrameDataSizeMax);

                if (listReadAlready.Count > 0)
                {
                    if (listReadAlready.Count <= count)
                    {
                        listReadAlready.CopyTo(buffer, offset);
                        iReadRet = listReadAlready.Count;
                        listReadAlready.Clear();
                        iReadRet = await ReadData(buffer, offset, count, iReadRet);
                    }
                }
                else if (!_bDispose)
                {
                    int iByteReadTotal = 0;
                    iReadRet = await ReadData(buffer, offset, count, iByteReadTotal);
                }
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in ReadAsync():", ex);
            }

            return iReadRet;
        }

        /// <summary>
        /// Reads in chunks until iReadByteTotal reaches count. Example: with count 10 and 1 pending
        /// byte, it asks for 9. If any chunk fails, the whole result is -1 and the bytes already
        /// copied are not counted.
        /// </summary>
        private async Task<int> ReadData(Byte[] buffer, int offset, int count, int iReadByteTotal)
        {
            while (iReadByteTotal < count && !_bDispose)
            {
                int iByteToRead = count - iReadByteTotal;
                int iRead = await ReadData(buffer, offset + iReadByteTotal, iByteToRead);

                if (iRead <= 0)
                {
                    iReadByteTotal = -1;
                    break;
                }

                iReadByteTotal += iRead;
            }

            return iReadByteTotal;
        }

        /// <summary>
        /// Polls the buffer every 10 ms while it is empty. It gives -1 after 6000 ms, on dispose,
        /// or if the buffer is disposed.
        /// </summary>
        private async Task<int> ReadData(Byte[] buffer, int offset, int iByteToRead)
        {
            long lStart = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            while (cbb.getDataLength() == 0 && !_bDispose && !cbb.IsDisposed)
            {
                long lCurrent = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                if (lCurrent - lStart > 6000)
                    return -1;
                await Task.Delay(10);
            }

            if (_bDispose || cbb.getDataLength() == 0)
                return -1;

            // Takes only what is available. For example, with 3 bytes ready and 9 wanted it takes
            // 3, and the caller loops for the remaining 6.
            int iByteRead = Math.Min(cbb.getDataLength(), iByteToRead);
            cbb.takeBytes(buffer, offset, iByteRead);
            return iByteRead;
        }

        /// <summary>
        /// Leaves base.Dispose(disposing) uncalled.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _bDispose = true;
            cbb.Dispose();
        }

        public override int Peek()
        {
            throw new NotImplementedException();
        }

        public override int Read(char[] buffer, int index, int count)
        {
            throw new NotImplementedException();
        }

        public override int ReadBlock(char[] buffer, int index, int count)
        {
            throw new NotImplementedException();
        }

        public override string ReadToEnd()
        {
            throw new NotImplementedException();
        }
    }
}
