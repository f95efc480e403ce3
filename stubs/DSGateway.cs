// Stand-in for the DocuShare client's COM interop library Interop.DSGateway, which can't be had
// here. It answers the server's PROPFIND request for the class schemas from the store's schemata
// file.
using System.IO;
using System.Xml;
using Interop.DSServerMap;

namespace Interop.DSGateway
{
  public interface IContentData
  {
    void DeclareXML(ref object version, ref object encoding);
  }

  public class ContentData : IContentData
  {
    public string Text;
    internal string Declaration = string.Empty;

    public void DeclareXML(ref object version, ref object encoding)
    {
      Declaration = string.Format("<?xml version=\"{0}\" encoding=\"{1}\"?>", version, encoding);
    }
  }

  public class ClientRequest
  {
    public string Method;
    public string RequestURI;
    public ContentData ContentData = new ContentData();
  }

  public class AccessData
  {
    public string DocuShareAddress;
    public string AuthToken;
  }

  public class Settings
  {
    public int AddDSCGI;
  }

  public class Response
  {
    public ContentData ContentData = new ContentData();
  }

  public class GatewayHandler
  {
    const int NotFound = 2, BadRequest = 400;
    public AccessData DSAccessData = new AccessData();
    public Settings GatewaySettings = new Settings();
    public Response ServerResponse = new Response();

    // ---------------------------------------------------------------------
    /// <summary>
    /// Answers "PROPFIND/Server" for the schemata with a multistatus document in the DAV:
    /// namespace, built around the store's class schemas.
    /// </summary>
    public int Submit(ClientRequest request)
    {
      string store = Store.Folder(DSAccessData.DocuShareAddress);
      if(null == store || !File.Exists(Path.Combine(store, Store.Schemata)))
        return NotFound;

      var requestDoc = new XmlDocument();
      requestDoc.LoadXml(request.ContentData.Declaration + request.ContentData.Text);
      if("POST" != request.Method || "PROPFIND/Server" != request.RequestURI || null == requestDoc.SelectSingleNode("/propfind/prop/schemata"))
        return BadRequest;

      var schemata = new XmlDocument();
      schemata.Load(Path.Combine(store, Store.Schemata));
      ServerResponse.ContentData.Text = "<multistatus xmlns=\"DAV:\"><response><propstat><prop>" +
        schemata.DocumentElement.OuterXml + "</prop></propstat></response></multistatus>";
      return 0;
    }
  }
}
