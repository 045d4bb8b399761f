/*
 * Exception thrown when a payload is larger than the QR code standard allows for the chosen ECC
 * level and encoding mode; one constructor also reports a fixed version.
 */
using System;

namespace QRCoder.Exceptions
{
    public class DataTooLongException : Exception
    {
        /// <summary>
        /// The message includes the version as FixedVersion.
        /// </summary>
        public DataTooLongException(string eccLevel, string encodingMode, int version, int maxSizeByte) : base(String.Format("The given payload exceeds the maximum size of the QR code standard. The maximum size allowed for the choosen paramters (ECC level={0}, EncodingMode={1}, FixedVersion={2}) is {3} byte.", eccLevel, encodingMode, version, maxSizeByte)) { }
        /// <summary>
        /// The message names only the ECC level, encoding mode and size limit.
        /// </summary>
        public DataTooLongException(string eccLevel, string encodingMode, int maxSizeByte) : base(String.Format("The given payload exceeds the maximum size of the QR code standard. The maximum size allowed for the choosen paramters (ECC level={0}, EncodingMode={1}) is {2} byte.", eccLevel, encodingMode, maxSizeByte)) { }
    }
}
