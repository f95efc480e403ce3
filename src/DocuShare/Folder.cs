/*
 * Pairs a collection name with its server item and slash-joined path; Handle falls back to
 * "Collection-" plus the name when no item exists.
 */
namespace ElriVex.DocuShare
{
  public class Folder
  {
    public string Name;
    public Interop.DSITEMENUMLib.IItemObj Item;
    public string Path;

    public string Handle => (null == Item) ? ("Collection-" + Name) : Item.Handle;

    internal Folder(string name, Interop.DSITEMENUMLib.IItemObj item, string parentPath)
    {
      Name = name;
      Item = item;
      Path = (string.IsNullOrEmpty(parentPath)) ? Name : parentPath + "/" + Name;
    }
  }
}
