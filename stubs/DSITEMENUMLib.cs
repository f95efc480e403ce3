// Stand-in for the DocuShare client's COM interop library Interop.DSITEMENUMLib, which can't be had
// here. Collections are folders of the store and documents are files in them; each document's class
// and properties are kept beside it in a file named "." + its title + ".xml".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Interop.DSServerMap;

namespace Interop.DSITEMENUMLib
{
  public interface IItemObj
  {
    string Handle { get; }
    string Title { get; set; }
    int TypeNum { get; }
    string Name { get; set; }
    string ParentHandle { get; set; }
    string Summary { get; set; }
    string Description { get; set; }
    string Author { get; set; }
    string Keywords { get; set; }
    string MimeType { get; set; }
    void set_CustomProp(string name, int type, ref object value);
    object get_CustomProp(string name, int type);
    int DSLoadChildren();
    object EnumObjects(int content);
    int DSCreate();
    int DSUpload();
  }

  public interface IEnumObj
  {
    void reset();
    int NextPos { get; }
    IItemObj nextItem { get; }
  }

  public interface IEnumPropValues
  {
    void reset();
    void Clear();
    IPropValue newItem();
  }

  public interface IPropValue
  {
    object value { get; set; }
  }

  // -----------------------------------------------------------------------
  public class ItemObj : IItemObj
  {
    const int Collection = 2, Document = 3, Folders = 2, Documents = 4, NotFound = 2, PathNotFound = 3, NoItems = 259;
    readonly string m_Store;
    readonly string m_Class;
    /// <summary>
    /// The item's path in the store, "/" for the root; null until a new item is created or uploaded.
    /// </summary>
    string m_Path;
    readonly Dictionary<string, object> m_CustomProps = new Dictionary<string, object>();

    public ItemObj(string store, string itemClass, string path)
    {
      m_Store = store;
      m_Class = itemClass;
      m_Path = path;
      if(null != path)
      {
        Title = ("/" == path) ? Path.GetFileName(store.TrimEnd('/')) : Path.GetFileName(path);
        if("/" != path)
          ParentHandle = Store.CollectionPrefix + "/" + Path.GetDirectoryName(path).Replace('\\', '/').Trim('/');
      }
    }

    public string Title { get; set; }
    public string Name { get; set; }
    public string ParentHandle { get; set; }
    public string Summary { get; set; }
    public string Description { get; set; }
    public string Author { get; set; }
    public string Keywords { get; set; }
    public string MimeType { get; set; }
    public int TypeNum => ("Collection" == m_Class) ? Collection : Document;
    public string Handle => ((Collection == TypeNum) ? Store.CollectionPrefix : "Document-") + ItemPath;

    string ItemPath => m_Path ?? ParentPath.TrimEnd('/') + "/" + Title;
    string ParentPath => ParentHandle.Substring(Store.CollectionPrefix.Length);
    string LocalPath => Store.LocalPath(m_Store, ItemPath);
    bool ParentExists => null != ParentHandle && Directory.Exists(Store.LocalPath(m_Store, ParentPath));

    // ---------------------------------------------------------------------
    public void set_CustomProp(string name, int type, ref object value)
    {
      m_CustomProps[name] = value;
    }

    // ---------------------------------------------------------------------
    /// <summary>
    /// A type with its high bit set asks for a multi-valued property: the live list of its values.
    /// </summary>
    public object get_CustomProp(string name, int type)
    {
      if(0 > type && !m_CustomProps.ContainsKey(name))
        m_CustomProps[name] = new EnumPropValues();
      object value;
      m_CustomProps.TryGetValue(name, out value);
      return value;
    }

    // ---------------------------------------------------------------------
    public int DSLoadChildren()
    {
      if(!Directory.Exists(LocalPath))
        return PathNotFound;
      return (0 < Children(Folders | Documents).Count) ? 0 : NoItems;
    }

    // ---------------------------------------------------------------------
    public object EnumObjects(int content)
    {
      return new EnumObj(Children(content));
    }

    // ---------------------------------------------------------------------
    List<IItemObj> Children(int content)
    {
      var children = new List<IItemObj>();
      foreach(var entry in Directory.GetFileSystemEntries(LocalPath).OrderBy(entry => entry))
      {
        string name = Path.GetFileName(entry);
        bool isCollection = Directory.Exists(entry);
        if(!name.StartsWith(".") && 0 != (content & (isCollection ? Folders : Documents)))
          children.Add(new ItemObj(m_Store, isCollection ? "Collection" : "File", ItemPath.TrimEnd('/') + "/" + name));
      }
      return children;
    }

    // ---------------------------------------------------------------------
    public int DSCreate()
    {
      if(!ParentExists)
        return PathNotFound;
      Directory.CreateDirectory(LocalPath);
      m_Path = ItemPath;
      return 0;
    }

    // ---------------------------------------------------------------------
    public int DSUpload()
    {
      if(!ParentExists)
        return PathNotFound;
      if(!File.Exists(Name))
        return NotFound;
      File.Copy(Name, LocalPath, true);
      new XElement("document", new XAttribute("class", m_Class),
        new XElement("Summary", Summary), new XElement("Description", Description),
        new XElement("Author", Author), new XElement("Keywords", Keywords), new XElement("MimeType", MimeType),
        m_CustomProps.Select(property => new XElement("property", new XAttribute("name", property.Key),
          Values(property.Value).Select(value => new XElement("value", value)))))
        .Save(Store.Properties(LocalPath));
      m_Path = ItemPath;
      return 0;
    }

    // ---------------------------------------------------------------------
    static IEnumerable<string> Values(object value)
    {
      var menu = value as EnumPropValues;
      if(null != menu)
        return menu.Values;
      if(value is DateTime)
        return new[] { ((DateTime)value).ToString("yyyy-MM-dd") };
      return new[] { Convert.ToString(value, CultureInfo.InvariantCulture) };
    }
  }

  // -----------------------------------------------------------------------
  /// <summary>
  /// NextPos is the one-based position of the next item, 0 after the last.
  /// </summary>
  public class EnumObj : IEnumObj
  {
    readonly List<IItemObj> m_Items;
    int m_Position;

    public EnumObj(List<IItemObj> items)
    {
      m_Items = items;
      reset();
    }

    public void reset()
    {
      m_Position = (0 < m_Items.Count) ? 1 : 0;
    }

    public int NextPos => m_Position;

    public IItemObj nextItem
    {
      get
      {
        var item = m_Items[m_Position - 1];
        m_Position = (m_Position < m_Items.Count) ? m_Position + 1 : 0;
        return item;
      }
    }
  }

  // -----------------------------------------------------------------------
  public class EnumPropValues : IEnumPropValues
  {
    readonly List<IPropValue> m_Items = new List<IPropValue>();

    /// <summary>
    /// Rewinds the enumeration; the stand-in's list has no cursor to rewind.
    /// </summary>
    public void reset() { }

    public void Clear()
    {
      m_Items.Clear();
    }

    public IPropValue newItem()
    {
      var item = new PropValue();
      m_Items.Add(item);
      return item;
    }

    internal IEnumerable<string> Values => m_Items.Select(item => Convert.ToString(item.value, CultureInfo.InvariantCulture));
  }

  public class PropValue : IPropValue
  {
    public object value { get; set; }
  }
}
