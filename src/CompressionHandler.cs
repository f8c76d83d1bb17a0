/*
 * Wraps streams in GZip compression and tests, once per process, whether the platform's compressed
 * stream really round-trips data. GetCompressedStream maps the library's own CompressionMode onto
 * the System.IO.Compression enum, so callers never touch the framework type.
 * PerformCompressionCheck compresses a short UTF-8 sample, rejects output identical to the input,
 * decompresses it and compares the bytes. The two static fields keep the verdict for later calls.
 */
using System;
using System.IO;
using System.IO.Compression;

using Xamarin.InsightsCore.States;

using CompressionMode = Xamarin.InsightsCore.States.CompressionMode;

namespace Xamarin.InsightsCore
{
	static class CompressionHandler
	{
		public static Stream GetCompressedStream(Stream stream, CompressionMode mode)
		{
			// Any mode value other than Compress becomes Decompress.
			return new GZipStream(
				stream,
				mode == CompressionMode.Compress
				? System.IO.Compression.CompressionMode.Compress
				: System.IO.Compression.CompressionMode.Decompress);
		}

		static bool ByteArrayEquals(byte[] arr1, byte[] arr2)
		{
			if (arr1.Length != arr2.Length)
			{
				return false;
			}

			for (int i = 0; i < arr1.Length && i < arr2.Length; i++)
			{
				if (arr1[i] != arr2[i])
				{
					return false;
				}
			}

			return true;
		}

		static bool checkPerformed;
		static bool cachedCheckResult;
		public static bool PerformCompressionCheck()
		{
			if (checkPerformed)
			{
				return cachedCheckResult;
			}

			try
			{
				byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes("hello world");

				MemoryStream ms = new MemoryStream();
				MemoryStream decompressedStream = new MemoryStream();
				Stream gs = Device.PlatformServices.GetCompressedStream(ms, CompressionMode.Compress);
				gs.Write(inputBytes, 0, inputBytes.Length);
				gs.Flush();
				byte[] compressedBytes = ms.ToArray();

				// Output equal to the input means the stream passed the bytes through
				// uncompressed, so the check fails without attempting decompression.
				if (ByteArrayEquals(inputBytes, compressedBytes))
				{
					cachedCheckResult = false;
					return cachedCheckResult;
				}

				ms.Seek(0, SeekOrigin.Begin);
				Stream gs2 = Device.PlatformServices.GetCompressedStream(ms, CompressionMode.Decompress);
				gs2.CopyTo(decompressedStream);
				byte[] decompressed = decompressedStream.ToArray();

				cachedCheckResult = ByteArrayEquals(inputBytes, decompressed);
				return cachedCheckResult;
			}
			catch (Exception)
			{
				cachedCheckResult = false;
				return cachedCheckResult;
			}
			finally
			{
				// Runs on every exit path, including both early returns and the catch, so any
				// later call returns cachedCheckResult without repeating the test.
				checkPerformed = true;
			}
		}
	}
}
