// Prints what a NetAppServer call returns. Arguments: HOST PORT USER PASSWORD CALL [ARG]
#:project ../src/NetAppOntapAPI.csproj
using NetAppOntapAPI;

Paessler.Logging.Logger log = null;
var server = new NetAppServer(args[0], int.Parse(args[1]), args[2], args[3], false, 30000, ref log);
var method = typeof(NetAppServer).GetMethod(args[4]);
var type = method.GetParameters().FirstOrDefault()?.ParameterType;
var result = method.Invoke(server, type == null ? null : [type.IsEnum ? Enum.Parse(type, args[5]) : args[5]]);
foreach (var line in result as Dictionary<string, string> ?? new() {["Info"] = (string) result})
    Console.WriteLine($"{line.Key}: {line.Value}");
