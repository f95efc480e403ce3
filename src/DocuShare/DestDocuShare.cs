/*
 * Connects to a DocuShare server through COM interop, reads the document types and their editable
 * properties, lists child collections and uploads files with metadata. Open logs on and must run
 * before the other calls, because LoadTypes, GetFolders and UploadFile all use the logged-on
 * server object and its auth token. UploadFile renames the local file and resolves or creates the
 * target collection chain through CreatePath. It then fills standard and custom properties from
 * the index data and posts the document. CreatePath caches each resolved directory per base
 * collection in two parallel lists, which Open clears, so repeated uploads into one directory walk
 * the server only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Interop.DSITEMENUMLib;
using ElriVex.Common;
using System.Xml;

namespace ElriVex.DocuShare
{
  class DestDocuShare : IDestination
  {
    private Log m_Log;
    private bool m_Connected;
    private readonly Interop.DSServerMap.Server m_Server;
    private List<ObjectType> m_Types;
    /// <summary>
    /// Base collection ids and paths below them (joined by "|") already resolved or created by
    /// CreatePath, kept in step with m_ExistingDirectoriesId so that the same index in both lists
    /// refers to the same folder.
    /// </summary>
    private List<string> m_ExistingDirectories;
    private List<string> m_ExistingDirectoriesId;

    #region Enumerations
    /// <summary>
    /// DSLoadChildren return codes are cast to Result, and only Success lets GetFolders enumerate
    /// the children.
    /// </summary>
    enum Result { Cancel = -1, Success = 0, NoItems = 259, UploadMissesRequiredField = -400 }
    /// <summary>
    /// Compared with TypeNum of an enumerated item; GetFolders keeps only Collection items.
    /// </summary>
    enum ItemType { Collection = 2, Document = 3 }

    [Flags]
    enum Mode { Silent = 0x00004000, NoErrorDlg = 0x00008000 }

    [Flags]
    enum Content
    { 
      Folders = 2, Documents = 4, NonDocuments = 8,
      Identity = 32, Descendants = 64, Ascendants = 128,
      /// <summary>
      /// Children ORs the three item kinds (2|4|8 = 14) and is what GetFolders passes to
      /// EnumObjects; non-collections are filtered out afterwards by TypeNum.
      /// </summary>
      Children = Folders | Documents | NonDocuments
    }
    #endregion

    // ---------------------------------------------------------------------
    public DestDocuShare()
    {
      m_Server = new Interop.DSServerMap.Server();
    }

    // ---------------------------------------------------------------------
    public void Open(string logDirectory, Uri uri, string userName, string password, string domain, bool loadTypes)
    {
      // Close runs first, so a second Open logs off the earlier session before the server object
      // gets new credentials.
      Close();

      // The directory cache is reset on every Open, so handles from a previous connection are
      // never reused.
      m_ExistingDirectories = new List<string>();
      m_ExistingDirectoriesId = new List<string>();

      m_Log = new Log(logDirectory);

      m_Server.DocuShareAddress = uri.ToString();
      m_Server.UserName = userName;
      m_Server.Password = password;
      m_Server.Domain = domain;
      m_Server.Options = (int)(Mode.NoErrorDlg | Mode.Silent);
      // Any nonzero Logon result counts as failure.
      if(0 != m_Server.Logon())
        throw new NoLogException("Unable to connect to DocuShare.");
      
      // LoadTypes runs after Logon because it sends the server's AuthToken with its request;
      // without loadTypes, m_Types keeps its earlier value, null on a first Open.
      if(loadTypes)
        LoadTypes();

      m_Connected = true;
    }

    // ---------------------------------------------------------------------
    private void LoadTypes()
    {
      // Asks the server for its class schemata with a PROPFIND request sent through the gateway,
      // then builds one ObjectType per class whose base_class is File, holding the properties an
      // upload can fill.
      XmlDocument typeDoc = new XmlDocument();
      m_Types = new List<ObjectType>();

      object xml = "1.0", encoding = "UTF-8";
      Interop.DSGateway.ClientRequest clientRequest = new Interop.DSGateway.ClientRequest();
      clientRequest.Method = "POST";
      clientRequest.RequestURI = "PROPFIND/Server";
      ((Interop.DSGateway.IContentData)clientRequest.ContentData).DeclareXML(ref xml, ref encoding);
      clientRequest.ContentData.Text = "<propfind><prop><schemata/></prop></propfind>";
      
      Interop.DSGateway.GatewayHandler gwHandler = new Interop.DSGateway.GatewayHandler();
      gwHandler.DSAccessData.DocuShareAddress = m_Server.DocuShareAddress;
      // The gateway reuses the address and auth token of the session opened by Logon.
      gwHandler.DSAccessData.AuthToken = m_Server.AuthToken;
      gwHandler.GatewaySettings.AddDSCGI = Convert.ToInt32(true);
      // A nonzero Submit result throws before any parsing, leaving m_Types as an empty list.
      if(0 != gwHandler.Submit(clientRequest))
        throw new Exception("Unable to retrieve the Document Types.");

      Interop.DSGateway.ContentData contentData = gwHandler.ServerResponse.ContentData;
      try
      {
        typeDoc.LoadXml(contentData.Text);
        var ns = new XmlNamespaceManager(typeDoc.NameTable);
        // The response uses a default namespace, so XPath needs a prefix bound to it; a response
        // without an xmlns attribute throws here, and the catch turns that into the invalid Xml
        // error.
        ns.AddNamespace("default", typeDoc.DocumentElement.Attributes["xmlns"].Value);
        XmlNodeList classNodes = typeDoc.SelectNodes(
          "/default:multistatus/default:response/default:propstat/default:prop/default:schemata/default:classschema[default:base_class='File']", ns);
        // Listed in the same order as IndexField.PropertyType, whose values start at 1.
        List<string> propertyTypes = new List<string>(new string[] { "String", "Text", "URL", "Boolean", "Integer", "Float", "Menu", "Date", "Email" });
        foreach(XmlNode classXmlNode in classNodes)
        {
          var type = new ObjectType(classXmlNode.Attributes["name"].Value, classXmlNode.SelectNodes("default:label", ns)[0].InnerText);
          var propertyNodes = classXmlNode.SelectNodes("default:propschema", ns);
          List<string> log = new List<string>();
          foreach(XmlNode prop in propertyNodes)
          {
            var name = GetProperty(prop, ns, "name");
            var label = GetProperty(prop, ns, "label");
            var type_ = GetProperty(prop, ns, "type");
            var read_only = GetProperty(prop, ns, "read_only");
            var system = GetProperty(prop, ns, "system");
            var visible = GetProperty(prop, ns, "visible");
            var required = GetProperty(prop, ns, "required");
            var multivalued = GetProperty(prop, ns, "multivalued");
            var length = GetProperty(prop, ns, "length");
            var minimum = GetProperty(prop, ns, "minimum");
            var maximum = GetProperty(prop, ns, "maximum");

            // && binds tighter than ||, so a property qualifies either when it has name, label and
            // type, is visible and is neither read_only nor system, or when its label is Author,
            // Description, Keywords or Summary whatever its other elements.
            if(null != name && null != label && null != type_ && null == read_only && null == system && null != visible || 
              ("Author" == label || "Description" == label || "Keywords" == label || "Summary" == label))
            {
              // The list index plus one gives the enum value: "Menu" at index 6 gives 7,
              // PropertyType.Menu; an unknown type gives 0 and the property is skipped.
              int typeIndex = 1 + propertyTypes.IndexOf(type_);
              if(0 < typeIndex) 
              {
                List<string> menuOptions = new List<string>();
                // Options keep schema order, because UploadFile stores a chosen option as its
                // index in this list.
                if("Menu" == type_)
                  foreach(XmlNode node in prop.SelectSingleNode("default:items", ns).SelectNodes("default:item", ns))
                    menuOptions.Add(node.InnerText);
                // Custom is true only without a system element, and UploadFile writes only custom
                // fields as custom properties, so a standard label that has a system element is
                // filled only through the document's own Summary, Description, Author and
                // Keywords. Required and MultiValued depend on the element being present, not on
                // its text.
                var fieldIndexData = new IndexField(name, label, (null == system), (IndexField.PropertyType)typeIndex, (null != required), (null != multivalued), 
                  Int(length), Int(minimum), Int(maximum), menuOptions);
                type.Add(fieldIndexData);
                log.Add(fieldIndexData.Id + "\t" + fieldIndexData.Label + "\t" + 
                  fieldIndexData.Required + "\t" + fieldIndexData.PropType + "\t" +
                  fieldIndexData.Required + "\t" + fieldIndexData.MultiValued + "\t" + 
                  fieldIndexData.Length + "\t" + fieldIndexData.Minimum + "\t" + string.Join("\t", fieldIndexData.MenuOptions.ToArray()));
              }
            }
          }
          // Each File-based class is added even when no property qualified, and its field lines
          // are logged under Type_ plus its 1-based position.
          m_Types.Add(type);
          m_Log.Write("Type_" + m_Types.Count, log);
        }
      }
      catch(Exception)
      {
        // Any parsing failure, including a non-numeric length, minimum or maximum, ends here with
        // the original exception dropped; m_Types keeps the types added before the failure.
        throw new Exception("Unable to retrieve the Document Types, invalid Xml data.");
      }
    }

    // ---------------------------------------------------------------------
    static string GetProperty(XmlNode prop, XmlNamespaceManager manager, string propertyName)
    {
      // Returns null when the child element is absent, which LoadTypes uses as its flag test; an
      // empty element gives an empty string, not null.
      return prop.SelectSingleNode("default:" + propertyName, manager)?.InnerText;
    }

    // ---------------------------------------------------------------------
    static int Int(string value)
    {
      // Missing or empty values become 0, which UploadFile reads as no limit; non-numeric text
      // throws FormatException.
      return string.IsNullOrEmpty(value) ? 0 : Convert.ToInt32(value);
    }

    // ---------------------------------------------------------------------
    public void UploadFile(string sourceFileName, 
      ObjectType objectType, 
      string collection, 
      string collectionId, 
      string destinationFileName,
      IDictionary<string, string> indexData,
      string dateFormat)
    {
      // Moves the local file away from sourceFileName, so after the call the caller's path no
      // longer exists. The target collection is resolved first, then standard metadata, then each
      // custom field, and the document is posted last. A validation error throws before DSUpload,
      // so the document is not posted, although collections already created by CreatePath remain.
      string baseName = Path.GetFileName(destinationFileName); 
      string newTempFile = Path.Combine(Path.GetDirectoryName(sourceFileName), "DorreNia");

      // Move to internal EverName so it will post
      File.Delete(newTempFile);
      // The fixed temporary name is deleted first so File.Move does not fail on a file left from
      // an earlier upload.
      File.Move(sourceFileName, newTempFile);

      // Rename to the destination file name so that metadata will be applied
      try
      {
        string sourceDir = Path.GetDirectoryName(sourceFileName);
        string newFilePath = Path.Combine(sourceDir, baseName);
        File.Delete(newFilePath);
        File.Move(newTempFile, newFilePath);
        // Name points at the renamed file only after both steps succeed; if either throws, the
        // upload continues with the temporary file.
        newTempFile = newFilePath;
      }
      catch(Exception) { }

      // Forward slashes let CreatePath split the folder part on '/'.
      destinationFileName = destinationFileName.Replace('\\', '/');
      IItemObj document;
      try
      {
        document = (IItemObj)m_Server.CreateObject(objectType.Id);
      }
      catch(Exception ex)
      {
        throw new Exception("Unable to create file with content type " + objectType.Name + ", " + objectType.Id + ".", ex);
      }

      document.Name = newTempFile;
      // CreatePath gets only the folder part, so "/a/b/report.pdf" yields "/a/b", while the base
      // name becomes the title.
      document.ParentHandle = CreatePath(collection, collectionId, Path.GetDirectoryName(destinationFileName));  
      document.Title = baseName;
      // Standard properties come from fixed lowercase keys, independent of the type's field list.
      document.Summary = Utilities.GetValue(indexData, "summary");
      document.Description = Utilities.GetValue(indexData, "description");
      document.Author = Utilities.GetValue(indexData, "author"); 
      document.Keywords = Utilities.GetValue(indexData, "keywords");
      // The MIME type follows the source file's extension, not the destination name.
      document.MimeType = Mime.Type(Path.GetExtension(sourceFileName));

      var fields = GetIndexFields(objectType);
      foreach(var field in fields)
      {
        // Fields absent from indexData or not custom are skipped, so a required field missing from
        // the data is not detected here.
        if(indexData.ContainsKey(field.Id) && field.Custom)
        {
          m_Log.Write("Update_Field_" + field.Id, new List<string>(new string [] { field.PropType.ToString(), indexData[field.Id] }));
          switch(field.PropType) 
          {
            default:
              {
                break;
              }

            case IndexField.PropertyType.String: 
            case IndexField.PropertyType.URL: 
            case IndexField.PropertyType.Email:
              {
                string value = indexData[field.Id];
                // A Length of 0 means no limit; with Length 5, a six-character value throws. Empty
                // values are not written.
                if(0 < field.Length && field.Length < value.Length)
                {
                  throw new Exception(string.Format("Value length may not exceed {0}: {1}", field.Length, value));
                }

                if(!string.IsNullOrEmpty(value))
                {
                  object value_ = value;
                  // URL and Email values are also written with the String type code.
                  document.set_CustomProp(field.Id, (int)IndexField.PropertyType.String, ref value_);
                }

                break; 
              }

            case IndexField.PropertyType.Text:
              {
                // Text has no length check and is written with the String type code.
                string value = indexData[field.Id];
                if(!string.IsNullOrEmpty(value))
                {
                  object value_ = value;
                  document.set_CustomProp(field.Id, (int)IndexField.PropertyType.String, ref value_);
                }

                break; 
              }

            case IndexField.PropertyType.Boolean:
              {
                // Only "1", "true" or "yes", in any letter case, give true; every other value,
                // including an empty one, writes false.
                object value = string.Compare("1", indexData[field.Id], true) == 0 || string.Compare("true", indexData[field.Id], true) == 0 || string.Compare("yes", indexData[field.Id], true) == 0;
                document.set_CustomProp(field.Id, (int)IndexField.PropertyType.Boolean, ref value);
                break; 
              }

            case IndexField.PropertyType.Integer:
              {
                int value;
                try
                {
                  // Convert.ToInt32 throws on empty text, non-integer text or values outside the
                  // Int32 range, and each case is reported with the field label.
                  value = Convert.ToInt32(indexData[field.Id]);
                }
                catch(Exception ex)
                {
                  throw new Exception("Invalid integer value for field " + field.Label + ": " + indexData[field.Id], ex);
                }

                // A schema without minimum or maximum yields 0 for both, and then no limit is
                // checked.
                bool limited = 0 != field.Minimum || 0 != field.Maximum;
                // Both bounds are inclusive: with minimum 1 and maximum 10, 0 is too small and 11
                // too large.
                if(limited && value < field.Minimum)
                {
                  throw new Exception(string.Format("Value is too small {0}", value));
                }

                if(limited && field.Maximum < value)
                {
                  throw new Exception(string.Format("Value is too large {0}", value));
                }

                object value_ = value;
                document.set_CustomProp(field.Id, (int)IndexField.PropertyType.Integer, ref value_);
                break; 
              }

            case IndexField.PropertyType.Float:
              {
                double value;
                try
                {
                  // Parsing uses the current culture, so the decimal separator depends on machine
                  // settings; no range check follows.
                  value = Convert.ToDouble(indexData[field.Id]);
                }
                catch(Exception ex)
                {
                  throw new Exception("Invalid float value for field " + field.Label + ": " + indexData[field.Id], ex);
                }
      
                object value_ = value;
                document.set_CustomProp(field.Id, (int)IndexField.PropertyType.Float, ref value_);
                break; 
              }

            case IndexField.PropertyType.Menu:
              {
                // The loop below uses Length as the option count, so the two must agree before
                // MenuOptions is indexed.
                if(field.MenuOptions.Count != field.Length)
                {
                  throw new Exception(string.Format("Unexpected menu options count: {0}, {1}", field.MenuOptions.Count, field.Length));
                }

                // The property's existing value list is fetched, rewound and emptied, then
                // refilled with the chosen options.
                var menuPropValues = (IEnumPropValues)document.get_CustomProp(field.Id, int.MinValue | (int)IndexField.PropertyType.Menu);
                menuPropValues.reset();
                menuPropValues.Clear();
                // Values are comma-separated and trimmed. With options Low, Mid and High, "High,
                // Low" adds items "2" and "0". An unknown option throws after earlier items were
                // already added.
                var menuValues = indexData[field.Id].Split(new char[] { ',' });
                foreach(var menuValue in menuValues)
                {
                  string value_ = menuValue.Trim();
                  bool found = false;
                  for(int index = 0; index < field.Length; index++)
                  {
                    if(value_ == field.MenuOptions[index]) 
                    {
                      menuPropValues.newItem().value = index.ToString();
                      found = true;
                    }
                  }

                  if(!found) 
                  {
                    throw new Exception("Invalid menu option: " + menuValue);
                  }
                }

                break; 
              }

            case IndexField.PropertyType.Date:
              {
                // The value is read at the positions where the tokens stand in dateFormat, so both
                // strings share one layout. For format DD-MM-YYYY the day comes from characters
                // 0-1, the month from 3-4 and the year from 6-9. Any other format character only
                // advances the position.
                int year = -1, month = -1, day = -1;
                for(int index = 0; index < dateFormat.Length;)
                {
                  try
                  {
                    // At each position DD is tried before MM and YYYY; a value shorter than the
                    // format makes Substring throw, which is reported as an invalid date.
                    if ((index <= dateFormat.Length - "DD".Length) && ("DD" == dateFormat.Substring(index, "DD".Length)))
                    { 
                      day = Convert.ToInt32(indexData[field.Id].Substring(index, "DD".Length));
                      index += "DD".Length;
                    }
                    else if ((index <= dateFormat.Length - "MM".Length) && ("MM" == dateFormat.Substring(index, "MM".Length)))
                    { 
                      month = Convert.ToInt32(indexData[field.Id].Substring(index, "MM".Length));
                      index += "MM".Length;
                    }
                    else if ((index <= dateFormat.Length - "YYYY".Length) && ("YYYY" == dateFormat.Substring(index, "YYYY".Length)))
                    { 
                      year = Convert.ToInt32(indexData[field.Id].Substring(index, "YYYY".Length));
                      index += "YYYY".Length;
                    }
                    else 
                    {
                      index++; 
                    }
                  }
                  catch(Exception)
                  {
                    throw new Exception("Invalid date.");
                  }
                }

                // A format lacking DD, MM or YYYY leaves that part at -1.
                if((-1 == day) || (-1 == month) || (-1 == year))
                {
                  throw new Exception("Unexpected date format.");
                }

                DateTime value;
                try
                {
                  // DateTime rejects impossible combinations such as month 13 or day 31 in a
                  // 30-day month.
                  value = new DateTime(year, month, day);
                }
                catch(Exception ex)
                {
                  throw new Exception(string.Format("Invalid date value for field {0}: {1} ({2}-{3}-{4})", field.Label, indexData[field.Id], year, month, day), ex);
                }
      
                object value_ = value;
                document.set_CustomProp(field.Id, (int)IndexField.PropertyType.Date, ref value_);

                break; 
              }
          }
        }
      }

      // Any nonzero DSUpload result is reported with its code.
      int result = document.DSUpload();
      if(result != 0)
      {
        throw new Exception(string.Format("File upload failed, error {0}.", result));
      }
    }

    // ---------------------------------------------------------------------
    public Folder GetRoot()
    {
      // The Server object itself serves as the root item, with path "/" and no parent path.
      string rootPath = "/";
      return new Folder(rootPath, (IItemObj)m_Server.CreateObject("Server"), string.Empty);
    }

    // ---------------------------------------------------------------------
    public List<Folder> GetFolders(Folder folder)
    {
      // Returns the direct child collections of the folder, sorted by title; a title seen twice
      // keeps the first item enumerated. Errors are logged and swallowed, so a failure returns
      // whatever was collected, and CreatePath then treats a missing name as a folder to create.
      SortedList<string, Folder> folders = new SortedList<string, Folder>();
      try
      {
        IItemObj item = folder.Item;
        // Children must be loaded before EnumObjects can list them; any result other than Success
        // yields an empty list.
        Result result = (Result)item.DSLoadChildren();
        m_Log.Write("GetFolder_" + folder.Item, result.ToString() + " " + folder.Name);
        if(Result.Success == result)
        {
          IEnumObj list = (IEnumObj)item.EnumObjects((int)Content.Children);
          list.reset();
          // After reset, NextPos and nextItem walk the enumeration, and a NextPos of 0 ends it.
          while(0 != list.NextPos)
          { 
            IItemObj subitem = list.nextItem;
            if((int)ItemType.Collection == subitem.TypeNum) 
            {
              if(!(folders.ContainsKey(subitem.Title)))
              {
                folders.Add(subitem.Title, new Folder(subitem.Title, subitem, folder.Path));
              }
            }
          }
        }
      }
      catch(Exception ex)
      {
        m_Log.Write("GetFolder_Error", ex.Message);
      }

      m_Log.Write("GetFolder_Folders", folders.Count.ToString());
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
      // Null until LoadTypes has run once.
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
      // Open calls this before every logon as well.
      m_Server.Logoff();
      m_Connected = false;
    }

    // ---------------------------------------------------------------------
    string CreatePath(string collection, string collectionId, string directory)
    {
      // Check if the directory has already been created 
      directory = directory.Replace('\\', '/');
      // The key pairs the base collection id with the directory, so one relative path under two
      // base collections resolves separately. An empty directory walks no segments and returns the
      // base collection's handle.
      string key = collectionId + "|" + directory;
      int index = m_ExistingDirectories.IndexOf(key);
      if(0 <= index) 
      {
        return m_ExistingDirectoriesId[index];
      }

      // basePath and baseName only build the Path of the starting Folder; lookups go through
      // collectionId.
      string basePath = Path.GetDirectoryName(collection.Trim(new char[] { '/', '\\' })).Replace('\\', '/');
      string baseName = Path.GetFileName(collection);

      // The walk descends one segment at a time, taking an existing child with the same title or
      // creating a new collection under the current one.
      Folder folder = new Folder(baseName, (IItemObj)m_Server.CreateObject(collectionId), basePath);
      string path = string.Empty;
      foreach(var name in directory.Split(new char[] { '/' }))
      {
        if(string.Empty != name)  // First name is always empty
        {
          path = path + "/" + name;
          bool found = false;
          foreach(var folder_ in GetFolders(folder))
          {
            // Title comparison is exact and case-sensitive.
            if(folder_.Name == name) 
            {
              folder = folder_;
              found = true;
              break;
            }
          }

          if(!found) 
          {
            IItemObj collectionObj;
            try
            {
              collectionObj = (IItemObj)m_Server.CreateObject("Collection");
              collectionObj.ParentHandle = folder.Handle;
              collectionObj.Title = name;
              int result = collectionObj.DSCreate();
              if(result != 0)
              {
                throw new Exception("Unable to create collection " + path + ".");
              }
            }
            catch(Exception ex)
            {
              // A nonzero DSCreate result and any COM exception both end with this message, with
              // the cause attached.
              throw new Exception("Unable to create collection " + path + ".", ex);
            }

            // The new collection becomes the parent of the next segment, so a missing chain such
            // as /a/b is created top-down.
            folder = new Folder(collectionObj.Title, collectionObj, folder.Path);
          }
        }
      }

      // Inserting at the front of both lists keeps equal indexes paired; only the full directory
      // is cached, not its intermediate prefixes.
      m_ExistingDirectories.Insert(0, key);
      m_ExistingDirectoriesId.Insert(0, folder.Handle);

      return folder.Handle;
    }
  }
}
