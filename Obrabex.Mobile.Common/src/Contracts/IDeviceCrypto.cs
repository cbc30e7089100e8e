namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>
  /// Encrypts data kept on the device with a key the device keeps.
  /// </summary>
  public interface IDeviceCrypto
  {
    byte[] Encrypt(byte[] data);
    byte[] Decrypt(byte[] data);

    /// <summary>Forgets the key, so data encrypted before can no longer be read.</summary>
    void Reset();
  }
}
