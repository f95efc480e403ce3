using System;
using System.Collections.Generic;

namespace ElriVex.DocuShare
{
  /// <summary>
  /// A DocuShare destination: sign in, list types, index fields and collections, and upload.
  /// </summary>
  public interface IDestination
  {
    void Open(string logDirectory, Uri uri, string userName, string password, string domain, bool loadTypes);

    void UploadFile(string sourceFileName, 
      ObjectType objectType, 
      string collection, 
      string collectionId, 
      string destinationFileName,
      IDictionary<string, string> indexData,
      string dateFormat);

    Folder GetRoot();

    List<Folder> GetFolders(Folder folder);

    List<ObjectType> GetTypes();

    List<IndexField> GetIndexFields(ObjectType type);

    void Close();
  }
}
