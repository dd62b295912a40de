/*
 * Lets callers build text readers from BelroDor.IO with the same overloads as the framework. Every
 * overload reads from a stream the caller already opened.
 */
namespace BelroDor.IO
{
    /// <summary>
    /// Exposes the framework reader under the BelroDor.IO namespace. Every constructor passes
    /// straight to the base.
    /// </summary>
    public class StreamReader : System.IO.StreamReader
    {
        public StreamReader(System.IO.Stream stream) : base(stream)
        {
        }

        /// <summary>
        /// When the flag is true, a byte order mark at the start of the stream chooses the
        /// encoding.
        /// </summary>
        public StreamReader(System.IO.Stream stream, bool detectEncodingFromByteOrderMarks) 
            : base(stream, detectEncodingFromByteOrderMarks)
        {
        }

        public StreamReader(System.IO.Stream stream, System.Text.Encoding encoding)
            : base(stream, encoding)
        {
        }

        public StreamReader(System.IO.Stream stream, System.Text.Encoding encoding, bool detectEncodingFromByteOrderMarks)
            : base(stream, encoding, detectEncodingFromByteOrderMarks)
        {
        }

        /// <summary>
        /// bufferSize sets the size of the internal read buffer.
        /// </summary>
        public StreamReader(System.IO.Stream stream, System.Text.Encoding encoding, bool detectEncodingFromByteOrderMarks, int bufferSize)
            : base(stream, encoding, detectEncodingFromByteOrderMarks, bufferSize)
        {
        }

        /// <summary>
        /// With leaveOpen true, disposing the reader leaves the underlying stream open for the
        /// caller.
        /// </summary>
        public StreamReader(System.IO.Stream stream, System.Text.Encoding encoding, bool detectEncodingFromByteOrderMarks, int bufferSize, bool leaveOpen) 
            : base(stream, encoding, detectEncodingFromByteOrderMarks, bufferSize, leaveOpen)
        {
        }
    }
}
