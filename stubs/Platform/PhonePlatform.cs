// Part of the stand-in for Xamarin.Forms' phone platform: what Forms asks of a platform (main thread,
// timers and the animation ticker, named sizes, device info, system resources), set up by Init.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsPlatform
{
    public static class PhonePlatform
    {
        public static UiLoop Loop { get; private set; }

        /// <summary>Starts the platform as the given one ("Android" or "iOS") on the UI loop.</summary>
        public static void Init(UiLoop loop, string runtimePlatform)
        {
            Loop = loop;
            Device.PlatformServices = new PlatformServices(loop, runtimePlatform);
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
        }
    }

    internal class PlatformServices : IPlatformServices
    {
        private readonly UiLoop loop;

        public PlatformServices(UiLoop loop, string runtimePlatform)
        {
            this.loop = loop;
            RuntimePlatform = runtimePlatform;
        }

        public bool IsInvokeRequired => !loop.IsOnThread;
        /// <summary>
        /// Always Light, where the phone platforms read the device's theme.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform { get; }

        public void BeginInvokeOnMainThread(Action action) => loop.Post(_ => action(), null);
        public Ticker CreateTicker() => new LoopTicker(loop);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Header: return 96;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
                return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
        }

        /// <summary>
        /// Throws, where the phone platforms hand out an isolated store.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on this platform");

        public void OpenUriAction(Uri uri) => Xamarin.Essentials.Launcher.OpenAsync(uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => loop.Post(__ =>
            {
                if (!callback())
                    timer.Dispose();
            }, null), null, interval, interval);
        }

        public void QuitApplication() => Environment.Exit(0);

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // A fixed size capped at 360 by 48, where a platform measures the native control;
            // constraints of 500 by 100 give 360 by 48.
            return new SizeRequest(new Size(Math.Min(widthConstraint, 360), Math.Min(heightConstraint, 48)));
        }
    }

    /// <summary>The animation clock: a frame every 16 ms on the UI thread.</summary>
    internal class LoopTicker : Ticker
    {
        private readonly UiLoop loop;
        private Timer timer;

        public LoopTicker(UiLoop loop)
        {
            this.loop = loop;
        }

        protected override void EnableTimer()
        {
            // A thread-pool timer at a fixed 16 ms, where the phone platforms tick with the
            // display's frames.
            timer = new Timer(_ => loop.Post(__ => SendSignals(16), null), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    internal class PhoneInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    internal class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
