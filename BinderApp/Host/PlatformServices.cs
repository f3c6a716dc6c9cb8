/*
 * Implements the app's platform services on top of the host's data folder, its Screen and the
 * FormsPlatform devices. Phone.Create hands each class its folder or screen and registers it with
 * DependencyService. File work flows through GlobalSettings: FileHelper sets the picture and
 * upload folders there, and PicturePicker and CameraRenderer write into LastPictureFolder. Uploads
 * take one of two routes, either UploadService feeding an UploadProcessor or UploadItemJob posting
 * one file with HttpClient, and both report item statuses through
 * GlobalSettings.UpdateUploadItemStatus.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using BinderApp.CustomControls;
using BinderApp.data;
using BinderApp.Helpers;
using BinderApp.Interfaces;
using BinderApp.Models;
using FormsPlatform;
using Newtonsoft.Json.Linq;
using PhotoApp.Interfaces;
using Xamarin.Forms;

namespace BinderApp.Host
{
    /// <summary>The database file lives in the app's data folder.</summary>
    class Sqlite : ISQLite
    {
        readonly string dataFolder;

        public Sqlite(string dataFolder)
        {
            this.dataFolder = dataFolder;
        }

        public string GetDatabasePath(string fileName)
        {
            // Only joins the name onto the data folder, which Phone has already created.
            return Path.Combine(dataFolder, fileName);
        }
    }

    /// <summary>Each company gets its own picture and upload folders under the data folder.</summary>
    class FileHelper : IFileHelper
    {
        readonly string dataFolder;

        public FileHelper(string dataFolder)
        {
            this.dataFolder = dataFolder;
        }

        public void InitFolders(string networkID)
        {
            // Creates NETWORKID/pictures and NETWORKID/upload under the data folder if they are
            // missing, and stores their absolute paths in GlobalSettings. PicturePicker and the
            // camera renderer read LastPictureFolder, so they depend on this having run.
            var pictures = Directory.CreateDirectory(Path.Combine(dataFolder, networkID, "pictures"));
            var upload = Directory.CreateDirectory(Path.Combine(dataFolder, networkID, "upload"));
            GlobalSettings.Instance.LastPictureFolder = pictures.FullName;
            GlobalSettings.Instance.UploadPictureFolder = upload.FullName;
        }
    }

    class ToastMessage : IToastMessage
    {
        readonly Screen screen;

        public ToastMessage(Screen screen)
        {
            this.screen = screen;
        }

        public void ShowMessage(string text)
        {
            screen.Toast(text);
        }
    }

    /// <summary>While started, gravity readings turn into the app's orientation.</summary>
    class GravitySensor : IGravitySensor
    {
        public void StartSensor()
        {
            // Each += adds the handler again, so two starts without a stop would deliver every
            // reading twice.
            FormsPlatform.GravitySensor.Reading += OnReading;
        }

        public void StopSensor()
        {
            FormsPlatform.GravitySensor.Reading -= OnReading;
        }

        void OnReading(double x, double y, double z)
        {
            // The axis with the larger magnitude decides. For example, x=3, y=9 gives Portrait and
            // x=-8, y=2 gives ReverseLandscape; on a tie, where |x| equals |y|, the sign of y
            // decides.
            var orientation = Math.Abs(x) > Math.Abs(y)
                ? (x > 0 ? Orientation.Landscape : Orientation.ReverseLandscape)
                : (y >= 0 ? Orientation.Portrait : Orientation.ReversePortrait);
            // The orientation is posted to the main thread rather than set on the thread that
            // delivered the reading.
            Device.BeginInvokeOnMainThread(() => App.Orientation = orientation);
        }
    }

    /// <summary>Copies a file the user picks into the picture folder as its two files, a document as three.</summary>
    class PicturePicker : IPicturePicker
    {
        readonly Screen screen;

        public PicturePicker(Screen screen)
        {
            this.screen = screen;
        }

        public async Task<(bool, string)> MoveGalleryImageToUploadFolder()
        {
            // A null file gives (false, "") and copies nothing.
            var file = await Pick();
            if (file == null)
                return (false, "");
            // The picked file supplies both the name and the content of the copies.
            return Copy(file, file);
        }

        public async Task<(bool, string)> MoveDocumentToUploadFolder()
        {
            var file = await Pick();
            if (file == null)
                return (false, "");
            // For a document, the picture is a camera frame written to a temp file that shares the
            // document's base name, so Copy names the pictures after the document: picking
            // report.pdf leaves report.jpg, report and report.pdf in the picture folder.
            var preview = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(file));
            File.WriteAllBytes(preview, Camera.Capture());
            var result = Copy(preview, preview);
            // The original is copied as .pdf only when the picture copies succeeded; when the name
            // already exists, the document is not copied.
            if (result.Item1)
                File.Copy(file, Path.Combine(GlobalSettings.Instance.LastPictureFolder, Path.GetFileNameWithoutExtension(file) + ".pdf"));
            // The temp frame is deleted after either result.
            File.Delete(preview);
            return result;
        }

        Task<string> Pick()
        {
            // OpenAsync is called before the screen is told that the gallery opened, and the task
            // is handed back unawaited for the caller to await.
            var picking = Gallery.OpenAsync();
            screen.GalleryOpened();
            return picking;
        }

        static (bool, string) Copy(string file, string picture)
        {
            // Only the .jpg is checked for existence, and a hit returns
            // Helper.FileExistDestination without copying. Otherwise the same content is copied
            // twice, as NAME.jpg and as the bare NAME with no extension.
            var destination = Path.Combine(GlobalSettings.Instance.LastPictureFolder, Path.GetFileNameWithoutExtension(file));
            if (File.Exists(destination + ".jpg"))
                return (false, Helper.FileExistDestination);
            File.Copy(picture, destination + ".jpg");
            File.Copy(picture, destination);
            return (true, "");
        }
    }

    /// <summary>
    /// The Android upload service, in this process: it takes each batch as the service took it, as
    /// JSON, rebuilds its items and uploads them on its own processor; statuses reach the app through
    /// GlobalSettings.UpdateUploadItemStatus.
    /// </summary>
    class UploadService : IUploadService
    {
        /// <summary>
        /// Stays null until Start, so PushTransaction needs Start to have run first.
        /// </summary>
        UploadProcessor processor;
        string endPoint;

        public string GetUploadStatus()
        {
            // Gives stopped while there is no processor; otherwise the processor's Uploading flag
            // picks uploading or idle.
            return processor == null ? "stopped" : processor.Uploading ? "uploading" : "idle";
        }

        public bool SetupEndPoint(GlobalSettings globalSettings)
        {
            endPoint = globalSettings.BinderEndPointUrl;
            // Reports whether the settings held a non-empty BinderEndPointUrl.
            return !string.IsNullOrEmpty(endPoint);
        }

        public void Start()
        {
            // A second Start keeps the existing processor.
            processor = processor ?? new UploadProcessor();
        }

        public void PushTransaction(TransactionUpload transaction)
        {
            // Rebuilds a batch from the transaction's serialized text, and LoadItems fills its
            // items before the push; the push is given CancellationToken.None, so it cannot be
            // cancelled.
            var batch = TransactionUpload.PrepareTransaction(transaction.SerializeTransaction());
            batch.LoadItems();
            processor.Push(batch, CancellationToken.None);
        }
    }

    /// <summary>
    /// The iOS background upload session for one file; an HttpClient stands in for the session. It
    /// uploads as ServerController.UploadImage does, reports the item's statuses, and completes
    /// CurrentTask: false on a failure, so that the UploadProcessor tries again.
    /// </summary>
    class UploadItemJob : IUploadItemJob
    {
        /// <summary>
        /// The job's current upload. Start captures this reference, so a later Reset or SetInfo
        /// leaves an upload that is already running untouched.
        /// </summary>
        TransactionUpdateInfo info;

        public Task<bool> CurrentTask { get; set; }

        public void SetInfo(TransactionUpdateInfo transactionUpdateInfo)
        {
            info = transactionUpdateInfo;
            // CurrentTask is the completion source's task, so it completes only when Upload sets
            // its result.
            CurrentTask = info.TaskCompletionSource.Task;
        }

        public void Start()
        {
            var started = info;
            Task.Run(() => Upload(started));
        }

        public void Reset()
        {
            info = null;
            CurrentTask = null;
        }

        public void StartBackgroundSession(Action uploadPendingItems)
        {
            // No session is kept; the callback runs at once on the calling thread.
            uploadPendingItems();
        }

        static async Task Upload(TransactionUpdateInfo info)
        {
            var settings = GlobalSettings.Instance;
            settings.UpdateUploadItemStatus(info.Identifier, info.ImageName, Status.Uploading);
            var status = Status.Failed;
            try
            {
                var bytes = File.ReadAllBytes(info.FileName);
                // The size is in MiB with two decimals: 3,145,728 bytes gives 3.00, with the
                // decimal mark of the current culture.
                info.PictureSize = (bytes.Length / 1048576.0f).ToString("0.00");
                var client = NetworkHelper.Client.CreateClient("upload");
                // The username and password travel as semicolon-separated fields of a custom
                // Authorization scheme.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Calratix", "username=" + settings.SignedUser.Username + ";password=" + settings.SignedUser.Password);
                // The file part is named attachmentFile, with a file name made of the image name
                // plus the local file's extension; searchString is sent beside it.
                var content = new MultipartFormDataContent
                {
                    { new ByteArrayContent(bytes), "attachmentFile", info.ImageName + Path.GetExtension(info.FileName) },
                    { new StringContent(info.SearchString), "searchString" }
                };
                // The path is appended directly to info.Url, so Url has to end with a slash.
                var response = await client.PostAsync(info.Url + "attachment/" + info.TransactionType + "/" + info.GUID, content);
                info.ServerResponse = await response.Content.ReadAsStringAsync();
                // Only a success status whose JSON has success true counts as Success, and an
                // error of notFound gives NotFound; any other answer, a failure status or an
                // exception leaves Failed.
                if (response.IsSuccessStatusCode)
                {
                    var answer = JObject.Parse(info.ServerResponse);
                    if ((bool)answer["success"])
                        status = Status.Success;
                    else if ((string)answer["error"] == "notFound")
                        status = Status.NotFound;
                }
            }
            catch (Exception e)
            {
                // An exception from reading the file, sending the request or parsing the JSON
                // leaves the status Failed and stores its message as the response.
                info.ServerResponse = e.Message;
            }

            info.Status = status;
            // NotFound also completes the task with true below, so only Failed leads the processor
            // to try again.
            settings.UpdateUploadItemStatus(info.Identifier, info.ImageName, status);
            if (status == Status.Success)
                settings.UpdateUploadedImage(info, status);
            // Completed after the status reaches the item, so a retry finds it no longer uploading.
            Device.BeginInvokeOnMainThread(() => info.TaskCompletionSource.SetResult(status != Status.Failed));
        }
    }

    /// <summary>An endpoint is usable when its ping answers "pong".</summary>
    class EndpointTest : IEndpointTest
    {
        public async Task<bool> TestEndpoint(string url)
        {
            // Compares the reply to the ping path with pong exactly, so any other text gives
            // false.
            return await NetworkHelper.GetRequest(url, "ping", false) == "pong";
        }
    }

    /// <summary>The camera part of CameraPreview: the shutter saves one shot as its two files.</summary>
    static class CameraRenderer
    {
        public static void Render(CameraPreview preview)
        {
            // The shutter's work runs through Task.Run, and its outcome is posted back to the main
            // thread.
            preview.CameraClick = new Command(() => Task.Run(() =>
            {
                bool saved = false;
                try
                {
                    // Names come from the local time to the millisecond, in the form
                    // IMG_yyyyMMdd_HHmmss_fff.
                    var name = Path.Combine(GlobalSettings.Instance.LastPictureFolder, "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
                    var frame = Camera.Capture();
                    // The frame is written twice, as a .jpg and under the bare name, the same pair
                    // of files PicturePicker makes.
                    File.WriteAllBytes(name + ".jpg", frame);
                    File.WriteAllBytes(name, frame);
                    saved = true;
                }
                finally
                {
                    // This is in finally, so the shutter is given back even when capture or
                    // writing throws: a save sends true and then false, and a failure sends only
                    // false.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (saved)
                            preview.SendPictureFinished(true);
                        preview.SendPictureFinished(false);
                    });
                }
            }));
        }
    }
}
