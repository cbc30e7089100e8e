/*
 * Encrypts and decrypts sectors in place, 16 bytes at a time, in XTS style. The sector address is
 * put in a Block and encrypted with the tweak transform. The result is then multiplied by x in
 * GF(2^128) once per block, so each block gets its own tweak. Each block is XORed with its tweak,
 * run through the key transform, and XORed again. A trailing partial block is handled by
 * ciphertext stealing with the last full block. The base class owns and disposes both transforms
 * and the algorithm object.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace Obrabex.Common.Crypto
{
  internal abstract class XtsSectorTransformerBase
  {
    /// <summary>
    /// Key for the transform
    /// </summary>
    protected ICryptoTransform _key;

    /// <summary>
    /// Tweak transform
    /// </summary>
    protected ICryptoTransform _tweak;

    /// <summary>
    /// Indicates if the whole sector is transformed in one call instead of block by block
    /// </summary>
    protected bool _bSlowCall;

    //! Algorithm object handling
    protected SymmetricAlgorithm _algorithm;

    //! Protected implementation of Dispose pattern    
    private bool _disposed;

    // Temporary buffer
    protected readonly byte[] _tmpbuf = new byte[16];

    /// <summary>
    /// Initializes an instance of the XtsSectorTransformerBase class.
    /// </summary>
    /// <param name="algorithmToDispose">Algorithm object handled by this transform</param>
    /// <param name="key">Key for the transform</param>
    /// <param name="tweak">Tweak transform</param>
    protected XtsSectorTransformerBase(SymmetricAlgorithm algorithmToDispose, ICryptoTransform key, ICryptoTransform tweak)
    {
      _bSlowCall = false;
      _algorithm = algorithmToDispose;
      _key = key;
      _tweak = tweak;
    }

    /// <summary>
    /// Destructor
    /// </summary>
    ~XtsSectorTransformerBase()
    {
      Dispose(false);
    }

    /// <summary> 
    /// IDisposable::Dispose default implementation
    /// </summary> 
    public void Dispose()
    {
      // This public Dispose is what satisfies IDisposable for the derived ISectorTransformer
      // classes.
      Dispose(true);

      GC.SuppressFinalize(this);
    }

    /// <summary> 
    /// If the instance is disposed, this method will raise a ObjectDisposedException
    /// </summary> 
    private void throwIfDisposed()
    {
      if (_disposed)
        throw new ObjectDisposedException(GetType().ToString());
    }

    /// <summary>
    /// Protected Dispose implementation, pseudo-standart Dispose pattern
    /// </summary> 
    protected virtual void Dispose(bool disposing)
    {
      if (_disposed) // already disposed
        return;

      // Clean up framework resources
      if (disposing)
      {
        // Reached only with disposing true; the finalizer path leaves the managed transforms
        // alone.
        if(_key != null)
          _key.Dispose();
        
        if (_tweak != null)
          _tweak.Dispose();
        
        if (_algorithm != null)
          _algorithm.Clear();
      }

      // Done
      _disposed = true;
    }
  }

  internal class XtsSectorDecryptor : XtsSectorTransformerBase, ISectorTransformer
  {
    /// <summary>
    /// Initializes an instance of the XtsSectorDecryptor class.
    /// </summary>
    /// <param name="algorithm">Algorithm object handled by this transform</param>
    /// <param name="key">Key for the transform</param>
    /// <param name="tweak">Tweak transform</param>
    internal XtsSectorDecryptor(SymmetricAlgorithm algorithm, ICryptoTransform key, ICryptoTransform tweak) : base(algorithm, key, tweak)
    {
    }

    /// <summary>
    /// Decrypts the sector in place, using its address as the tweak.
    /// </summary>
    public unsafe void Transform(ulong sectorAddress, byte[] sector)
    {
      // cb is 16 because Block's explicit layout fixes its size. For example, a 520-byte sector
      // gives 32 full blocks and an 8-byte tail.
      int cb = sizeof(Block);
      int blocks = sector.Length / cb;
      bool fragBlock = sector.Length % cb != 0;

      // The address fills the first 8 bytes and the rest is zero before it is encrypted with the
      // tweak key.
      Block address = new Block(sectorAddress);
      Block sectorMult = new Block();

      // encode the data sector address. encode it with our tweak key

      address.Transform(_tweak, _tmpbuf);

      fixed (byte* pbSector = sector)
      {
        // The sector bytes are viewed as an array of Block structs, so each XOR and multiply acts
        // on 16 bytes in place.
        Block* pb = (Block*)pbSector;

        if (_bSlowCall)
        {
          // resultant input //

          sectorMult = address;
          for (int i = 0; i < blocks; ++i)
          {
            // per block sector multiplier
            if (i == blocks - 1 && fragBlock)
            {
              sectorMult.GFMult();
            }

            pb->Xor(&sectorMult);
            sectorMult.GFMult();
            ++pb;
          }

          // transform the entire data sector with our key

          _key.TransformBlock(sector, 0, cb * blocks, sector, 0);

          // resultant output //

          pb = (Block*)pbSector;
          for (int i = 0; i < blocks; ++i)
          {
            // per block sector multiplier
            if (i == blocks - 1 && fragBlock)
            {
              sectorMult = address;
              address.GFMult();
            }

            pb->Xor(&address);
            address.GFMult();
            ++pb;
          }
        }
        else
        {
          // process the data sector block by block

          for (int i = 0; i < blocks; ++i)
          {
            // per block sector multiplier
            if (i == blocks - 1 && fragBlock)
            {
              // When there is a tail, the last full block is decrypted with the next tweak, T·α^m.
              // The current tweak, T·α^(m-1), is saved for the stolen block. This is the reverse
              // of the encryptor's order.
              sectorMult = address;
              address.GFMult();
            }

            // resultant input keystream

            pb->Xor(&address);

            // Input and output use the same offset, so the block is overwritten in place.
            _key.TransformBlock(sector, i * cb, cb, sector, i * cb);

            // resultant block //

            pb->Xor(&address);
            // Advances the tweak by one multiplication per block, so block i uses T·α^i.
            address.GFMult();

            ++pb;
          }
        }

        // This step reads the block before the tail, so a sector with a tail must hold at least
        // one full 16-byte block.
        if (fragBlock)
        {
          // final partial block, see XTS spec for structure description

          Block* next = pb - 1;
          // The count is the tail length, for example 520 − 16 × 32 = 8 bytes.
          Memory.memswap((byte*)pb, (byte*)next, sector.Length - (cb * blocks));

          // combine the last blocks together

          (*next).Xor(&sectorMult);

          // transform it with our key

          (*next).Transform(_key, _tmpbuf);

          // remove the tweak again

          (*next).Xor(&sectorMult);
        }
      }

      // Zeroes the scratch copy used by Block.Transform so no data or tweak bytes remain in it.
      // Calls on one instance share this buffer, so they must not overlap.
      Secret.Zeroize(_tmpbuf);
    }
  }

  internal class XtsSectorEncryptor : XtsSectorTransformerBase, ISectorTransformer
  {
    /// <summary>
    /// Initializes an instance of the XtsSectorEncryptor class.
    /// </summary>
    /// <param name="algorithm">Algorithm object handled by this transform</param>
    /// <param name="key">Key for the transform</param>
    /// <param name="tweak">Tweak transform</param>
    internal XtsSectorEncryptor(SymmetricAlgorithm algorithm, ICryptoTransform key, ICryptoTransform tweak) : base(algorithm, key, tweak)
    {
    }

    /// <summary>
    /// Encrypts the sector in place, using its address as the tweak.
    /// </summary>
    public unsafe void Transform(ulong sectorAddress, byte[] sector)
    {
      int cb = sizeof(Block);
      int blocks = sector.Length / cb;

      Block address = new Block(sectorAddress);

      // encode the data sector address. encode it with our tweak key

      address.Transform(_tweak, _tmpbuf);

      fixed (byte* pbSector = sector)
      {
        Block* pb = (Block*)pbSector;

        // The slow path XORs every block with its tweak, transforms all full blocks in one
        // TransformBlock call, then XORs again. With ECB this gives the same bytes as the
        // per-block loop.
        if (_bSlowCall)
        {
          // resultant input //

          Block sectorMult = address;
          for (int i = 0; i < blocks; ++i)
          {
            // per block sector multiplier
            pb->Xor(&sectorMult);
            sectorMult.GFMult();
            ++pb;
          }

          // transform the entire data sector with our key

          _key.TransformBlock(sector, 0, cb * blocks, sector, 0);

          // resultant output //

          pb = (Block*)pbSector;
          for (int i = 0; i < blocks; ++i)
          {
            // per block sector multiplier
            pb->Xor(&address);
            address.GFMult();
            ++pb;
          }
        }
        else
        {
          // process the data sector block by block

          for (int i = 0; i < blocks; ++i)
          {
            // resultant input keystream

            pb->Xor(&address);

            // For each full block: XOR with the tweak, encrypt, then XOR with the same tweak.
            _key.TransformBlock(sector, i * cb, cb, sector, i * cb);

            // resultant block //

            pb->Xor(&address);
            address.GFMult();

            ++pb;
          }

        }


        // After the loop, pb points at the tail and address already holds the next tweak, T·α^m,
        // which the stolen block uses.
        if (sector.Length % cb != 0)
        {
          // final partial block, see XTS spec for structure description

          Block* next = pb - 1;
          // The count is the tail length, for example 8 for a 520-byte sector. The rebuilt block
          // at next is then encrypted again in place.
          Memory.memswap((byte*)pb, (byte*)next, sector.Length - (cb * blocks));

          // combine the last blocks together

          (*next).Xor(&address);

          // encrypt it with our key

          (*next).Transform(_key, _tmpbuf);

          // remove the tweak again

          (*next).Xor(&address);
        }
      }

      Secret.Zeroize(_tmpbuf);
      return;
    }
  }

  /// <summary>
  /// Explicit layout makes Block exactly 16 bytes, the cipher block size, so sector bytes can be
  /// cast to Block* directly.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = 16)] // struct is a 16-byte block
  internal struct Block
  {
    [FieldOffset(0)]
    private UInt64 u0;

    [FieldOffset(8)]
    private UInt64 u1;

    // 128-bit tweak multiplication modulo x^128 + x^7 + x^2 + x + 1

    private const UInt64 GF_MASK = 0x8000000000000000;
    /// <summary>
    /// 0x87 holds the x^7 + x^2 + x + 1 terms of the modulus, which are folded back in when a bit
    /// shifts out past x^127.
    /// </summary>
    private const UInt64 GF_XOR = 0x87;

    /// <summary>
    /// Block from address
    /// </summary>
    public Block(UInt64 lba)
    {
      // u0 at offset 0 receives the address, so the address occupies bytes 0 to 7 of the block.
      u0 = lba;
      u1 = 0;
    }

    /// <summary>
    /// Transforms the block in place with the given transform, using tmp as scratch buffer
    /// </summary>
    public unsafe void Transform(ICryptoTransform c, byte[] tmp)
    {
      // Copies the 16 bytes into tmp, transforms them there, and copies them back. Both are pinned
      // so the copies can use raw pointers.
      fixed (UInt64* p0 = &u0)
      {
        fixed (byte* p1 = tmp)
        {
          Memory.memcpy(p1, p0, 16);
          
          c.TransformBlock(tmp, 0, 16, tmp, 0);
          
          Memory.memcpy(p0, p1, 16);
        }
      }
    }

    /// <summary>
    /// The 16 bytes of the block, in memory order
    /// </summary>
    public byte[] ToArray()
    {
      byte[] result = new byte[16];
      BitConverter.TryWriteBytes(new Span<byte>(result, 0, 8), u0);
      BitConverter.TryWriteBytes(new Span<byte>(result, 8, 8), u1);
      return result;
    }

    /// <summary>
    /// XOR one block with another
    /// </summary>
    public unsafe void Xor(Block* other)
    {
      u0 ^= (*other).u0;
      u1 ^= (*other).u1;
    }

    /// <summary>
    /// Multiplies the block by x in GF(2^128), reduced modulo x^128 + x^7 + x^2 + x + 1
    /// </summary>
    public void GFMult()
    {
      // Shifts the 128-bit value u1:u0 left by one. The bit leaving u1 becomes 0x87 XORed into u0,
      // and u0's top bit carries into u1. For example, u0 = 0x8000000000000000 and u1 = 0 gives u0
      // = 0 and u1 = 1.
      UInt64 mask = (u1 & GF_MASK) == 0 ? 0 : GF_XOR;
      u1 = (u1 << 1) | (((u0 & GF_MASK) == 0) ? (UInt64)0 : (UInt64)0x01);
      u0 = (u0 << 1) ^ mask;
    }
  }
}
