/*
 * Holds app-wide state and services in one shared instance and routes photo uploads to the right
 * uploader. The first GlobalSettings constructed becomes Instance. Initialize must run before the
 * upload and status methods, because it creates the HTTP client factory, the Clio queue, the
 * database helper, the UploadProcessor and the ConnectivityManager that they use. A transaction
 * that cannot upload yet is flagged, and ResumeUploads pushes it again later. Status updates
 * either change the in-memory list on the UI thread or, when running inside a background service,
 * are forwarded through ServiceResponse.
 */
using System;
using BinderApp.i18n;
using System.Threading;
using BinderApp.Models;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BinderApp.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using Resx = BinderApp.i18n.AppResource;
using Microsoft.AppCenter.Analytics;
using BinderApp.DependencyManagement;
using BinderApp.Droid.UploadService;
using Xamarin.Forms;

namespace BinderApp.Helpers
{
    public class GlobalSettings
    {
        /// <summary>
        /// Serializes UpdateUploadItemStatus calls. The lock covers only the lookup and the queuing
        /// of the UI-thread work, so the queued body may run after the lock is released.
        /// </summary>
        private readonly object uploadLock = new object();

        /// <summary>
        /// In-memory transactions. HasPendingTransactions and ResumeUploads read their
        /// WaitingForConnection flags, and UpdateUploadItemStatus finds them by Identifier.
        /// Newtonsoft.Json serialization leaves this list out.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ObservableRangeCollection<TransactionUpload> TransactionUploadList { get; private set; } = new ObservableRangeCollection<TransactionUpload>();

        /// <summary>
        /// Created by Initialize only when not running from a service. On the service path it stays
        /// null, so the non-iOS branch of PushTransaction and the DatabaseHelper constructor rely
        /// on the app path.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        DependencyManagement.XamarinDependencyService DependencyService;


        /// <summary>
        /// Only the first instance claims the static Instance, and later instances leave it
        /// unchanged.
        /// </summary>
        public GlobalSettings()
        {
            if (Instance == null)
                Instance = this;
        }

        public static GlobalSettings Instance { get; set; }
        public IServiceResponse ServiceResponse { get; set; }

        /// <summary>
        /// Switches Initialize and UpdateUploadItemStatus between the foreground app path and the
        /// background-service path, so it must be set before Initialize runs.
        /// </summary>
        public bool RunningFromService { get; set; }

        public string CompanyName { get; set; }
        public string NetworkID { get; set; }
        public int PicturesTaken { get; set; }
        public int PicturesAllowed { get; set; }
        public bool IsPaidVersion { get; set; }

        public string RunTimePlatform { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public ClientType ClientType { get; set; }
        /// <summary>
        /// SetConnectionType derives this from ClientType and IsLocalEndpoint.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ConnectionType ConnectionType { get; set; }
        /// <summary>
        /// Folder where new pictures collect. Helper's file methods and ImageFileHelper read it.
        /// </summary>
        public string LastPictureFolder { get; set; }
        /// <summary>
        /// Destination folder for ImageFileHelper.CopyImagesToUploadFolder.
        /// </summary>
        public string UploadPictureFolder { get; set; }
        public bool IsNetWorkIdTypedIn { get; set; }
        public bool IsUserLoggedIn { get; set; }

        public User SignedUser { get; set; }

        public Transaction SelectedTransaction { get; set; }

        //server related properties
        public string BinderEndPointUrl { get; set; }

        /// <summary>
        /// Set by CheckUploadUsingNativePlatform.
        /// </summary>
        public bool IsUsingNativePlatformToUpload { get; set; }

        public bool IsLocalEndpoint { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public DatabaseHelper DatabaseHelper { get; private set; }

        [Newtonsoft.Json.JsonIgnore]
        public ConnectivityManager ConnectivityManager { get; private set; }


        [Newtonsoft.Json.JsonIgnore]
        public Calratix.Clio.ClioQueue Clio { get; private set; }

        [Newtonsoft.Json.JsonIgnore]
        public UploadProcessor UploadProcessor { get; private set; }

        /// <summary>
        /// Hands the transaction to an uploader when ConnectivityManager allows image uploads.
        /// Otherwise it shows a toast and sets WaitingForConnection so that ResumeUploads can retry
        /// it. It does not add the transaction to TransactionUploadList.
        /// </summary>
        public void PushTransaction(TransactionUpload trans)
        {
            if (ConnectivityManager.CanUploadImage())
            {
                trans.WaitingForConnection = false;

                // Branches on the live Xamarin.Forms platform, not RunTimePlatform. iOS uses the
                // in-process UploadProcessor. Other platforms use the IUploadService
                // implementation, whose endpoint is set from the current settings before every
                // push.
                if (Xamarin.Forms.Device.RuntimePlatform == Device.iOS)
                {
                    Instance.UploadProcessor.Push(trans, CancellationToken.None);
                }
                else
                {
                    DependencyService.Get<IUploadService>().SetupEndPoint(Instance);
                    DependencyService.Get<IUploadService>().PushTransaction(trans);
                }
            }
            else
            {
                ToastMessage.ShowMessage(Resx.upload_when_wifi);
                trans.WaitingForConnection = true;
            }
        }

        /// <summary>
        /// True when at least one listed transaction was deferred by PushTransaction.
        /// </summary>
        public bool HasPendingTransactions()
        {
            return TransactionUploadList.Any(x => x.WaitingForConnection);
        }

        public void ResumeUploads()
        {
            // ToList takes a fixed copy of the pending transactions, so the loop is unaffected if
            // the collection changes while pushing.
            var pendingUploadedTransaction = TransactionUploadList.Where(x => x.WaitingForConnection).ToList();

            foreach (var pendingUploaded in pendingUploadedTransaction)
            {
                PushTransaction(pendingUploaded);
            }
        }

        /// <summary>
        /// Builds the shared services in a fixed order. The HTTP client factory comes first because
        /// NetworkHelper and the Clio queue need it. Next come analytics, then the database (app
        /// path only, blocking until Init finishes), then the uploader and the connectivity
        /// manager. Last, localized strings are copied into Helper. serviceResponse is stored only
        /// on the service path.
        /// </summary>
        public void Initialize(IServiceResponse serviceResponse = null)
        {
            if (!RunningFromService)
            {
                DependencyService = new DependencyManagement.XamarinDependencyService();
                RunTimePlatform = Xamarin.Forms.Device.RuntimePlatform;
            }
            else
            {
                // The service path fixes the platform to Android instead of reading
                // Xamarin.Forms.Device.
                RunTimePlatform = Device.Android;
            }

            var service = new ServiceCollection();
            // The "clio" named client gets the production Clio base address. "upload" gets none,
            // and NetworkHelper sets a base address on each client it creates.
            service.AddHttpClient("clio", (c) => {
                c.BaseAddress = Calratix.Clio.ClioQueue.ProductionEndpoint;
            });
            service.AddHttpClient("upload");

            var provider = service.BuildServiceProvider();
            var client = provider.GetRequiredService<IHttpClientFactory>();
            // NetworkHelper calls made before this assignment would use a null factory.
            NetworkHelper.Client = client;
            Clio = new Calratix.Clio.ClioQueue(client);

            Segment.Analytics.Initialize(Reporting.SegmentKey);
            if (!RunningFromService)
            {
                DatabaseHelper = new DatabaseHelper(DependencyService);
                // Wait() blocks the calling thread until the database is ready, so later code can
                // use DatabaseHelper right away.
                DatabaseHelper.Init().Wait();
            }

            UploadProcessor = new UploadProcessor();

            if (RunningFromService)
            {
                ServiceResponse = serviceResponse;
            }

            ConnectivityManager = new ConnectivityManager(RunningFromService);

            // Captures the resource strings of the culture current at this moment. Helper keeps
            // these values even if the culture changes later.
            Helper.ServiceConnected = Resx.txt_service_connected;
            Helper.FileExistDestination = Resx.msg_file_exist_destination;
            Helper.Done = Resx.done;
            Helper.Cancel = Resx.cancel;
            Helper.SelectImages = Resx.select_images;
        }

        /// <summary>
        /// Finds the item by transaction Identifier and ImageName and returns silently when either
        /// is unknown. On the UI thread it sets the item status, then reads the transaction's
        /// UploadStatusEnum. NotFound sets NotFound and Success sets Finished. Either of those two
        /// states also saves the transaction to the database before StatusChange subscribers and
        /// property listeners are notified.
        /// </summary>
        public void UpdateUploadItemStatus(string id, string imageName, Status status)
        {
            lock (uploadLock)
            {
                if (!RunningFromService)
                {
                    var transaction = TransactionUploadList.FirstOrDefault(x => x.Identifier == id);

                    var item = transaction?.TransactionUploadItemList.FirstOrDefault(x => x.ImageName == imageName);

                    if (item == null) return;

                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        item.Status = status;

                        if (transaction.UploadStatusEnum == Status.NotFound)
                        {
                            transaction.NotFound = true;
                        }
                        else if (transaction.UploadStatusEnum == Status.Success)
                        {
                            transaction.Finished = true;
                        }


                        var isFinalState = transaction.UploadStatusEnum == Status.Success
                            || transaction.UploadStatusEnum == Status.NotFound;

                        if (isFinalState)
                        {
                            await DatabaseHelper.SaveTransactionAsync(transaction);
                        }

                        MessagingCenter.Send(transaction, "StatusChange");
                        transaction.NotifyChanges();
                    });
                }
                else
                {
                    // On the service path no list or database is touched. The update goes through
                    // the ServiceResponse that was passed to Initialize.
                    ServiceResponse.SendTransactionUpdate(id, imageName, status);
                }
            }
        }

        /// <summary>
        /// Acts only on Success. It deletes the uploaded file, deletes its .jpg companion when the
        /// upload was a .pdf, and deletes a same-named file with no extension, then records
        /// analytics and posts a Clio result. Example: after /p/a.pdf uploads, /p/a.pdf, /p/a.jpg
        /// and /p/a are removed if present.
        /// </summary>
        public void UpdateUploadedImage(TransactionUpdateInfo transactionUpdateInfo, Status status)
        {
            if (status == Status.Success)
            {
                File.Delete(transactionUpdateInfo.FileName);
                var filenameWithoutExtension = Helper.GetFullPathWithoutExtension(transactionUpdateInfo.FileName);
                if (transactionUpdateInfo.FileName.EndsWith(".pdf") && File.Exists(filenameWithoutExtension + ".jpg"))
                {
                    File.Delete(filenameWithoutExtension + ".jpg");
                }

                if(File.Exists(filenameWithoutExtension))
                    File.Delete(filenameWithoutExtension);


                // The event is tracked under NetworkID, and SignedUser must already be set.
                Segment.Analytics.Client.Track(NetworkID, "Picture Uploaded", new Segment.Model.Properties()
                {
                    { "Username", Instance.SignedUser.Username },
                    { "Transaction Type", transactionUpdateInfo.TransactionType },
                    { "Transaction Number", transactionUpdateInfo.SearchString },
                    { "File Type", Path.GetExtension(transactionUpdateInfo.FileName) },
                    { "Size(MB)", transactionUpdateInfo.PictureSize },
                    { "Network type", Instance.ConnectivityManager.GetActiveNetworkProfile().ToString() },
                });

                Reporting.PostUploadSuccess(transactionUpdateInfo.TransactionType);
            }
        }

        /// <summary>
        /// Combines ClientType with IsLocalEndpoint into one of four ConnectionType values. Any
        /// other ClientType leaves ConnectionType unchanged, so SetClientType should run first.
        /// </summary>
        public void SetConnectionType()
        {
            if (IsLocalEndpoint)
            {
                if (ClientType == ClientType.FullyOnline)
                {
                    ConnectionType = ConnectionType.FullyOnlineLocal;
                }
                else if (ClientType == ClientType.OnGateway)
                {
                    ConnectionType = ConnectionType.OnGatewayLocal;
                }
            }
            else
            {
                if (ClientType == ClientType.FullyOnline)
                {
                    ConnectionType = ConnectionType.FullyOnlineGlobal;
                }
                else if (ClientType == ClientType.OnGateway)
                {
                    ConnectionType = ConnectionType.OnGatewayGlobal;
                }
            }
        }

        public void SetClientType(Uri global, Uri local)
        {
            if (global.HostNameType == UriHostNameType.IPv4 && local.HostNameType == UriHostNameType.IPv4)
            {
                ClientType = ClientType.FullyOnline;
            }
            else
            {
                ClientType = ClientType.OnGateway;
            }
        }

        /// <summary>
        /// Only iOS can upload natively. On WiFi it is always enabled. Off WiFi, an endpoint
        /// containing the fixed gateway host string is enabled without a probe, and any other
        /// endpoint is probed with TestEndpoint, which gives up after 5 seconds. Every other
        /// platform gets false. BinderEndPointUrl must be non-null on iOS off WiFi.
        /// </summary>
        public async Task CheckUploadUsingNativePlatform()
        {
            if (Instance.RunTimePlatform == Device.iOS)
            {
                if (ConnectivityManager.GetActiveNetworkProfile() == global::Xamarin.Essentials.ConnectionProfile.WiFi)
                {
                    IsUsingNativePlatformToUpload = true;
                }
                else if (!BinderEndPointUrl.Contains("appgw.vendor.example"))
                {
                    IsUsingNativePlatformToUpload = await NetworkHelper.TestEndpoint(BinderEndPointUrl);
                }
                else
                {
                    IsUsingNativePlatformToUpload = true;
                }
            }
            else
            {
                IsUsingNativePlatformToUpload = false;
            }
        }
    }
}
