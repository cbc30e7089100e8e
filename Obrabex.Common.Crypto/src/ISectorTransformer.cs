/*
 * Contract for disposable, in-place sector transforms keyed by sector address.
 */
using System;

namespace Obrabex.Common.Crypto
{
  [Obsolete]
  public interface ISectorTransformer : IDisposable
  {
    void Transform(UInt64 sectorAddress, byte[] sector);
  }
}
