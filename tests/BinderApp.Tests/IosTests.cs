/*
 * Runs the iOS upload paths against the test server, each test starting from Connected, which
 * creates an iOS session, picks a network, connects and signs in. The Wi-Fi and PDF tests hand a
 * batch to the native background job and check what the server stored, one test checks that a
 * batch ends NotFound and that a failed item is retried, and one checks that on cellular the
 * endpoint check decides whether the native job is used. The last test reuses one session's data
 * folder in a second session and expects a batch left pending by the first to upload through the
 * background session at sign-in.
 */
using System.IO;
using System.Linq;
using BinderApp.Helpers;
using BinderApp.Interfaces;
using BinderApp.Models;
using BinderApp.Views;
using Xamarin.Forms;
using Xunit;

namespace BinderApp.Tests
{
    public class IosTests
    {
        /// <summary>An iOS phone that found Acme Freight on the Network ID page, then signed in.</summary>
        static Session Connected(string network = "wifi", string data = null)
        {
            var session = new Session(data: data, platform: Device.iOS);
            // The network is chosen before Connect, so connecting and signing in already run under
            // it.
            session.Do("network " + network);
            return session.Connect().SignedIn();
        }

        [Fact]
        public void OnWifiTheBackgroundJobUploadsTheBatch()
        {
            var session = Connected();
            Assert.True(Session.Settings.IsUsingNativePlatformToUpload);
            // The count is taken before the batch is submitted, so the final wait needs a report
            // newer than any already on the server.
            int clio = BinderServer.Server.ClioResults.Count;
            var batch = UploadTests.Submit(PictureTests.AtCamera(1, session));

            session.Until(() => batch.Finished, "the batch to finish");
            // The item's job being set shows the upload went through the native background job.
            Assert.NotNull(batch.TransactionUploadItemList[0]._uploadItemJob);
            Assert.Contains("image1.jpg", UploadTests.Stored(batch.Transaction.TransactionGuid));
            // The batch's local picture folder must be empty once the upload has finished.
            Assert.Empty(Directory.GetFiles(Path.Combine(Session.Settings.UploadPictureFolder, batch.Identifier)));
            session.Until(() => BinderServer.Server.ClioResults.Count > clio, "the Clio report");
        }

        [Fact]
        public void BackgroundJobReportsNotFoundAndRetriesAFailure()
        {
            var session = Connected();
            PictureTests.AtCamera(1, session);
            // Setting the GUID on the UI thread gives the batch a transaction the server was never
            // given, and the test then expects that upload to end NotFound.
            session.Loop.Invoke(() => Session.Settings.SelectedTransaction.TransactionGuid = System.Guid.NewGuid().ToString());
            var lost = UploadTests.Submit(session);
            session.Until(() => lost.NotFound, "not found");
            Assert.Equal(Status.NotFound, lost.UploadStatusEnum);

            PictureTests.AtCamera(1, session);
            var password = Session.Settings.SignedUser.Password;
            // The wrong password makes the first attempt fail. The handler counts each Failed
            // status change and puts the password back only on the first one, so the assertion
            // below shows that one retry was enough.
            session.Loop.Invoke(() => Session.Settings.SignedUser.Password = "not-the-hash");
            int failures = 0;
            MessagingCenter.Subscribe<TransactionUpload>(session, "StatusChange", batch =>
            {
                if (batch.TransactionUploadItemList[0].Status == Status.Failed && ++failures == 1)
                    Session.Settings.SignedUser.Password = password;
            });
            var retried = UploadTests.Submit(session);
            session.Until(() => retried.Finished, "the retried upload");
            Assert.Equal(1, failures);
        }

        [Fact]
        public void OnCellularTheEndpointTestDecides()
        {
            Connected("cellular");
            Assert.True(Session.Settings.IsUsingNativePlatformToUpload);

            // Pointing the endpoint at this URL makes the check below turn native upload off; Wait
            // blocks until the check has finished.
            Session.Settings.BinderEndPointUrl = "http://binder.acme.example/12345/gone/";
            Session.Settings.CheckUploadUsingNativePlatform().Wait();
            Assert.False(Session.Settings.IsUsingNativePlatformToUpload);
        }

        [Fact]
        public void DocumentsAttachAPdfThatUploadsAsPdf()
        {
            var session = PictureTests.AtCamera(1, Connected());
            session.Do("tap gallery_icon.png");
            session.Until(() => session.Shown is PictureSelectionPage, "the selection page");
            var pdf = Path.Combine(session.Data, "invoice.pdf");
            File.WriteAllText(pdf, "%PDF-1.4");
            session.Do("tap attach.png");
            session.Do("answer Documents");
            session.Do("pick " + pdf);
            // The picked PDF is expected to give three entries in the picture folder, a bare name,
            // a JPEG and the PDF, in this order.
            Assert.Equal(new[] { "invoice", "invoice.jpg", "invoice.pdf" }, Session.Files(Session.Settings.LastPictureFolder).Where(f => f.StartsWith("invoice")));

            // Going back to the camera page comes before the submit, which takes the batch from
            // there.
            session.Phone.Back();
            session.Until(() => session.Shown is CameraPage, "the camera page");
            var batch = UploadTests.Submit(session);
            session.Until(() => batch.Finished, "the batch to finish");
            // The server keeps the attachment's exact bytes under the network ID and the
            // transaction GUID.
            Assert.Equal("%PDF-1.4", File.ReadAllText(Path.Combine(Session.Attachments, "12345", batch.Transaction.TransactionGuid, "invoice.pdf")));
        }

        [Fact]
        public void PendingBatchesResumeThroughTheBackgroundSessionAtSignIn()
        {
            var first = Connected("cellular");
            var identifier = UploadTests.WaitingBatch(first);
            // The first run ends: its app no longer resumes the batch when the next one turns Wi-Fi on.
            first.Loop.Invoke(() => Session.Settings.IsUserLoggedIn = false);

            // Passing the first session's data folder lets the second session find the batch that
            // is still waiting, and this session runs on Wi-Fi by default.
            var second = Connected(data: first.Data);
            // Invoke returns as soon as the async lambda reaches its first unfinished await, so
            // the test waits for the result with Until instead of relying on Invoke.
            second.Loop.Invoke(async () =>
            {
                await Session.Settings.DatabaseHelper.LoadPendingTransactions();
                DependencyService.Get<IUploadItemJob>(DependencyFetchTarget.NewInstance).StartBackgroundSession(() => ServerController.UploadRecentPendingItems());
            });
            second.Until(() => Session.Settings.TransactionUploadList.Any(b => b.Identifier == identifier && b.Finished), "the resumed batch uploaded");
        }
    }
}
