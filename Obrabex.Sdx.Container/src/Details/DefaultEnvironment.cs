/*
 * The environment a container uses when the caller sets none: the system clock, the system's
 * random number generator, and fixed limits for directory size and memory buffers.
 */
using System;
using Obrabex.Common.Crypto;

namespace Obrabex.Sdx.Container.Details
{
    internal class DefaultEnvironment : IEnvironmentProvider
    {
        public DateTime GetCurrentTimeUtc()
        {
            return DateTime.UtcNow;
        }

        public Secret GenerateRandom(int byteLength)
        {
            return Secret.FromRandomBytes(byteLength);
        }

        public ulong MaxDirectoryNodes
        {
            get { return 1000000; }
        }

        /// <summary>
        /// 64 MiB: the most a container reads into memory for one section (extension data, the
        /// transaction information).
        /// </summary>
        public long MaxMemoryBuffer
        {
            get { return 64L * 1024 * 1024; }
        }
    }
}
