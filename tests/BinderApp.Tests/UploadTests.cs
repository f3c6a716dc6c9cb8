/*
 * Tests submitting pictures and what follows. A submit adds a batch to
 * Settings.TransactionUploadList, and the server stores its files under the attachments folder for
 * network 12345 and the transaction GUID. Reports are posted to the server, and the tests cover
 * the failed, not-found and Wi-Fi-only waiting states. A second run over the same data folder
 * rebuilds pending batches, and UploadProcessor and TransactionUpload are also tested on their
 * own. Submit and WaitingBatch are shared helpers, and Stored lists what the server saved for one
 * transaction.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BinderApp.Helpers;
using BinderApp.Models;
using BinderApp.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace BinderApp.Tests
{
    public class UploadTests
    {
        /// <summary>Submits the pictures on the camera page and comes back to the main page.</summary>
        internal static TransactionUpload Submit(Session session)
        {
            session.Describe();
            session.Do("tap submit_icon.png");
            session.Do("answer Yes");
            session.Until(() => session.Shown is MainPage && Session.Settings.TransactionUploadList.Count > 0, "the main page after the submit");
            session.Settle();
            // The review prompt can appear on the way back to the main page, so it is answered to
            // keep it from covering later steps.
            if (session.Alert?.Title == "Leave feedback")
                session.Do("answer Not really");
            return Session.Settings.TransactionUploadList[0];
        }

        internal static string[] Stored(string guid, string pattern = "*.jpg")
        {
            var folder = Path.Combine(Session.Attachments, "12345", guid);
            // A transaction the server never stored gives an empty array instead of an exception.
            return Directory.Exists(folder) ? Directory.GetFiles(folder, pattern).Select(Path.GetFileName).OrderBy(f => f).ToArray() : new string[0];
        }

        [Fact]
        public void SubmitUploadsTheBatchAndReportsIt()
        {
            var session = PictureTests.AtCamera(2);
            int clio = BinderServer.Server.ClioResults.Count;
            var batch = Submit(session);

            session.Until(() => batch.Finished, "the batch to finish");
            // Intersect keeps only the two expected names, so other files the server stores beside
            // them do not affect the comparison.
            Assert.Equal(new[] { "image1.jpg", "image2.jpg" }, Stored(batch.Transaction.TransactionGuid).Intersect(new[] { "image1.jpg", "image2.jpg" }));
            Assert.Equal("2 of 2", batch.UploadStatusDescription);
            Assert.Equal("Done", batch.UploadStatus);
            // Sent pictures are removed from the batch's own folder under the upload folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(Session.Settings.UploadPictureFolder, batch.Identifier)));
            // The database record is updated after the in-memory batch, so it is polled
            // separately.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => Session.Settings.DatabaseHelper.GetTransactionUploadById(batch.Identifier).Result.Finished, 20000));
            Assert.Equal("SH", Session.Settings.DatabaseHelper.GetTransactionUploadById(batch.Identifier).Result.Transaction.TransactionAbbr);

            // Waits for at least two new results posted since the submit; the last one carries the
            // transaction abbreviation and the user name.
            session.Until(() => BinderServer.Server.ClioResults.Count >= clio + 2, "the Clio reports");
            var report = BinderServer.Server.ClioResults.Last().ToString();
            Assert.Contains("<Value>SH</Value>", report);
            Assert.Contains("<Value>alice</Value>", report);
            Assert.Contains(Segment.Analytics.Client.Tracked, t => t.Event == "Picture Uploaded");
        }

        [Fact]
        public void UnknownTransactionEndsNotFound()
        {
            var session = PictureTests.AtCamera(1);
            // A new random GUID is unknown to the server, so the batch ends NotFound with none of
            // its one picture counted.
            session.Loop.Invoke(() => Session.Settings.SelectedTransaction.TransactionGuid = Guid.NewGuid().ToString());
            var batch = Submit(session);

            session.Until(() => batch.NotFound, "not found");
            Assert.Equal(Status.NotFound, batch.UploadStatusEnum);
            Assert.StartsWith("Sorry, we can't find the transaction", batch.UploadStatus);
            Assert.Equal("0 of 1", batch.UploadStatusDescription);
        }

        [Fact]
        public void FailedUploadsAreRetriedThenListedWithRetrySignAndCanBeDeleted()
        {
            var session = PictureTests.AtCamera(1);
            // A wrong password hash makes every attempt fail, and the uploads list then shows "0
            // of 1", "Error" and the retry sign.
            session.Loop.Invoke(() => Session.Settings.SignedUser.Password = "not-the-hash");
            var batch = Submit(session);
            session.Until(() => batch.UploadStatusEnum == Status.Failed && batch.TransactionUploadItemList[0].Status == Status.Failed, "the failed upload");

            session.Do("menu");
            session.Do("tap Uploads");
            session.Until(() => session.Shown is LogPage, "the uploads list");
            var screen = session.Describe();
            Assert.Contains("0 of 1", screen);
            Assert.Contains("Error", screen);
            Assert.Contains("refresh.png", screen);

            session.Do("tap refresh.png");
            // The hash is still wrong, so a manual retry ends Failed again.
            Assert.Equal(Status.Failed, batch.UploadStatusEnum);

            // The first delete tap turns on selection, the row tap selects the batch, and the
            // second delete tap removes it from the list and the database.
            session.Do("tap delete_icon.png");
            session.Do("tap " + session.Screen.Controls.First(c => c.Kind == "row").Number);
            session.Do("tap delete_icon.png");
            Assert.DoesNotContain("row", session.Describe());
            Assert.Empty(Session.Settings.TransactionUploadList);
            Assert.Null(Session.Settings.DatabaseHelper.GetTransactionUploadById(batch.Identifier).Result);
            Session.Settings.UpdateUploadItemStatus(batch.Identifier, batch.TransactionUploadItemList[0].ImageName, Status.Failed);
        }

        [Fact]
        public void WifiOnlyUploadsWaitForWifi()
        {
            var session = new Session().SignedIn();
            session.Do("menu");
            session.Do("tap Settings");
            session.Until(() => session.Shown is SettingsPage, "the settings page");
            // The settings page's switch turns on Wi-Fi-only uploads.
            session.Do("toggle switch");
            Assert.True(Session.Settings.DatabaseHelper.AppConfigurations.UseWifiForUploads);
            session.Phone.Back();
            session.Settle();

            var identifier = WaitingBatch(session);
            var batch = Session.Settings.TransactionUploadList.Single(b => b.Identifier == identifier);
            Assert.True(batch.WaitingForConnection);
            Assert.Equal("Pending", batch.UploadStatus);
            Assert.Contains(session.Screen.Toasts, t => t.IndexOf("wi-fi", StringComparison.OrdinalIgnoreCase) >= 0);

            // Switching to Wi-Fi lets the waiting batch upload.
            session.Do("network wifi");
            session.Until(() => batch.Finished, "the upload on Wi-Fi");
        }

        /// <summary>Leaves one picture's batch waiting for Wi-Fi, submitted on cellular with uploads on Wi-Fi only.</summary>
        internal static string WaitingBatch(Session first)
        {
            // Wi-Fi only is set and the network made cellular before the shot, so the submit asks
            // about Wi-Fi. Cancel leaves the batch waiting.
            first.Loop.Invoke(() => { Session.Settings.DatabaseHelper.AppConfigurations.UseWifiForUploads = true; Session.Settings.DatabaseHelper.UpdateConfig(); });
            first.Do("network cellular");
            PictureTests.AtCamera(1, first);
            first.Do("tap submit_icon.png");
            first.Do("answer Yes");
            first.Until(() => first.Alert != null, "the Wi-Fi offer");
            first.Do("answer Cancel");
            first.Until(() => first.Shown is MainPage && Session.Settings.TransactionUploadList.Count > 0, "the waiting batch");
            return Session.Settings.TransactionUploadList[0].Identifier;
        }

        [Fact]
        public void PendingBatchesAreRebuiltAfterSignIn()
        {
            var first = new Session().SignedIn();
            var identifier = WaitingBatch(first);
            // A folder for a GUID with no batch; the rebuild must delete it.
            var leftover = Directory.CreateDirectory(Path.Combine(Session.Settings.UploadPictureFolder, Guid.NewGuid().ToString()));
            File.WriteAllBytes(Path.Combine(leftover.FullName, "image1.jpg"), new byte[1]);
            // The first run ends: its app no longer resumes the batch when the next one turns Wi-Fi on.
            first.Loop.Invoke(() => Session.Settings.IsUserLoggedIn = false);

            // Reusing the first run's data folder stands for restarting the app on the same phone.
            var second = new Session(data: first.Data).SignedIn();
            // Clears the picture folder, reloads pending batches from the database and resumes
            // them, in that order.
            second.Loop.Invoke(async () =>
            {
                ImageFileHelper.DeletePictureFolder();
                await Session.Settings.DatabaseHelper.LoadPendingTransactions();
                await ServerController.UploadRecentPendingItems();
            });
            second.Until(() => Session.Settings.TransactionUploadList.Any(b => b.Identifier == identifier), "the rebuilt batch");
            Assert.False(Directory.Exists(leftover.FullName));
            var batch = Session.Settings.TransactionUploadList.Single(b => b.Identifier == identifier);
            second.Until(() => batch.Finished, "the rebuilt batch uploaded");
            Assert.Contains("image1.jpg", Stored(batch.Transaction.TransactionGuid));
        }

        [Fact]
        public void ProcessorCountsRunningUploadsAndGoesOnPastAFailedStart()
        {
            new Session();
            var processor = new UploadProcessor();
            var upload = new TaskCompletionSource<bool>();
            int starts = 0;
            var batch = new TransactionUpload();
            // The first start returns a task the test completes by hand; any later start returns
            // an already completed one.
            var running = new TransactionUploadItem(() => Interlocked.Increment(ref starts) == 1 ? upload.Task : Task.FromResult(true));
            batch.TransactionUploadItemList.Add(running);
            processor.Push(batch, CancellationToken.None);
            Assert.True(SpinWait.SpinUntil(() => starts == 1, 10000));
            Assert.True(processor.Uploading);

            Assert.False(running.UploadTask.IsCompleted);
            // Reset and Start on an item whose task is still running keep that task. A new call of
            // the factory would have returned a completed task instead.
            running.Reset();
            running.Start();
            Assert.Same(upload.Task, running.UploadTask);
            upload.SetResult(true);
            Assert.True(SpinWait.SpinUntil(() => !processor.Uploading, 10000));

            var broken = new TransactionUpload();
            // Ten items whose factory throws. The processor must still go on to the next batch,
            // raising the start count to two.
            for (int i = 0; i < 10; i++)
                broken.TransactionUploadItemList.Add(new TransactionUploadItem(() => throw new IOException("no file")));
            processor.Push(broken, CancellationToken.None);
            var next = new TransactionUpload();
            next.TransactionUploadItemList.Add(new TransactionUploadItem(() => { Interlocked.Increment(ref starts); return Task.FromResult(true); }));
            processor.Push(next, CancellationToken.None);
            Assert.True(SpinWait.SpinUntil(() => starts == 2, 10000), "the upload after ten failed starts");
            processor.Stop();
        }

        [Fact]
        public void UploadStatusFollowsFlagsThenItems()
        {
            // Batch status is tested without a Session, so a settings instance is made only if
            // none exists yet.
            GlobalSettings.Instance = GlobalSettings.Instance ?? new GlobalSettings();
            var batch = new TransactionUpload { InitialItemsCount = 3 };
            var done = new TransactionUploadItem(() => null) { Status = Status.Success };
            var waiting = new TransactionUploadItem(() => null);
            batch.TransactionUploadItemList.AddRange(new[] { done, waiting });

            // The total comes from InitialItemsCount, not the list size: three expected with two
            // listed, one of them Success, reads "2 of 3".
            Assert.Equal("2 of 3", batch.UploadStatusDescription);
            // The flags are applied in order. An unfinished item alone reads Failed and an
            // uploading item reads Uploading; WaitingForConnection overrides that, and NotFound
            // overrides all.
            Assert.Equal(Status.Failed, batch.UploadStatusEnum);
            waiting.Status = Status.Uploading;
            Assert.Equal(Status.Uploading, batch.UploadStatusEnum);
            batch.WaitingForConnection = true;
            Assert.Equal(Status.WaitingForWifi, batch.UploadStatusEnum);
            batch.NotFound = true;
            batch.Finished = true;
            Assert.Equal(Status.NotFound, batch.UploadStatusEnum);
            Assert.Equal("3 of 3", batch.UploadStatusDescription);
        }
    }
}
