using ElriVex.Common;

namespace ElriVex.DocuShare
{
  public class Folder
  {
    public string Name;
    public Interop.DSITEMENUMLib.IItemObj ID;
    public string Path;

    /// <summary>
    /// When there is no item object, the test destination makes a handle from the folder name.
    /// </summary>
    public string Handle => (null == ID) ? ("Collection-" + Name) : ID.Handle;

    internal Folder(string name, Interop.DSITEMENUMLib.IItemObj id, string parentPath)
    {
      Name = name;
      ID = id;
      Path = (string.IsNullOrEmpty(parentPath)) ? Name : parentPath + "/" + Name;
    }
  }
}
