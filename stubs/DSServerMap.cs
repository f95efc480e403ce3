// Stand-in for the DocuShare client's COM interop library Interop.DSServerMap, which can't be had
// here. The server's repository is a folder on this machine (the store), named by a file: URL.
using System;
using System.IO;

namespace Interop.DSServerMap
{
  public class Server
  {
    public string DocuShareAddress;
    public string UserName;
    public string Password;
    public string Domain;
    public int Options;
    public string AuthToken;

    // ---------------------------------------------------------------------
    public int Logon()
    {
      if(!Directory.Exists(Store.Folder(DocuShareAddress)))
        return 2;
      AuthToken = Guid.NewGuid().ToString();
      return 0;
    }

    // ---------------------------------------------------------------------
    public void Logoff()
    {
      AuthToken = null;
    }

    // ---------------------------------------------------------------------
    /// <summary>
    /// "Server" gives the root collection, a collection's handle that collection, "Collection" a new
    /// collection and any other name a new document of that class.
    /// </summary>
    public object CreateObject(string name)
    {
      string store = Store.Folder(DocuShareAddress);
      if("Server" == name)
        return new Interop.DSITEMENUMLib.ItemObj(store, "Collection", "/");
      if(name.StartsWith(Store.CollectionPrefix))
      {
        string path = name.Substring(Store.CollectionPrefix.Length);
        if(!Directory.Exists(Store.LocalPath(store, path)))
          throw new ArgumentException("No collection " + name + ".");
        return new Interop.DSITEMENUMLib.ItemObj(store, "Collection", path);
      }
      return new Interop.DSITEMENUMLib.ItemObj(store, name, null);
    }
  }

  /// <summary>
  /// Where the stand-in keeps things in the store. Names beginning with a dot are its own data, such
  /// as the class schemas and each document's properties, and are not items.
  /// </summary>
  public static class Store
  {
    public const string CollectionPrefix = "Collection-";
    public const string Schemata = ".schemata.xml";

    // ---------------------------------------------------------------------
    public static string Folder(string address)
    {
      Uri uri;
      return Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : null;
    }

    // ---------------------------------------------------------------------
    public static string LocalPath(string store, string path)
    {
      return Path.Combine(store, path.TrimStart('/'));
    }

    // ---------------------------------------------------------------------
    public static string Properties(string file)
    {
      return Path.Combine(Path.GetDirectoryName(file), "." + Path.GetFileName(file) + ".xml");
    }
  }
}
