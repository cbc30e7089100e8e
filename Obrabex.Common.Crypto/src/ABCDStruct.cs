/*
 * Declares ABCDStruct, which holds four unsigned 32-bit fields, A through D.
 */
using Obrabex.Common.Crypto.Streams;

#pragma warning disable 0169
internal struct ABCDStruct
{
  public uint A;
  public uint B;
  public uint C;
  public uint D;
}
