/*
 * Offers the same public calls as the DocuShare destination without contacting any server. Logon
 * always succeeds, three types come from fixed lists, and a small folder tree is hard-coded by
 * folder name. Open still needs a log directory because the fixed types are logged like real ones.
 * Uploads are accepted and discarded, and folders carry no item, so their handle is built from
 * their name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ElriVex.Common;

namespace ElriVex.DocuShare
{
  /// <summary>
  /// Mirrors the server members that Open and Close use; Logon always returns 0, so Open never
  /// throws on logon.
  /// </summary>
  class FakeServer
  {
    internal string DocuShareAddress;
    internal string UserName;
    internal string Password;
    internal string Domain;
    internal int Options;
    internal int Logon() { return 0; }
    internal void Logoff() { }
  }

  public class DestFakeDocuShare : IDestination
  {
    private Log m_Log;
    private bool m_Connected;
    private readonly FakeServer m_Server;
    private List<ObjectType> m_Types;

    [Flags]
    enum Mode { Silent = 0x00004000, NoErrorDlg = 0x00008000 }

    // ---------------------------------------------------------------------
    public DestFakeDocuShare()
    {
      m_Server = new FakeServer();
    }

    // ---------------------------------------------------------------------
    public void Open(string logDirectory, Uri uri, string userName, string password, string domain, bool loadTypes)
    {
      Close();

      m_Log = new Log(logDirectory);

      m_Server.DocuShareAddress = uri.ToString();
      m_Server.UserName = userName;
      m_Server.Password = password;
      m_Server.Domain = domain;
      m_Server.Options = (int)(Mode.NoErrorDlg | Mode.Silent);
      if(0 != m_Server.Logon())
        throw new Exception("Unable to connect to DocuShare.");
      
      if(loadTypes)
        LoadTypes();

      m_Connected = true;
    }

    // ---------------------------------------------------------------------
    private void LoadTypes()
    {
      // Type ids are empty, and each field uses its label as id with the not-custom String type,
      // except the menu field with options 1, 2, 5 and 9.
      m_Types = new List<ObjectType>();

      var type = new ObjectType("", "AssemblyInstructions");
      type.IndexFields.Add(new IndexField("Author"));
      type.IndexFields.Add(new IndexField("Description"));
      type.IndexFields.Add(new IndexField("Summary"));
      type.IndexFields.Add(new IndexField("Category"));
      type.IndexFields.Add(new IndexField("Product Code"));
      type.IndexFields.Add(new IndexField("Product Name"));
      m_Types.Add(type);

      type = new ObjectType("", "File");
      type.IndexFields.Add(new IndexField("Author"));
      type.IndexFields.Add(new IndexField("Description"));
      type.IndexFields.Add(new IndexField("Summary"));
      m_Types.Add(type);

      type = new ObjectType("", "PatientRecord");
      type.IndexFields.Add(new IndexField("Author"));
      type.IndexFields.Add(new IndexField("Description"));
      type.IndexFields.Add(new IndexField("Summary"));
      type.IndexFields.Add(new IndexField("Birth Date"));
      type.IndexFields.Add(new IndexField("Department"));
      type.IndexFields.Add(new IndexField("First Name"));
      type.IndexFields.Add(new IndexField("Last Name"));
      type.IndexFields.Add(new IndexField("Patient Record Boolean"));
      type.IndexFields.Add(new IndexField("Patient Record Date")); 
      type.IndexFields.Add(new IndexField("Patient Record Email")); 
      type.IndexFields.Add(new IndexField("Patient Record Float"));
      type.IndexFields.Add(new IndexField("Patient Record Integer"));
      type.IndexFields.Add(new IndexField("Patient Record Menu", new string [] { "1", "2", "5", "9" }));
      type.IndexFields.Add(new IndexField("Patient Record String"));
      type.IndexFields.Add(new IndexField("Patient Record Text"));
      type.IndexFields.Add(new IndexField("Patient Record URL"));
      m_Types.Add(type);

      List<string> log = new List<string>();
      int typeCount = 0;
      foreach(var objectType in m_Types)
      {
        foreach(var fieldIndexData in objectType.IndexFields)
        {
          log.Add(fieldIndexData.Id + "\t" + fieldIndexData.Label + "\t" + 
            fieldIndexData.Required + "\t" + fieldIndexData.PropType + "\t" +
            fieldIndexData.Required + "\t" + fieldIndexData.MultiValued + "\t" + 
            fieldIndexData.Length + "\t" + fieldIndexData.Minimum + "\t" + string.Join("\t", fieldIndexData.MenuOptions.ToArray()));
        }
        // Types are numbered from 1 in the log, as in the real LoadTypes.
        m_Log.Write("Type_" + (typeCount + 1), log);
        typeCount++;
      }
    }

    // ---------------------------------------------------------------------
    public void UploadFile(string sourceFileName, 
      ObjectType objectType, 
      string collection, 
      string collectionId, 
      string destinationFileName,
      IDictionary<string, string> indexData,
      string dateFormat)
    { }

    // ---------------------------------------------------------------------
    public Folder GetRoot()
    {
      string rootPath = "/";
      // No item is attached, so Handle becomes "Collection-/".
      return new Folder(rootPath, null, string.Empty);
    }

    // ---------------------------------------------------------------------
    public List<Folder> GetFolders(Folder folder)
    {
      SortedList<string, Folder> folders = new SortedList<string, Folder>();
      // Children depend on the folder name alone, so any folder named Table or Chair gets Oak and
      // Plastic, and names without a case have no children.
      switch(folder.Name)
      {
        default:
          // Known cases add children to the SortedList, which returns them ordered by name.
          return new List<Folder>();

        case "/":
          {
            folders.Add("Furniture", new Folder("Furniture", null, folder.Path));
            folders.Add("Patient Records", new Folder("Patient Records", null, folder.Path));
            break;
          }

        case "Furniture":
          {
            folders.Add("Table", new Folder("Table", null, folder.Path));
            folders.Add("Chair", new Folder("Chair", null, folder.Path));
            break;
          }

        case "Table":
        case "Chair":
          {
            folders.Add("Oak", new Folder("Oak", null, folder.Path));
            folders.Add("Plastic", new Folder("Plastic", null, folder.Path));
            break;
          }

        case "Patient Records":
          {
            folders.Add("Scavo", new Folder("Scavo", null, folder.Path));
            folders.Add("Solis", new Folder("Solis", null, folder.Path));
            break;
          }
      }

      var list_ = new List<Folder>();
      foreach(var result in folders)
      {
        list_.Add(result.Value);
      }

      return list_;
    }

    // ---------------------------------------------------------------------
    public List<ObjectType> GetTypes()
    { 
      return m_Types;
    }

    // ---------------------------------------------------------------------
    public List<IndexField> GetIndexFields(ObjectType type)
    {
      return type.IndexFields;
    }

    // ---------------------------------------------------------------------
    public void Close()
    {
      // Logoff does nothing here, so Close only clears the flag.
      m_Server.Logoff();
      m_Connected = false;
    }
  }
}
