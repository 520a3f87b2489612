using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace PCLMellavan
{
    /// <summary>
    /// A class derived from Queue<byte> that allows you to access byte simply as if you are accessing
    /// an array of bytes read from the specified stream
    /// </summary>
    public class StreamQueue : Queue<byte>
    {
        /// <summary>
        /// The Stream on which this StreamQueue instance counts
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
        private byte[] abBuffer = new byte[1024 * 128];
        //
        // A wrapper class of Stream that allows you to read byte with various limits
        //
        private BinaryReader br;

        private Stream stream;


        /// <summary>
        /// Construct a StreamQueue instance from a stream
        /// </summary>
        /// <param name="_stream"></param>
        public StreamQueue(Stream _stream) : base(10000)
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
                    // Ask the BR to write to the buffer
                    //
                    if (iBytesRead != 0)
                    {
                        // Enqueues only the bytes filled by this read. The rest of abBuffer holds
                        // older data.
                        for (int i = 0; i < iBytesRead; i++)
                        {
                            base.Enqueue(abBuffer[i]);
                        }
                    }
                }
                //
                // Once the memory is loaded with new data, we begin to slice it
                //
                if (this.Count > 0)
                {
                    // When nothing is buffered and the stream yields nothing more, bRead stays 0,
                    // so multi-byte reads past the end come out zero-padded.
                    bRead = this.Dequeue();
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
        /// Get all the characters from front of the stream until the character(s) at the end match the abMark bytes
        /// </summary>
        /// <param name="abMark">The marker at the end</param>
        /// <returns></returns>

        public List<byte> MoveTo(byte[] abMark)
        {
            // Dequeues bytes until the last abMark.Length of them equal the mark. The result holds
            // the mark and every byte before it.
            List<byte> listByte = new List<byte>();
            //
            // Make ourselves the array of byte we are going to compare
            //
            for (int i = 0; i < abMark.Length; i++)
            {
                // Primes the list with abMark.Length bytes so the first comparison has a full
                // window.
                listByte.Add(DequeueByte());
            }
            bool bMarkFound = false;
            // If the stream stops being readable, the loop exits and the list may not end with the
            // mark.
            while (!bMarkFound && CanRead)
            {
                bMarkFound = true;
                for (int i = 0; i < abMark.Length; i++)
                {
                    // Compares the tail of listByte. With a 2-byte mark and 5 bytes collected,
                    // this checks listByte[3] and listByte[4].
                    if (listByte[listByte.Count - abMark.Length + i] != abMark[i])
                    {
                        bMarkFound = false;
                        break;
                    }
                }
                if (!bMarkFound)
                {
                    listByte.Add(DequeueByte());
                }
                // Caps collection at 1,000,000 bytes so that a stream that never contains the mark
                // does not grow the list forever.
                if (listByte.Count > 1000000)
                {
                    throw new Exception("More than 1,000,000 bytes have been searched without finding the mark in MoveTo()");
                }
            }
            return (listByte);
        }

        public List<byte> MoveTo(byte[] abMark, int iStartIndex)
        {
            List<byte> listByte = new List<byte>();
            //
            // Make ourselves the array of byte we are going to compare
            //
            for (int i = 0; i < Math.Max(abMark.Length, iStartIndex); i++)
            {
                listByte.Add(DequeueByte());
            }
            bool bMarkFound = false;
            while (!bMarkFound && CanRead)
            {
                bMarkFound = true;
                for (int i = 0; i < abMark.Length; i++)
                {
                    if (listByte[listByte.Count - abMark.Length + i] != abMark[i])
                    {
                        bMarkFound = false;
                        break;
                    }
                }
                if (!bMarkFound)
                {
                    listByte.Add(DequeueByte());
                }
                if (listByte.Count > 1000000)
                {
                    throw new Exception("More than 1,000,000 bytes have been searched without finding the mark in MoveTo()");
                }
            }
            return (listByte);
        }

        //
        // Read UInt16 and mode the front of the stream
        //
        public UInt16 DequeueUInt16()
        {
            // Little-endian: the first byte dequeued is the low byte. The bytes 0x34 then 0x12
            // give 0x1234. C# evaluates operands left to right, which fixes this order.
            return ((UInt16)(((UInt16)this.DequeueByte()) + ((UInt16)(this.DequeueByte() << 8))));
        }

        //
        // Read UInt32 and mode the front of the stream
        //
        public UInt32 DequeueUInt32()
        {
            // The first UInt16 is the low half. The bytes 01 00 00 00 give 1.
            return ((UInt32)this.DequeueUInt16() + (((UInt32)this.DequeueUInt16()) << 16));
        }

        //
        // Read UInt64 and move the front of the stream
        //
        public UInt64 DequeueUInt64()
        {
            // The first UInt32 is the low half, so eight bytes are read least significant first.
            return ((UInt64)this.DequeueUInt32() + (((UInt64)this.DequeueUInt32()) << 32));
        }

        //
        // Read Int16 and mode the front of the stream
        //
        public Int16 DequeueInt16()
        {
            // In the default unchecked context, the cast keeps the bit pattern, so 0xFFFF becomes
            // -1.
            return ((Int16)this.DequeueUInt16());
        }

        //
        // Read Int32 and mode the front of the stream
        //
        public Int32 DequeueInt32()
        {
            // In the default unchecked context, the cast keeps the bit pattern, so 0xFFFFFFFF
            // becomes -1.
            return ((Int32)this.DequeueUInt32());
        }


    }
}
