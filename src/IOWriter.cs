/*
 * Persists strings to files supplied by the platform and reads them back, passing through the
 * platform's compressed stream when it reports support. WriteDiskImage truncates a file and
 * rewrites it as UTF-8. ReadDiskImage reads a whole file in 4096-byte chunks and returns an empty
 * string when opening fails with an AggregateException. ReadBlobImage parses a read image into
 * ApiBlob entries using the Resources.JournalDeSerializeMatcher pattern and drops entries that
 * fail to convert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
    internal static class IOWriter
    {
        
		public static void WriteDiskImage(string fileName, string stringToWrite)
        {
            // A null file name is a no-op.
            if (fileName == null)
                return;
            Device.PlatformServices.LogDebug("writing to "+fileName+": ");

            try
            {
                using (Stream outputStream = Device.PlatformServices.GetFileWriteStreamBlocking(fileName))
                {
                    Stream bufferedStream;
                    if (Device.PlatformServices.IsCompressedStreamSupported())
                    {
                        bufferedStream = Device.PlatformServices.GetCompressedStream(outputStream, CompressionMode.Compress);
                    }
                    else
                    {
                        bufferedStream = outputStream;
                    }
                    
                    // Truncates the underlying stream before writing, so shorter content leaves no
                    // old bytes at the end.
                    outputStream.SetLength(0);
                    outputStream.Flush();

                    byte[] buffer = new UTF8Encoding().GetBytes(stringToWrite);
                    bufferedStream.Write(buffer, 0, buffer.Length);
                    bufferedStream.Flush();

                    // Only the compression wrapper is disposed here; the underlying stream is left
                    // to the using block.
                    if (bufferedStream != outputStream)
                    {
                        bufferedStream.Dispose();
                    }
                }
            }
            catch (IOException e)
            {
                Device.PlatformServices.LogWarning("Could not write journal: " + e.Message + "\n" + TinyJson.Serialize(e, 0u, JsonDebug.Disabled));
				Device.PlatformServices.EmitInternalException(e, true);
            }
        }
        
        internal static string ReadDiskImage(string fileName)
        {
            Device.PlatformServices.LogDebug("Reading disk image: "+fileName);
            List<byte[]> bufferList = new List<byte[]>();
            try
            {
                Task<Stream> readTask = Device.PlatformServices.GetFileReadStream(fileName);

                // Result blocks until the stream opens; a failure arrives as an
                // AggregateException, caught below.
                using (Stream plainStream = readTask.Result)
                {
                    Stream bufferedStream;

                    if (Device.PlatformServices.IsCompressedStreamSupported())
                    {
                        bufferedStream = Device.PlatformServices.GetCompressedStream(plainStream, CompressionMode.Decompress);
                    }
                    else
                    {
                        bufferedStream = plainStream;
                    }

                    byte[] buffer = new byte[4096];
                
                
                    // Each chunk is trimmed to the count actually read. A 5000-byte file read in
                    // full chunks gives 4096, then 904, then 0, which ends the loop after an empty
                    // chunk is added, so totalBytes is 5000.
                    int length = bufferedStream.Read(buffer, 0, 4096); 
                    Array.Resize(ref buffer, length);
                
                    bufferList.Add(buffer);
                    
                    while(length > 0)
                    {
                        buffer = new byte[4096];

                        length = bufferedStream.Read(buffer, 0, 4096);
                        Array.Resize(ref buffer, length);
                        bufferList.Add(buffer);
                    }

                    // Concatenates the chunks in read order into one buffer before decoding.
                    int totalBytes = bufferList.Sum(part => part.Length); 
                    byte[] totalBuffer = new byte[totalBytes];

                    int startIndex = 0;
                    foreach(byte[] part in bufferList)
                    {
                        Buffer.BlockCopy(part, 0, totalBuffer, startIndex, part.Length);
                        startIndex += part.Length;
                    }

                    if (bufferedStream != plainStream)
                    {
                        bufferedStream.Dispose();
                    }

                    return Encoding.UTF8.GetString(totalBuffer, 0, totalBuffer.Length);
                }
            }
            catch(AggregateException)
            {
                return "";
                //This should just be because the file does not exist
            }
        }

        internal static List<ApiBlob> ReadBlobImage(string fileName)
        {
            List<ApiBlob> blobList = new List<ApiBlob>();
            string dataString = ReadDiskImage(fileName);

            // Each match must supply the named groups endpoint, apiRevision and dataString.
            var blobMatcher = new Regex(Resources.JournalDeSerializeMatcher);

            var matches = blobMatcher.Matches(dataString);
            foreach (Match match in matches)
            {
                try
                {
                    var endpoint = match.Groups["endpoint"].Value;
                    // A non-numeric revision makes Convert.ToInt32 throw, and the catch below
                    // skips that entry.
                    var rev = Convert.ToInt32(match.Groups["apiRevision"].Value);
                    var data = TinyJson.Unescape(match.Groups["dataString"].Value);
                    var blob = new ApiBlob(endpoint, rev, data);
                    blobList.Add(blob);
                }
                catch(Exception)
                {
                    //Silently dropping
                }
            }
            return blobList;
            
        }
    }
}
