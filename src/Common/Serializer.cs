namespace ElriVex.Common
{
    /// <summary>
    /// Writes the fields of a request or of results.txt in BinaryWriter's layout.
    /// </summary>
    public class Serializer : System.IDisposable
    {
        private readonly System.IO.BinaryWriter m_Writer;

        public Serializer(System.IO.Stream stream)
        {
            m_Writer = new System.IO.BinaryWriter(output: stream);
        }

        public void Write(string value) => m_Writer.Write(value: value);

        public void Write(int value) => m_Writer.Write(value: value);

        public void Write(bool value) => m_Writer.Write(value: value);

        public void Dispose() => m_Writer.Dispose();
    }
}
