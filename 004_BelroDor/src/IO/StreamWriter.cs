namespace BelroDor.IO
{
    /// <summary>
    /// Exposes the framework writer under the BelroDor.IO namespace. Every constructor passes
    /// straight to the base.
    /// </summary>
    public class StreamWriter : System.IO.StreamWriter
    {
        public StreamWriter(System.IO.Stream stream) : base(stream)
        {
        }
        
        public StreamWriter(System.IO.Stream stream, System.Text.Encoding encoding) 
            : base(stream, encoding)
        {
        }

        public StreamWriter(System.IO.Stream stream, System.Text.Encoding encoding, int bufferSize) 
            : base(stream, encoding, bufferSize)
        {
        }

        public StreamWriter(System.IO.Stream stream, System.Text.Encoding encoding, int bufferSize, bool leaveOpen) 
            : base(stream, encoding, bufferSize, leaveOpen)
        {
        }
    }
}
