/*
 * Copies every remaining byte of input to output in 16384-byte chunks, looping until Read returns
 * zero; neither stream is flushed, closed or rewound.
 */
using System.IO;

namespace QRCoder.Framework4._0Methods
{
    internal class Stream4Methods
    {
        public static void CopyTo(Stream input, Stream output)
        {
            byte[] buffer = new byte[16384]; // Fairly arbitrary size
            int bytesRead;

            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }
    }
}
