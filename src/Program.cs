/*
 * Runs one request read from a binary input file whose path is the command-line argument. The
 * first string in the file names the operation, and the matching handler reads its own fields in a
 * fixed order. Three of the handlers connect through the shared destination object and close it in
 * a finally block; UploadFile writes nothing back. The other three write a tagged answer to
 * results.txt beside the input file. The exit code starts at Failed and becomes Success only after
 * a handler returns; every exception except NoLogException is logged.
 */
namespace ElriVex
{
    /// <summary>
    /// Thrown to end the run without writing a log entry; the exit code stays Failed.
    /// </summary>
    internal class NoLogException : System.Exception
    {
        public NoLogException(string message = "") : base(message: message) { }
    }

    internal static class Program
    {
        [System.STAThread]
        private static void Main()
        {
            // Set first so that any early exception leaves a nonzero exit code.
            System.Environment.ExitCode = (int)ExitCode.Failed;
            try
            {
                // Expect a path to the Input File as the first parameter
                var commandLine = System.Environment.CommandLine;

                // Skip program name
                if ('"' == commandLine[0])
                {
                    // Skips a quoted program name: for "ab" x, the quote is found at index 2 of
                    // ab" x, and Substring(4) keeps " x"; the Trim below drops the leading space.
                    commandLine = commandLine.Substring(
                        2 + commandLine.Substring(1).IndexOf(value: '"'));
                }
                else
                {
                    // An unquoted program name ends at the first space, and everything after that
                    // space is kept.
                    var spaceIndex = commandLine.IndexOf(value: ' ');
                    if (-1 != spaceIndex)
                    {
                        commandLine = commandLine.Substring(1 + spaceIndex);
                    }
                }

                // Get the Input File
                var inputFileName = commandLine.Trim();

                // The magic file name
                var resultsFileName = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(path: inputFileName),
                    "results.txt");

                using (var stream = System.IO.File.OpenRead(path: inputFileName))
                {
                    using (var reader = new Common.Deserializer(stream: stream))
                    {
                        // The remaining fields are read by the chosen handler, so each handler's
                        // read order defines that request's layout.
                        var method = reader.ReadString();
                        switch (method)
                        {
                            case "BrowseCollection": BrowseCollection(
                                reader: reader,
                                resultsFileName: resultsFileName
                                );
                            break;

                            case "GetObjectTypes": GetObjectTypes(
                                reader: reader,
                                resultsFileName: resultsFileName
                                );
                            break;

                            case "GetIndexFields": GetIndexFields(
                                reader: reader,
                                resultsFileName: resultsFileName
                                );
                            break;

                            case "UploadFile": UploadFile(reader: reader);
                            break;

                            // Unknown names reach the general catch in Main and are logged.
                            default:
                                throw new System.Exception(
                                    "Deserialization: Unexpected method: "
                                    + method
                                    + ".");
                        }

                        // Reached only if the handler returned without throwing.
                        System.Environment.ExitCode = (int)ExitCode.Success;
                    }
                }
            }
            catch (NoLogException) { }
            catch (System.Exception exception)
            {
                // Every exception is logged under the same caller name with its message only,
                // whichever operation failed; an exception thrown before Open uses the initial
                // directory.
                var log = new Common.Log(directory: m_LogDirectory);
                log.Write(
                    callerName: "Upload_Exception",
                    value: exception.Message);
            }
        }

        private static void BrowseCollection(
            Common.Deserializer reader, string resultsFileName)
        {
            // Field order is root folder, url, user, password, domain, current folder; unlike the
            // other handlers, there is no log directory.
            var rootFolder = reader.ReadString();
            var url = reader.ReadString();
            var username = reader.ReadString();
            var password = reader.ReadPassword();
            var domain = reader.ReadString();
            var folder = reader.ReadString();

            // The current folder is preset so that the dialog opens at the previous choice.
            var dialog = new DocuShare.BrowseFolderDialog(
                rootName: rootFolder,
                baseUrl: new System.Uri(uriString: url),
                userName: username,
                password: password,
                domain: domain) { Folder = folder };

            // Cancelling ends the run quietly through NoLogException, without a results file.
            if (System.Windows.Forms.DialogResult.OK != dialog.ShowDialog())
                throw new NoLogException();

            // File.Create replaces any earlier results.txt; the answer is the tag, then the folder
            // path and its id.
            using (var stream = System.IO.File.Create(path: resultsFileName))
            using (var writer = new Common.Serializer(stream: stream))
            {
                writer.Write(value: "Collection");
                writer.Write(value: dialog.Folder);
                writer.Write(value: dialog.FolderId);
            }
        }

        private static void GetObjectTypes(
            Common.Deserializer reader, string resultsFileName)
        {
            // Same connection fields as the other server handlers, led by the log directory that
            // Open records for logging.
            var logDirectory = reader.ReadString();
            var url = reader.ReadString();
            var username = reader.ReadString();
            var password = reader.ReadPassword();
            var domain = reader.ReadString();

            Open(
                logDirectory: logDirectory,
                url: url,
                userName: username,
                password: password,
                domain: domain,
                loadTypes: true);
            System.Collections.Generic.List<DocuShare.ObjectType> types;
            // A failure while reading types goes to Main, which logs it and keeps Failed.
            try
            {
                types = m_DocuShare.GetTypes();
            }
            finally
            {
                // Closing in finally releases the connection even when GetTypes throws; the
                // results file is then not written.
                m_DocuShare.Close();
            }

            using (var stream = System.IO.File.Create(path: resultsFileName))
            using (var writer = new Common.Serializer(stream: stream))
            {
                writer.Write(value: "ObjectTypes");
                // The count precedes the records so the reader knows how many ObjectType layouts
                // follow.
                writer.Write(value: types.Count);
                foreach (var type in types)
                {
                    type.Write(writer: writer);
                }
            }
        }

        private static void GetIndexFields(
            Common.Deserializer reader, string resultsFileName)
        {
            var logDirectory = reader.ReadString();
            var url = reader.ReadString();
            var username = reader.ReadString();
            var password = reader.ReadPassword();
            var domain = reader.ReadString();
            // The type follows the domain in the ObjectType layout: id, name, field count and
            // fields.
            var type = new DocuShare.ObjectType(reader: reader);


            Open(
                logDirectory: logDirectory,
                url: url,
                userName: username,
                password: password,
                domain: domain,
                loadTypes: false);
            System.Collections.Generic.List<DocuShare.IndexField> indexFields;
            // As in GetObjectTypes, errors here go to Main.
            try
            {
                indexFields = m_DocuShare.GetIndexFields(type: type);
            }
            finally
            {
                m_DocuShare.Close();
            }

            using (var stream = System.IO.File.Create(path: resultsFileName))
            using (var writer = new Common.Serializer(stream: stream))
            {
                writer.Write(value: "IndexFields");
                writer.Write(value: indexFields.Count);
                foreach (var indexField in indexFields)
                {
                    indexField.Write(writer: writer);
                }
            }
        }

        /// <summary>
        /// Success is reported only through the exit code; failures appear in the log under the
        /// request's log directory.
        /// </summary>
        private static void UploadFile(Common.Deserializer reader)
        {
            var logDirectory = reader.ReadString();
            var url = reader.ReadString();
            var userName = reader.ReadString();
            var password = reader.ReadPassword();
            var domain = reader.ReadString();
            var sourceFileName = reader.ReadString();
            var type = new DocuShare.ObjectType(reader: reader);
            var collection = reader.ReadString();
            var collectionId = reader.ReadString();
            var destinationFileName = reader.ReadString();
            // Index values are keyed by name and passed with dateFormat to the destination.
            var indexData = reader.ReadDictionaryStringString();
            var dateFormat = reader.ReadString();

            Open(
                logDirectory: logDirectory,
                url: url,
                userName: userName,
                password: password,
                domain: domain);

            // Upload errors propagate to Main, are logged, and the exit code stays Failed.
            try
            {
                m_DocuShare.UploadFile(
                    sourceFileName: sourceFileName,
                    objectType: type,
                    collection: collection,
                    collectionId: collectionId,
                    destinationFileName: destinationFileName,
                    indexData: indexData,
                    dateFormat: dateFormat);
            }
            finally
            {
                m_DocuShare.Close();
            }
        }

        private static void Open(string logDirectory, string url,
            string userName, string password, string domain,
            bool loadTypes = false)
        {
            // While connecting, the exit code is ConnectFailed, so a throw from Open exits with 2;
            // after connecting it returns to Failed, so later errors exit with 1.
            System.Environment.ExitCode = (int)ExitCode.ConnectFailed;
            // Stored before connecting so that connection errors are logged in the request's
            // directory.
            m_LogDirectory = logDirectory;
            m_DocuShare.Open(
                logDirectory: logDirectory,
                uri: new System.Uri(uriString: url),
                userName: userName,
                password: password,
                domain: domain,
                loadTypes: loadTypes);
            System.Environment.ExitCode = (int)ExitCode.Failed;
        }

        /// <summary>
        /// The request's log directory once Open has it; until then the working directory.
        /// </summary>
        private static string m_LogDirectory = string.Empty;

        /// <summary>
        /// These values become the process exit codes seen by the caller.
        /// </summary>
        private enum ExitCode { Success = 0, Failed = 1, ConnectFailed = 2 }

        /// <summary>
        /// One shared instance; each handler opens it through Open and closes it in its own
        /// finally.
        /// </summary>
        private static readonly DocuShare.IDestination m_DocuShare =
            new DocuShare.DestDocuShare();
    }
}
