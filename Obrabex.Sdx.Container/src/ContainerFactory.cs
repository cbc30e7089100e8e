/*
 * Entry point that builds containers, compression streams and envelope streams. For compression it
 * first tries an optional native library, which it loads once on Windows from the application
 * directory or its "native" subfolder. When that library is absent or declines an algorithm, it
 * falls back to the managed GZip or LZMA streams. The outcome of the load lives in two static
 * fields shared by all callers, and any load error simply leaves native compression off. The
 * envelope methods forward to EnvelopeStream and EnvelopeHelper.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container.Details;
using Obrabex.Sdx.Container.Streams;

namespace Obrabex.Sdx.Container
{
	public static class ContainerFactory
	{
		/// <summary>
		/// This flag is set before the load is attempted, so a failed attempt is never retried.
		/// </summary>
		static bool s_nativeCompressionInit = false;
		static INativeCompression s_nativeCompression = null;
		
		public static IContainer Create()
		{
			return new Details.Container();
		}

		/// <summary>
		/// Returns null for None or any id that neither the native library nor the managed
		/// fallbacks handle, so callers must check the result.
		/// </summary>
		public static Stream CreateCompressionStream(CompressionAlgorithmId algorithmId, Stream parentStream, CompressionMode compressionMode, bool leaveOpen)
		{
			if (s_nativeCompressionInit == false)
				initNativeCompression();

			if (s_nativeCompression != null)
			{
				// The native side receives the enum name, for example "GZip". A null result means
				// it won't handle that algorithm, and the managed streams are used instead.
				var res = s_nativeCompression.CreateCompressionStream(algorithmId.ToString(), parentStream, compressionMode, leaveOpen);
				if (res != null)
					return res;
			}

			if (algorithmId == CompressionAlgorithmId.GZip)
				return new GZipStream(parentStream, compressionMode, leaveOpen);

			if (algorithmId == CompressionAlgorithmId.LZMA)
				return new LZMAStream(parentStream, compressionMode, leaveOpen);

			if (algorithmId == CompressionAlgorithmId.Deflate)
				return new DeflateStream(parentStream, compressionMode, leaveOpen);

			if (algorithmId == CompressionAlgorithmId.Brotli)
				return new BrotliStream(parentStream, compressionMode, leaveOpen);

			if (algorithmId == CompressionAlgorithmId.SnappyCompression)
				return new Snappier.SnappyStream(parentStream, compressionMode, leaveOpen);

			return null;
		}

		/// <summary>
		/// Forces the one-time load and reports whether native compression is available; after the
		/// first call the cached outcome is returned.
		/// </summary>
		public static bool LoadNativeCompressionLibrary()
		{
			initNativeCompression();
			return s_nativeCompression != null;
		}

		static void initNativeCompression()
		{
			if (s_nativeCompressionInit)
				return;

			s_nativeCompressionInit = true;

			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				try
				{
					// A 4-byte pointer means a 32-bit process, which selects the x86 build of the
					// library; otherwise the x64 build is used.
					var is32Bit = Marshal.SizeOf<IntPtr>(IntPtr.Zero) == 4;
					var appDirPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
					if (appDirPath == null)
						return;

					var dllBaseName = string.Format("Obrabex.Sdx.NativeCompression.{0}", is32Bit ? "x86" : "x64");

					// Try to load it from application directory directly
					var dllPath = Path.Combine(appDirPath, dllBaseName + ".dll");
					var ass = default(Assembly);

					// In the application directory the assembly is loaded by name through normal
					// probing. In the subfolder it is loaded from its full path with LoadFrom.
					if (File.Exists(dllPath))
						ass = Assembly.Load(dllBaseName);
					else
					{
						// Try it from a sub-directory
						dllPath = Path.Combine(appDirPath, "native\\" + dllBaseName + ".dll");
						if (File.Exists(dllPath))
							ass = Assembly.LoadFrom(dllPath);
					}

					if (ass != default(Assembly))
					{
						// CreateInstance returns null for a missing type, and the "as" cast
						// returns null for a type without the interface; either way native
						// compression stays off.
						var type = ass.CreateInstance("Obrabex.Sdx.NativeCompression.NativeCompressionFactory");
						s_nativeCompression = type as INativeCompression;
					}
				}
				catch (Exception)
				{
					// All errors mean that we don't have access to the extension
				}
			}
		}

		public static System.IO.Stream OpenEnvelope(Secret envelopeKey, Stream envelopedStream, bool keepOpen)
		{
			return new EnvelopeStream(envelopeKey, envelopedStream, keepOpen);
		}

		public static void WrapToEnvelope(System.IO.Stream containerInput, byte[] envelopeData, EncryptionAlgorithmId algorithmId,
			Secret envelopeKey, System.IO.Stream envelopeOutput, IEnvelopeProgressUpdate progress)
		{
			EnvelopeHelper.WrapToEnvelope(containerInput, envelopeData, algorithmId, envelopeKey, envelopeOutput, progress);
		}
	}
}
