using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TelroRel
{
    /// <summary>
    /// What the platform (the phone) does for the app. LayoutPage gets it from DependencyService.
    /// </summary>
    public interface ITelroRel
    {
        void Alert(string title, string message);
        string GetAppVersion();
        string GetToken();
        string GetDownloadPath(string folder, bool create);
        void SetBadge(Page page, string text);
        void SetAppBadge(int count);
        void CreateShortcut(string caption, string icon);
        void RemoveShortcut(string caption);
        Task<Stream> GetImageStreamAsync();
        bool HasPermissionFilesystem();
        /// <summary>
        /// Returns "" when the file was opened, else an error text.
        /// </summary>
        string OpenFile(string name, string application, string file);
        void Dial(string number);
    }
}
