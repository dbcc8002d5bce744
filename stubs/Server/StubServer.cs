// Stand-in for the registration portal, the management server, the update server and the SW management
// API, in one HttpListener on http://localhost:PORT/. It computes its answers from the files in data/:
// registrations.json, releases.json, assignments/VERSION.json, packages/NAME/ and files/. A "~/" in those
// files stands for the server's own base address.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Server
{
    public class StubServer
    {
        private readonly HttpListener _listener = new HttpListener();

        private readonly string _dataFolder;

        public string BaseUrl { get; }

        public StubServer(int port, string dataFolder)
        {
            BaseUrl = $"http://localhost:{port}/";
            _dataFolder = dataFolder;
            _listener.Prefixes.Add(BaseUrl);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var route = $"{request.HttpMethod} {string.Join("/", path)}";
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");

            byte[] body = null;
            var status = 404;
            try
            {
                if (route.StartsWith("POST portal/v1/RegistrationCodes/") && path.Length == 4)
                {
                    var registration = Registrations().FirstOrDefault(r => (string)r["code"] == path[3]);
                    if (registration != null)
                    {
                        body = Json(new JObject { ["uri"] = Fill((string)registration["uri"]), ["accessKeyRegistrationKey"] = registration["accessKey"], ["serverBlob"] = registration["blob"] });
                    }
                }
                else if (route == "POST mgmt/api/Registration/Validate")
                {
                    var validate = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                    var data = (string)validate["portalRegistrationData"];
                    var blob = data == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(data));
                    var registration = Registrations().FirstOrDefault(r => (string)r["accessKey"] == (string)validate["accessKeyRegistrationKey"] && (blob == null || (string)r["blob"] == blob));
                    status = 401;
                    if (registration != null)
                    {
                        body = Json(new JObject { ["versionPolicy"] = new JObject { ["baseVersion"] = registration["baseVersion"], ["releaseKey"] = registration["releaseKey"] } });
                    }
                }
                else if (route == "GET update/api/Packages/GetLatestByMajorMinor")
                {
                    var wanted = new Version(request.QueryString["packageVersion"]);
                    var latest = JArray.Parse(File.ReadAllText(Data("releases.json"))).Select(v => new Version((string)v))
                        .Where(v => v.Major == wanted.Major && v.Minor == wanted.Minor).OrderBy(v => v).LastOrDefault();
                    if (latest != null)
                    {
                        body = Json(latest.ToString());
                    }
                }
                else if (route.StartsWith("GET swm/SwAssignments/") && path.Length == 4 && File.Exists(Data("assignments", path[2] + ".json")))
                {
                    var assignment = JObject.Parse(Fill(File.ReadAllText(Data("assignments", path[2] + ".json"))));
                    if (Guid.TryParse(path[3], out var releaseKey) && releaseKey == (Guid)assignment["releaseKey"])
                    {
                        body = Json(assignment);
                    }
                }
                else if (route.StartsWith("GET swm/Migration/"))
                {
                    body = Json("Migration recorded");
                }
                else if (route.StartsWith("GET swm/packages/") && path.Length == 3 && Directory.Exists(Data("packages", Path.GetFileNameWithoutExtension(path[2]))))
                {
                    body = Zip(Data("packages", Path.GetFileNameWithoutExtension(path[2])));
                }
                else if (route.StartsWith("GET swm/files/") && path.Length == 3)
                {
                    var file = File.Exists(Data("files", path[2])) ? Data("files", path[2])
                        : path[2].EndsWith(".exe") ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe") : null;
                    body = file == null ? null : File.ReadAllBytes(file);
                }
                status = body == null ? status : 200;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                status = 400;
            }

            context.Response.StatusCode = status;
            if (body != null)
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }

        private JArray Registrations()
        {
            return JArray.Parse(File.ReadAllText(Data("registrations.json")));
        }

        private string Data(params string[] parts)
        {
            return Path.Combine(new[] { _dataFolder }.Concat(parts).ToArray());
        }

        private string Fill(string text)
        {
            return text.Replace("~/", BaseUrl);
        }

        private static byte[] Json(object value)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        }

        private static byte[] Zip(string folder)
        {
            using (var memory = new MemoryStream())
            {
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        using (var entry = archive.CreateEntry(file.Substring(folder.Length + 1).Replace('\\', '/')).Open())
                        using (var source = File.OpenRead(file))
                        {
                            source.CopyTo(entry);
                        }
                    }
                }
                return memory.ToArray();
            }
        }
    }
}
