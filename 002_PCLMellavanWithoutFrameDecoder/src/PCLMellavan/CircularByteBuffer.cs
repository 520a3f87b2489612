using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;

namespace PCLMellavan
{
    /// <summary>
    /// While _bWriteFront is true, unread data is [_iReadStartIndex, _iWriteStartIndex). When it is
    /// false, the writer has wrapped and unread data is [_iReadStartIndex, end) followed by [0,
    /// _iWriteStartIndex). One writer and one reader are expected.
    /// </summary>
    public class CircularByteBuffer : IDisposable
    {
		/// <summary>
		/// The buffer
		/// </summary>
        public byte[] abBuffer;
		/// <summary>
		/// The data buffer size
		/// </summary>
		public int iDataBufferSize;

        public CircularByteBuffer(int iSize)
        {
            abBuffer = new byte[iSize];
            iDataBufferSize = iSize;
        }

		/// <summary>
		/// Gets a value indicating whether this <see cref="PCLMellavan.CircularByteBuffer"/> is disposed.
		/// </summary>
		/// <value><c>true</c> if disposed; otherwise, <c>false</c>.</value>
		public bool IsDisposed
		{
			get { return _bDisposed; }
		}
		/// <summary>
		/// Finalizes an instance of the <see cref="T:PCLMellavan.CircularByteBuffer"/> class.
		/// </summary>
		~CircularByteBuffer()
		{
			_bDisposed = true;
		}
		/// <summary>
		/// Releases all resource used by the <see cref="PCLMellavan.CircularByteBuffer"/> object.
		/// </summary>
		/// <remarks>Call <see cref="PCLMellavan.CircularByteBuffer.Dispose"/> when you are finished using the <see cref="PCLMellavan.CircularByteBuffer"/>. The
		/// <see cref="PCLMellavan.CircularByteBuffer.Dispose"/> method leaves the <see cref="PCLMellavan.CircularByteBuffer"/> in an unusable state. After
		/// calling <see cref="PCLMellavan.CircularByteBuffer.Dispose"/>, you must release all references to the
		/// <see cref="PCLMellavan.CircularByteBuffer"/> so the garbage collector can reclaim the memory that the
		/// <see cref="PCLMellavan.CircularByteBuffer"/> was occupying.</remarks>
		public void Dispose()
		{
			// Only sets the flag; the auto-write loop and takeByteAsync observe it and stop
			// waiting.
			_bDisposed = true;
		}

		public bool bNewDataAvailable;
		public bool bBusy;
		int _iWriteStartIndex;
		int _iReadStartIndex;
		int iTotalBytesReceived;
		bool _bWriteFront = true;
		bool _bDisposed;
		/// <summary>
		/// WriteFromStreamAsync reads from the stream only when free space exceeds this many bytes.
		/// </summary>
		public int iWritingBufferMinimum = 16384;

		/// <summary>
		/// Finds the first occurrence of the given byte in the unread data.
		/// </summary>
		/// <returns>The position relative to the reading start, or -1 if not found.</returns>
		/// <param name="b">The byte to look for.</param>
		public int indexOf(byte b)
		{
			int Result = -1;
			int iWriteStartIndex;
			bool bWriteFront;
			lock (this)
			{
				iWriteStartIndex = _iWriteStartIndex;
				bWriteFront = _bWriteFront;
			}
			if (bWriteFront)
			{
				if (_iReadStartIndex == iWriteStartIndex)
					Result = -1;
				else
				{
					for (int i = _iReadStartIndex; i < iWriteStartIndex; i++)
					{
						if (abBuffer[i] == b)
						{
							Result = i;
							break;
						}
					}
					if (Result >= 0)
						Result -= _iReadStartIndex;
				}
			}
			else
			{
				for (int i = _iReadStartIndex; i < abBuffer.Length; i++)
				{
					if (abBuffer[i] == b)
					{
						Result = i;
						break;
					}
				}
				if (Result >= 0)
					Result -= _iReadStartIndex;
				else
				{
					for (int i = 0; i < iWriteStartIndex; i++)
					{
						if (abBuffer[i] == b)
						{
							Result = i;
							break;
						}
					}
					if (Result >= 0)
						Result += abBuffer.Length - _iReadStartIndex;
				}
			}
			return Result;
		}

		/// <summary>
		/// Gets the length of the unread data.
		/// </summary>
		public int getDataLength()
		{
			int Result = 0;
			lock (this)
			{
				if (_bWriteFront)
					Result = _iWriteStartIndex - _iReadStartIndex;
				else
					Result = _iWriteStartIndex + (abBuffer.Length - _iReadStartIndex);
			}
			return Result;
		}

		/// <summary>
		/// Gets the given reading index.
		/// </summary>
		/// <param name="iReadingIndex">I reading index.</param>
		public byte get(int iReadingIndex)
		{
			// An index outside the array yields 0 because the exception is swallowed; an index
			// past the unread data but inside the array returns whatever bytes are stored there.
			byte Result = 0;
			try
			{
				if (_bWriteFront)
					Result = abBuffer[_iReadStartIndex + iReadingIndex];
				else
				{
					if (iReadingIndex < (abBuffer.Length - _iReadStartIndex))
						Result = abBuffer[_iReadStartIndex + iReadingIndex];
					else
						Result = abBuffer[iReadingIndex - (abBuffer.Length - _iReadStartIndex)];
				}
			}
			catch (Exception)
			{

			}
			return Result;
		}

		public async Task<byte> takeByteAsync()
		{
			byte Result = 0;
			try
			{
				// Polls every 10 ms until data arrives or the buffer is disposed; disposal with no
				// data left ends in IOException.
				while (getDataLength() == 0 && !_bDisposed)
				{
					await Task.Delay(10);
				}
				if (getDataLength() == 0)
					throw new IOException("Stream has reached the end.");
				bool bWriteFront;
				lock (this)
				{
					bWriteFront = _bWriteFront;
				}
                Result = abBuffer[_iReadStartIndex];
				lock (this)
				{
					// Consuming the last array slot wraps the reader to 0, which puts the writer
					// ahead in the same lap again.
					if (++_iReadStartIndex == abBuffer.Length)
					{
						_iReadStartIndex = 0;
						_bWriteFront = true;
					}
				}
			}
			catch (IOException ex)
			{
				throw ex;
			}
			catch (Exception)
			{
				throw;
			}
			return Result;
		}

		public void readToList(List<byte> listData, int iEndReadingIndex)
		{
			try
			{
				int iWriteStartIndex;
				bool bWriteFront;
				lock (this)
				{
					iWriteStartIndex = _iWriteStartIndex;
					bWriteFront = _bWriteFront;
				}
				if (bWriteFront)
				{
					// In this mode nothing is read unless the whole requested count is available;
					// a short buffer leaves the list and read index unchanged.
					if (_iReadStartIndex != iWriteStartIndex && _iReadStartIndex + iEndReadingIndex <= iWriteStartIndex)
					{
						listData.Capacity = listData.Count + iEndReadingIndex;
						for (int i = _iReadStartIndex; i < _iReadStartIndex + iEndReadingIndex; i++)
						{
							listData.Add(this.abBuffer[i]);
						}
						_iReadStartIndex += iEndReadingIndex;
					}
				}
				else
				{
					listData.Capacity = listData.Count + iEndReadingIndex;
					if (iEndReadingIndex >= (abBuffer.Length - _iReadStartIndex))
					{
						int iFirstPartLength = abBuffer.Length - _iReadStartIndex;
						for (int i = _iReadStartIndex; i < abBuffer.Length; i++)
						{
							listData.Add(this.abBuffer[i]);
						}
						lock (this)
						{
							_iReadStartIndex = 0;
							_bWriteFront = true;
						}
						// The tail has been consumed, so the remainder is read from the front by
						// recursion.
						readToList(listData, iEndReadingIndex - iFirstPartLength);
					}
					else
					{
						for (int i = _iReadStartIndex; i < _iReadStartIndex + iEndReadingIndex; i++)
						{
							listData.Add(this.abBuffer[i]);
						}
						_iReadStartIndex += iEndReadingIndex;
					}
				}
				if (_iReadStartIndex < 0)
				{
					Debug.WriteLine("iReadStartIndex < 0:" + _iReadStartIndex);
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Reads to list asynchronously. Need to have a list where it will write the data to.
		/// </summary>
		/// <returns>The to list.</returns>
		/// <param name="listData">The byte list to write the data to, typically new List() i.e. no capacity issue.</param>
		public async Task readToList(List<byte> listData)
		{
			try
			{
				int iWriteStartIndex;
				bool bWriteFront;
				lock (this)
				{
					iWriteStartIndex = _iWriteStartIndex;
					bWriteFront = _bWriteFront;
					// Cleared before reading so that a write completing during this call raises it
					// again.
					bNewDataAvailable = false;
				}
				if (bWriteFront)
				{
					if (_iReadStartIndex == iWriteStartIndex)
					{
						// Empty buffer: waits 100 ms and returns without adding anything.
						await Task.Delay(100);
					}
					else
					{
						int length = iWriteStartIndex - _iReadStartIndex;
						listData.Capacity = listData.Count + length;
						for (int i = _iReadStartIndex; i < _iReadStartIndex + length; i++)
						{
							listData.Add(this.abBuffer[i]);
						}
						_iReadStartIndex = _iReadStartIndex + length;
					}

				}
				else
				{
					int available = abBuffer.Length - _iReadStartIndex;
					listData.Capacity = listData.Count + available;
					for (int i = _iReadStartIndex; i < abBuffer.Length; i++)
					{
						listData.Add(this.abBuffer[i]);
					}
					lock (this)
					{
						_iReadStartIndex = 0;
						_bWriteFront = true;
					}
					// After draining the tail, recursion drains the front part written since the
					// wrap.
					await readToList(listData);

				}
				if (_iReadStartIndex < 0)
				{
					Debug.WriteLine("iReadStartIndex < 0:" + _iReadStartIndex);
				}
			}
			catch (Exception)
			{

			}
		}

		/// <summary>
		/// Reads the given number of bytes into the list, wrapping around the end of the buffer.
		/// </summary>
		/// <param name="listData">The byte list to write the data to.</param>
		/// <param name="iEndReadingIndex">The number of bytes to read.</param>
		public void ReadToList(List<byte> listData, int iEndReadingIndex)
		{
			try
			{
				int iWriteStartIndex;
				bool bWriteFront;
				lock (this)
				{
					iWriteStartIndex = _iWriteStartIndex;
					bWriteFront = _bWriteFront;
				}
				if (bWriteFront)
				{
					if (_iReadStartIndex != iWriteStartIndex && _iReadStartIndex + iEndReadingIndex <= iWriteStartIndex)
					{
						listData.Capacity = listData.Count + iEndReadingIndex;
						for (int i = _iReadStartIndex; i < _iReadStartIndex + iEndReadingIndex; i++)
						{
							listData.Add(this.abBuffer[i]);
						}
						lock (this)
						{
							_iReadStartIndex += iEndReadingIndex;
						}
					}
				}
				else
				{
					listData.Capacity = listData.Count + iEndReadingIndex;
					int iFirstPartLength = abBuffer.Length - _iReadStartIndex;
					if (iEndReadingIndex >= iFirstPartLength)
					{
						for (int i = _iReadStartIndex; i < abBuffer.Length; i++)
						{
							listData.Add(this.abBuffer[i]);
						}
						lock (this)
						{
							_iReadStartIndex = 0;
							_bWriteFront = true;
						}
						ReadToList(listData, iEndReadingIndex - iFirstPartLength);
					}
					else
					{
						for (int i = _iReadStartIndex; i < _iReadStartIndex + iEndReadingIndex; i++)
						{
							listData.Add(this.abBuffer[i]);
						}
						lock (this)
						{
							_iReadStartIndex += iEndReadingIndex;
						}
					}
				}
				if (_iReadStartIndex < 0)
				{
					lock (this)
					{
						// An out-of-range read index is resynchronised to the write index, which
						// discards any unread data.
						_iReadStartIndex = _iWriteStartIndex;
						_bWriteFront = true;
					}
				}
				else if (_iReadStartIndex >= this.abBuffer.Length)
				{
					lock (this)
					{
						_iReadStartIndex = _iWriteStartIndex;
						_bWriteFront = true;
					}
				}
			}
			catch (Exception)
			{

			}
		}

        /// <summary>
        /// Reads data offsetted by iStart of abData for length iLength 
        /// </summary>
        /// <returns><c>true</c>, if bytes was taken, <c>false</c> otherwise.</returns>
        /// <param name="abDest">Ab data.</param>
        /// <param name="iOffset">I start.</param>
        /// <param name="iLength">I length.</param>
        public bool takeBytes(byte[] abDest, int iOffset, int iLength)
        {
			bool Result = false;
			// Returns false without consuming anything when fewer than iLength bytes are unread or
			// abDest cannot hold iLength bytes at iOffset.
			if (this.getDataLength() >= iLength && abDest.Length >= (iLength + iOffset))
			{
				bool bWriteFront;
				lock (this)
				{
					bWriteFront = _bWriteFront;
				}
				if (bWriteFront)
				{
					Array.Copy(abBuffer, _iReadStartIndex, abDest, iOffset, iLength);
					lock (this)
					{
						_iReadStartIndex += iLength;
					}
					Result = true;
				}
				else
				{
					if (iLength <= (abBuffer.Length - _iReadStartIndex))
					{
						Array.Copy(abBuffer, _iReadStartIndex, abDest, iOffset, iLength);
						lock (this)
						{
							_iReadStartIndex += iLength;
							if (_iReadStartIndex == abBuffer.Length)
							{
								_iReadStartIndex = 0;
								_bWriteFront = true;
							}
						}
						Result = true;
					}
					else
					{
						// found some data at the end abBuffer where the data is about to circulate
						int iFirstPartLength = (abBuffer.Length - _iReadStartIndex);
						Array.Copy(abBuffer, _iReadStartIndex, abDest, iOffset, iFirstPartLength);
						int iSecondPartLength = (iLength - iFirstPartLength);
						Array.Copy(abBuffer, 0, abDest, iOffset + iFirstPartLength, iSecondPartLength);

						lock (this)
						{
							_iReadStartIndex = iSecondPartLength;
							_bWriteFront = true;
						}
						Result = true;
					}
				}
				if (_iReadStartIndex >= this.abBuffer.Length)
				{
					lock (this)
					{
						_iReadStartIndex = _iWriteStartIndex;
						_bWriteFront = true;
					}
				}
			}
			return Result;
        }

        public async void StartAutoWriteAsync(Stream stream)
        {
            try
			{
                // ConfigureAwait(false) moves the loop off the caller's context; exceptions cannot
                // reach the caller of an async void method, so they are logged here.
                await Task.Delay(1).ConfigureAwait(false);
                while (!_bDisposed)
                {
                    // Pauses while more than iDataBufferSize bytes are unread, which keeps free
                    // space available for the next read.
                    if (getDataLength() > iDataBufferSize)
						await Task.Delay(30);
					else
					{
						int iResult = await WriteFromStreamAsync(stream);
						if (iResult == 0)
						{
							await Task.Delay(10);
						}
						else if (iResult < 0)
						{
							// Any negative result (end of stream or an error) disposes the buffer,
							// which ends the loop.
							Dispose();
						}
					}
				}
			}
			catch(Exception ex)
            {
                Dispose();
                PCLUtility.AddLogEx(ex);
			}
        }

        /// <summary>
        /// Returns the number of bytes written, 0 when there is not enough free space or nothing
        /// was written, -1 at end of stream, -2 on IOException, -3 on ObjectDisposedException, and
        /// -4 on any other exception.
        /// </summary>
        public async Task<int> WriteFromStreamAsync(Stream stream)
        {
			int Result = 0;
			try
			{
                if ((abBuffer.Length - getDataLength()) > iWritingBufferMinimum)
				{

					if (_bWriteFront)
					{
                        bBusy = true;
						int iCapacity = Math.Min(iDataBufferSize, abBuffer.Length - _iWriteStartIndex);
						// Stream.Read blocks here; bBusy is set only for the duration of that
						// call.
						Result = stream.Read(abBuffer, _iWriteStartIndex, iCapacity);
                        bBusy = false;
						if (Result < 0)
							return Result;
						else if (Result == 0)
						{
							Result = -1; // the stream has ended
						}
						else
						{
							iTotalBytesReceived += Result;
							lock (this)
							{
								_iWriteStartIndex += Result;
								if (_iWriteStartIndex == abBuffer.Length)
								{
									_iWriteStartIndex = 0;
									_bWriteFront = false;
								}
							}
							bNewDataAvailable = true;
							if (_iWriteStartIndex == 0)
							{
								// After wrapping, one more read fills the front part in the same
								// call, and its byte count is added to the result.
								int iResultAfterWrap = await WriteFromStreamAsync(stream);
								if (iResultAfterWrap < 0)
									Result = iResultAfterWrap;
								else if (iResultAfterWrap == 0)
								{
									await Task.Delay(100);
								}
								else
								{
									Result += iResultAfterWrap;
									bNewDataAvailable = true;
								}
							}
						}
					}
					else
					{
						int iReadStartIndex;
						lock (this)
						{
							iReadStartIndex = _iReadStartIndex;
						}
						// In wrapped mode writing stops at the read index, so the writer never
						// overwrites unread bytes.
						if (_iWriteStartIndex < iReadStartIndex)
						{
							int iAvailable = iReadStartIndex - _iWriteStartIndex;
							int iCapacity = Math.Min(iDataBufferSize, iAvailable);
                            bBusy = true;
                            int iBuffered = stream.Read(abBuffer, _iWriteStartIndex, iCapacity);
                            bBusy = false;
							if (iBuffered < 0)
								Result = iBuffered;
							else if (iBuffered > 0)
							{
								iTotalBytesReceived += iBuffered;
								_iWriteStartIndex += iBuffered;
								bNewDataAvailable = true;
								Result += iBuffered;
							}
							else
								Result = -1; // the stream has ended
						}
					}
				}
			}
			catch (IOException)
			{
				Result = -2;
			}
			catch (ObjectDisposedException)
			{
				Result = -3;
			}
			catch (Exception)
			{
				Result = -4;
			}
			return Result;
        }


    }
}
