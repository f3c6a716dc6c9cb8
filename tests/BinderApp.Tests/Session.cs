/*
 * Builds one app run for a test. The first Session starts the in-process server once, on a free
 * loopback port, and routes HttpClient traffic through it. Each constructor clears MessagingCenter
 * subscribers and open popups, resets connectivity and the gallery, gives the app a data folder
 * and starts the Phone. Do, Until, Shown and Alert wrap the Phone and its UiLoop, so tests type
 * commands, wait for conditions and read the screen on the UI thread. Connect and SignedIn carry a
 * new run past the network and sign-in steps. Test parallelization is off because this state is
 * static and shared.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BinderApp.Helpers;
using BinderApp.Host;
using BinderApp.Interfaces;
using BinderApp.Models;
using FormsPlatform;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BinderApp.Tests
{
    /// <summary>
    /// One run of the app as the head starts it, against the server stand-in in this process, with
    /// the phone's state as a new process has it.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Lazy makes the server start only once per process, on the first Session.
        /// </summary>
        static readonly Lazy<int> serverPort = new Lazy<int>(StartServer);

        public Phone Phone { get; }
        public string Data { get; }
        /// <summary>
        /// One random folder per process, shared by every session, where the server stores uploaded
        /// attachments.
        /// </summary>
        public static string Attachments { get; } = Path.Combine(Path.GetTempPath(), "binder-test-attachments-" + Guid.NewGuid().ToString("N"));

        public Session(Action<string> before = null, string data = null, string platform = Device.Android)
        {
            // Forces the server up before the app starts, so the app's first requests reach it.
            _ = serverPort.Value;
            // MessagingCenter is static, so subscribers left by the previous run's pages would
            // otherwise still receive this run's messages.
            typeof(MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            while (PopupNavigation.Instance.PopupStack.Count > 0)
                PopupNavigation.Instance.PopAsync();
            Connectivity.SetProfiles(ConnectionProfile.WiFi);
            Gallery.Pick(null);
            // Passing a data folder reuses it, letting a second run start over a first run's files
            // and database.
            Data = data ?? Path.Combine(Path.GetTempPath(), "binder-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Data);
            // Runs on the folder before the phone starts, so a test can seed the database the app
            // will open.
            before?.Invoke(Data);
            Phone = Phone.Start(Data, platform);
            Settle();
        }

        static int StartServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BinderServer.Server.Build(port, Path.Combine(AppContext.BaseDirectory, "data.json"), Attachments).StartAsync().Wait();
            // HttpClients created without their own proxy send everything to the server, whatever
            // host the app names.
            System.Net.Http.HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + port);
            return port;
        }

        public Screen Screen => Phone.Screen;
        public UiLoop Loop => Phone.Loop;
        public static GlobalSettings Settings => GlobalSettings.Instance;

        public void Settle() => Loop.WaitIdle(300, 20000);

        public string Describe() => Phone.Describe();

        /// <summary>Runs a typed command, lets the app settle, and answers the screen.</summary>
        public string Do(string command)
        {
            Phone.Run(command);
            Settle();
            return Describe();
        }

        public void Until(Func<bool> condition, string what)
        {
            // On timeout the failure message carries the current screen description and the errors
            // the UI loop collected.
            Assert.True(Loop.WaitFor(condition, 20000), "timed out waiting for " + what + "\n" + Describe() + string.Join("\n", Loop.Errors));
        }

        public Page Shown => Loop.Invoke(Screen.ShownPage);
        public Dialog Alert => Loop.Invoke(() => Screen.Dialog);

        /// <summary>Finds Acme Freight on the Network ID page and goes on to sign in.</summary>
        public Session Connect()
        {
            Do("type 1 12345");
            Do("enter");
            Until(() => Screen.Dialog != null, "the company found alert");
            Do("answer Continue");
            return this;
        }

        /// <summary>
        /// Begins behind the licence check: what a licence for Acme Freight would have given alice,
        /// her folders made by the platform, and the sign-in modal closed.
        /// </summary>
        public Session SignedIn(bool paid = false, int allowed = 100)
        {
            // Settings are written on the UI loop. The modal stack is then popped without
            // animation until empty, leaving the main page shown.
            Loop.Invoke(() =>
            {
                Settings.NetworkID = "12345";
                Settings.CompanyName = "Acme Freight";
                Settings.IsNetWorkIdTypedIn = true;
                Settings.BinderEndPointUrl = "http://binder.acme.example/12345/";
                Settings.SignedUser = new User { Username = "alice", Password = Helper.GetHashSha256("alice-pass") };
                Settings.IsUserLoggedIn = true;
                Settings.IsPaidVersion = paid;
                Settings.PicturesAllowed = allowed;
                DependencyService.Get<IFileHelper>().InitFolders("12345");
                while (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
                    Application.Current.MainPage.Navigation.PopModalAsync(false);
            });
            Settle();
            return this;
        }

        /// <summary>
        /// Names are sorted so comparisons do not depend on directory order.
        /// </summary>
        public static string[] Files(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray();
    }
}
