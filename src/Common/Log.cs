namespace ElriVex.Common
{
    /// <summary>
    /// Appends entries to log.txt in a directory; an empty directory is the working directory.
    /// </summary>
    internal class Log
    {
        private readonly string m_FileName;

        public Log(string directory)
        {
            m_FileName = System.IO.Path.Combine(directory, "log.txt");
        }

        public void Write(string callerName, string value)
        {
            Write(callerName: callerName, value: new System.Collections.Generic.List<string> { value });
        }

        /// <summary>
        /// The caller name on one line, then each value on its own line, indented by a tab.
        /// </summary>
        public void Write(string callerName, System.Collections.Generic.List<string> value)
        {
            var lines = new System.Collections.Generic.List<string> { callerName };
            value.ForEach(action: line => lines.Add(item: "\t" + line));
            System.IO.File.AppendAllLines(path: m_FileName, contents: lines);
        }
    }
}
