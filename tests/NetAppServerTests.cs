/*
 * Runs the stub filer as a separate dotnet process on a free loopback port, serving
 * stubs/filer.xml for user admin with password pw. The class fixture shares one filer across all
 * tests. Each read test calls a NetAppServer method by name through reflection and compares the
 * resulting dictionary, written as space-joined key=value pairs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using NetAppOntapAPI;
using Xunit;

public class Filer : IDisposable
{
    public readonly int Port;
    private readonly Process process;

    public Filer()
    {
        // Binding port 0 makes the OS choose a free port. It is released at once so the filer
        // process can listen on it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Port = ((IPEndPoint) free.LocalEndpoint).Port;
        free.Stop();
        // The working directory is four levels above the test binaries, where the relative stubs
        // paths must resolve. The loop then blocks until the filer prints its listening line, so
        // no test connects too early.
        process = Process.Start(new ProcessStartInfo("dotnet", $"run stubs/Filer.cs -- stubs/filer.xml {Port} admin pw")
            {WorkingDirectory = Path.GetFullPath("../../../..", AppContext.BaseDirectory), RedirectStandardOutput = true});
        while (!process.StandardOutput.ReadLine().StartsWith("Filer")) ;
    }

    public NetAppServer Connect(string password)
    {
        var log = new Paessler.Logging.Logger();
        return new NetAppServer("127.0.0.1", Port, "admin", password, false, 10000, ref log);
    }

    /// <summary>
    /// Killing the whole tree also ends the filer that dotnet run started as a child.
    /// </summary>
    public void Dispose() => process.Kill(true);
}

public class NetAppServerTests(Filer filer) : IClassFixture<Filer>
{
    private readonly NetAppServer server = filer.Connect("pw");

    /// <summary>
    /// The exception comes from Connect itself, so the NetAppServer constructor already sends a
    /// request. The stub answers a wrong password with status 401.
    /// </summary>
    [Fact]
    public void WrongPasswordFails() => Assert.Throws<WebException>(() => filer.Connect("wrong"));

    /// <summary>
    /// The optional arguments become the method's parameters. For example, getVolumeCounter with
    /// "vol-2" must return exactly name=vol2 and instance-uuid=vol-2, in that order.
    /// </summary>
    [Theory]
    [InlineData("version=NetApp Release 9.8P4", "getVersion")]
    [InlineData("major-version=1 minor-version=180", "getAPIVersion")]
    [InlineData("disk_busy=11", "getDiskCounter", "disk-1")]
    [InlineData("lif_mgmt=lif-1 lif_data=lif-2", "getInstances", API.NetAppObjects.Lif)]
    [InlineData("node=node-02 node-uuid=node-2 cpu_busy=32 spareDisks=true 1.0.20=900", "getSystemCounter", "node-2")]
    [InlineData("aggregate-name=aggr2 aggregate-uuid=aggr-2 user_reads=42", "getAggrCounter", "aggr-2")]
    [InlineData("vol1=vol-1 vol2=vol-2", "getVolumes")]
    [InlineData("name=vol2 instance-uuid=vol-2", "getVolumeCounter", "vol-2")]
    [InlineData("/vol/vol1/lun1=lun-1 /vol/vol2/lun2=lun-2", "getLuns")]
    [InlineData("path=/vol/vol1/lun1 uuid=lun-1 read-ops=70", "getLunCounter", "lun-1")]
    [InlineData("path=/vol/vol2/lun2 uuid=lun-2", "getLunCounter", "lun-2")]
    [InlineData("daily.0=snap-2", "getVolumeSnapshots", "vol-2")]
    public void Reads(string expected, string call, params object[] arguments) => Assert.Equal(expected, string.Join(" ",
        ((Dictionary<string, string>) typeof(NetAppServer).GetMethod(call).Invoke(server, arguments))
        .Select(x => $"{x.Key}={x.Value}")));
}
