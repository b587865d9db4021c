// Stand-in for NetApp's ZAPI client SDK (no registry serves it): NaServer POSTs calls to a filer's XML API.
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace NetApp.Manage;

public class NaServer(string host, int major, int minor)
{
    public enum SERVER_TYPE { FILER }
    public enum TRANSPORT_TYPE { HTTP, HTTPS }
    public enum AUTH_STYLE { LOGIN_PASSWORD }

    private string authorization;
    public SERVER_TYPE ServerType { get; set; }
    public TRANSPORT_TYPE TransportType { get; set; }
    public int Port { get; set; }
    public AUTH_STYLE Style { get; set; }
    public int TimeOut { get; set; }

    public void SetAdminUser(string user, string password) =>
        authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));

    public NaElement InvokeElem(NaElement call)
    {
        // ServerType and Style are stored but never read here: the path is always the filer
        // servlet, and Basic authorization is always sent. The SDK picks the path from the server
        // type.
        var request = WebRequest.Create($"{TransportType}://{host}:{Port}/servlets/netapp.servlets.admin.XMLrequest_filer");
        request.Method = "POST";
        request.Timeout = TimeOut;
        request.Headers["Authorization"] = authorization;
        using (var writer = new StreamWriter(request.GetRequestStream()))
            writer.Write($"<netapp version=\"{major}.{minor}\" xmlns=\"http://www.netapp.com/filer/admin\">" +
                         call.ToPrettyString("") + "</netapp>");
        using var response = request.GetResponse();
        var results = XElement.Load(response.GetResponseStream()).Elements().First();
        if ((string) results.Attribute("status") == "failed") throw new Exception((string) results.Attribute("reason"));
        return new NaElement(results);
    }
}

public class NaElement(XElement element)
{
    private readonly XElement element = element;

    public NaElement(string name, string content = null) : this(new XElement(name, content)) { }

    public string Name => element.Name.LocalName;
    public string Content => element.Value;
    public List<NaElement> GetChildren() => element.Elements().Select(x => new NaElement(x)).ToList();
    public NaElement GetChildByName(string name) => GetChildren().First(x => x.Name == name);
    public string GetChildContent(string name) => GetChildByName(name).Content;
    public void AddChildElement(NaElement child) => element.Add(child.element);
    public string ToPrettyString(string indent) => indent + element;
}
