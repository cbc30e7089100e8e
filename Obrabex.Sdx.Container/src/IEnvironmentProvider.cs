/*
 * Supplies the current UTC time, random secrets, and limits on directory nodes and memory.
 */
using Obrabex.Common.Crypto;
using System;

namespace Obrabex.Sdx.Container
{
	public interface IEnvironmentProvider
	{
        DateTime GetCurrentTimeUtc();
        Secret GenerateRandom(int byteLength);
        ulong MaxDirectoryNodes { get; } 
        long MaxMemoryBuffer { get; }
    }
}
