using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace PCLMellavan
{
    /// <summary>
    /// A class derived from List<byte> that allows you to access byte simply as if you are accessing
    /// an array of bytes read from the specified stream
    /// </summary>
    public class StreamList : List<byte>
    {
        /// <summary>
        /// The Stream on which this StreamList instance counts
        /// </summary>
        public Stream Stream
        {
            set
            {
                this.stream = value;
                this.br = new BinaryReader(this.stream);
            }
            get
            {
                return (stream);
            }
        }

        /// <summary>
        /// Whether the Stream from which this Stream instance is reading is still readable
        /// </summary>
        public bool CanRead
        {
            get
            {
                return (stream.CanRead);
            }
        }

        //
        // A buffer used to buffer the data
        //
        private byte[] abBuffer = new byte[1024 * 1024];
        //
        // A wrapper class of Stream that allows you to read byte with various limits
        //
        private BinaryReader br;

        private Stream stream;


        /// <summary>
        /// Construct a StreamList instance from a stream
        /// </summary>
        /// <param name="_stream"></param>
        public StreamList(Stream _stream) : base(10000)
        {
            this.Stream = _stream;
        }

        /// <summary>
        /// Remove a byte from the fron of stream and return it. If when you call this function there is no data available
        /// in the pending buffer, and the data stream has ended, it will return a 0 byte
        /// </summary>
        /// <returns></returns>
        public byte DequeueByte()
        {
            byte bRead = 0;              // the variable that holds the retuned value
            try
            {
                //
                // Asks for small chunk of bytes
                // Simply checking the length of the Seq. is not 
                // very elegent, but it actually increase performance 
                // by about 10% compared to using a fixed count
                // 
                int iBytesRead = 0;
                // Keeps reading while the last read filled the whole buffer, so one call may pull
                // in everything the stream has ready. It stops when the stream ends or CanRead
                // turns false.
                while ((base.Count == 0 || iBytesRead == abBuffer.Length) && CanRead)
                {
                    //
                    // Ask the BR to read the bytes into the buffer. 
                    //
                    iBytesRead = br.Read(abBuffer, 0, abBuffer.Length);
                    if (iBytesRead == 0) break; // the stream has ended
                    //
                    // Ask the BR to write to the buffer, which takes the job realy quick
                    // 
                    if (iBytesRead != 0)
                    {
                        // Take(iBytesRead) copies only the bytes filled by this read, because the
                        // rest of abBuffer still holds older data.
                        base.AddRange(abBuffer.Take(iBytesRead));
                    }
                }
                //
                // Once the memory is loaded with new data, we begin to slice it
                //
                if (this.Count > 0)
                {
                    // When nothing is buffered and the stream yields nothing more, bRead stays 0,
                    // so a returned 0 does not by itself mark the end of the stream.
                    bRead = this.First();
                    RemoveAt(0);
                }
            }
            catch (Exception ex)
            {
                String sError = ex.Message;
                throw;
            }
            return (bRead);
        }

        /// <summary>
        /// Fills the buffer until at least iReadCount bytes are held or the stream ends, then
        /// removes and returns the first iReadCount bytes.
        /// </summary>
        private IEnumerable<byte> Read(int iReadCount)
        {
            int iBytesRead = 0;
            while (base.Count < iReadCount || iBytesRead == abBuffer.Length)
            {
                //
                // Ask the BR to read the bytes into the buffer. 
                //
                iBytesRead = br.Read(abBuffer, 0, abBuffer.Length);
                if (iBytesRead == 0) break; // the stream has ended
                //
                // Ask the BR to write to the buffer, which takes the job realy quick
                // 
                base.AddRange(abBuffer.Take(iBytesRead));
            }
            IEnumerable<byte> listRead = this.Take(iReadCount).ToList();
            base.RemoveRange(0, iReadCount);
            return (listRead);
        }

        //
        // Make sure there is at lease this amount of data within the memory
        //
        private void EnsureMinimumCount(int iMinimumCount)
        {
            int iBytesRead = 0;
            // Returns with fewer than iMinimumCount bytes if the stream ends first, so callers
            // must not assume the count was reached.
            while (base.Count < iMinimumCount || iBytesRead == abBuffer.Length)
            {
                //
                // Ask the BR to read the bytes into the buffer. 
                //
                iBytesRead = br.Read(abBuffer, 0, abBuffer.Length);
                if (iBytesRead == 0) break; // the stream has ended
                //
                // Ask the BR to write to the buffer, which takes the job realy quick
                // 
                base.AddRange(abBuffer.Take(iBytesRead));
            }
        }

        /// <summary>
        /// Simply pops out all the previously read data
        /// </summary>
        /// <param name="abMark">Everything before this mark will be dropped</param>
        public List<byte> MoveTo(byte[] abMark)
        {
            return (MoveTo(abMark, 0));
        }

        /// <summary>
        /// Starting from the iStartIndex, move to the first mark of the marks
        /// </summary>
        /// <param name="abMark"></param>
        /// <param name="iStartIndex"></param>
        /// <returns></returns>
        public List<byte> MoveTo(byte[] abMark, int iStartIndex)
        {
            List<byte> listByte = new List<byte>();
            // The mark is compared as ending at iStartIndex, so iStartIndex must be at least
            // abMark.Length - 1 for the whole mark to fit. A 2-byte mark starts at index 1 or
            // later.
            iStartIndex = Math.Max(abMark.Length - 1, iStartIndex);
            EnsureMinimumCount(iStartIndex + 1);
            bool bMarkFound = false;
            // If the stream stops being readable, the loop exits and the returned bytes may not
            // end with the mark.
            while (!bMarkFound && CanRead)
            {
                bMarkFound = true;
                for (int i = 0; i < abMark.Length; i++)
                {
                    // Compares the bytes that end at iStartIndex. With a 3-byte mark and
                    // iStartIndex 5, this checks this[3], this[4] and this[5].
                    if (this[iStartIndex - abMark.Length + 1 + i] != abMark[i])
                    {
                        bMarkFound = false;
                        break;
                    }
                }
                if (!bMarkFound)
                {
                    // Moves the end position forward by one and loads enough data for the new
                    // position to be indexable.
                    EnsureMinimumCount((++iStartIndex) + 1);
                }
                // Caps the search at about a million positions so that a stream that never
                // contains the mark is not buffered forever.
                if (iStartIndex > 1000000)
                {
                    throw new Exception("More than 1,000,000 bytes have been searched without finding the mark in MoveTo()");
                }
            }
            // The result includes the mark itself. Everything up to and including it is removed
            // from the buffer.
            listByte = this.Take(iStartIndex + 1).ToList();
            this.RemoveRange(0, iStartIndex + 1);
            return (listByte);
        }
    }
}
