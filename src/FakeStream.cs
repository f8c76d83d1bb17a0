/*
 * A MemoryStream that, when disposed with subscribers attached, copies its whole contents into one
 * array and passes it to IsDisposing before the base disposal runs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

delegate void IsDisposingEventHandler(object sender, FakeStreamDisposingEventArgs eventArgs);

class FakeStreamDisposingEventArgs
{
	public byte[] ReadBuffer;
}

class FakeStream : MemoryStream
{
	public event IsDisposingEventHandler IsDisposing;

	protected override void Dispose(bool disposing)
	{
		if (IsDisposing != null)
		{
			var buffers = new List<byte[]>();
			var tempBuffer = new byte[4096];
			// Rewinding first makes the copy include bytes before the current position.
			Position = 0;
			int readBytes = Read(tempBuffer, 0, 4096);
			Array.Resize(ref tempBuffer, readBytes);
			buffers.Add(tempBuffer);
			// Chunks of up to 4096 bytes are read until a read returns 0; for 5000 bytes the
			// chunks are 4096, 904 and an empty one, which sum to 5000.
			while (readBytes > 0)
			{
				tempBuffer = new byte[4096];
				readBytes = Read(tempBuffer, 0, 4096);
				Array.Resize(ref tempBuffer, readBytes);
				buffers.Add(tempBuffer);
			}

			int count = buffers.Sum(buffer => buffer.Length);
			var resultArray = new byte[count];
			int pos = 0;
			foreach (var buffer in buffers)
			{
				Buffer.BlockCopy(buffer, 0, resultArray, pos, buffer.Length);
				pos += buffer.Length;
			}

			try
			{
				IsDisposing(
					this,
					new FakeStreamDisposingEventArgs { ReadBuffer = resultArray }
				);
			}
			catch (NullReferenceException) { }
		}
		base.Dispose(disposing);
	}
}
