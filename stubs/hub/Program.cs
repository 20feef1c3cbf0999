// Stand-in for the hub server that jalvabex talks to, which can't be had here. It answers exactly
// the requests Network/Network.cs sends: the dispatcher document, login, the private and public
// index, upload and download. Packages are kept under the data folder as
// private/<user>/<name>_<version>.jalvabex and public/<user>/<name>_<version>.jalvabex.
//
// hub --port PORT --data FOLDER --users FILE [--public-registry PREFIX] [--private-registry PREFIX]
// The users file holds one "name:password" a line. It listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;

namespace Mivavia.Hub
{
    public static class Program
    {
        private static readonly Dictionary<string, string> Settings = new Dictionary<string, string>
        {
            ["--public-registry"] = "localhost/public/",
            ["--private-registry"] = "localhost/private/"
        };
        private static readonly Dictionary<string, string> Users = new Dictionary<string, string>();
        private static readonly Dictionary<string, HashSet<string>> Sessions = new Dictionary<string, HashSet<string>>();
        private static string data;

        public static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                Settings[args[i]] = args[i + 1];
            }
            data = Path.GetFullPath(Settings["--data"]);
            foreach (string line in File.ReadAllLines(Settings["--users"]).Where(line => line.Contains(':')))
            {
                Users[line.Split(':')[0]] = line.Substring(line.IndexOf(':') + 1);
            }
            string self = "http://127.0.0.1:" + Settings["--port"] + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(self);
            listener.Start();
            Console.WriteLine("hub stand-in listening on " + self);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status;
                byte[] body;
                try
                {
                    (status, body) = Answer(context.Request, self);
                }
                catch (Exception e)
                {
                    (status, body) = (500, Encoding.UTF8.GetBytes(e.Message));
                }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + status);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        }

        private static (int, byte[]) Answer(HttpListenerRequest request, string self)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            string user = Authenticated(request.Headers["authentication"]);
            switch (path.FirstOrDefault() ?? "")
            {
                case "":
                    if (request.QueryString["apiversion"] != "2" && request.QueryString["apiversion"] != "3")
                    {
                        return Text(400, "apiversion 2 or 3 is served");
                    }
                    return Yaml(new Dictionary<string, object>
                    {
                        ["authentication"] = self + "authentication/",
                        ["index"] = self + "index/",
                        ["upload"] = self + "upload/",
                        ["download"] = self + "download/",
                        ["public_registry"] = Settings["--public-registry"],
                        ["private_registry"] = Settings["--private-registry"]
                    });
                case "authentication" when request.HttpMethod == "POST" && path.Length == 2 && path[1] == "login":
                    JObject login = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                    string name = (string)login["username"];
                    if (name == null || !Users.TryGetValue(name, out string password) || password != (string)login["password"])
                    {
                        return Text(401, "The username or password is incorrect.");
                    }
                    string uuid = Guid.NewGuid().ToString();
                    if (!Sessions.ContainsKey(name))
                    {
                        Sessions[name] = new HashSet<string>();
                    }
                    Sessions[name].Add(uuid);
                    return Text(200, new JObject { ["username"] = name, ["uuid"] = uuid }.ToString());
                case "index" when path.Length == 3 && path[1] == "public" && path[2] == "index.yaml":
                    return Index(Path.Combine(data, "public"), null);
                case "index" when path.Length == 2:
                    return user == path[1] ? Index(Path.Combine(data, "private"), user) : Text(401, "Unauthorized");
                case "upload" when request.HttpMethod == "POST" && path.Length == 2:
                    if (user == null || (path[1] != "public" && path[1] != user))
                    {
                        return Text(401, "Unauthorized");
                    }
                    return Store(request, Path.Combine(data, path[1] == "public" ? "public" : "private", user));
                case "download" when path.Length == 4 && (path[1] == "public" || (path[1] == user && path[2] == user)):
                    string file = Path.Combine(data, path[1] == "public" ? "public" : "private", path[2], Path.GetFileName(path[3]));
                    return File.Exists(file) ? (200, File.ReadAllBytes(file)) : Text(404, "Not found");
                default:
                    return Text(404, "Not found");
            }
        }

        /// <summary>
        /// The user whose base64 {'Username': …, 'UUID': …} header names a session the hub issued,
        /// else null.
        /// </summary>
        private static string Authenticated(string header)
        {
            try
            {
                JObject id = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(header)));
                string name = (string)id["Username"];
                return Sessions.TryGetValue(name, out HashSet<string> uuids) && uuids.Contains((string)id["UUID"]) ? name : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the multipart file of an upload as &lt;name&gt;_&lt;version&gt;.jalvabex, named
        /// from the package.yaml inside it.
        /// </summary>
        private static (int, byte[]) Store(HttpListenerRequest request, string folder)
        {
            MemoryStream content = new MemoryStream();
            request.InputStream.CopyTo(content);
            byte[] body = content.ToArray();
            byte[] boundary = Encoding.ASCII.GetBytes("\r\n--" + request.ContentType.Split("boundary=")[1].Trim('"'));
            int start = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), 0) + 4;
            byte[] package = body[start..IndexOf(body, boundary, start)];
            YamlMappingNode yaml = PackageYaml(package);
            if (yaml == null)
            {
                return Text(400, "no jalvabex package");
            }
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, Scalar(yaml, "name").ToLower() + "_" + Scalar(yaml, "version") + ".jalvabex"), package);
            return Text(200, "stored");
        }

        /// <summary>
        /// A mivavia/jalvabex/index/v2 document with one entry for each user folder under root (only
        /// the given user's, if one is given).
        /// </summary>
        private static (int, byte[]) Index(string root, string user)
        {
            List<object> entries = new List<object>();
            IEnumerable<string> folders = Directory.Exists(root) ? Directory.GetDirectories(root).OrderBy(folder => folder) : Enumerable.Empty<string>();
            foreach (string folder in folders.Where(folder => user == null || Path.GetFileName(folder) == user))
            {
                List<object> packages = new List<object>();
                foreach (string file in Directory.GetFiles(folder, "*.jalvabex").OrderBy(file => file))
                {
                    YamlMappingNode yaml = PackageYaml(File.ReadAllBytes(file));
                    packages.Add(new Dictionary<string, object>
                    {
                        ["name"] = Scalar(yaml, "name"),
                        ["version"] = Scalar(yaml, "version"),
                        ["description"] = Scalar(yaml, "description"),
                        ["path"] = Path.GetFileName(file)
                    });
                }
                entries.Add(new Dictionary<string, object> { ["path"] = Path.GetFileName(folder), ["data"] = packages });
            }
            return Yaml(new Dictionary<string, object> { ["apiversion"] = "mivavia/jalvabex/index/v2", ["entries"] = entries });
        }

        private static YamlMappingNode PackageYaml(byte[] package)
        {
            try
            {
                TarReader reader = new TarReader(new GZipStream(new MemoryStream(package), CompressionMode.Decompress));
                for (TarEntry entry = reader.GetNextEntry(); entry != null; entry = reader.GetNextEntry())
                {
                    if (entry.Name.TrimStart('.', '/') == "package.yaml")
                    {
                        YamlStream yaml = new YamlStream();
                        yaml.Load(new StreamReader(entry.DataStream));
                        return (YamlMappingNode)yaml.Documents[0].RootNode;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        private static string Scalar(YamlMappingNode map, string key)
        {
            return map.Children.TryGetValue(new YamlScalarNode(key), out YamlNode value) ? ((YamlScalarNode)value).Value : "";
        }

        private static int IndexOf(byte[] data, byte[] part, int from)
        {
            for (int i = from; i <= data.Length - part.Length; i++)
            {
                if (data.AsSpan(i, part.Length).SequenceEqual(part))
                {
                    return i;
                }
            }
            return -1;
        }

        private static (int, byte[]) Text(int status, string text) => (status, Encoding.UTF8.GetBytes(text));

        private static (int, byte[]) Yaml(object document) => Text(200, new SerializerBuilder().WithQuotingNecessaryStrings().Build().Serialize(document));
    }
}
