/*
 * Tests ElriVex.exe end to end by writing request files, running it under Mono in a fresh
 * temporary directory, and checking its exit code, results.txt and log.txt. Each test gets a new
 * store holding the sample class schemas and the empty collection Furniture/Table. The store is a
 * plain folder that DocuShare calls reach through the stubs. Run writes the six common fields
 * itself and takes the method's own fields from a callback. Some tests call DestDocuShare,
 * DestFakeDocuShare or BrowseFolderDialog in-process instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using ElriVex.Common;
using ElriVex.DocuShare;
using Xunit;

/// <summary>
/// Runs ElriVex.exe as the capture application does, against a store of the stubs/ stand-in that
/// each test makes: the sample store's class schemas and the collection Furniture/Table.
/// </summary>
public class ProgramTests : IDisposable
{
  /// <summary>
  /// xUnit creates a new instance for each test, so each test gets its own random directory.
  /// </summary>
  readonly string m_Directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
  string Store => Path.Combine(m_Directory, "store");
  string Table => Path.Combine(Store, "Furniture", "Table");
  /// <summary>
  /// Run passes m_Directory as the log directory, so this is the program's log.
  /// </summary>
  string Log => File.ReadAllText(Path.Combine(m_Directory, "log.txt"));

  public ProgramTests()
  {
    // Creates the temporary directory, the store and Furniture/Table in one call.
    Directory.CreateDirectory(Table);
    // The stub GatewayHandler reads the class schemas from this file at the store's root; without
    // it the schema request gets its not-found code.
    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".schemata.xml"), Path.Combine(Store, ".schemata.xml"));
  }

  public void Dispose()
  {
    Directory.Delete(m_Directory, true);
  }

  // ---------------------------------------------------------------------
  /// <summary>
  /// Writes a request (the method, then the log directory, url and sign-in fields, then the rest)
  /// and runs the program on it in the test's directory.
  /// </summary>
  int Run(string method, string store, Action<Serializer> write)
  {
    string request = Path.Combine(m_Directory, "request");
    using(var stream = File.Create(request))
    using(var writer = new Serializer(stream))
    {
      // AbsoluteUri gives a file: URL, the only kind the stub Store.Folder maps to a local folder.
      foreach(var field in new[] { method, m_Directory, new Uri(store).AbsoluteUri, "user", "password", "" })
        writer.Write(field);
      write(writer);
    }
    var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElriVex.exe");
    // The working directory is set so that anything the program writes by relative path lands in
    // the test directory.
    var process = Process.Start(new ProcessStartInfo("mono", "\"" + program + "\" \"" + request + "\"")
      { WorkingDirectory = m_Directory, UseShellExecute = false });
    process.WaitForExit();
    return process.ExitCode;
  }

  /// <summary>
  /// The caller owns the returned reader and must dispose it, as each test does with using.
  /// </summary>
  Deserializer Results()
  {
    return new Deserializer(File.OpenRead(Path.Combine(m_Directory, "results.txt")));
  }

  /// <summary>
  /// Loads the types in-process from the same store; Single throws unless the schemas hold exactly
  /// one type.
  /// </summary>
  ObjectType PatientRecord()
  {
    IDestination destination = new DestDocuShare();
    destination.Open(m_Directory, new Uri(Store), "user", "password", "", true);
    return destination.GetTypes().Single();
  }

  // ---------------------------------------------------------------------
  [Fact]
  public void GetObjectTypes_WritesTheFileTypesWithTheFieldsThatLoadTypesKeeps()
  {
    // GetObjectTypes needs only the common fields, so the callback writes nothing.
    Assert.Equal(0, Run("GetObjectTypes", Store, writer => { }));

    using(var reader = Results())
    {
      Assert.Equal("ObjectTypes", reader.ReadString());
      Assert.Equal(1, reader.ReadInt32());
      var type = new ObjectType(reader);
      Assert.Equal("PatientRecord", type.Id);
      Assert.Equal("Patient Record", type.Name);
      Assert.Equal(new[] { "summary", "last_name", "notes", "homepage", "email", "insured", "age", "visits", "weight", "department", "birth_date" },
        type.IndexFields.Select(field => field.Id));
      Assert.False(type.IndexFields[0].Custom);
      // Index 9 is "department" in the order checked just above.
      var menu = type.IndexFields[9];
      Assert.Equal(IndexField.PropertyType.Menu, menu.PropType);
      Assert.Equal(new[] { "1", "2", "5", "9" }, menu.MenuOptions);
      Assert.True(menu.MultiValued);
    }
    // Log writes the entry name on one line and each value on the next line after a tab.
    Assert.Contains("Type_1" + Environment.NewLine + "\tsummary\tSummary", Log);
  }

  // ---------------------------------------------------------------------
  [Fact]
  public void GetIndexFields_WritesTheFieldsOfTheType()
  {
    var type = new ObjectType("PatientRecord", "Patient Record");
    type.Add(new IndexField("last_name"));
    type.Add(new IndexField("department", new[] { "1", "2" }));

    // Filled with 1000 bytes of 'x' first. Had the program overwritten only the start of the file,
    // the leftover bytes would read as a boolean, so the EndOfStreamException below shows the file
    // was replaced.
    File.WriteAllText(Path.Combine(m_Directory, "results.txt"), new string('x', 1000));

    Assert.Equal(0, Run("GetIndexFields", Store, writer => type.Write(writer)));

    using(var reader = Results())
    {
      Assert.Equal("IndexFields", reader.ReadString());
      Assert.Equal(2, reader.ReadInt32());
      Assert.Equal("last_name", new IndexField(reader).Id);
      Assert.Equal(new[] { "1", "2" }, new IndexField(reader).MenuOptions);
      Assert.Throws<EndOfStreamException>(() => reader.ReadBoolean());
    }
  }

  // ---------------------------------------------------------------------
  [Fact]
  public void UnknownMethod_ExitsOneAndLogsTheException()
  {
    // An unknown method still exits 1 and logs under "Upload_Exception".
    Assert.Equal(1, Run("GetNothing", Store, writer => { }));
    Assert.Contains("Upload_Exception" + Environment.NewLine + "\tDeserialization: Unexpected method: GetNothing.", Log);
  }

  // ---------------------------------------------------------------------
  [Fact]
  public void MissingStore_ExitsTwoWithNoResults()
  {
    // Points at a folder that does not exist; the run exits 2 without writing results.txt.
    Assert.Equal(2, Run("GetObjectTypes", Path.Combine(m_Directory, "missing"), writer => { }));
    Assert.False(File.Exists(Path.Combine(m_Directory, "results.txt")));
  }

  // ---------------------------------------------------------------------
  void WriteUpload(Serializer writer, ObjectType type, string destination, IDictionary<string, string> indexData)
  {
    // The fields follow the same order as Example's UploadFile request, with the date format last.
    string file = Path.Combine(m_Directory, "scan.pdf");
    File.WriteAllText(file, "scanned");
    writer.Write(file);
    type.Write(writer);
    writer.Write("//Furniture/Table");
    // The stub's Server.CreateObject treats a name with the "Collection-" prefix as an existing
    // collection's handle.
    writer.Write("Collection-/Furniture/Table");
    writer.Write(destination);
    writer.Write(indexData.Count);
    foreach(var entry in indexData)
    {
      writer.Write(entry.Key);
      writer.Write(entry.Value);
    }
    writer.Write("DD.MM.YYYY");
  }

  // ---------------------------------------------------------------------
  [Fact]
  public void UploadFile_StoresTheFileWithItsPropertiesInsideTheSubCollections()
  {
    // Only 2026 exists before the run, so the expected 2026/Dec/scan1.pdf shows that the upload
    // creates the missing Dec collection.
    Directory.CreateDirectory(Path.Combine(Table, "2026"));
    var indexData = new Dictionary<string, string> {
      { "summary", "Scan" }, { "last_name", "Doe" }, { "insured", "Yes" }, { "age", "42" },
      { "visits", "3" }, { "weight", "70.5" }, { "department", "2, 9" }, { "birth_date", "05.03.2021" } };
    var type = PatientRecord();

    Assert.Equal(0, Run("UploadFile", Store, writer => WriteUpload(writer, type, "/2026/Dec/scan1.pdf", indexData)));

    string folder = Path.Combine(Table, "2026", "Dec");
    Assert.Equal("scanned", File.ReadAllText(Path.Combine(folder, "scan1.pdf")));
    var document = XElement.Load(Path.Combine(folder, ".scan1.pdf.xml"));
    Assert.Equal("PatientRecord", (string)document.Attribute("class"));
    Assert.Equal("Scan", (string)document.Element("Summary"));
    Assert.Equal("application/pdf", (string)document.Element("MimeType"));
    var properties = document.Elements("property").ToDictionary(
      property => (string)property.Attribute("name"), property => string.Join(",", property.Elements("value").Select(value => value.Value)));
    // Summary appears as an element, not a property. "Yes" is stored as True. "2, 9" is stored as
    // 1,3, the zero-based positions of 2 and 9 among the options 1, 2, 5, 9. "05.03.2021" read as
    // DD.MM.YYYY becomes 2021-03-05, the stub's date form.
    Assert.Equal(new Dictionary<string, string> {
      { "last_name", "Doe" }, { "insured", "True" }, { "age", "42" }, { "visits", "3" }, { "weight", "70.5" }, { "department", "1,3" }, { "birth_date", "2021-03-05" } },
      properties);
  }

  // ---------------------------------------------------------------------
  [Fact]
  public void UploadFile_PutsEachDocumentIntoItsOwnCollection()
  {
    Directory.CreateDirectory(Path.Combine(Store, "Furniture", "Chair"));
    // Both uploads go through one open destination; Chair.pdf landing under Chair shows the second
    // upload went to its own collection rather than the first one's.
    IDestination destination = new DestDocuShare();
    destination.Open(m_Directory, new Uri(Store), "user", "password", "", true);
    foreach(var collection in new[] { "Table", "Chair" })
    {
      string file = Path.Combine(m_Directory, "scan.pdf");
      File.WriteAllText(file, collection);
      destination.UploadFile(file, destination.GetTypes().Single(), "//Furniture/" + collection, "Collection-/Furniture/" + collection,
        "/2026/" + collection + ".pdf", new Dictionary<string, string>(), "DD.MM.YYYY");
    }
    destination.Close();

    Assert.Equal("Chair", File.ReadAllText(Path.Combine(Store, "Furniture", "Chair", "2026", "Chair.pdf")));
  }

  // ---------------------------------------------------------------------
  [Theory]
  [InlineData("last_name", "Abcdefghijklmnopqrstu", "Value length may not exceed 20: Abcdefghijklmnopqrstu")]
  [InlineData("age", "old", "Invalid integer value for field Age: old")]
  [InlineData("age", "-1", "Value is too small -1")]
  [InlineData("age", "151", "Value is too large 151")]
  [InlineData("weight", "heavy", "Invalid float value for field Weight: heavy")]
  [InlineData("department", "2, 3", "Invalid menu option:  3")]
  [InlineData("birth_date", "5.3.2021", "Invalid date.")]
  [InlineData("birth_date", "31.02.2021", "Invalid date value for field Birth Date: 31.02.2021 (2021-2-31)")]
  public void UploadFile_RefusesAValueThatARuleRefuses(string field, string value, string message)
  {
    // Each case sends one field. The run must exit 1, leave no file in Table, and log the exact
    // message. For "2, 3" the message shows two spaces, because " 3" keeps the space after the
    // comma.
    var type = PatientRecord();

    Assert.Equal(1, Run("UploadFile", Store, writer => WriteUpload(writer, type, "scan1.pdf", new Dictionary<string, string> { { field, value } })));

    Assert.False(File.Exists(Path.Combine(Table, "scan1.pdf")));
    Assert.Contains("Upload_Exception" + Environment.NewLine + "\t" + message + Environment.NewLine, Log);
  }

  // ---------------------------------------------------------------------
  [Fact]
  public void DestFakeDocuShare_GivesItsSampleTypesAndFoldersThroughIDestination()
  {
    // The store holds one type and only Furniture/Table, so the three types and the Chair and
    // Patient Records folders expected here come from the fake's own sample data.
    IDestination destination = new DestFakeDocuShare();
    destination.Open(m_Directory, new Uri(Store), "user", "password", "", true);

    Assert.Equal(new[] { "AssemblyInstructions", "File", "PatientRecord" }, destination.GetTypes().Select(type => type.Name));
    var furniture = destination.GetFolders(destination.GetRoot());
    Assert.Equal(new[] { "Furniture", "Patient Records" }, furniture.Select(folder => folder.Name));
    Assert.Equal(new[] { "Chair", "Table" }, destination.GetFolders(furniture[0]).Select(folder => folder.Name));
    destination.Close();
  }

  // ---------------------------------------------------------------------
  [Fact]
  public void BrowseFolderDialog_OpensOnTheFolderAndHandsBackTheChosenCollection()
  {
    // Gives the root a second child so that the Shown handler has a different collection to
    // choose.
    Directory.CreateDirectory(Path.Combine(Store, "Patient Records"));
    var dialog = new BrowseFolderDialog("DocuShare", new Uri(Store), "user", "password", "") { Folder = "//Furniture/Table" };
    string opened = null;
    // Shown fires after OnLoad has expanded the tree along Folder. The handler records that
    // selection, picks Patient Records and clicks OK, which ends ShowDialog.
    dialog.Shown += (sender, e) =>
    {
      var tree = dialog.Controls.OfType<TreeView>().Single();
      opened = tree.SelectedNode.FullPath;
      tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(node => "Patient Records" == node.Text);
      ((Button)dialog.AcceptButton).PerformClick();
    };

    Assert.Equal(DialogResult.OK, dialog.ShowDialog());
    // FullPath joins node texts with the TreeView's default "\" separator.
    Assert.Equal(@"DocuShare\Furniture\Table", opened);
    Assert.Equal("//Patient Records", dialog.Folder);
    // Folder and FolderId come from the chosen node's Folder, which the stub built as a path and a
    // "Collection-" handle.
    Assert.Equal("Collection-/Patient Records", dialog.FolderId);
  }
}
