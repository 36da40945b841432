/*
 * Gathers the app's shared helpers: request URIs, web service calls with an optional file cache,
 * file downloads, the device position, simple text parsing, fonts and colors. CallWebservice,
 * CallWebserviceSync and DownloadFile build on GetUri, which reads App.token and App.version. The
 * async calls watch App.cts, so cancelling it ends them. Cached replies are files under
 * ConfigPath, written by Write and read by Read under the action name. Ini rests on Parse and
 * ParseLine, and SetStdColors rewrites the shared AppColors fields that controls such as Badge
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace TelroRel
{
    public class Common
    {
        /// <summary>
        /// Receives the reply text; GetGeoPos also passes its coordinates or an "error:" message
        /// through it.
        /// </summary>
        public delegate void WebserviceDelegate(String result);
        /// <summary>
        /// Used by DownloadFile, which reports only success or failure.
        /// </summary>
        public delegate void WebserviceDelegate0();
        public static bool init;
        /// <summary>
        /// Decides the dark-mode handling here and in App, and the "iOS" or "And" value that GetUri
        /// sends.
        /// </summary>
        public static bool iOS
        {
            get
            {
                return Xamarin.Forms.Device.RuntimePlatform == Device.iOS;
            }
        }
        public static string Url
        {
            get
            {
                return Config.Url;
            }
        }
        /// <summary>
        /// Appends app, token, version and platform to Config.Url, then par as given. With
        /// App.token "abc" on Android, GetUri("action=news") ends in
        /// "?app&amp;token=abc&amp;v=22&amp;os=And&amp;action=news". par is added as it stands, so
        /// callers join and encode it themselves; null or empty adds nothing.
        /// </summary>
        public static Uri GetUri(string par = null)
        {
            var uri = Url;
            uri += "?app";
            uri += "&token=" + App.token;
            uri += "&v=" + App.version;
            uri += "&os=" + (iOS ? "iOS" : "And");
            if (!String.IsNullOrEmpty(par))
                uri += "&" + par;
            return new Uri(uri);
        }
        /// <summary>
        /// Searches App.layout.pages in order; the first page with that name wins, and null means
        /// none matched. App.layout must already be set.
        /// </summary>
        public static PageItem GetPage(string action)
        {
            foreach (PageItem p in App.layout.pages)
            {
                if (p.name == action)
                    return p;
            }
            return null;
        }
        /// <summary>
        /// Write, Read and Exists take every file name relative to this per-user local data folder.
        /// </summary>
        public static string ConfigPath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
        }
        public static void OpenUrl(string url)
        {
            OpenUrl(new Uri(url));
        }
        /// <summary>
        /// OpenAsync is not awaited, so the caller goes on without waiting for the launch.
        /// </summary>
        public static void OpenUrl(Uri uri)
        {
            Xamarin.Essentials.Launcher.OpenAsync(uri);
        }
        
        /// <summary>
        /// Overwrites the whole file. Any exception is caught, so callers get no signal that the
        /// write did not happen.
        /// </summary>
        public static void Write(string file, string text)
        {
            try
            {
                File.WriteAllText(Path.Combine(ConfigPath, file), text);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// A missing file gives "", which CallWebservice treats as having no cache.
        /// </summary>
        public static string Read(string file)
        {
            var path = Path.Combine(ConfigPath, file);
            if (!File.Exists(path))
                return "";
            return File.ReadAllText(path);
        }

        public static bool Exists(string file)
        {
            var path = Path.Combine(ConfigPath, file);
            return File.Exists(path);
        }
        /// <summary>
        /// Cuts txt at the first occurrence of ch, returning the part before it and leaving the
        /// rest in txt: "a=b=c" with "=" returns "a" and leaves "b=c". Without a match it returns
        /// everything and empties txt, so a loop that runs while txt is non-empty ends. ch must not
        /// be empty, or IndexOf finds it at 0 and txt never shrinks.
        /// </summary>
        public static string Parse(ref string txt, string ch)
        {
            var pos = txt.IndexOf(ch);
            if (pos >= 0)
            {
                var parsed = txt.Substring(0, pos);
                txt = txt.Substring(pos + ch.Length);
                return parsed;
            }
            else
            {
                var parsed = txt;
                txt = "";
                return parsed;
            }
        }

        /// <summary>
        /// Dropping a trailing "\r" lets both "\n" and "\r\n" line ends work.
        /// </summary>
        public static string ParseLine(ref string str)
        {
            var txt = Common.Parse(ref str, "\n");
            if (txt.EndsWith("\r"))
                return txt.Substring(0, txt.Length - 1);
            return txt;
        }
        
        /// <summary>
        /// A null postdata selects the GET path of the overload below.
        /// </summary>
        public static void CallWebservice(string webservice, WebserviceDelegate success = null, WebserviceDelegate error = null, bool cache = false, bool deltasync = false)
        {
            CallWebservice(webservice, null, success, error, cache, deltasync);
        }
        /// <summary>
        /// As async void it returns to the caller at the first await, and the outcome arrives only
        /// through success or error. A null postdata sends a GET; otherwise the text is posted as
        /// UTF-8 JSON. Both put action=webservice in the query, and the cache file is named after
        /// webservice.
        /// </summary>
        public static async void CallWebservice(string webservice, string postdata, WebserviceDelegate success, WebserviceDelegate error = null, bool cache = false, bool deltasync = false)
        {
            // Captured before any await, so the cancellation filter below checks the source this
            // call used even if App.cts is replaced later.
            var token = App.cts.Token;
            try
            {
                if (!init)
                {
                    init = true;
                }

                HttpClient client = new HttpClient();
                client.MaxResponseContentBufferSize = int.MaxValue - 9;
                int lastid = 0;
                List<ListItem> dataAlt = null;
                HttpResponseMessage response;

                if(postdata == null)
                {
                    // The cached list's last id goes out as lastid so that the server returns only
                    // newer entries; if the last cached id is "57", the query gets "&lastid=57".
                    // An empty or missing cache leaves lastid at 0 and fetches the full list.
                    if (deltasync)
                    {
                        var data = Common.Read(webservice);
                        if (!String.IsNullOrEmpty(data))
                        {
                            dataAlt = JsonConvert.DeserializeObject<List<ListItem>>(data);
                            if (dataAlt.Count > 0)
                                lastid = Convert.ToInt32(dataAlt[dataAlt.Count - 1].id);
                        }
                    }
                    var uri = GetUri(webservice == null ? null : "action=" + webservice + (lastid > 0 ? "&lastid=" + lastid.ToString() : ""));
                    response = await client.GetAsync(uri, App.cts.Token);
                }
                else
                {
                    var content = new StringContent(postdata, Encoding.UTF8, "application/json");
                    var uri = GetUri("action=" + webservice);
                    response = await client.PostAsync(uri, content, App.cts.Token);
                }
                if (response.IsSuccessStatusCode)
                {
                    var txt = await response.Content.ReadAsStringAsync();

                    // A reply starting with "ERROR:" is still passed to success but is never
                    // written to the cache, so it cannot replace stored data.
                    if (cache && !txt.StartsWith("ERROR:"))
                    {
                        // lastid above 0 marks a delta reply: the new entries are appended to the
                        // cached list, and the merged list is both stored and passed to success,
                        // so callers get the full list.
                        if (lastid > 0)
                        {
                            var dataNew = JsonConvert.DeserializeObject<List<ListItem>>(txt);
                            // Only the chat syncs by delta, and its links hold the flags l, r, i
                            // and u: cached messages are read now, so their "u" goes.
                            foreach( var li in dataAlt )
                            {
                                li.link = li.link.Replace("u", "");
                            }
                            foreach( var li in dataNew )
                                dataAlt.Add(li);
                            txt = JsonConvert.SerializeObject(dataAlt);
                        }
                        Common.Write(webservice, txt);
                    }
                    if (success != null)
                        success(txt);
                }
                else
                {
                    // Versuche gecachte Daten zu verwenden
                    var cached = cache ? Common.Read(webservice) : "";
                    // With cache set, a non-success status passes the stored text to success.
                    // Error gets the reason phrase and status code only when there is nothing
                    // cached.
                    if (!String.IsNullOrEmpty(cached))
                    {
                        if (success != null)
                            success(cached);
                    }
                    else
                    {
                        if (error != null)
                            error("keine Daten empfangen, " + response.ReasonPhrase + " " + response.StatusCode.ToString());
                    }
                }
            }
            catch (OperationCanceledException ex) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Versuche gecachte Daten zu verwenden
                var cached = cache ? Common.Read(webservice) : "";
                // An OperationCanceledException not caused by this call's token, such as an
                // HttpClient timeout, lands here too. Without a cache, the exception's type name
                // picks the message: "UnknownHostException" and "WebException" each give a fixed
                // text about needing an internet connection, and any other type gives its message
                // followed by the type name.
                if (!String.IsNullOrEmpty(cached))
                {
                    if (success != null)
                        success(cached);
                }
                else
                {
                    if (ex.GetType().Name == "UnknownHostException")
                    {
                        if (error != null)
                            error("Für diese Funktion ist eine aktive Internet-Verbindung erforderlich.");
                    }
                    else if (ex.GetType().Name == "WebException")
                    {
                        if (error != null)
                            error("Für die Nutzung der App ist eine aktive Internet-Verbindung erforderlich.");
                    }
                    else if (error != null)
                        error(ex.Message + " (" + ex.GetType().Name + ")");
                }
            }
        }
        /// <summary>
        /// Blocks on .Result and returns the body whatever the status code. Any exception,
        /// including one that .Result wraps in AggregateException, gives "". It neither reads nor
        /// writes the cache and does not watch App.cts.
        /// </summary>
        public static string CallWebserviceSync(string webservice)
        {
            try
            {
                if (!init)
                {
                    init = true;
                }
                HttpClient client = new HttpClient();
                client.MaxResponseContentBufferSize = int.MaxValue - 9;
                var uri = GetUri(webservice == null ? null : "action=" + webservice);
                var response = client.GetAsync(uri).Result;
                return response.Content.ReadAsStringAsync().Result;
            }
            catch (Exception ex)
            {
                return "";
            }
        }
        
        /// <summary>
        /// Streams the reply straight to dst.part without holding the whole body in memory, and
        /// moves it over dst only once it is complete, so a failed download leaves dst as it was.
        /// </summary>
        public static async void DownloadFile(Uri uri, string dst, WebserviceDelegate0 success, WebserviceDelegate0 error = null)
        {
            try
            {
            using (HttpClient client = new HttpClient())
            using (HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, App.cts.Token))
            using (Stream streamToReadFrom = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
            using (Stream streamToWriteTo = File.Open(dst + ".part", FileMode.Create))
            {
                // Copies in 81920-byte chunks and honours App.cts, so a cancel stops mid-stream
                // and dst is left untouched.
                await streamToReadFrom.CopyToAsync(streamToWriteTo, 81920, App.cts.Token);
            }
            // The two-argument File.Move does not overwrite, so the old dst goes first;
            // File.Delete does not throw when dst is absent.
            File.Delete(dst);
            File.Move(dst + ".part", dst);
            if (success != null)
                success();
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation always reports error, even when an older dst exists, unlike the
                // case below.
                if (error != null)
                    error();
            }
            catch (Exception ex)
            {
                // Other failures, including a non-success status thrown by
                // EnsureSuccessStatusCode, report success when an earlier dst exists, so the
                // caller goes on with the older copy.
                if (File.Exists(dst))
                {
                    if (success != null)
                        success();
                }
                else
                {
                    if (error != null)
                        error();
                }
            }
        }
        
        /// <summary>
        /// All results, including failures, go to success. Failures are prefixed "error:", and a
        /// fix is sent as "lat/lon/alt". Cancelling App.cts reports nothing.
        /// </summary>
        public static async void GetGeoPos(WebserviceDelegate success = null)
        {
            var token = App.cts.Token;
            if(String.IsNullOrEmpty(App.token))
            {
                if (success != null)
                    success("error:no token");
                return;
            }
            // The checks run in this order (token, support, switched on), and the first that fails
            // reports its message and ends the call.
            if (!Plugin.Geolocator.CrossGeolocator.Current.IsGeolocationAvailable)
            {
                if (success != null)
                    success("error:not available");
                return;
            }
            if (!Plugin.Geolocator.CrossGeolocator.Current.IsGeolocationEnabled)
            {
                if (success != null)
                    success("error:not enabled");
                return;
            }
            Plugin.Geolocator.Abstractions.Position newpos = null;

            try
            {
                // Waits at most 20 seconds for a fix; cancelling App.cts ends the wait earlier and
                // nothing is reported.
                newpos = await Plugin.Geolocator.CrossGeolocator.Current.GetPositionAsync(new TimeSpan(0, 0, 20), App.cts.Token);
                if (newpos != null)
                {
                    // ToString() follows the current culture, so the decimal separator may be a
                    // comma; the "/" separators keep the three parts apart either way.
                    if (success != null)
                        success(newpos.Latitude.ToString() + "/" + newpos.Longitude.ToString() + "/" + newpos.Altitude.ToString());
                }
                else
                {
                    if (success != null)
                        success("error:unable to get location");
                }
            }
            catch (OperationCanceledException ex) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                if (success != null)
                    success("error:" + ex.Message);
            }
        }
        /// <summary>
        /// Each SetFont overload applies Config.Font only when it is set, so an empty Font keeps
        /// the platform default.
        /// </summary>
        public static void SetFont(Label ctl)
        {
            if (!String.IsNullOrEmpty(Config.Font))
                ctl.FontFamily = Config.Font;
        }
        public static void SetFont(Button ctl)
        {
            if (!String.IsNullOrEmpty(Config.Font))
                ctl.FontFamily = Config.Font;
        }
        public static void SetFont(Span ctl)
        {
            if (!String.IsNullOrEmpty(Config.Font))
                ctl.FontFamily = Config.Font;
        }
        public static void SetFont(Picker ctl)
        {
            if (!String.IsNullOrEmpty(Config.Font))
                ctl.FontFamily = Config.Font;
        }
        public static void SetFont(DatePicker ctl)
        {
            if (!String.IsNullOrEmpty(Config.Font))
                ctl.FontFamily = Config.Font;
        }
        public static void SetFont(Entry ctl)
        {
            if (!String.IsNullOrEmpty(Config.Font))
                ctl.FontFamily = Config.Font;
        }
        public static void SetFont(SearchBar ctl)
        {
            if (!String.IsNullOrEmpty(Config.Font))
                ctl.FontFamily = Config.Font;
        }
        public static void SetFont(ExtendedEditorControl ctl)
        {
            if (!String.IsNullOrEmpty(Config.Font))
                ctl.FontFamily = Config.Font;
        }
        /// <summary>
        /// Only with Config.SwitchDarkMode on iOS are Back, Text, MenuBack and MenuText set from
        /// the current theme; elsewhere AppColors keeps its starting values. Controls that copied a
        /// color when created, such as Badge, keep the old one.
        /// </summary>
        public static void SetStdColors()
        {
            if (Config.SwitchDarkMode && Common.iOS)
            {
                var isDark = Xamarin.Forms.Application.Current.RequestedTheme == OSAppTheme.Dark;

                AppColors.Back = isDark ? Color.Black : Color.White;
                AppColors.Text = isDark ? Color.White : Color.FromHex("202020");

                AppColors.MenuBack = isDark ? Color.Black : Color.White;
                AppColors.MenuText = isDark ? Color.White : Color.FromHex("404040");
            }
        }
    }

    /// <summary>
    /// With the one-argument constructor, Link is "" rather than null.
    /// </summary>
    public class StringSection
    {
        public StringSection(string txt)
        {
            Text = txt;
            Link = "";
        }
        public StringSection(string txt, string lnk)
        {
            Text = txt;
            Link = lnk;
        }
        public string Text { get; set; }
        public string Link { get; set; }
    }
    /// <summary>
    /// Holds settings parsed from "key=value" lines in data.
    /// </summary>
    public class Ini
    {
        public Dictionary<string, string> data = new Dictionary<string, string>();

        /// <summary>
        /// Each line is trimmed and split at the first "="; everything after it becomes the value.
        /// For example, "a = b" gives key "a" and value " b". A line without "=" becomes a key with
        /// an empty value, and a line with an empty key is skipped. A repeated key throws
        /// ArgumentException from Dictionary.Add.
        /// </summary>
        public Ini(string iniData)
        {
            while(iniData.Length > 0)
            {
                var line = Common.ParseLine(ref iniData).Trim();
                var key = Common.Parse(ref line, "=").Trim();
                if (key != "")
                    data.Add(key, line);
            }
        }
        /// <summary>
        /// An empty value counts as missing, so a line "a=" reads the same as no line and gives
        /// defaultvalue.
        /// </summary>
        public string Get( string key, string defaultvalue = "" )
        {
            if (!data.ContainsKey(key))
                return defaultvalue;
            if (String.IsNullOrEmpty(data[key]))
                return defaultvalue;
            return data[key];
        }
        /// <summary>
        /// Writes each entry as "key: value" on its own line, in the dictionary's enumeration
        /// order; the ": " separator means the constructor would not read this text back into the
        /// same entries.
        /// </summary>
        public string Text()
        {
            string txt = "";
            foreach (KeyValuePair<string, string> kvp in data)
            {
                txt += kvp.Key + ": " + kvp.Value + "\n";
            }
            return txt;
        }
    }
    /// <summary>
    /// Shared, writable palette: SetStdColors can replace Back, Text, MenuBack and MenuText, and
    /// the rest keep these values.
    /// </summary>
    public class AppColors
    {
        public static Color Text = Color.FromHex("202020");
        public static Color Back = Color.White;
        public static Color TitleBack = Color.FromHex("FFA500");
        public static Color TitleText = Color.White;
        public static Color BarBack = Color.FromHex("FFA500");
        public static Color BarText = Color.White;
        public static Color BarTextSelected = Color.FromHex("FFA500");
        public static Color MenuBack = Color.White;
        public static Color MenuText = Color.FromHex("404040");
        public static Color MenuTextSelected = Color.FromHex("FFD481");
        public static Color ButtonBack = Color.LightGray;
        public static Color ButtonText = Color.FromHex("404040");
        public static Color EntryText = Color.FromHex("202020");
        /// <summary>
        /// Chosen once, by platform, when AppColors is first used.
        /// </summary>
        public static Color EntryBack = Common.iOS ? Color.LightGray : Color.White;
        public static Color LabelText = Color.FromHex("404040");
        public static Color BadgeColor = Color.FromHex("FFA500");
        public static Color BadgeTextColor = Color.White;
        public static Color BadgeTabColor = Color.FromHex("#A0FFA500");
        public static Color ListViewSelected = Color.FromHex("FFD481");
        public static Color ListViewSeparatorColor = Color.Black;
        public static Color ChatDate = Color.FromHex("FFA500");
        public static Color ChatNewMark = Color.Green;
        public static Color ChatMe = Color.FromHex("E1FFC7");
        public static Color ChatOther = Color.White;
        public static Color ChatText = Color.FromHex("404040");
        public static Color ChatLink = Color.FromHex("FFA500");
        public static Color Waiting = Color.FromHex("FFA500");
        public static Color PlaceholdersText = Color.LightGray;
    };
    /// <summary>
    /// Url is the base for GetUri, Font an optional family for SetFont, and SwitchDarkMode lets
    /// SetStdColors follow the system theme.
    /// </summary>
    public class Config
    {
        public static bool SwitchDarkMode = true;
        public static string Url = "https://clubportal.example/demo/";
        public static string Font = "";
    };

    /// <summary>
    /// Adds bindable background colors for the selected and unselected row, both Color.Default
    /// unless set.
    /// </summary>
    public class ExtendedViewCell : ViewCell
    {
        public static readonly BindableProperty SelectedBackgroundColorProperty = 
            BindableProperty.Create(propertyName: "SelectedBackgroundColor",
                                    returnType: typeof(Color),
                                    declaringType: typeof(ExtendedViewCell),
                                    defaultValue: Color.Default);

        public static readonly BindableProperty UnSelectedBackgroundColorProperty =
            BindableProperty.Create(propertyName: "UnSelectedBackgroundColor",
                                    returnType: typeof(Color),
                                    declaringType: typeof(ExtendedViewCell),
                                    defaultValue: Color.Default);

        public Color SelectedBackgroundColor
        {
            get { return (Color)GetValue(SelectedBackgroundColorProperty); }
            set { SetValue(SelectedBackgroundColorProperty, value); }
        }

        public Color UnSelectedBackgroundColor
        {
            get { return (Color)GetValue(UnSelectedBackgroundColorProperty); }
            set { SetValue(UnSelectedBackgroundColorProperty, value); }
        }
    }
}
