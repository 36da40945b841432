// Stand-in for the club portal's web service at Config.Url, which can't be had here: it answers
// the app's calls (?app&token=..&action=..) from its own data files in Portal/, keeps logins,
// posted forms, chat messages and photos while it runs, and serves pictures and files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace TelroRel.Server
{
    public class Portal : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string data = Path.Combine(AppContext.BaseDirectory, "Portal");
        private readonly Dictionary<string, JsonObject> tokens = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, JsonObject> stored = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, int> seen = new Dictionary<string, int>();
        private readonly HashSet<string> read = new HashSet<string>();
        private readonly Dictionary<string, byte[]> fotos = new Dictionary<string, byte[]>();
        private readonly List<JsonObject> chat = new List<JsonObject>();
        private readonly JsonArray users;
        private readonly JsonObject forms;
        public readonly string Url;
        public Action<string> Log = Console.WriteLine;

        public Portal(int port)
        {
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            users = Read("benutzer.json").AsArray();
            forms = Read("formulare.json").AsObject();
            foreach (JsonObject message in Read("chat.json").AsArray())
            {
                var date = DateTime.Today.AddDays((int)message["tage"]).Add(TimeSpan.Parse((string)message["zeit"]));
                Post(message["von"].ToString(), message["text"].ToString(), date, message["controls"]?.DeepClone());
            }
        }

        private JsonNode Read(string file)
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(data, file)));
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            byte[] answer;
            try
            {
                lock (this)
                    answer = Answer(request, response);
            }
            catch (Exception ex)
            {
                Log("Fehler: " + ex);
                response.StatusCode = 500;
                answer = Encoding.UTF8.GetBytes(ex.Message);
            }
            response.ContentLength64 = answer.Length;
            response.OutputStream.Write(answer);
            response.Close();
        }

        private byte[] Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath;
            var query = request.QueryString;
            if (path.StartsWith("/bilder/") || path.StartsWith("/icons/"))
                return Picture(path.Substring(path.IndexOf('/', 1) + 1), response);
            if (path.StartsWith("/fotosklein/"))
            {
                var name = path.Substring("/fotosklein/".Length);
                return fotos.ContainsKey(name) ? fotos[name] : Picture(name, response);
            }
            if (path == "/dateien/Satzung.pdf")
                return File.ReadAllBytes(Path.Combine(data, "dateien", "Satzung.pdf"));
            if (query["bild"] != null)
                return Picture(query["bild"], response);
            string action = query["action"] ?? "";
            if (action.StartsWith("exeption:"))
            {
                Log("Fehlerbericht der App: " + action.Substring("exeption:".Length));
                return new byte[0];
            }
            JsonObject user = null;
            string token = query["token"] ?? "";
            tokens.TryGetValue(token, out user);
            JsonObject posted = null;
            if (request.HttpMethod == "POST")
                posted = JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()).AsObject();
            if (action == "galeriebild")
                return Picture(query["file"], response);
            if (query["file"] != null)
                return Document(action, query["file"], response);
            string text = Text(action, query, user, token, posted, response);
            response.ContentType = "text/plain; charset=utf-8";
            return Encoding.UTF8.GetBytes(text.Replace("{url}", Url));
        }

        private byte[] Picture(string name, HttpListenerResponse response)
        {
            var file = Path.Combine(data, "bilder", Path.GetFileName(name));
            if (!File.Exists(file))
                return NotFound(response);
            response.ContentType = "image/png";
            return File.ReadAllBytes(file);
        }

        /// <summary>
        /// A document of the list "dokumente": its id and file name must match a row.
        /// </summary>
        private byte[] Document(string id, string name, HttpListenerResponse response)
        {
            var rows = Read("listen/dokumente.json")["zeilen"].AsArray();
            var file = Path.Combine(data, "dateien", Path.GetFileName(name));
            if (!rows.Any(r => (string)r["id"] == id && ((string)r["action"]).Contains("&file=" + name + "&")) || !File.Exists(file))
                return NotFound(response);
            return File.ReadAllBytes(file);
        }

        private byte[] NotFound(HttpListenerResponse response)
        {
            response.StatusCode = 404;
            return new byte[0];
        }

        private string Text(string action, System.Collections.Specialized.NameValueCollection query, JsonObject user, string token, JsonObject posted, HttpListenerResponse response)
        {
            if (action == "layout")
                return File.ReadAllText(Path.Combine(data, user == null ? "layout-gast.json" : "layout-mitglied.json"));
            if (action == "login")
                return Login(posted);
            if (File.Exists(Path.Combine(data, action + ".html")))
                return File.ReadAllText(Path.Combine(data, action + ".html"));
            if (user == null)
                return "ERROR:Bitte melden Sie sich an.|ACTION:#logout";
            if (action == "chat" || action == "chatsenden")
                return Chat(user, token, query["lastid"], posted);
            if (action == "saveprofil")
            {
                user.Merge(posted);
                return new JsonObject { ["token"] = token, ["ok"] = "Profil gespeichert" }.ToJsonString();
            }
            if (action == "mitteilung")
            {
                var row = Rows("nachrichten").First(r => (string)r["id"] == query["id"]);
                read.Add(user["benutzer"] + "/nachrichten/" + row["id"]);
                return "<h3>" + row["caption"] + "</h3>" + row["html"];
            }
            if (action == "mitgliedsuche")
            {
                var row = Rows("mitglieder").FirstOrDefault(r => (string)r["extra2"] == (string)posted["nummer"]);
                if (row == null)
                    return "ERROR:Kein Mitglied mit der Nummer " + posted["nummer"];
                return new JsonObject { ["auswahl"] = row.ToJsonString() }.ToJsonString();
            }
            if (forms.ContainsKey(action))
                return Form(action, user, posted);
            if (File.Exists(Path.Combine(data, "listen", action + ".json")))
                return List(action, query, user, posted);
            response.StatusCode = 404;
            return "";
        }

        private string Login(JsonObject posted)
        {
            string name = (string)posted["benutzer"], password = (string)posted["passwort"];
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
                return "ERROR:Bitte Benutzer und Passwort eingeben.";
            var user = users.FirstOrDefault(u => (string)u["benutzer"] == name.Trim().ToLower() && (string)u["passwort"] == password);
            if (user == null)
                return "ERROR:Benutzer oder Passwort falsch.";
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = user.AsObject();
            return new JsonObject { ["token"] = token }.ToJsonString();
        }

        /// <summary>
        /// A form's fields: its defaults, the member's own data, then what the member posted.
        /// </summary>
        private JsonObject Fields(JsonObject user, string form)
        {
            var fields = forms[form]?["felder"]?.DeepClone().AsObject() ?? new JsonObject();
            fields.Merge(user.DeepClone().AsObject().Without("passwort"));
            if (stored.TryGetValue(user["benutzer"] + "/" + form, out var posted))
                fields.Merge(posted);
            return fields;
        }

        private string Form(string action, JsonObject user, JsonObject posted)
        {
            var form = forms[action].AsObject();
            var fields = Fields(user, action);
            if (posted == null)
                return fields.ToJsonString();
            if (form["fehler"] != null)
                return "ERROR:" + form["fehler"];
            var required = (string)form["pflicht"];
            if (required != null && string.IsNullOrWhiteSpace((string)posted[required]))
                return "ERROR:" + form["fehlt"];
            if (action == "foto")
            {
                var name = user["benutzer"] + ".png";
                fotos[name] = Convert.FromBase64String((string)posted["foto"]);
                posted["foto"] = name;
            }
            var key = user["benutzer"] + "/" + action;
            if (!stored.ContainsKey(key))
                stored[key] = new JsonObject();
            stored[key].Merge(posted);
            var answer = form["antwort"]?.DeepClone().AsObject() ?? new JsonObject();
            if (form["ok"] != null)
                answer["ok"] = posted.Aggregate((string)form["ok"], (t, p) => t.Replace("#" + p.Key + "#", p.Value?.ToString()));
            return answer.ToJsonString();
        }

        private List<JsonObject> Rows(string list)
        {
            return Read("listen/" + list + ".json")["zeilen"].AsArray().Select(r => r.DeepClone().AsObject()).ToList();
        }

        private string List(string action, System.Collections.Specialized.NameValueCollection query, JsonObject user, JsonObject posted)
        {
            var list = Read("listen/" + action + ".json");
            if (list["recht"] != null && !((string)user["status"]).Contains((string)list["recht"]))
                return "ERROR:Keine Berechtigung für diese Liste.|ACTION:#close";
            var rows = Rows(action).Where(r => !read.Contains(user["benutzer"] + "/" + action + "/" + r["id"])).ToList();
            foreach (var row in rows.Where(r => r["tage"] != null))
            {
                var dates = row["tage"].AsArray().Select(d => DateTime.Today.AddDays((int)d)).ToList();
                row["details"] = string.Join(", ", dates.Select(d => d.ToString("dd.MM.yyyy"))) + " · " + row["ort"];
                row["extra4"] = string.Join("|", dates.Select(d => d.ToString("yyyy-MM-dd")));
            }
            if (action == "interessen")
            {
                var fields = Fields(user, "formular");
                foreach (var row in rows.Where(r => fields.ContainsKey((string)r["id"])))
                    row["details"] = fields[(string)row["id"]]?.DeepClone();
            }
            foreach (var key in query.AllKeys.Where(k => k != null && k != "app" && k != "token" && k != "v" && k != "os" && k != "action" && k != "lastid"))
                rows = rows.Where(r => (string)r[key] == query[key]).ToList();
            if (query["lastid"] != null)
                rows = rows.Where(r => Convert.ToInt32((string)r["id"]) > Convert.ToInt32(query["lastid"])).ToList();
            var suche = (string)posted?["suche"];
            if (!string.IsNullOrEmpty(suche))
                rows = rows.Where(r => Contains(r, "caption", suche) || Contains(r, "details", suche)).ToList();
            else if (rows.Count == 0 && list["leer"] != null)
                return "INFO:" + list["leer"];
            return new JsonArray(rows.Select(r => (JsonNode)r.Without("abteilung", "tage", "ort")).ToArray()).ToJsonString();
        }

        private static bool Contains(JsonObject row, string key, string text)
        {
            return ((string)row[key] ?? "").Contains(text, StringComparison.OrdinalIgnoreCase);
        }

        private void Post(string from, string text, DateTime date, JsonNode controls)
        {
            var name = users.FirstOrDefault(u => (string)u["benutzer"] == from)?["name"];
            chat.Add(new JsonObject
            {
                ["id"] = (chat.Count + 1).ToString(),
                ["von"] = from,
                ["caption"] = date.ToString("dd.MM.yyyy HH:mm") + " " + name,
                ["details"] = text,
                ["controls"] = controls
            });
        }

        /// <summary>
        /// The messages after lastid (a post: after those the member has fetched), seen from the
        /// member: "l" others', "r" own, "i" notices, "u" not yet fetched by this token.
        /// </summary>
        private string Chat(JsonObject user, string token, string lastid, JsonObject posted)
        {
            seen.TryGetValue(token, out int last);
            int after = Convert.ToInt32(lastid ?? "0");
            if (posted != null)
            {
                if (string.IsNullOrWhiteSpace((string)posted["text"]))
                    return "ERROR:Bitte einen Text eingeben.";
                Post((string)user["benutzer"], (string)posted["text"], DateTime.Now, null);
                after = last;
            }
            var rows = new JsonArray();
            foreach (var message in chat.Where(m => Convert.ToInt32((string)m["id"]) > after))
            {
                var row = message.DeepClone().AsObject().Without("von");
                var from = (string)message["von"];
                int id = Convert.ToInt32((string)message["id"]);
                row["link"] = (from == "" ? "i" : from == (string)user["benutzer"] ? "r" : "l") + (from != "" && from != (string)user["benutzer"] && id > last ? "u" : "");
                rows.Add(row);
            }
            seen[token] = chat.Count;
            return rows.ToJsonString();
        }
    }

    static class JsonExtensions
    {
        public static JsonObject Without(this JsonObject node, params string[] keys)
        {
            foreach (var key in keys)
                node.Remove(key);
            return node;
        }

        public static void Merge(this JsonObject node, JsonObject other)
        {
            foreach (var pair in other)
                node[pair.Key] = pair.Value?.DeepClone();
        }
    }
}
