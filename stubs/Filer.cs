// The filer stand-in: answers ZAPI calls on 127.0.0.1 from the records of its data file.
using System.Net;
using System.Text;
using System.Xml.Linq;

var data = XElement.Load(args[0]);
foreach (var element in data.Elements().Elements().DescendantsAndSelf())
{
    element.AddFirst(element.Attributes().Select(x => element.Name == "counters"
        ? new XElement("counter-data", new XElement("name", x.Name), new XElement("value", x.Value))
        : new XElement(x.Name, x.Value)));
    element.RemoveAttributes();
}

var authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{args[2]}:{args[3]}"));
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[1]}/");
listener.Start();
Console.WriteLine("Filer listening");
while (true)
{
    var context = listener.GetContext();
    using var response = context.Response;
    response.KeepAlive = false;
    var call = XElement.Load(context.Request.InputStream).Elements().First();
    var name = call.Name.LocalName;
    // For a record to match, each text value of the call except "*" must equal some descendant of
    // that record, whatever element holds it. A real filer matches each query field by its own
    // name.
    var values = call.Descendants().Select(x => x.Value).Where(v => v != "*");
    var records = data.Elements().FirstOrDefault(x => x.Name == name || (string) x.Attribute("also") == name)
        ?.Elements().Where(r => values.All(v => r.Descendants().Any(x => x.Value == v))).ToList();
    var results = new XElement("results", new XAttribute("status", records == null ? "failed" : "passed"));
    if (records == null) results.Add(new XAttribute("reason", "Unknown API: " + name));
    else if (name.EndsWith("-iter"))
        results.Add(records.Count > 0 ? new XElement("attributes-list", records) : null,
            new XElement("num-records", records.Count));
    else if (name == "perf-object-get-instances") results.Add(new XElement("instances", records));
    else results.Add(records.FirstOrDefault()?.Elements());
    if (context.Request.Headers["Authorization"] != authorization) response.StatusCode = 401;
    else new XElement("netapp", results).Save(response.OutputStream);
}
