// Replaces the HTTP utility library's cloud registration client. GetFitcDetails asks the
// registration service at the URL for this device's room-management servers:
//   GET <url>?deviceType=<DeviceTypeVersion>&firmware=<FirmwareVersion>&mac=<MAC hex>
// The service answers in plain text, one line each:
//   server <host> <port> <NO_SECURE|TLS12_CLOUD>     a server, in the order to try them
//   status <text>                                      why no server is given
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Crestron.Net.Utils.Http.Client.FITC
{
    public enum CLOUD_FITC_SCEURE : byte
    {
        NO_SECURE,
        TLS12_CLOUD
    }

    public class GroupServer
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public CLOUD_FITC_SCEURE Secure { get; set; }
    }

    public class FITCUtil
    {
        public string DeviceTypeVersion { get; set; }
        public string FirmwareVersion { get; set; }
        public List<GroupServer> GroupServers { get; private set; }
        /// <summary>
        /// Why the request failed; empty when it did not.
        /// </summary>
        public string LastError { get; private set; }
        /// <summary>
        /// What the service said when it gave no server.
        /// </summary>
        public string LastStatus { get; private set; }

        public FITCUtil()
        {
            GroupServers = new List<GroupServer>();
            LastError = "";
            LastStatus = "";
        }

        /// <summary>
        /// This machine's MAC address (the first interface that has one), or zeros.
        /// </summary>
        public byte[] MacBytes
        {
            get
            {
                byte[] mac = NetworkInterface.GetAllNetworkInterfaces()
                    .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                    .FirstOrDefault(b => b.Length == 6 && b.Any(x => x != 0));
                return mac ?? new byte[6];
            }
        }

        /// <summary>
        /// False when no request could be made from the URL; otherwise the servers, LastError or
        /// LastStatus say how the request went.
        /// </summary>
        public bool GetFitcDetails(string strUrl, bool bLog)
        {
            Uri uri;
            if (!Uri.TryCreate(strUrl, UriKind.Absolute, out uri))
            {
                LastError = "Invalid URL " + strUrl;
                return false;
            }
            var builder = new UriBuilder(uri);
            builder.Query = string.Format("deviceType={0}&firmware={1}&mac={2}", Uri.EscapeDataString(DeviceTypeVersion ?? ""),
                Uri.EscapeDataString(FirmwareVersion ?? ""), BitConverter.ToString(MacBytes).Replace("-", ""));
            try
            {
                var request = WebRequest.Create(builder.Uri);
                request.Timeout = 10000;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string strLine;
                    while ((strLine = reader.ReadLine()) != null)
                    {
                        string[] parts = strLine.Split(new[] { ' ' }, 2);
                        if (parts[0] == "server")
                        {
                            string[] server = parts[1].Split(' ');
                            GroupServers.Add(new GroupServer
                            {
                                Host = server[0],
                                Port = int.Parse(server[1]),
                                Secure = (CLOUD_FITC_SCEURE)Enum.Parse(typeof(CLOUD_FITC_SCEURE), server[2])
                            });
                        }
                        else if (parts[0] == "status" && parts.Length > 1)
                        {
                            LastStatus = parts[1];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
                if (bLog)
                {
                    DbgTrace.TraceError("FITCUtil - request to {0} failed, err={1}", builder.Uri, e.Message);
                }
            }
            return true;
        }
    }
}
