// Stand-in for the station directory: an HTTP server on this machine (port: the first argument)
// that answers the directory requests the plug-in makes, computed from stations.xml beside it.
// The plug-in and the host reach it through the proxy setting (http_proxy), so the directory's
// address in the code stays as it is.
//   /sbin/newxml.phtml               the genre list
//   /sbin/newxml.phtml?genre=G       the stations of genre G
//   /sbin/newxml.phtml?search=T      the stations whose name, genre or current title hold T
//   /sbin/tunein-station.pls?id=N    a playlist naming the stream of station N
//   /stream/N                        that stream: the station's name, genre and bit rate in its
//                                    headers, its current title as the stream's metadata
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace StationDirectory
{
    public class Server
    {
        private HttpListener listener = new HttpListener();
        private XElement stations = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stations.xml"));

        static void Main(string[] args)
        {
            new Server(int.Parse(args[0])).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(int port)
        {
            listener.Prefixes.Add("http://*:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(delegate ()
            {
                while (listener.IsListening)
                    Answer(listener.GetContext());
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                string path = request.Url.AbsolutePath;
                string genre = request.QueryString["genre"];
                string search = request.QueryString["search"];
                string id = request.QueryString["id"] ?? path.Substring(path.LastIndexOf('/') + 1);
                XElement station = stations.Elements().FirstOrDefault(s => (string)s.Attribute("id") == id);
                string body;
                if (path == "/sbin/newxml.phtml" && genre == null && search == null)
                    body = new XElement("genrelist", new XElement("tunein", new XAttribute("base", "/sbin/tunein-station.pls")),
                        stations.Elements().Select(s => (string)s.Attribute("genre")).Distinct().Select(g => new XElement("genre", new XAttribute("name", g)))).ToString();
                else if (path == "/sbin/newxml.phtml")
                    body = new XElement("stationlist", new XElement("tunein", new XAttribute("base", "/sbin/tunein-station.pls")),
                        stations.Elements().Where(s => genre != null ? string.Equals((string)s.Attribute("genre"), genre, StringComparison.OrdinalIgnoreCase)
                            : new[] { "name", "genre", "ct" }.Any(a => ((string)s.Attribute(a)).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))).ToString();
                else if (station != null && path == "/sbin/tunein-station.pls")
                    body = "[playlist]\nNumberOfEntries=1\nFile1=http://" + request.Url.Host + "/stream/" + id + "\nTitle1=" + station.Attribute("name").Value + "\n";
                else if (station != null && path == "/stream/" + id)
                {
                    context.Response.Headers["icy-name"] = station.Attribute("name").Value;
                    context.Response.Headers["icy-genre"] = station.Attribute("genre").Value;
                    context.Response.Headers["icy-br"] = station.Attribute("br").Value;
                    body = "StreamTitle='" + station.Attribute("ct").Value + "';";
                }
                else
                {
                    context.Response.StatusCode = 404;
                    body = "unknown " + request.Url.PathAndQuery;
                }
                byte[] data = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); }
        }
    }
}
