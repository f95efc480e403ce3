using System;
using System.Windows.Forms;

namespace ElriVex.DocuShare
{
  /// <summary>
  /// Dialog that signs in to DocuShare and shows its collections as a tree. Folder is the path of the
  /// collection to select when it opens and, after OK, the path of the chosen one; FolderId is the
  /// chosen collection's handle.
  /// </summary>
  public class BrowseFolderDialog : Form
  {
    public string Folder;
    public string FolderId;
    private readonly IDestination m_DocuShare;
    private readonly TreeView m_Tree;

    // ---------------------------------------------------------------------
    public BrowseFolderDialog(string rootName, Uri baseUrl, string userName, string password, string domain)
    {
      m_DocuShare = new DestDocuShare();
      m_DocuShare.Open(string.Empty, baseUrl, userName, password, domain, false);

      Text = "Browse Collection";
      Width = 400;
      Height = 500;
      m_Tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
      m_Tree.BeforeExpand += (sender, e) => LoadChildren(e.Node);
      m_Tree.Nodes.Add(NewNode(rootName, m_DocuShare.GetRoot()));

      var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Enabled = false, Dock = DockStyle.Right };
      var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
      m_Tree.AfterSelect += (sender, e) => ok.Enabled = true;
      var buttons = new Panel { Dock = DockStyle.Bottom, Height = ok.Height };
      buttons.Controls.AddRange(new Control[] { ok, cancel });
      Controls.AddRange(new Control[] { m_Tree, buttons });
      AcceptButton = ok;
      CancelButton = cancel;
    }

    // ---------------------------------------------------------------------
    /// <summary>
    /// Expands the nodes along Folder, matching its names from the root, and selects the last found.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      TreeNode node = m_Tree.Nodes[0];
      foreach(var name in (Folder ?? string.Empty).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
      {
        node.Expand();
        TreeNode child = null;
        foreach(TreeNode node_ in node.Nodes)
          if(name == node_.Text)
            child = node_;
        if(null == child)
          break;
        node = child;
      }
      m_Tree.SelectedNode = node;
    }

    // ---------------------------------------------------------------------
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
      if(DialogResult.OK == DialogResult)
      {
        var folder = (Folder)m_Tree.SelectedNode.Tag;
        Folder = folder.Path;
        FolderId = folder.Handle;
      }
      m_DocuShare.Close();
      base.OnFormClosed(e);
    }

    // ---------------------------------------------------------------------
    /// <summary>
    /// A node holds its Folder in Tag and, until it is first expanded, one empty child so that it
    /// can be expanded.
    /// </summary>
    static TreeNode NewNode(string text, Folder folder)
    {
      var node = new TreeNode(text) { Tag = folder };
      node.Nodes.Add(new TreeNode());
      return node;
    }

    // ---------------------------------------------------------------------
    void LoadChildren(TreeNode node)
    {
      if(1 != node.Nodes.Count || null != node.Nodes[0].Tag)
        return;
      node.Nodes.Clear();
      foreach(var folder in m_DocuShare.GetFolders((Folder)node.Tag))
        node.Nodes.Add(NewNode(folder.Name, folder));
    }
  }
}
