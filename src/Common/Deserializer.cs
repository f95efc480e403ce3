namespace ElriVex.Common
{
    /// <summary>
    /// Reads the fields that Serializer writes, in BinaryReader's layout.
    /// </summary>
    public class Deserializer : System.IDisposable
    {
        private readonly System.IO.BinaryReader m_Reader;

        public Deserializer(System.IO.Stream stream)
        {
            m_Reader = new System.IO.BinaryReader(input: stream);
        }

        public string ReadString() => m_Reader.ReadString();

        public int ReadInt32() => m_Reader.ReadInt32();

        public bool ReadBoolean() => m_Reader.ReadBoolean();

        /// <summary>
        /// The password is written as a plain string.
        /// </summary>
        public string ReadPassword() => ReadString();

        /// <summary>
        /// A count, then that many key and value strings.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> ReadDictionaryStringString()
        {
            var dictionary = new System.Collections.Generic.Dictionary<string, string>();
            var count = ReadInt32();
            while (0 <= --count)
            {
                var key = ReadString();
                dictionary[key] = ReadString();
            }
            return dictionary;
        }

        public void Dispose() => m_Reader.Dispose();
    }
}
