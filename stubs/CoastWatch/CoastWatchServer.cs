// Stand-in for the NERRS CoastWatch REST service (https://www.coastdata.example/CoastWatch/api/NERRS/) that
// PCLMellavan.CoastWatchUtility calls; the real service can't be had here. A small HttpListener server on
// 127.0.0.1 that answers the client's three endpoints from the data file stations.json:
//   GET /CoastWatch/api/NERRS/GetStationCodes                                -> every station
//   GET /CoastWatch/api/NERRS/SingleParam/{station}/{count}/{param}          -> the newest {count} values of {param} at {station}
//   GET /CoastWatch/api/NERRS/SingleParamRange/{station}/{min}/{max}/{param} -> the values of {param} at {station} whose local
//                                                                              date is within min..max ("yyyy-MM-dd HHmmss"), oldest first
// An unknown station or parameter gives an empty list; a bad count or date gives 400; any other path 404.
// Run: dotnet run --project stubs/CoastWatch -- [port, default 8085] [data file, default stations.json beside the program]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CoastWatchStub
{
    public class Reading
    {
        public string Station_Code { get; set; }
        public string Param { get; set; }
        public DateTime dtLocalDate { get; set; }
        public DateTime dtUTCDate { get; set; }
        public string sValue { get; set; }
    }

    public class CoastWatchServer : IDisposable
    {
        private const string sAPIPath = "/CoastWatch/api/NERRS/";
        private const string sDateFormat = "yyyy-MM-dd HHmmss";

        private readonly HttpListener httpListener = new HttpListener();
        private readonly List<JsonElement> listStations;
        private readonly List<Reading> listReadings;

        /// <summary>
        /// The base URL to give CoastWatchUtility.sCoastWatchURLBase once started, e.g. http://127.0.0.1:8085
        /// </summary>
        public string sURLBase { get; private set; }

        public CoastWatchServer(string sDataFilePath = null)
        {
            if (sDataFilePath == null)
            {
                sDataFilePath = Path.Combine(Path.GetDirectoryName(typeof(CoastWatchServer).Assembly.Location), "stations.json");
            }
            using (JsonDocument jsonDocument = JsonDocument.Parse(File.ReadAllText(sDataFilePath)))
            {
                listStations = jsonDocument.RootElement.GetProperty("Stations").EnumerateArray().Select(x => x.Clone()).ToList();
                listReadings = JsonSerializer.Deserialize<List<Reading>>(jsonDocument.RootElement.GetProperty("Readings").GetRawText());
            }
        }

        /// <summary>
        /// Starts answering on 127.0.0.1 at iPort, or at a free port when iPort is 0; returns the base URL
        /// </summary>
        public string Start(int iPort = 0)
        {
            if (iPort == 0)
            {
                TcpListener tcpListener = new TcpListener(IPAddress.Loopback, 0);
                tcpListener.Start();
                iPort = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
                tcpListener.Stop();
            }
            sURLBase = "http://127.0.0.1:" + iPort;
            httpListener.Prefixes.Add(sURLBase + "/");
            httpListener.Start();
            Task.Run(ServeAsync);
            return (sURLBase);
        }

        public void Dispose()
        {
            if (httpListener.IsListening)
            {
                httpListener.Stop();
            }
            httpListener.Close();
        }

        private async Task ServeAsync()
        {
            while (httpListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await httpListener.GetContextAsync();
                }
                catch (Exception)
                {
                    break;      // stopped
                }
                int iStatus = 200;
                string sBody;
                try
                {
                    sBody = Answer(context.Request.Url.AbsolutePath);
                    if (sBody == null)
                    {
                        iStatus = 404;
                        sBody = "{\"Message\":\"No HTTP resource was found that matches the request URI.\"}";
                    }
                }
                catch (FormatException ex)
                {
                    iStatus = 400;
                    sBody = JsonSerializer.Serialize(new { Message = ex.Message });
                }
                byte[] abBody = Encoding.UTF8.GetBytes(sBody);
                context.Response.StatusCode = iStatus;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = abBody.Length;
                context.Response.OutputStream.Write(abBody, 0, abBody.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The JSON answer for a request path, or null when the path is none of the three endpoints
        /// </summary>
        public string Answer(string sPath)
        {
            if (!sPath.StartsWith(sAPIPath, StringComparison.OrdinalIgnoreCase))
            {
                return (null);
            }
            string[] asParts = sPath.Substring(sAPIPath.Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
            string sEndpoint = asParts[0].ToLowerInvariant();
            if (sEndpoint == "getstationcodes" && asParts.Length == 1)
            {
                return (JsonSerializer.Serialize(listStations));
            }
            if (sEndpoint == "singleparam" && asParts.Length == 4)
            {
                int iCount = int.Parse(asParts[2], CultureInfo.InvariantCulture);
                return (Serialize(Select(asParts[1], asParts[3]).OrderByDescending(x => x.dtUTCDate).Take(iCount)));
            }
            if (sEndpoint == "singleparamrange" && asParts.Length == 5)
            {
                DateTime dtMin = DateTime.ParseExact(asParts[2], sDateFormat, CultureInfo.InvariantCulture);
                DateTime dtMax = DateTime.ParseExact(asParts[3], sDateFormat, CultureInfo.InvariantCulture);
                return (Serialize(Select(asParts[1], asParts[4]).Where(x => x.dtLocalDate >= dtMin && x.dtLocalDate <= dtMax).OrderBy(x => x.dtUTCDate)));
            }
            return (null);
        }

        private IEnumerable<Reading> Select(string sStationCode, string sParamName)
        {
            return (listReadings.Where(x => String.Equals(x.Station_Code, sStationCode, StringComparison.OrdinalIgnoreCase) &&
                String.Equals(x.Param, sParamName, StringComparison.OrdinalIgnoreCase)));
        }

        private static string Serialize(IEnumerable<Reading> readings)
        {
            return (JsonSerializer.Serialize(readings.Select(x => new { x.dtLocalDate, x.dtUTCDate, x.sValue })));
        }

        public static void Main(string[] args)
        {
            int iPort = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8085;
            using (CoastWatchServer server = new CoastWatchServer(args.Length > 1 ? args[1] : null))
            {
                Console.WriteLine("CoastWatch stand-in listening on " + server.Start(iPort) + " (Ctrl+C to stop)");
                ManualResetEvent mreStop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; mreStop.Set(); };
                mreStop.WaitOne();
            }
        }
    }
}
