/*
 * Builds ZAPI request trees for version, performance and configuration queries, and flattens their
 * responses into string dictionaries. Request turns a slash path into nested elements holding the
 * value in the innermost one, and each public builder calls it with a fixed path.
 * convertToDictionary picks the response shape from CounterClass.
 */
using NetApp.Manage;

namespace NetAppOntapAPI;

public static class API
{
    public enum NetAppObjects { Disk, IO, System, Aggregate, Nic, Lif }

    public enum CounterClass { Version, API, Instance, Details, SpareDisks, Aggregate, Nic, Volume, Lun, Snapshot }

    /// <summary>
    /// Indexed by (int)NetAppObjects, so the order must match that enum. IO maps to "volume",
    /// System to "system:node" and Nic to "nic_common". A new enum member without a name here
    /// throws IndexOutOfRangeException.
    /// </summary>
    private static readonly string[] objectNames = {"disk", "volume", "system:node", "aggregate", "nic_common", "lif"};

    private static NaElement Request(string path, string value)
    {
        // Splitting at most once turns "a/b/c" into "a" and "b/c". The recursion then builds a > b
        // > c with the value in c. A path with no slash gives one element holding the value.
        var names = path.Split('/', 2);
        if (names.Length == 1) return new NaElement(path, value);
        var request = new NaElement(names[0]);
        request.AddChildElement(Request(names[1], value));
        return request;
    }

    public static NaElement GetSystemVersion() => new NaElement("system-get-version");

    public static NaElement GetOntapiVersion() => new NaElement("system-get-ontapi-version");

    public static NaElement GetPerfObj(NetAppObjects obj, string uuid, string counter)
    {
        var request = Request("perf-object-get-instances/objectname", objectNames[(int) obj]);
        request.AddChildElement(Request("instance-uuids/instance-uuid", uuid));
        // Only the empty string leaves out the counters element, so all counters are returned. A
        // null counter is not "" and still adds one.
        if (counter != "") request.AddChildElement(Request("counters/counter", counter));
        return request;
    }

    public static NaElement ListPerfObj(NetAppObjects obj) =>
        Request("perf-object-instance-list-info-iter/objectname", objectNames[(int) obj]);

    public static NaElement GetSystemNode(string uuid) =>
        Request("system-node-get-iter/query/node-details-info/node-uuid", uuid);

    public static NaElement CheckSpareDisks(string node) => Request("aggr-check-spare-low/node", node);

    public static NaElement GetSpareDisks(string node) =>
        Request("aggr-spare-get-iter/query/aggr-spare-disk-info/original-owner", node);

    public static NaElement GetAggregate(string uuid) => Request("aggr-get-iter/query/aggr-attributes/aggregate-uuid", uuid);

    public static NaElement GetVolume(string uuid) =>
        Request("volume-get-iter/query/volume-attributes/volume-id-attributes/instance-uuid", uuid);

    public static NaElement GetLuns(string uuid) => Request("lun-get-iter/query/lun-info/uuid", uuid);

    public static NaElement GetLunInfo(string path) => Request("lun-stats-get-iter/query/lun-stats-info/path", path);

    public static NaElement GetVolumeSnapshots(string volumeUUID) =>
        Request("snapshot-get-iter/query/snapshot-info/volume-provenance-uuid", volumeUUID);

    /// <summary>
    /// Depth-first and in document order: an element with no children yields itself. Names of the
    /// elements in between are lost, so leaves with the same name in different branches collide as
    /// dictionary keys.
    /// </summary>
    private static IEnumerable<NaElement> Leaves(NaElement element) =>
        element.GetChildren() is {Count: > 0} children ? children.SelectMany(Leaves) : new[] {element};

    public static Dictionary<string, string> convertToDictionary(NaElement element, CounterClass counterClass,
        string uuid)
    {
        // Counters of every instance are merged into one map. A counter name that appears in two
        // instances makes ToDictionary throw ArgumentException.
        if (counterClass == CounterClass.Instance)
            return element.GetChildByName("instances").GetChildren()
                .SelectMany(x => x.GetChildByName("counters").GetChildren())
                .ToDictionary(x => x.GetChildContent("name"), x => x.GetChildContent("value"));
        // Every leaf of the whole response becomes a name/content pair, for example
        // major-version=1 and minor-version=180.
        if (counterClass == CounterClass.Version || counterClass == CounterClass.API)
            return Leaves(element).ToDictionary(x => x.Name, x => x.Content);
        // A response with no attributes-list element, as an empty iter result can be, makes
        // GetChildByName throw.
        var records = element.GetChildByName("attributes-list").GetChildren();
        // The first record with any leaf whose content equals uuid is used; a null uuid takes the
        // first record. If no record matches, First throws InvalidOperationException.
        if (counterClass == CounterClass.Details || counterClass == CounterClass.Aggregate)
            return Leaves(records.First(x => uuid == null || Leaves(x).Any(leaf => leaf.Content == uuid)))
                .ToDictionary(x => x.Name, x => x.Content);
        // Chooses the key leaf and the value leaf of each record. Any class not listed, SpareDisks
        // among them, uses disk and total-size. For example, a volume record with name vol2 and
        // instance-uuid vol-2 gives vol2=vol-2.
        var leaves = (counterClass switch
        {
            CounterClass.Nic => "name uuid", CounterClass.Volume => "name instance-uuid", CounterClass.Lun => "path uuid",
            CounterClass.Snapshot => "name snapshot-instance-uuid", _ => "disk total-size"
        }).Split(' ');
        // In each record, the first leaf with the given name is used. A record that lacks it
        // throws, and a repeated key throws ArgumentException.
        return records.ToDictionary(x => Leaves(x).First(leaf => leaf.Name == leaves[0]).Content,
            x => Leaves(x).First(leaf => leaf.Name == leaves[1]).Content);
    }
}
