/*
 * Stores offline access data for a medium: a description, an optional validity window and a list
 * of passwords, each with a description and restriction strings. ToArray writes these fields with
 * BinaryWriter, encrypts them with AES under a fresh random 16-byte IV and returns the IV followed
 * by the ciphertext; the loading constructor reverses this, so both must keep the same field
 * order. Plain-text buffers and key bytes are zeroized in finally blocks.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container.Streams;

namespace Obrabex.Sdx.ClientServer.CommonData
{
	public class OfflinePassword
	{
		public string PasswordDescription { get; set; }
		public Secret Password { get; set; }
		public string[] Restrictions { get; set; }

		/// <summary>
		/// Unprotects a copy of the stored secret and returns its text; the copy is disposed and
		/// Password itself stays protected.
		/// </summary>
		public string GetPasswordInsecure()
		{
			if (Password == null)
				return null;

			using (Secret copy = Password.Copy().Unprotect())
				return copy.ToUnprotectedString();
		}
	}

	public class OfflineData
	{
		private const ushort Magic = 0x464F; // "OF"

		public DateTime? NotBeforeUtc;
		public DateTime? NotAfterUtc;
		public string MediaDescription;
		public ReadOnlyCollection<OfflinePassword> Passwords;

		// create
		public OfflineData()
		{
		}

		// load
		public OfflineData(Secret protectionKey, byte[] offlineData)
		{
			// Null or empty data leaves every field unset, Passwords included.
			if (offlineData == null || offlineData.Length == 0)
				return;

			byte[] decrypted = null;
			byte[] temp = null;
			byte[] key = null;

			try
			{
				using (SymmetricAlgorithm aes = CryptoFactory.CreateAES())
				{
					using (Secret copy = (protectionKey == null ? new Secret(32) : protectionKey.Copy().Unprotect()))
					{
						key = copy.ToArray();
						// A key whose length is one more than a multiple of 8 loses its first
						// byte, e.g. 33 bytes become a 32-byte AES key; ToArray does the same, so
						// both sides derive the same key.
						if (key.Length % 8 == 1)
						{
							byte[] temp2 = new byte[key.Length - 1];
							Buffer.BlockCopy(key, 1, temp2, 0, temp2.Length);
							Secret.Zeroize(key);
							key = temp2;
						}

						// The first 16 bytes are the IV written by ToArray; the rest is
						// ciphertext.
						byte[] iv = new byte[16];
						Buffer.BlockCopy(offlineData, 0, iv, 0, 16);
						using (ICryptoTransform dec = aes.CreateDecryptor(key, iv))
						{
							decrypted = dec.TransformFinalBlock(offlineData, 16, offlineData.Length - 16);
							using (BinaryReader br = new BinaryReader(new MemoryStream(decrypted, false)))
							{
								// A mismatched leading value raises InvalidDataException, so
								// content that decrypts to something else is rejected before any
								// field is read.
								if (br.ReadUInt16() != OfflineData.Magic)
									throw new InvalidDataException();

								MediaDescription = br.ReadString();
								// NotAfter comes before NotBefore in the layout; 0 stands for an
								// unset time.
								long notAfter = br.ReadInt64();
								long notBefore = br.ReadInt64();
								if (notAfter != 0)
									this.NotAfterUtc = DateTime.FromFileTimeUtc(notAfter);
								if (notBefore != 0)
									this.NotBeforeUtc = DateTime.FromFileTimeUtc(notBefore);

								// With a count of 0, Passwords stays null rather than becoming an
								// empty collection.
								ushort passwords = br.ReadUInt16();
								if (passwords != 0)
								{
									OfflinePassword[] arPasswords = new OfflinePassword[passwords];
									for (int i = 0; i < passwords; i++)
									{
										OfflinePassword op = new OfflinePassword();
										op.PasswordDescription = br.ReadString();
										// Each password is a ushort byte count followed by the
										// bytes; a count of 0 loads as a null Password, and the
										// read buffer is zeroized after use.
										temp = br.ReadBytes(br.ReadUInt16());
										if (temp.Length == 0)
											op.Password = null;
										else
											op.Password = Secret.FromByteArray(temp).Protect();
										Secret.Zeroize(temp);

										ushort length = br.ReadUInt16();
										op.Restrictions = new string[length];
										for (int j = 0; j < length; j++)
											op.Restrictions[j] = br.ReadString();

										arPasswords[i] = op;
									}

									Passwords = new ReadOnlyCollection<OfflinePassword>(arPasswords);
								}
							}
						}
					}
				}
			}
			finally
			{
				Secret.Zeroize(decrypted);
				Secret.Zeroize(key);
				Secret.Zeroize(temp);
			}
		}

		public byte[] ToArray(Secret protectionKey)
		{
			// Nothing is written without at least one password: the result is null, and
			// description and dates are not stored.
			if (Passwords == null || Passwords.Count == 0)
				return null;

			// The plain text is built in this fixed 16384-byte buffer, and only the first
			// ms.Position bytes are encrypted.
			byte[] result = new byte[16384];

			byte[] key = null;
			try
			{
				using (MemoryStream ms = new MemoryStream(result, true))
				{
					using (BinaryWriter bw = new BinaryWriter(new StreamLeaveOpen(ms)))
					{
						bw.Write(OfflineData.Magic);
						bw.Write(MediaDescription ?? string.Empty);
						if (NotAfterUtc.HasValue)
							bw.Write(NotAfterUtc.Value.ToFileTimeUtc());
						else
							bw.Write(0L);
						if (NotBeforeUtc.HasValue)
							bw.Write(NotBeforeUtc.Value.ToFileTimeUtc());
						else
							bw.Write(0L);

						bw.Write((ushort)Passwords.Count);
						foreach (OfflinePassword op in Passwords)
						{
							bw.Write(op.PasswordDescription ?? string.Empty);

							byte[] pass = new byte[0];
							if (op.Password != null)
							{
								using (Secret copy = op.Password.Copy().Unprotect())
									pass = copy.ToArray();
							}

							// A null Password is written with length 0, which the loader turns
							// back into null.
							bw.Write((ushort)pass.Length);
							bw.Write(pass);
							Secret.Zeroize(pass);

							// Null Restrictions are written as a count of 0 and load back as an
							// empty array.
							ushort length = 0;
							if (op.Restrictions != null)
								length = (ushort)op.Restrictions.Length;
							bw.Write(length);
							for (int i = 0; i < length; i++)
								bw.Write(op.Restrictions[i]);
						}
					}

					byte[] randomIv = new byte[16];
					CryptoFactory.Random.GetBytes(randomIv);

					using (SymmetricAlgorithm aes = CryptoFactory.CreateAES())
					{
						using (Secret copy = (protectionKey == null ? new Secret(32) : protectionKey.Copy().Unprotect()))
						{
							key = copy.ToArray();
							if (key.Length % 8 == 1)
							{
								byte[] temp2 = new byte[key.Length - 1];
								Buffer.BlockCopy(key, 1, temp2, 0, temp2.Length);
								Secret.Zeroize(key);
								key = temp2;
							}

							using (ICryptoTransform enc = aes.CreateEncryptor(key, randomIv))
							{
								byte[] encrypted = enc.TransformFinalBlock(result, 0, (int)ms.Position);

								// The result is the 16-byte IV followed by the ciphertext, the
								// layout the loading constructor reads.
								MemoryStream res = new MemoryStream(randomIv.Length + encrypted.Length);
								res.Write(randomIv, 0, randomIv.Length);
								res.Write(encrypted, 0, encrypted.Length);
								return res.ToArray();
							}
						}
					}
				}
			}
			finally
			{
				Secret.Zeroize(key);
				Secret.Zeroize(result);
			}
		}
	}
}
