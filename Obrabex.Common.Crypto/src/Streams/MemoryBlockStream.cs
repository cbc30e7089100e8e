/*
 * Keeps stream contents in a list of equal-size byte arrays, so growing the stream never copies
 * existing data. A parallel _writable list marks which arrays this instance owns. Fork shares the
 * arrays with a new stream and clears the flags of both streams, and makeWriteable copies a shared
 * block before the first write to it. Reads, writes and CopyToAsync split each request at block
 * boundaries, starting from the block index and offset given by the position. Dispose zeroes only
 * the owned blocks, so shared ones stay intact for other streams.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Threading.Tasks;
using System.Threading;
using System.Linq;

namespace Obrabex.Common.Crypto.Streams
{
  public class MemoryBlockStream : Stream
  {
    /// <summary>
    /// The limit comes from the int block index: Int32.MaxValue blocks of _blockSize bytes, for
    /// example 2147483647 × 65536 bytes with the default size.
    /// </summary>
    private long _maxCapacity;

    private int _blockSize;

    /// <summary>
    /// _position may exceed _length after a seek. _length grows only through writes or SetLength.
    /// </summary>
    private long _position;
    private long _length;

    private bool _disposed;
    private bool _readOnly;

    /// <summary>
    /// Sets the default block size to 65536 bytes
    /// </summary>
    public MemoryBlockStream() : this(65536)
    {
    }

    private readonly List<byte[]> _blocks = new List<byte[]>();
    /// <summary>
    /// Runs parallel to _blocks. An entry is true when this instance owns the array and may write
    /// and wipe it, and false when the array may be shared.
    /// </summary>
    private readonly List<bool> _writable = new List<bool>();

    /// <summary>
    /// Constructor with blocksize property defined.
    /// </summary>
    /// <param name="blockSize"></param>
    public MemoryBlockStream(int blockSize)
    {
      if (blockSize <= 0)
        throw new ArgumentOutOfRangeException("blockSize");

      _blockSize = blockSize;
      _maxCapacity = (long)Int32.MaxValue * _blockSize;
    }

    /// <summary>
    /// Creates a clone MemoryBlockStream instance that shares its backing storage
    /// with the original instance. The storage is cloned if either instance is
    /// written to (except SetLength).
    /// </summary>
    public MemoryBlockStream Fork()
    {
      checkDisposed();

      // Uses the default constructor and then overwrites the block size and capacity, so the fork
      // always matches the source layout.
      var forkedStream = new MemoryBlockStream
                           {
                             _position = _position,
                             _length = _length,
                             _maxCapacity = _maxCapacity,
                             _blockSize = _blockSize,
                             _readOnly = _readOnly
                           };

      // The fork holds the same arrays, and both streams mark them as not owned. Each therefore
      // copies a block before writing to it and never wipes shared arrays on Dispose.
      forkedStream._blocks.AddRange(_blocks);
      forkedStream._writable.Clear();
      forkedStream._writable.AddRange(Enumerable.Repeat(false, forkedStream._blocks.Count));
      for (int k = 0; k < _writable.Count; ++k)
        _writable[k] = false;

      return forkedStream;
    }

    /// <summary>
    /// Loads the up to <paramref name="maxSize"/> bytes from
    /// <paramref name="original"/> into a MemoryBlockStream instance.
    /// The original stream is untouched by this operation, though its position
    /// may change since it needs to be read in full.
    /// </summary>
    /// <param name="original">Source stream</param>
    /// <param name="maxSize">Maximum allowed size of the source stream.
    /// Exceedig that limit results in exception.</param>
    public static Stream CopyToMemory(Stream original, long maxSize = 1024L * 1024L * 1024L)
    {
      if (original == null)
        return null;

      MemoryBlockStream mbs;

      var mbsOriginal = original as MemoryBlockStream;

      // An existing MemoryBlockStream is forked rather than read. maxSize is not applied and the
      // source position is not moved.
      if (mbsOriginal != null)
      {
        mbs = mbsOriginal.Fork();
      }
      else
      {
        mbs = new MemoryBlockStream();

        var buffer = new byte[81920];
        try
        {
          long totalRead = 0;
          int nread;

          // Reads until the source returns 0. The chunk that crosses maxSize is written before the
          // throw; for example, with maxSize 100000 the second 81920-byte chunk fails.
          while ((nread = original.Read(buffer, 0, buffer.Length)) > 0)
          {
            mbs.Write(buffer, 0, nread);
            totalRead += nread;
            if (totalRead > maxSize)
              throw new NotSupportedException("File is too large");
          }
        }
        finally
        {
          // Wipes the copy buffer whether the copy finished or threw.
          Array.Clear(buffer, 0, buffer.Length);
        }
      }

      // Both branches return a stream at position 0, whatever the source position was.
      mbs.Position = 0;
      return mbs;
    }

    public void MakeReadonly()
    {
      _readOnly = true;
    }

    /// <summary>
    /// Retrieve the stream contents as a contiguous byte array.
    /// </summary>
    public byte[] ToArray()
    {
      // Copies whole blocks and then the partial last one. For example, blockSize 65536 and length
      // 70000 copy 65536 bytes, then 4464.
      var arr = new byte[_length];
      long left = _length;
      int targPos = 0;
      int srcPos = 0;
      int block = 0;
      while (srcPos < _length)
      {
        var toCopy = (int)Math.Min(_blockSize, left);
        Buffer.BlockCopy(_blocks[block], 0, arr, targPos, toCopy);
        targPos += toCopy;
        srcPos += toCopy;
        left -= toCopy;
        ++block;
      }
      return arr;
    }

    /// <summary>
    /// If the instance is disposed, this method raises a ObjectDisposedException exception.
    /// </summary>
    private void checkDisposed()
    {
      if (_disposed)
        throw new ObjectDisposedException("MemoryBlockStream");
    }

    /// <summary>
    /// Returns true, as this stream can be read
    /// </summary>
    public override bool CanRead
    {
      get { return true; }
    }

    /// <summary>
    /// Returns true unless the stream was made readonly
    /// </summary>
    public override bool CanWrite
    {
      get { return !_readOnly; }
    }

    /// <summary>
    /// Returns true, as this stream can be sought
    /// </summary>
    public override bool CanSeek
    {
      get { return true; }
    }

    /// <summary>
    /// Always returns false
    /// </summary>
    public override bool CanTimeout
    {
      get { return false; }
    }

    /// <summary>
    /// Gets the stream's length
    /// </summary>
    public override long Length
    {
      get
      {
        checkDisposed();
        return _length;
      }
    }

    /// <summary>
    /// Gets or sets the current position within the stream.
    /// It might be bigger than Length, but not more than the maximum capacity
    /// </summary>
    public override long Position
    {
      get { return _position; }
      set { Seek(value, SeekOrigin.Begin); }
    }

    /// <summary>
    /// Check the arguments of a read or write
    /// </summary>
    /// <param name="buffer"></param>
    /// <param name="offset"></param>
    /// <param name="count"></param>
    private static void validateArguments(byte[] buffer, int offset, int count)
    {
      if (buffer == null)
        throw new ArgumentNullException("buffer");
      if (offset < 0 || offset > buffer.Length)
        throw new ArgumentOutOfRangeException("offset");
      if (count < 0 || count > buffer.Length - offset)
        throw new ArgumentOutOfRangeException("count");
    }

    /// <summary>
    /// Reads bytes from the stream
    /// </summary>
    /// <param name="buffer"></param>
    /// <param name="offset"></param>
    /// <param name="count"></param>
    public override int Read(byte[] buffer, int offset, int count)
    {
      checkDisposed();
      validateArguments(buffer, offset, count);
      // Returns 0 at or past the end, including after a seek beyond _length.
      if (_position == _maxCapacity || _position >= _length)
        return 0; // EOF

      // the amount to read
      var nread = (int)Math.Min(_length - _position, count);

      // starting point within the first
      var blockOffset = (int)(_position % _blockSize);
      // Block index and offset come from the position; for example, position 70000 with 65536-byte
      // blocks is block 1, offset 4464.
      var block = (int)(_position / _blockSize);

      int written = 0;
      while (written < nread && block < _blocks.Count)
      {
        var mirroredCount = Math.Min(_blockSize - blockOffset, nread - written);
        Buffer.BlockCopy(_blocks[block], blockOffset, buffer, offset + written, mirroredCount);
        blockOffset = 0;
        written += mirroredCount;
        ++block;
      }

      _position += written;
      return written;
    }

    public override int ReadByte()
    {
      // Falls back to Stream.ReadByte, which calls Read. It returns -1 at the end, or throws
      // ObjectDisposedException once the stream is disposed.
      if (_position >= _length || _disposed)
        return base.ReadByte();

      var blockOffset = (int)(_position % _blockSize);
      var block = (int)(_position / _blockSize);
      ++_position;
      return _blocks[block][blockOffset];
    }

    /// <summary>
    /// Asynchronous flavor of Read method, that always succeeds.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
      // Runs synchronously, so argument and disposal errors are thrown by the call itself rather
      // than through the returned task.
      return Task.FromResult(Read(buffer, offset, count));
    }

    /// <summary>
    /// Writes bytes to the stream
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
      checkDisposed();

      if (_readOnly)
        throw new IOException("Stream is readonly");

      validateArguments(buffer, offset, count);
      // The check uses >=, so a write that would end exactly at capacity is also refused.
      if (_position + count >= _maxCapacity)
        throw new IOException(String.Format("Cannot exceed {0} bytes", _maxCapacity));

      var blockOffset = (int)(_position % _blockSize);
      var block = (int)(_position / _blockSize);
      int written = 0;

      // Allocates before copying so every block the loop touches exists. New blocks are
      // zero-filled and owned.
      allocAtLeast(_position + count);
      while (written < count)
      {
        var mirroredCount = Math.Min(_blockSize - blockOffset, count - written);
        Buffer.BlockCopy(buffer, offset + written, makeWriteable(block), blockOffset, mirroredCount);
        blockOffset = 0;
        written += mirroredCount;
        ++block;
      }

      _position += written;
      // A write after a seek past the end extends _length. The skipped bytes read as zero because
      // they lie in fresh or cleared blocks.
      _length = Math.Max(_length, _position);
    }

    public override void WriteByte(byte value)
    {
      var blockOffset = (int)(_position % _blockSize);
      var block = (int)(_position / _blockSize);
      // Fast path: overwrites a byte in an existing owned block. Every other case goes through the
      // checked path below.
      if (block < _blocks.Count && _writable[block] && !_disposed && !_readOnly)
      {
        _blocks[block][blockOffset] = value;
      }
      else
      {
        checkDisposed();
        if (_readOnly)
          throw new IOException("Stream is readonly");
        if (_position >= _maxCapacity)
          throw new IOException(String.Format("Cannot exceed {0} bytes", _maxCapacity));

        allocAtLeast(_position + 1);
        makeWriteable(block)[blockOffset] = value;
      }
      // The post-increment compares the old position, so writing at or past the end sets _length
      // to the new position.
      if (_position++ >= _length)
        _length = _position;
    }

    private void allocAtLeast(long size)
    {
      // Appends zeroed, owned blocks until capacity covers size. For example, size 70000 on an
      // empty stream with 65536-byte blocks adds 2 blocks.
      long totalAllocated = (long)_blocks.Count * _blockSize;
      while (totalAllocated < size)
      {
        _blocks.Add(new byte[_blockSize]);
        _writable.Add(true);
        totalAllocated += _blockSize;
      }
    }

    /// <summary>
    /// Asynchronous flavor of Write method, that always succeeds.
    /// </summary>
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
      Write(buffer, offset, count);
      return Task.FromResult(0);
    }    

    /// <summary>
    /// Seeks within the stream
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin)
    {
      checkDisposed();
      long res;
      switch (origin)
      {
        case SeekOrigin.Begin:
          res = offset;
          break;
        case SeekOrigin.Current:
          res = _position + offset;
          break;
        case SeekOrigin.End:
          res = _length + offset;
          break;
        default:
          throw new ArgumentOutOfRangeException("origin", "Invalid SeekOrigin specified");
      }
      if (res < 0)
        throw new IOException("Cannot seek to a position before the beginning of the stream");

      // Seeking past _length is allowed up to capacity, and nothing is allocated until a write.
      if (res > _maxCapacity)
        throw new IOException(String.Format("Cannot exceed {0} bytes", _maxCapacity));

      if (res == _position)
        return _position;

      _position = res;
      return _position;
    }

    /// <summary>
    /// No-op, but ensures the stream is not disposed
    /// </summary>
    public override void Flush()
    {
      checkDisposed();
    }

    /// <summary>
    /// Returns a completed Task.
    /// Raises ObjectDisposedException exception the stream is disposed.
    /// </summary>
    public override Task FlushAsync(CancellationToken cancellationToken)
    {
      checkDisposed();
      return Task.FromResult(0);
    }

    public override void SetLength(long value)
    {
      checkDisposed();
      if (value < 0 || value > _maxCapacity)
        throw new ArgumentOutOfRangeException("value");

      var totalAllocated = _blocks.Count * _blockSize;
      // Growing only allocates; the bytes between the old and new length read as zero.
      if (value > totalAllocated)
      {
        allocAtLeast(value);
      }
      else if (value < _length)
      {
        // Shrinking keeps at most one block of slack past the new length. For example, with
        // 16-byte blocks, 64 bytes allocated, length 60 and value 20, allocation drops to 32 bytes
        // and bytes 20 to 31 are then cleared.
        while (totalAllocated - value > _blockSize)
        {
          _blocks.RemoveAt(_blocks.Count - 1);
          _writable.RemoveAt(_writable.Count - 1);
          totalAllocated -= _blockSize;
        }
        // Clearing the cut-off bytes keeps the rest of the kept block zero, so a later grow
        // exposes no old data. makeWriteable copies a shared block first.
        var toClear = (int)(Math.Min(_length, totalAllocated) - value);
        var blockOfs = (int)(value % _blockSize);
        var block = (int)(value / _blockSize);
        if (toClear > 0)
          Array.Clear(makeWriteable(block), blockOfs, toClear);
      }
      _position = Math.Min(_position, value);
      _length = value;
    }

    /// <summary>
    /// Produces a writable block if the one with the specified index is shared with forked streams
    /// </summary>
    /// <param name="block"></param>
    /// <returns></returns>
    private byte[] makeWriteable(int block)
    {
      if (_writable[block])
        return _blocks[block];

      // Copies the shared array into a fresh one and takes ownership of it. The old array is left
      // unchanged for the streams still sharing it.
      var newBlock = new byte[_blockSize];

      Buffer.BlockCopy(_blocks[block], 0, newBlock, 0, newBlock.Length);
      _blocks[block] = newBlock;
      _writable[block] = true;
      return newBlock;
    }

    /// <summary>
    /// Clears the contents of all owned blocks and disposes the stream
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
      try
      {
        if (_blocks != null && !_disposed)
        {
          // Only owned blocks are zeroed; shared arrays are left for the other streams that still
          // use them.
          for (int k = 0; k < _writable.Count; ++k)
          {
            if (!_writable[k])
              continue;
            var block = _blocks[k];
            Array.Clear(block, 0, block.Length);
          }
          _writable.Clear();
          _blocks.Clear();
        }
      }
      catch
      {
      }
      // Runs even if wiping threw, because exceptions above are swallowed. A second Dispose skips
      // the wipe.
      base.Dispose(disposing);
      _disposed = true;
    }

    public override async Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
    {
      // Writes straight from the blocks with no intermediate buffer, so bufferSize is not used.
      // The position advances by the number of bytes written.
      var max = _length - _position;
      var blockOfs = (int)(_position % _blockSize);
      var block = (int)(_position / _blockSize);
      int nread = 0;
      while (nread < max && block < _blocks.Count)
      {
        var n = (int)Math.Min(_blockSize - blockOfs, max - nread);
        await destination.WriteAsync(_blocks[block], blockOfs, n, cancellationToken);
        blockOfs = 0;
        nread += n;
        ++block;
      }
      _position += nread;
    }
  }
}
