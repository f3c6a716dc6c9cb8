/*
 * Covers the app's first screens. A new run shows the network-ID page above the sign-in page, with
 * the main page beneath and a local database holding one configuration row. The network ID is
 * checked for length, capped at five characters and looked up, with not-found, incompatible and
 * found answers. Sign-in checks empty fields, wrong credentials and a refused licence. A
 * remembered configuration reconnects on its own and fills in the user name.
 */
using System.IO;
using System.Linq;
using BinderApp.Views;
using SQLite;
using BinderApp.Models;
using Xunit;

namespace BinderApp.Tests
{
    public class SignInTests
    {
        [Fact]
        public void StartShowsNetworkPageOverSignInWithDatabaseReady()
        {
            var session = new Session();

            Assert.IsType<NetworkPage>(session.Shown);
            var modals = session.Loop.Invoke(() => App.RootPage.Navigation.ModalStack.Select(p => p.GetType()).ToArray());
            // The sign-in page is pushed first and the network page on top of it.
            Assert.Equal(new[] { typeof(LoginPage), typeof(NetworkPage) }, modals);
            Assert.IsType<MainPage>(session.Loop.Invoke(() => App.NavigationPage.CurrentPage));
            using (var db = new SQLiteConnection(Path.Combine(session.Data, "photoapp.db3")))
                Assert.Single(db.Table<AppLocalConfig>().ToList());
        }

        [Fact]
        public void NetworkIdIsCheckedLookedUpAndConfirmed()
        {
            var session = new Session();

            session.Do("type 1 123");
            // Three characters fail the length check when the field is left.
            session.Do("leave");
            Assert.Contains("5 characters", session.Alert.Message);
            session.Do("answer Got it");

            session.Do("clear 1");
            session.Do("type 1 1234567");
            // Seven typed digits are cut to the first five.
            Assert.Equal("12345", session.Loop.Invoke(() => ((Xamarin.Forms.Entry)session.Screen.Find("1").Target).Text));

            session.Do("clear 1");
            session.Do("type 1 99999");
            session.Do("enter");
            session.Until(() => session.Screen.Dialog != null, "the not-located alert");
            Assert.Contains("aren't able to locate your company", session.Alert.Message);
            session.Do("answer Got it");

            session.Do("clear 1");
            session.Do("type 1 54321");
            session.Do("enter");
            session.Until(() => session.Screen.Dialog != null, "the incompatible alert");
            Assert.Contains("Initech Logistics", session.Alert.Title);
            Assert.Contains("incompatible", session.Alert.Message);
            session.Do("answer Got it");

            session.Do("clear 1");
            session.Do("type 1 12345");
            session.Do("enter");
            session.Until(() => session.Screen.Dialog != null, "the company found alert");
            Assert.Contains("Acme Freight", session.Alert.Message);
            // Cancel on the found alert clears the entry, so the ID has to be typed again.
            session.Do("answer Cancel");
            Assert.Equal("", session.Loop.Invoke(() => ((Xamarin.Forms.Entry)session.Screen.Find("1").Target).Text));

            session.Do("type 1 12345");
            session.Do("enter");
            session.Until(() => session.Screen.Dialog != null, "the company found alert");
            var screen = session.Do("answer Continue");
            Assert.IsType<LoginPage>(session.Shown);
            Assert.Contains("Acme Freight", screen);
            Assert.Equal("12345", Session.Settings.NetworkID);
            Assert.Equal("http://binder.acme.example/12345/", Session.Settings.BinderEndPointUrl);
        }

        [Fact]
        public void SignInChecksFieldsCredentialsAndTheLicence()
        {
            var session = new Session().Connect();

            session.Do("tap Sign in");
            Assert.Contains("Enter User Account Login", session.Alert.Message);
            session.Do("answer Got it");

            session.Do("type 1 alice");
            session.Do("type 2 wrong");
            session.Do("tap Sign in");
            session.Until(() => session.Screen.Dialog != null, "the invalid alert");
            Assert.Contains("Invalid", session.Alert.Message);
            session.Do("answer Got it");

            // Remember is switched on before the good password, and the test shows it stays saved
            // even though the licence is then refused.
            session.Do("toggle Remember");
            session.Do("clear 2");
            session.Do("type 2 alice-pass");
            session.Do("tap Sign in");
            // A trial sign-in first shows a welcome titled "Binder", then the licence refusal as
            // an error. The user stays signed out with zero pictures allowed.
            session.Until(() => session.Screen.Dialog?.Title == "Binder", "the welcome of a trial");
            session.Do("answer Got it");
            session.Until(() => session.Screen.Dialog?.Title == "Error", "the login error of the refused licence");
            session.Do("answer Got it");

            Assert.IsType<LoginPage>(session.Shown);
            Assert.False(Session.Settings.IsUserLoggedIn);
            Assert.Equal(0, Session.Settings.PicturesAllowed);
            Assert.True(Session.Settings.DatabaseHelper.AppConfigurations.RememberUserNamePass);

            // The back key does not leave the sign-in page.
            session.Phone.Back();
            session.Settle();
            Assert.IsType<LoginPage>(session.Shown);
        }

        [Fact]
        public void RememberedNetworkIdReconnectsAndFillsTheUser()
        {
            // The seeded row has a remembered network ID, so the app looks the company up without
            // typing and fills the sign-in page with the saved name and switch.
            var session = new Session(data =>
            {
                using (var db = new SQLiteConnection(Path.Combine(data, "photoapp.db3")))
                {
                    db.CreateTable<AppLocalConfig>();
                    db.Insert(new AppLocalConfig { RememberUserNamePass = true, NetworkID = 12345, Username = "alice", Password = "alice-pass" });
                }
            });

            session.Until(() => session.Screen.Dialog != null, "the company found alert");
            session.Do("answer Continue");

            var screen = session.Describe();
            Assert.IsType<LoginPage>(session.Shown);
            Assert.Contains("\"Email\" = \"alice\"", screen);
            Assert.Contains("on", screen.Split('\n').First(l => l.Contains("switch")));
        }
    }
}
