/*
 * Encrypts or decrypts one storage sector in place with CBC. Each sector's IV comes from a block
 * built from the sector number, run through an ECB encryptor keyed with the tweak key. The
 * constructor fixes the direction and builds that ECB encryptor. Each Transform call then
 * unprotects a temporary copy of the stored data key, builds a CBC transform on the shared
 * algorithm object, and wipes the key, IV and output buffers.
 */
using System;
using System.Security.Cryptography;

namespace Obrabex.Common.Crypto
{
    class CbcSectorTransformer : ISectorTransformer, IDisposable
    {
        protected byte[] _tmpbuf = new byte[16];

        readonly SymmetricAlgorithm _algorithm;
        readonly ICryptoTransform _tweak;
        readonly Secret _key;
        readonly bool _encrypt;

        // Implement IDisposable.
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        bool _disposed;

        void throwIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().ToString() );
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose( bool disposing )
        {
            if ( _disposed )
                return;

            // Only an explicit Dispose releases the tweak encryptor, the key and the scratch
            // buffer, and the finalizer path just marks the object disposed; clearing the
            // algorithm also affects the caller-supplied instance.
            if ( disposing )
            {
                if ( _tweak != null )
                    _tweak.Dispose();

                if ( _key != null )
                    _key.Dispose();

                if (_tmpbuf != null)
                    Secret.Zeroize(_tmpbuf);

                if ( _algorithm != null )
                    _algorithm.Clear();
            }

            _disposed = true;
        }

        ~CbcSectorTransformer()
        {
            Dispose( false );
        }

        public CbcSectorTransformer( SymmetricAlgorithm algorithm, Secret key, byte[] tweak, bool encrypt )
        {
            _algorithm = algorithm;
            _encrypt = encrypt;

            // copy the key
            _key = key.Copy();

            // ECB encryptor to generate IV
            _algorithm.Padding = PaddingMode.None;
            _algorithm.Mode = CipherMode.ECB;
            // The tweak encryptor is built in ECB mode with no padding; changing the algorithm's
            // mode afterwards does not alter this transform.
            _tweak = _algorithm.CreateEncryptor( tweak, null );

            // replace key with encrypted buffer
            _key.Dispose();
            _key = key.Copy().Protect();
        }

        public unsafe void Transform( ulong sectorAddress, byte[] sector )
        {
            throwIfDisposed();

            // The same sector address always yields the same IV, so a sector must be decrypted
            // with the address it was encrypted under.
            Block block = new Block( sectorAddress );

            // tweak
            block.Transform(_tweak, _tmpbuf);

            byte[] key = null, iv = null;
            Secret k = null;
            try
            {
                // clone the secret
                k = _key.Copy();
                // decrypt our copy
                k.Unprotect();
                key = k.ToArray();

                // convert the 'block' into a byte[]; must keep this alloc since later CBC is used with an IV
                iv = block.ToArray();

                // CBC Encryptor
                _algorithm.Padding = PaddingMode.None;
                _algorithm.Mode = CipherMode.CBC;
                using (var xform = _encrypt ? _algorithm.CreateEncryptor( key, iv ) : _algorithm.CreateDecryptor( key, iv ))
                {
                    byte[] copy = xform.TransformFinalBlock(sector, 0, sector.Length);

                    if (copy.Length != sector.Length)
                        throw new CryptographicUnexpectedOperationException("Invalid encryption algorithm mode");

                    fixed (byte* pfrom = copy)
                    {
                        fixed (byte* pto = sector)
                        {
                            // The result is copied back into the caller's array, so the sector is
                            // transformed in place.
                            Memory.memcpy(pto, pfrom, sector.Length);
                        }
                    }
                    Secret.Zeroize(copy);
                }
            } finally
            {
                // The unprotected key copy, the plain key and the IV are disposed or wiped even
                // when the transform throws.
                if (k != null)
                    k.Dispose();
                if (key != null)
                    Secret.Zeroize(key);
                if (iv != null)
                    Secret.Zeroize(iv);
            }
        }
    }
}
