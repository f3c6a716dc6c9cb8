/*
 * Drives the side menu of a signed-in app through a Session. It checks the monthly count of
 * attached pictures, the page each menu entry opens, the questions asked before pending pictures
 * are dropped or the user signs out, the limited review prompt, and how the back key and rotation
 * behave. Most tests start from PictureTests.AtCamera, which signs in, searches and takes
 * pictures. The first test also submits them with UploadTests.Submit, so it clears the server's
 * attachments folder for network 12345 first to keep its count exact.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BinderApp.Helpers;
using BinderApp.Models;
using BinderApp.Views;
using Xamarin.Forms;
using Xunit;

namespace BinderApp.Tests
{
    public class MenuTests
    {
        [Fact]
        public void MenuShowsTheMonthCountAndOpensItsPages()
        {
            // Uploads from earlier tests in this process land under the same network folder and
            // would raise the count past the two pictures submitted here.
            if (Directory.Exists(Path.Combine(Session.Attachments, "12345")))
                Directory.Delete(Path.Combine(Session.Attachments, "12345"), true);
            var session = PictureTests.AtCamera(2);
            var batch = UploadTests.Submit(session);
            // The count is only read once the batch has finished, so both pictures have reached
            // the server.
            session.Until(() => batch.Finished, "the batch to finish");
            const int total = 2;

            var screen = session.Do("menu");
            Assert.IsType<MenuPage>(session.Shown);
            // Substring(1) drops the first letter of the month name, so the check passes whether
            // the menu capitalises it or not; for example "January" and "january" both contain
            // "anuary".
            Assert.Contains(CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(DateTime.Now.Month).Substring(1), screen);
            // The count appears as two spaces, the number and a line break in the description, and
            // it is polled because it can show up after the menu opens.
            session.Until(() => session.Describe().Contains($"  {total}\n"), "the pictures attached this month");

            // With a wrong password hash, later server calls fail. The menu must still show the
            // total after it is opened again, so a failed refresh does not clear a count already
            // shown.
            session.Loop.Invoke(() => Session.Settings.SignedUser.Password = "not-the-hash");
            session.Do("menu");
            screen = session.Do("menu");
            Assert.Contains($"  {total}\n", screen);
            // The valid hash is restored so the remaining menu pages work against the server.
            session.Loop.Invoke(() => Session.Settings.SignedUser.Password = Helper.GetHashSha256("alice-pass"));

            session.Do("tap Uploads");
            Assert.IsType<LogPage>(session.Shown);
            // Each page is left with the back key and the loop settled, so the next menu command
            // opens from the main page.
            session.Phone.Back();
            session.Settle();
            session.Do("menu");
            session.Do("tap Settings");
            Assert.IsType<SettingsPage>(session.Shown);
            session.Phone.Back();
            session.Settle();

            session.Do("menu");
            session.Do("tap Search");
            Assert.IsType<MainPage>(session.Shown);
            // Search returns to the main page with its number entry focused, which the description
            // marks as "(focused)".
            Assert.Contains("(focused)", session.Describe());

            session.Do("menu");
            Assert.Contains("the browser opens https://feedback.example/forums/909826-binder", session.Do("tap leave feedback"));
            // Launcher.Opened records each opened address in order, so its last entry is the one
            // this tap opened.
            Assert.Equal("https://feedback.example/forums/909826-binder", Xamarin.Essentials.Launcher.Opened.Last().ToString());
        }

        [Fact]
        public void MenuAsksBeforeDroppingPendingPictures()
        {
            // One shot leaves one unsent .jpg, which makes leaving the camera for the scanner ask
            // first.
            var session = PictureTests.AtCamera(1);

            session.Do("menu");
            session.Do("tap Scan");
            session.Until(() => session.Alert != null, "the pending pictures question");
            // "Go back" keeps the picture, so the folder still holds exactly one .jpg.
            session.Do("answer Go back");
            session.Until(() => session.Shown is CameraPage, "the camera again");
            Assert.Single(Directory.GetFiles(Session.Settings.LastPictureFolder, "*.jpg"));

            session.Do("menu");
            session.Do("tap Scan");
            session.Until(() => session.Alert != null, "the pending pictures question");
            // "Yes" discards the pending pictures: the folder ends up with no files at all, not
            // just no .jpg files.
            session.Do("answer Yes");
            session.Until(() => session.Shown is CustomScanPage, "the scanner");
            Assert.Empty(Directory.GetFiles(Session.Settings.LastPictureFolder));
        }

        [Fact]
        public void SignOutAsksThenBringsBackSignIn()
        {
            var session = new Session().SignedIn();
            // The remember flag is saved as true so the test can show that signing out clears it.
            session.Loop.Invoke(() => { Session.Settings.DatabaseHelper.AppConfigurations.RememberUserNamePass = true; Session.Settings.DatabaseHelper.UpdateConfig(); });

            session.Do("menu");
            session.Do("tap Signout");
            // Answering No cancels the sign-out and the user stays signed in.
            session.Do("answer No");
            Assert.True(Session.Settings.IsUserLoggedIn);
            session.Do("tap Signout");
            session.Do("answer Yes");

            // After Yes the modal stack matches a fresh start, with the sign-in page under the
            // network page.
            session.Until(() => session.Shown is NetworkPage, "the network page");
            Assert.False(Session.Settings.IsUserLoggedIn);
            Assert.False(Session.Settings.DatabaseHelper.AppConfigurations.RememberUserNamePass);
            Assert.Equal(new[] { typeof(LoginPage), typeof(NetworkPage) }, session.Loop.Invoke(() => App.RootPage.Navigation.ModalStack.Select(p => p.GetType()).ToArray()));
        }

        [Fact]
        public void ReviewIsAskedAtMostOnceInThirtyDays()
        {
            // Whether the prompt appears is predicted here from a Random seeded with the current
            // minute, which picks one outcome in four (Next(4) == 3). Each PopToRoot gives the app
            // a chance to ask.
            var session = new Session().SignedIn();
            bool picked = false;
            // After at most three tries without a pick, the test ends without checking the prompt.
            for (int tries = 0; tries < 3 && !picked; tries++)
            {
                int minute = DateTime.Now.Minute;
                session.Loop.Invoke(() => MessagingCenter.Send((ContentPage)App.NavigationPage.CurrentPage, "PopToRoot"));
                session.Settle();
                // If the minute changed while the message was handled, the prediction may not
                // match the seed actually used, so the test stops without asserting.
                if (DateTime.Now.Minute != minute)
                    return;
                picked = new Random(minute).Next(4) == 3;
                if (!picked)
                    Assert.Null(session.Alert);
            }
            if (!picked)
                return;
            Assert.Equal("Leave feedback", session.Alert.Title);
            Assert.Contains("the store's review page opens for com.calratix.binder", session.Do("answer Yes, I am"));
            Assert.Contains("com.calratix.binder", Plugin.StoreReview.CrossStoreReview.Current.StorePagesOpened);
            // The stored review date must fall within the last minute, which marks the prompt as
            // shown.
            session.Until(() => Session.Settings.DatabaseHelper.AppConfigurations.LastReviewDate > DateTime.Now.AddMinutes(-1), "the review date stored");

            // A second PopToRoot right after must not ask again, because the stored date is well
            // inside thirty days.
            session.Loop.Invoke(() => MessagingCenter.Send((ContentPage)App.NavigationPage.CurrentPage, "PopToRoot"));
            session.Settle();
            Assert.Null(session.Alert);
        }

        [Fact]
        public void BackKeyGoesBackOrOpensTheMenuAndTurnsTheCameraButtons()
        {
            // Zero pictures opens the camera page with nothing pending, so the back key later
            // leaves it without a question.
            var session = PictureTests.AtCamera(0);

            session.Do("turn landscape");
            Assert.Equal(Orientation.Landscape, App.Orientation);
            // Rotation is read on the UI loop: landscape turns the shutter to 90 degrees and
            // reverse landscape to -90.
            session.Until(() => session.Loop.Invoke(() => ((Xamarin.Forms.Button)session.Screen.Find("camera_icon_round.png").Target).Rotation) == 90, "the shutter turned");
            session.Do("turn reverse-landscape");
            session.Until(() => session.Loop.Invoke(() => ((Xamarin.Forms.Button)session.Screen.Find("camera_icon_round.png").Target).Rotation) == -90, "the shutter turned back");
            session.Do("turn portrait");
            int changes = 0;
            // The handler is attached after the first portrait turn, so only the repeated turn
            // could count, and it must raise nothing.
            App.OrientationChanged += () => changes++;
            session.Do("turn portrait");
            Assert.Equal(0, changes);

            session.Do("back");
            Assert.IsType<MainPage>(session.Shown);
            // On the main page, back opens the menu (IsPresented). A further back closes it and
            // stays on the main page.
            session.Do("back");
            Assert.True(App.RootPage.IsPresented);
            session.Do("back");
            Assert.False(App.RootPage.IsPresented);
            Assert.IsType<MainPage>(session.Shown);
        }
    }
}
