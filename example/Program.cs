/*
 * Turns command-line arguments into one request file, runs ElriVex.exe on it, and decodes the
 * results.txt it leaves. Main writes the fields in a fixed order: six common fields, then the
 * method's own fields. The reader on the other side takes them back in that same order, so a
 * reordered write shifts every later field. FindType rebuilds a type by reading the GetObjectTypes
 * results file from the working directory, so GetIndexFields and UploadFile need that run first.
 * PrintResults picks its layout from the kind string that leads results.txt.
 */
namespace Example
{
    /// <summary>
    /// Does the capture application's part: writes the request file of a method from the arguments,
    /// starts ElriVex.exe on it with Mono, then prints the exit code and what results.txt holds.
    /// Each method has its own folder under requests/ in the working directory, which is also the
    /// log directory; GetIndexFields and UploadFile take their type from the results.txt of an
    /// earlier GetObjectTypes.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "Usage:\n"
            + "  Example GetObjectTypes URL\n"
            + "  Example GetIndexFields URL TYPE\n"
            + "  Example BrowseCollection URL FOLDER\n"
            + "  Example UploadFile URL TYPE FILE COLLECTION COLLECTION_ID DESTINATION DATE_FORMAT [FIELD=VALUE]...";

        private static int Main(string[] args)
        {
            // Only the method and URL are counted here; each method's further arguments are read
            // by index, so a short list ends in IndexOutOfRangeException.
            if (args.Length < 2)
            {
                System.Console.WriteLine(value: Usage);
                return 1;
            }

            var method = args[0];
            // Resolved against the working directory, so the request carries an absolute path. For
            // example, GetObjectTypes run from /work gives /work/requests/GetObjectTypes.
            var directory = System.IO.Path.GetFullPath(path: System.IO.Path.Combine("requests", method));
            System.IO.Directory.CreateDirectory(path: directory);
            var requestFileName = System.IO.Path.Combine(directory, "request");
            var resultsFileName = System.IO.Path.Combine(directory, "results.txt");
            // The directory is created first because File.Delete throws when the directory is
            // missing, though not when only the file is. Deleting it here means any results.txt
            // found after the run was written by this run.
            System.IO.File.Delete(path: resultsFileName);

            using (var stream = System.IO.File.Create(path: requestFileName))
            using (var writer = new ElriVex.Common.Serializer(stream: stream))
            {
                // Common fields, in order: method, log directory, URL, user name, password, and an
                // empty sixth field.
                writer.Write(value: method);
                // For BrowseCollection the second field is the fixed string "DocuShare" instead of
                // the folder path.
                writer.Write(value: "BrowseCollection" == method ? "DocuShare" : directory);
                writer.Write(value: args[1]);
                writer.Write(value: "user");
                writer.Write(value: "password");
                writer.Write(value: string.Empty);
                switch (method)
                {
                    case "BrowseCollection":
                        writer.Write(value: args[2]);
                        break;

                    case "GetIndexFields":
                        FindType(name: args[2]).Write(writer: writer);
                        break;

                    case "UploadFile":
                        // The program moves the file it uploads, so it gets a copy.
                        var sourceFileName = System.IO.Path.Combine(directory, System.IO.Path.GetFileName(path: args[3]));
                        System.IO.File.Copy(sourceFileName: args[3], destFileName: sourceFileName, overwrite: true);
                        writer.Write(value: sourceFileName);
                        FindType(name: args[2]).Write(writer: writer);
                        writer.Write(value: args[4]);
                        writer.Write(value: args[5]);
                        writer.Write(value: args[6]);
                        // The pair count is every argument after the first eight; ten arguments
                        // give two pairs, at indices 8 and 9. The date format in args[7] is
                        // written after the pairs, not in argument order.
                        writer.Write(value: args.Length - 8);
                        for (var index = 8; index < args.Length; index++)
                        {
                            // Limiting the split to two parts keeps later '=' signs in the value,
                            // so "note=a=b" gives "note" and "a=b". An argument with no '=' yields
                            // one part, and field[1] throws.
                            var field = args[index].Split(new[] { '=' }, 2);
                            writer.Write(value: field[0]);
                            writer.Write(value: field[1]);
                        }
                        writer.Write(value: args[7]);
                        break;
                }
            }

            var program = System.IO.Path.Combine(
                System.AppDomain.CurrentDomain.BaseDirectory, "ElriVex.exe");
            // ElriVex.exe must sit in this program's base directory. Both paths are quoted so that
            // spaces survive. The child inherits the working directory, which FindType depends on.
            var process = System.Diagnostics.Process.Start(
                fileName: "mono",
                arguments: "\"" + program + "\" \"" + requestFileName + "\"");
            // Waiting first guarantees results.txt is complete before it is read.
            process.WaitForExit();
            System.Console.WriteLine(value: "Exit code: " + process.ExitCode);

            if (System.IO.File.Exists(path: resultsFileName))
            {
                PrintResults(resultsFileName: resultsFileName);
            }
            else
            {
                System.Console.WriteLine(value: "No results.txt");
            }
            // Passes on the child's exit code; the tests expect 0 on success, 1 when an exception
            // is logged, and 2 when the store is missing.
            return process.ExitCode;
        }

        /// <summary>
        /// The type of that name or id in the results.txt of an earlier GetObjectTypes.
        /// </summary>
        private static ElriVex.DocuShare.ObjectType FindType(string name)
        {
            // A relative path, so it finds GetObjectTypes results only when both runs share a
            // working directory.
            using (var stream = System.IO.File.OpenRead(
                path: System.IO.Path.Combine("requests", "GetObjectTypes", "results.txt")))
            using (var reader = new ElriVex.Common.Deserializer(stream: stream))
            {
                // Skips the kind string, "ObjectTypes" in this file, which precedes the count.
                reader.ReadString();
                for (var count = reader.ReadInt32(); 0 < count; count--)
                {
                    var type = new ElriVex.DocuShare.ObjectType(reader: reader);
                    // Either form is accepted, so "PatientRecord" and "Patient Record" find the
                    // same type.
                    if (name == type.Name || name == type.Id)
                    {
                        return type;
                    }
                }
            }
            // Reached when nothing matches, including when the count is zero.
            throw new System.ArgumentException(message: "No type " + name + " in the GetObjectTypes results.");
        }

        private static void PrintResults(string resultsFileName)
        {
            using (var stream = System.IO.File.OpenRead(path: resultsFileName))
            using (var reader = new ElriVex.Common.Deserializer(stream: stream))
            {
                // The kind comes first and decides the rest of the layout: "Collection" carries a
                // path and an id, while "ObjectTypes" and any other kind carry a count and then
                // that many records.
                var kind = reader.ReadString();
                System.Console.WriteLine(value: kind);
                if ("Collection" == kind)
                {
                    System.Console.WriteLine(value: "  Path: " + reader.ReadString());
                    System.Console.WriteLine(value: "  Id: " + reader.ReadString());
                    return;
                }

                for (var count = reader.ReadInt32(); 0 < count; count--)
                {
                    // ObjectTypes records each hold a type with its own fields. Any other kind,
                    // such as IndexFields, holds bare IndexField records.
                    if ("ObjectTypes" == kind)
                    {
                        var type = new ElriVex.DocuShare.ObjectType(reader: reader);
                        System.Console.WriteLine(value: "  " + type.Name + " (" + type.Id + ")");
                        type.IndexFields.ForEach(action: PrintField);
                    }
                    else
                    {
                        PrintField(field: new ElriVex.DocuShare.IndexField(reader: reader));
                    }
                }
            }
        }

        private static void PrintField(ElriVex.DocuShare.IndexField field)
        {
            // One tab-separated line per field, with its menu options joined by commas; a field
            // without options ends in an empty column.
            System.Console.WriteLine(value: "    " + string.Join("\t",
                field.Id, field.Label, field.PropType, field.Custom ? "custom" : "standard",
                field.Required ? "required" : "optional", "length " + field.Length,
                "minimum " + field.Minimum, "maximum " + field.Maximum,
                string.Join(",", field.MenuOptions)));
        }
    }
}
