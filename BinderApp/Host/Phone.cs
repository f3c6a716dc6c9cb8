/*
 * Builds a phone host around a UI loop and a screen, starts the app on that loop, and turns typed
 * command lines into actions on the screen and devices. Start constructs the phone and then runs
 * Create through the loop. Create initialises the platform, registers the platform services,
 * routes browser and store-review openings to screen notices, and shows and starts the app. After
 * that, Run parses one line and dispatches it, mostly through Loop.Invoke, and Describe reads the
 * screen through the same loop. Bad input surfaces from Run as ArgumentException,
 * InvalidOperationException or FormatException.
 */
using System;
using System.IO;
using System.Linq;
using BinderApp.CustomControls;
using BinderApp.data;
using BinderApp.Interfaces;
using FormsPlatform;
using PhotoApp.Interfaces;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace BinderApp.Host
{
    /// <summary>
    /// The phone as the Android activity sets it up: the platform, its services, the app, the back key;
    /// and the typed commands that act on its screen and devices.
    /// </summary>
    public class Phone
    {
        public UiLoop Loop { get; }
        public Screen Screen { get; }
        public string DataFolder { get; }
        public string RuntimePlatform { get; }

        Phone(string dataFolder, string runtimePlatform)
        {
            Loop = new UiLoop();
            Screen = new Screen(Loop);
            // CreateDirectory makes the folder if it is missing, and FullName turns a relative
            // argument into an absolute path, so every service built from DataFolder gets the same
            // absolute location.
            DataFolder = Directory.CreateDirectory(dataFolder).FullName;
            RuntimePlatform = runtimePlatform;
        }

        public static Phone Start(string dataFolder, string runtimePlatform = Device.Android)
        {
            var phone = new Phone(dataFolder, runtimePlatform);
            // Create goes through the loop so that platform setup, service registration and app
            // start happen on the loop rather than on the caller.
            phone.Loop.Invoke(phone.Create);
            return phone;
        }

        void Create()
        {
            PhonePlatform.Init(Loop, RuntimePlatform);
            // The services are registered before the App is constructed below, so they are already
            // in place when the app is created and started.
            DependencyService.RegisterSingleton<ISQLite>(new Sqlite(DataFolder));
            DependencyService.RegisterSingleton<IFileHelper>(new FileHelper(DataFolder));
            DependencyService.RegisterSingleton<IToastMessage>(new ToastMessage(Screen));
            DependencyService.RegisterSingleton<IGravitySensor>(new GravitySensor());
            DependencyService.RegisterSingleton<IPicturePicker>(new PicturePicker(Screen));
            // On iOS the upload path is a per-file job plus an endpoint test, registered by type;
            // on every other platform a single UploadService instance is registered instead.
            if (RuntimePlatform == Device.iOS)
            {
                DependencyService.Register<IUploadItemJob, UploadItemJob>();
                DependencyService.Register<IEndpointTest, EndpointTest>();
            }
            else
                DependencyService.RegisterSingleton<IUploadService>(new UploadService());
            Screen.RegisterRenderer<CameraPreview>(CameraRenderer.Render);
            // Opening a link, or the store-review page, only puts a notice on the screen.
            Launcher.Opening += uri => Screen.Notice("the browser opens " + uri);
            Plugin.StoreReview.CrossStoreReview.Current.Opening += Screen.Notice;

            var app = new App();
            Screen.Show(app);
            // SendStart comes after Show, so the app is already on the screen when its start is
            // signalled.
            app.SendStart();
        }

        /// <summary>The hardware back key, as the activity passes it on.</summary>
        public void Back()
        {
            // The key reaches the screen only when the app's DoBack allows it; otherwise it is
            // swallowed.
            if (App.Instance.DoBack)
                Screen.Back();
        }

        public string Describe()
        {
            // The description is read through the loop, the same route every screen change takes.
            return Loop.Invoke(Screen.Describe);
        }

        public const string Help = @"commands (a target is a control's [number] or its name):
  screen                 show the screen again
  type TARGET TEXT       type into an entry          clear TARGET   empty an entry
  enter [TARGET]         the keyboard's done key     leave          leave the field
  tap TARGET             tap a button, toolbar item, row or tappable view
  toggle TARGET          flip a switch               swipe left|right   the picture carousel
  answer BUTTON          press a button of the open alert
  back                   the hardware back key       menu           open or close the menu
  scan CODE              hold a barcode in front of the scanner
  pick [FILE]            pick a file in the open gallery (nothing: cancel)
  turn portrait|landscape|reverse-landscape|reverse-portrait
  network wifi|cellular|none
  wait SECONDS           let time pass              help, quit";

        /// <summary>Runs one typed command on the UI thread.</summary>
        public void Run(string line)
        {
            // Splits the line into the command word and the rest, at most two parts; pair splits
            // the rest once more for commands that take a target and text. For "type email a b",
            // words is [type, email a b] and pair is [email, a b], so "a b" is typed into email.
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            string rest = words.Length > 1 ? words[1].Trim() : "";
            string[] pair = rest.Split(' ', 2);
            switch (words[0].ToLowerInvariant())
            {
                // Does nothing here; Program reprints the screen after every command.
                case "screen": break;
                case "type": Loop.Invoke(() => Screen.Type(pair[0], pair.Length > 1 ? pair[1] : "")); break;
                case "clear": Loop.Invoke(() => Screen.Clear(rest)); break;
                // A bare enter passes null as the target.
                case "enter": Loop.Invoke(() => Screen.Enter(rest == "" ? null : rest)); break;
                case "leave": Loop.Invoke(Screen.Leave); break;
                case "tap": Loop.Invoke(() => Screen.Tap(rest)); break;
                // Flipping a switch is done as a tap on it.
                case "toggle": Loop.Invoke(() => Screen.Tap(rest)); break;
                // Only the exact word right gives -1; left, or any other word, gives 1.
                case "swipe": Loop.Invoke(() => Screen.Swipe(rest == "right" ? -1 : 1)); break;
                case "answer": Loop.Invoke(() => Screen.Answer(rest)); break;
                case "back": Loop.Invoke(Back); break;
                case "menu": Loop.Invoke(() => App.RootPage.IsPresented = !App.RootPage.IsPresented); break;
                case "scan":
                    Loop.Invoke(() =>
                    {
                        // Fails unless the page on top is a ZXing scanner page and it accepts the
                        // code.
                        if (!(Screen.ShownPage() is ZXingScannerPage scanner) || !scanner.Show(rest))
                            throw new InvalidOperationException("the scanner is not open");
                    });
                    break;
                case "pick":
                    // Runs outside Loop.Invoke. A given file is made absolute against the current
                    // directory, and an empty rest passes null.
                    if (!Gallery.Pick(rest == "" ? null : Path.GetFullPath(rest)))
                        throw new InvalidOperationException("the gallery is not open");
                    break;
                case "turn": FormsPlatform.GravitySensor.Turn(rest); break;
                case "network":
                    // Profiles can be joined with +, as in wifi+cellular. Entries of none are
                    // dropped, so none alone, or nothing, sets an empty list, and any other word
                    // throws ArgumentException while the array is built.
                    var profiles = rest.Split('+', StringSplitOptions.RemoveEmptyEntries)
                        .Where(p => p != "none")
                        .Select(p => p == "wifi" ? ConnectionProfile.WiFi : p == "cellular" ? ConnectionProfile.Cellular : throw new ArgumentException("wifi, cellular or none"))
                        .ToArray();
                    Connectivity.SetProfiles(profiles);
                    break;
                // Sleeps on the calling thread rather than through the loop; a rest that is not a
                // number throws FormatException.
                case "wait": System.Threading.Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest))); break;
                default: throw new ArgumentException("unknown command; type help");
            }
        }
    }
}
