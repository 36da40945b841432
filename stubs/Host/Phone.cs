// Stand-in for the phone's side of ITelroRel: the device's folders and what the phone would do
// (alert, dial, badges, shortcuts, open a file), printed as a line.
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TelroRel.Host
{
    public class Phone : ITelroRel
    {
        public readonly ConditionalWeakTable<Page, string> Badges = new ConditionalWeakTable<Page, string>();
        /// <summary>
        /// The picture that the gallery hands back; null when none was chosen.
        /// </summary>
        public byte[] Picture;
        public System.Action<string> Print;

        public void Alert(string title, string message)
        {
            Print("Alert " + title + ": " + message);
        }

        public string GetAppVersion()
        {
            return typeof(App).Assembly.GetName().Version.ToString();
        }

        public string GetToken()
        {
            return "";
        }

        public string GetDownloadPath(string folder, bool create)
        {
            var path = Path.Combine(Common.ConfigPath, folder);
            if (create)
                Directory.CreateDirectory(path);
            return path;
        }

        public void SetBadge(Page page, string text)
        {
            Badges.AddOrUpdate(page, text);
            Print("Badge " + page.Title + ": " + text);
        }

        public void SetAppBadge(int count)
        {
            Print("App-Badge: " + count);
        }

        public void CreateShortcut(string caption, string icon)
        {
            Print("Verknüpfung angelegt: " + caption + " (" + icon + ")");
        }

        public void RemoveShortcut(string caption)
        {
            Print("Verknüpfung entfernt: " + caption);
        }

        public Task<Stream> GetImageStreamAsync()
        {
            return Task.FromResult(Picture == null ? null : (Stream)new MemoryStream(Picture));
        }

        public bool HasPermissionFilesystem()
        {
            return true;
        }

        public string OpenFile(string name, string application, string file)
        {
            if (!File.Exists(file))
                return "Datei " + name + " nicht gefunden";
            Print("Öffne Datei " + name + " mit " + application + ": " + file);
            return "";
        }

        public void Dial(string number)
        {
            Print("Wähle " + number);
        }
    }
}
