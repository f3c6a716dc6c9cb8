/*
 * Exercises transaction search and the picture workflow. Search covers a typed number or a scanned
 * barcode, with the alerts for no match, several matches, the picture limit and a server failure.
 * The pictures themselves are taken, viewed, swiped, deleted, selected and attached. Search types
 * into the main page's number entry, addressing it by the control number that Entry reads from the
 * screen model. AtCamera builds on Search so other test classes can start from a camera page
 * holding a chosen number of shots. Results are checked both in the screen description and in the
 * files of Settings.LastPictureFolder.
 */
using System.IO;
using System.Linq;
using BinderApp.Models;
using BinderApp.Views;
using Xamarin.Forms;
using Xunit;

namespace BinderApp.Tests
{
    public class PictureTests
    {
        /// <summary>
        /// Reads the screen model on the UI loop and returns the control number of the first entry,
        /// which commands such as "clear" and "type" take as their target.
        /// </summary>
        static string Entry(Session session) => session.Loop.Invoke(() => session.Screen.Controls.First(c => c.Kind == "entry").Number.ToString());

        static void Search(Session session, string number)
        {
            // The menu item is tapped only when no entry is on screen. Describe is then called
            // before Entry reads the controls, so the model includes a newly shown field.
            if (!session.Describe().Contains("entry"))
                session.Do("tap MenuItemSearch");
            session.Describe();
            session.Do("clear " + Entry(session));
            session.Do($"type {Entry(session)} {number}");
            session.Do("enter");
        }

        /// <summary>Searches 1001 and takes the given number of pictures on the camera page.</summary>
        public static Session AtCamera(int pictures, Session session = null)
        {
            // A null argument gets a fresh signed-in session. Passing one in lets a caller change
            // settings first, as UploadTests.WaitingBatch does.
            session = session ?? new Session().SignedIn();
            Search(session, "1001");
            session.Until(() => session.Shown is CameraPage, "the camera page");
            for (int i = 0; i < pictures; i++)
            {
                session.Describe();
                session.Do("tap camera_icon_round.png");
                // Each shot waits for i + 1 .jpg files and for the screen to show the shutter, the
                // count and the submit button. For example, on the second pass (i = 1) it waits
                // for two files and "  2".
                session.Until(() => Directory.GetFiles(Session.Settings.LastPictureFolder, "*.jpg").Length == i + 1 && session.Describe().Contains("camera_icon_round.png\"\n") && session.Describe().Contains($"  {i + 1}\n") && session.Describe().Contains("submit_icon.png"), "the shot");
            }
            return session;
        }

        [Fact]
        public void SearchAnswersNoneOneSeveralAndTheLimit()
        {
            var session = new Session().SignedIn();

            // 7777 matches nothing: an alert appears, and after it the entry is left empty.
            Search(session, "7777");
            session.Until(() => session.Screen.Dialog != null, "the no-transaction alert");
            Assert.Contains("No transaction", session.Alert.Message, System.StringComparison.OrdinalIgnoreCase);
            session.Do("answer Got it");
            Assert.Contains("= \"\"", session.Describe());

            Search(session, "2002");
            session.Until(() => session.Describe().Contains("row"), "the list of matches");
            var rows = session.Screen.Controls.Where(c => c.Kind == "row").ToList();
            // 2002 matches two rows, and the second one is the 2002 transaction. Tapping it
            // selects that transaction and titles the camera page with its number and type.
            Assert.Equal(2, rows.Count);
            Assert.Contains("2002", rows[1].Label);
            session.Do("tap " + rows[1].Number);
            session.Until(() => session.Shown is CameraPage, "the camera page");
            Assert.Equal("c3a1b2d4-5e6f-4a7b-9c8d-0e1f2a3b4c23", Session.Settings.SelectedTransaction.TransactionGuid);
            Assert.Equal("2002 | Pickup Order", session.Shown.Title);

            session.Phone.Back();
            session.Settle();
            // 100 taken pictures reaches the 100 allowed by SignedIn's default, so the next search
            // stops with the limit alert instead of opening the camera.
            session.Loop.Invoke(() => Session.Settings.PicturesTaken = 100);
            Search(session, "1001");
            session.Until(() => session.Screen.Dialog != null, "the limit alert");
            Assert.Contains("limit", session.Alert.Title, System.StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void ServerFailureOffersRetryAndCancel()
        {
            var session = new Session().SignedIn();
            // A wrong password hash makes the lookup fail. RETRY fails again, and Cancel leaves
            // the user on the main page.
            session.Loop.Invoke(() => Session.Settings.SignedUser.Password = "not-the-hash");

            Search(session, "1001");
            session.Until(() => session.Screen.Dialog != null, "the went-wrong alert");
            Assert.Equal(new[] { "Cancel", "RETRY" }, session.Alert.Buttons);
            session.Do("answer RETRY");
            session.Until(() => session.Screen.Dialog != null, "the went-wrong alert again");
            session.Do("answer Cancel");
            Assert.IsType<MainPage>(session.Shown);
        }

        [Fact]
        public void PendingPicturesOfAnotherTransactionAskFirst()
        {
            var session = AtCamera(1);
            session.Phone.Back();
            session.Until(() => session.Screen.Dialog != null, "the leave-camera question");
            session.Do("answer No");
            // After answering No, the camera page is popped directly, so its picture stays pending
            // for transaction 1001.
            session.Loop.Invoke(() => App.RootPage.Detail.Navigation.PopAsync());
            session.Settle();

            Search(session, "2002");
            session.Until(() => session.Describe().Contains("row"), "the list of matches");
            session.Do("tap " + session.Screen.Controls.First(c => c.Kind == "row").Number);
            // Picking another transaction while a picture of 1001 is pending asks first and names
            // 1001. Yes discards that picture and opens the camera for the new transaction.
            session.Until(() => session.Screen.Dialog != null, "the pending pictures question");
            Assert.Contains("1001", session.Alert.Message);
            session.Do("answer Yes");
            session.Until(() => session.Shown is CameraPage, "the camera page");
            Assert.Empty(Directory.GetFiles(Session.Settings.LastPictureFolder));
            Assert.Equal("WH", Session.Settings.SelectedTransaction.TransactionAbbr);
        }

        [Fact]
        public void ScanningABarcodeSearchesIt()
        {
            var session = new Session().SignedIn();

            session.Do("tap Scan");
            session.Until(() => session.Shown is CustomScanPage, "the scanner");
            // Opening the scanner requests the camera permission before anything is scanned.
            Assert.Contains(Plugin.Permissions.Abstractions.Permission.Camera, Plugin.Permissions.CrossPermissions.Current.Requested);
            session.Do("scan 1001");
            session.Until(() => session.Shown is CameraPage, "the camera page");
            Assert.Equal(SearchType.Scan, App.SearchOptionSelected);
            Assert.Equal("1001", Session.Settings.SelectedTransaction.TransactionNumber);
        }

        [Fact]
        public void ShutterSavesAShotAndBackWithPicturesAsks()
        {
            var session = AtCamera(2);

            // Two shots leave four files, two of them .jpg, so each shot stores one file besides
            // its picture.
            Assert.Equal(4, Directory.GetFiles(Session.Settings.LastPictureFolder).Length);
            var screen = session.Describe();
            Assert.Contains("  2\n", screen);
            Assert.Contains("submit_icon.png", screen);
            // Each shot appears as a tappable thumbnail whose label starts with "IMG_".
            Assert.Equal(2, session.Screen.Controls.Count(c => c.Kind == "tap" && c.Label.StartsWith("IMG_")));

            session.Do("tap " + session.Screen.Controls.First(c => c.Label.StartsWith("IMG_")).Number);
            session.Until(() => session.Shown is PicturePage, "the picture page");
            session.Phone.Back();
            session.Until(() => session.Shown is CameraPage, "the camera page again");

            // Back with pictures pending asks. Yes drops every file and returns to the main page.
            session.Phone.Back();
            session.Until(() => session.Screen.Dialog != null, "the leave-camera question");
            session.Do("answer Yes");
            session.Until(() => session.Shown is MainPage, "the main page");
            Assert.Empty(Directory.GetFiles(Session.Settings.LastPictureFolder));
        }

        [Fact]
        public void PicturePageCountsSwipesAndDeletes()
        {
            var session = AtCamera(2);
            session.Do("tap " + session.Screen.Controls.First(c => c.Label.StartsWith("IMG_")).Number);
            session.Until(() => session.Shown is PicturePage, "the picture page");

            // The page numbers the image against the total, and a left swipe moves to the second
            // of two.
            Assert.Contains("Image 1 of 2", session.Describe());
            Assert.Contains("Image 2 of 2", session.Do("swipe left"));

            session.Do("tap delete_icon.png");
            session.Do("answer Delete");
            Assert.Contains("of 1", session.Describe());
            // Deleting one of two shots leaves one shot's pair of files.
            Assert.Equal(2, Directory.GetFiles(Session.Settings.LastPictureFolder).Length);

            session.Do("tap delete_icon.png");
            session.Do("answer Delete");
            // Deleting the last picture closes the page and returns to the camera with an empty
            // folder.
            session.Until(() => session.Shown is CameraPage, "the camera page");
            Assert.Empty(Directory.GetFiles(Session.Settings.LastPictureFolder));
        }

        [Fact]
        public void SelectionPageSelectsDeletesAndAttaches()
        {
            var session = AtCamera(2);
            session.Do("tap gallery_icon.png");
            session.Until(() => session.Shown is PictureSelectionPage, "the selection page");
            Assert.Equal(2, session.Screen.Controls.Count(c => c.Label.StartsWith("IMG_")));

            // The delete icon turns on selection. The switch selects all ("2 of 2"); switched off
            // again, one tapped thumbnail gives "1 of 2".
            session.Do("tap delete_icon.png");
            session.Do("toggle switch");
            Assert.Contains("2 of 2", session.Describe());
            session.Do("toggle switch");
            session.Do("tap " + session.Screen.Controls.First(c => c.Label.StartsWith("IMG_")).Number);
            Assert.Contains("1 of 2", session.Describe());
            session.Do("tap Delete");
            session.Do("answer Delete");
            // Deleting the selected shot takes the folder from four files to two.
            Assert.Equal(2, Directory.GetFiles(Session.Settings.LastPictureFolder).Length);

            var photo = Path.Combine(session.Data, "receipt.png");
            File.WriteAllBytes(photo, new byte[] { 1, 2, 3 });
            session.Do("tap attach.png");
            // Picking a three-byte file from the gallery stores it under its base name, both bare
            // and with .jpg, and shows it as one more thumbnail.
            session.Do("pick " + photo);
            Assert.Equal(new[] { "receipt", "receipt.jpg" }, Session.Files(Session.Settings.LastPictureFolder).Where(f => f.StartsWith("receipt")));
            Assert.Equal(2, session.Screen.Controls.Count(c => c.Kind == "tap" && (c.Label.StartsWith("IMG_") || c.Label == "receipt")));

            session.Do("tap attach.png");
            session.Do("pick " + photo);
            // Picking the same file again is refused with an alert saying it is already there.
            Assert.Contains("already", session.Alert.Message);
        }
    }
}
