// Stand-in for the phone's Xamarin.Forms platform: the console's main thread as the UI thread,
// timers, the theme, and the services that Xamarin.Forms asks of a platform. No renderer.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace TelroRel.Host
{
    /// <summary>
    /// The UI thread: what is posted to it runs when the host pumps. Async void methods (web
    /// calls, button clicks) count as open operations, so the host knows when the app is idle.
    /// </summary>
    public class MainThread : SynchronizationContext
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private int operations;
        public readonly Thread Thread = Thread.CurrentThread;
        public Action<Exception> Failed;

        public int Operations
        {
            get { return operations; }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            queue.Add(() => d(state));
        }

        public override void OperationStarted()
        {
            Interlocked.Increment(ref operations);
        }

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref operations);
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        public void Invoke(Action action)
        {
            queue.Add(action);
        }

        /// <summary>
        /// Runs one queued action, waiting at most timeout for one; false when none came.
        /// </summary>
        public bool RunOne(int timeout)
        {
            if (!queue.TryTake(out var action, timeout))
                return false;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // An exception from a queued action is handed to Failed and the loop goes on,
                // whereas on a phone an exception escaping the UI thread ends the app.
                Failed?.Invoke(ex);
            }
            return true;
        }
    }

    class ConsoleTicker : Ticker
    {
        private readonly MainThread main;
        private Timer timer;

        public ConsoleTicker(MainThread main)
        {
            this.main = main;
        }

        protected override void EnableTimer()
        {
            timer = new Timer(_ => main.Invoke(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    public class PlatformServices : IPlatformServices
    {
        private readonly MainThread main;
        public string Platform = Device.Android;
        public OSAppTheme Theme = OSAppTheme.Light;
        public bool Quit;
        public Action<string> Print;

        public PlatformServices(MainThread main)
        {
            this.main = main;
        }

        public bool IsInvokeRequired
        {
            get { return Thread.CurrentThread != main.Thread; }
        }

        public string RuntimePlatform
        {
            get { return Platform; }
        }

        public OSAppTheme RequestedTheme
        {
            get { return Theme; }
        }

        public void BeginInvokeOnMainThread(Action action)
        {
            main.Invoke(action);
        }

        public Ticker CreateTicker()
        {
            return new ConsoleTicker(main);
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        }

        /// <summary>
        /// Fixed sizes whatever the element type or useOldSizes; the phone platforms derive named
        /// sizes from the device and its font settings.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            // Every name gives Color.Default here, while the Android and iOS platforms return the
            // system colour for the names they know.
            return Color.Default;
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            return await new HttpClient().GetStreamAsync(uri, cancellationToken);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            return new FolderStorage(Path.Combine(Common.ConfigPath, "Forms"));
        }

        public void OpenUriAction(Uri uri)
        {
            // Only printed; on a phone the address is handed to the system, which opens it in a
            // browser or another app.
            Print("Öffne Adresse: " + uri);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => main.Invoke(() => { if (!callback()) timer.Dispose(); }), null, interval, interval);
        }

        public void QuitApplication()
        {
            Quit = true;
            Print("App beendet");
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // Every view measures 100 by 20 whatever its content and constraints, where a phone's
            // renderer measures the native control.
            return new SizeRequest(new Size(100, 20));
        }
    }

    /// <summary>
    /// The store in which Xamarin.Forms caches downloaded images: a folder of the app's data.
    /// </summary>
    class FolderStorage : IIsolatedStorageFile
    {
        private readonly string root;

        public FolderStorage(string root)
        {
            this.root = root;
        }

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Path.Combine(root, path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path)
        {
            return Task.FromResult(Directory.Exists(Path.Combine(root, path)));
        }

        public Task<bool> GetFileExistsAsync(string path)
        {
            return Task.FromResult(File.Exists(Path.Combine(root, path)));
        }

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
        {
            return Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(Path.Combine(root, path))));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
        {
            return OpenFileAsync(path, mode, access, FileShare.Read);
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return Task.FromResult((Stream)new FileStream(Path.Combine(root, path), mode, access, share));
        }
    }

    public class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary();
        }
    }
}
