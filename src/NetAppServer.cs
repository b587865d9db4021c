/*
 * Wraps a session with a storage filer built on NaServer and exposes each query as a flat string
 * dictionary. The constructor tries the TLS versions in `tls` in order until a version probe
 * succeeds, then keeps that NaServer in `filer`. Each getter asks API for a request element, sends
 * it through Invoke, which logs the request and response when a logger was supplied, and flattens
 * the reply with API.convertToDictionary. Some getters chain requests, feeding a value from one
 * reply into the next, and merge the results with Dictionary.Add, so a key present in both throws
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NetApp.Manage;
using Paessler.Logging;

namespace NetAppOntapAPI
{
    public class NetAppServer
    {
        private readonly bool connected;
        private NaServer filer;
        private readonly Logger log;
        private readonly bool logging;
        /// <summary>
        /// Index into `tls` for the current attempt; it counts failed TLS handshakes during
        /// construction.
        /// </summary>
        private readonly int runner;
        /// <summary>
        /// Order of attempts, from newest protocol to oldest; indexes 0 to 3 match the `runner
        /// &lt;= 3` bound in the constructor.
        /// </summary>
        private readonly List<string> tls = new List<string>() {"Tls12", "Tls11", "Tls", "Ssl3"};

        public NetAppServer(string host, int port, string user, string password, bool protocol, int timeout,
            ref Logger log)
        {
            this.log = log;
            logging = log != null;
            // Each pass is one attempt with tls[runner]. Only NotSupportedException or an
            // HttpRequestException with SecureConnectionError advances to the next version; any
            // other exception leaves the constructor unchanged.
            while (runner <= 3 && !connected)
                try
                {
                    if (logging) log.Debug($"Connection to filer with {tls[runner]}");
                    connect(host, port, user, password, protocol, timeout);
                    // A real request is sent here so that a handshake failure surfaces during
                    // construction rather than on the first getter call.
                    getVersion();
                    if (logging) log.Debug($"Connection successful with {tls[runner]}");
                    connected = true;
                }
                catch (Exception e) when (e is NotSupportedException || e.InnerException is HttpRequestException
                    {HttpRequestError: HttpRequestError.SecureConnectionError})
                {
                    if (logging) log.Debug($"Failed to setup connection: {e.Message}");
                    runner++;
                    if (logging) log.Debug($"Changing TLS version to {tls[runner]}");
                }
                finally
                {
                    // Runs after every attempt; once runner exceeds 3, all four entries have been
                    // tried and the constructor gives up with this exception.
                    if (runner > 3) throw new Exception("Failed opening connection to Filer, check TLS settings");
                }
        }

        private void connect(string host, int port, string user, string password, bool protocol, int timeout)
        {
            // ServicePointManager.SecurityProtocol is static, so this choice applies to every
            // connection in the process, not only to this filer.
            switch (tls[runner])
            {
                case "Tls12":
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    break;
                case "Tls11":
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11;
                    break;
                case "Tls":
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                    break;
                case "Ssl3":
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3;
                    break;
                default:
                    filer.TransportType = NaServer.TRANSPORT_TYPE.HTTP;
                    break;
            }

            // A fresh NaServer replaces `filer` on each attempt, so no settings carry over from a
            // failed one.
            filer = new NaServer(host, 1, 3)
            {
                ServerType = NaServer.SERVER_TYPE.FILER,
                TransportType = protocol ? NaServer.TRANSPORT_TYPE.HTTPS : NaServer.TRANSPORT_TYPE.HTTP,
                Port = port,
                Style = NaServer.AUTH_STYLE.LOGIN_PASSWORD,
                TimeOut = timeout
            };
            // Credentials are attached after construction, matching the LOGIN_PASSWORD style set
            // above.
            filer.SetAdminUser(user, password);
        }

        public string Info()
        {
            return $"Port: {filer.Port} TransportType: {filer.TransportType}";
        }

        /// <summary>
        /// Single path for every request, so logging covers all traffic. The pretty-printing is
        /// done only when logging is on.
        /// </summary>
        private NaElement Invoke(NaElement call)
        {
            if (logging) log.Debug($"Sent request:\n {call.ToPrettyString("")}");
            var response = filer.InvokeElem(call);
            if (logging) log.Debug($"Received response:\n {response.ToPrettyString("")}");
            return response;
        }

        public Dictionary<string, string> getVersion()
        {
            return API.convertToDictionary(Invoke(API.GetSystemVersion()), API.CounterClass.Version, null);
        }

        public Dictionary<string, string> getAPIVersion()
        {
            return API.convertToDictionary(Invoke(API.GetOntapiVersion()), API.CounterClass.API, null);
        }

        public Dictionary<string, string> getDiskCounter(string uuid)
        {
            return API.convertToDictionary(Invoke(API.GetPerfObj(API.NetAppObjects.Disk, uuid, "")),
                API.CounterClass.Instance, null);
        }

        public Dictionary<string, string> getIOCounter(string uuid)
        {
            return API.convertToDictionary(Invoke(API.GetPerfObj(API.NetAppObjects.IO, uuid, "")),
                API.CounterClass.Instance, null);
        }

        /// <summary>
        /// Builds the node's details with `uuid`, then uses their "node" value to query spare
        /// disks. The result is env plus counters plus the spare-disk entries; a missing "node" key
        /// throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, string> getSystemCounter(string uuid)
        {
            var systemInstance = Invoke(API.GetSystemNode(uuid));
            var counterElement = Invoke(API.GetPerfObj(API.NetAppObjects.System, uuid, ""));

            var env = API.convertToDictionary(systemInstance, API.CounterClass.Details, uuid);
            var counter = API.convertToDictionary(counterElement, API.CounterClass.Instance, null);
            var spareDisks = Invoke(API.CheckSpareDisks(env["node"]));
            // Stored as the raw "is-spare-low" child text, not parsed.
            counter.Add("spareDisks", spareDisks.GetChildContent("is-spare-low"));
            var disks = Invoke(API.GetSpareDisks(env["node"]));
            var dic = API.convertToDictionary(disks, API.CounterClass.SpareDisks, null);
            dic.ToList().ForEach(x => counter.Add(x.Key, x.Value));
            // Counters are merged into env, so env is the dictionary returned.
            counter.ToList().ForEach(x => env.Add(x.Key, x.Value));
            return env;
        }

        /// <summary>
        /// Combines performance counters with aggregate attributes into one dictionary; the
        /// attributes dictionary is the one returned.
        /// </summary>
        public Dictionary<string, string> getAggrCounter(string uuid)
        {
            var counter_element = Invoke(API.GetPerfObj(API.NetAppObjects.Aggregate, uuid, ""));
            var aggr_element = Invoke(API.GetAggregate(uuid));

            var counter_aggr = API.convertToDictionary(counter_element, API.CounterClass.Instance, null);
            var attr_dic = API.convertToDictionary(aggr_element, API.CounterClass.Aggregate, uuid);
            counter_aggr.ToList().ForEach(x => attr_dic.Add(x.Key, x.Value));
            return attr_dic;
        }

        public Dictionary<string, string> getNicCounter(string uuid)
        {
            return API.convertToDictionary(Invoke(API.GetPerfObj(API.NetAppObjects.Nic, uuid, "")),
                API.CounterClass.Instance, null);
        }

        public Dictionary<string, string> getInstances(API.NetAppObjects obj)
        {
            return API.convertToDictionary(Invoke(API.ListPerfObj(obj)), API.CounterClass.Nic, null);
        }

        public Dictionary<string, string> getVolumeCounter(string uuid)
        {
            return API.convertToDictionary(Invoke(API.GetVolume(uuid)), API.CounterClass.Details, null);
        }

        public Dictionary<string, string> getVolumes()
        {
            // "*" requests all volumes instead of one by uuid.
            return API.convertToDictionary(Invoke(API.GetVolume("*")), API.CounterClass.Volume, null);
        }

        /// <summary>
        /// Two-step lookup: the LUN found by uuid supplies its "path", which then keys the info
        /// request. Info is merged only when its num-records is not "0".
        /// </summary>
        public Dictionary<string, string> getLunCounter(string uuid)
        {
            var lun_element = Invoke(API.GetLuns(uuid));
            var counter_lun = API.convertToDictionary(lun_element, API.CounterClass.Details, null);
            var counter_info = Invoke(API.GetLunInfo(counter_lun["path"]));
            if (!counter_info.GetChildContent("num-records").Equals("0"))
            {
                var counter_dic = API.convertToDictionary(counter_info, API.CounterClass.Details, null);
                // These keys are dropped before merging because Add throws on a duplicate key;
                // "path" is certainly already in counter_lun.
                counter_dic.Remove("path");
                counter_dic.Remove("vserver");
                counter_dic.Remove("block-size");
                counter_dic.ToList().ForEach(x => counter_lun.Add(x.Key, x.Value));
            }

            return counter_lun;
        }

        public Dictionary<string, string> getLuns()
        {
            var lun_element = Invoke(API.GetLuns("*"));
            // With zero records the reply is not converted, and an empty dictionary is returned
            // instead.
            if (lun_element.GetChildContent("num-records").Equals("0")) return new Dictionary<string, string>();
            return API.convertToDictionary(lun_element, API.CounterClass.Lun, null);
        }

        public Dictionary<string, string> getLifCounter(string uuid)
        {
            return API.convertToDictionary(Invoke(API.GetPerfObj(API.NetAppObjects.Lif, uuid, "")),
                API.CounterClass.Instance, null);
        }

        /// <summary>
        /// Lists the snapshots of one volume, identified by its uuid.
        /// </summary>
        public Dictionary<string, string> getVolumeSnapshots(string volumeUUID)
        {
            return API.convertToDictionary(Invoke(API.GetVolumeSnapshots(volumeUUID)),
                API.CounterClass.Snapshot, null);
        }
    }
}
