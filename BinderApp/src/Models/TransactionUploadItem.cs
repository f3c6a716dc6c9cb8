/*
 * Represents one file's upload. GlobalSettings.Instance.IsUsingNativePlatformToUpload selects the
 * runner: a platform job from DependencyService, or a deferred task that wraps a supplied upload
 * function. The constructor stores the function and calls Reset to prepare an unstarted task.
 * Start then hands fresh TransactionUpdateInfo to the platform job, or starts the task. UploadTask
 * exposes the running upload so callers can await its result, and CreateNew builds an item that
 * uploads through ServerController.
 */
using BinderApp.Helpers;
using BinderApp.Interfaces;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BinderApp.Models
{
    public class TransactionUploadItem
    {
        /// <summary>
        /// When the outer task runs, it returns the upload task that _op creates; it stays
        /// unstarted until Start.
        /// </summary>
        private Task<Task<bool>> _job;
        private Func<Task<bool>> _op;

        public IUploadItemJob _uploadItemJob;

        public string ParentIdentifier { get; set; }
        public Transaction Transaction { get; set; }
        public string Path { get; set; }
        public string ImageName { get; set; }
        public string GUID { get; set; }

        /// <summary>
        /// In task mode this is the inner task, read from _job.Result, which waits for the outer
        /// task to finish running _op.
        /// </summary>
        public Task<bool> UploadTask
        {
            get
            {
                if (GlobalSettings.Instance.IsUsingNativePlatformToUpload)
                    return _uploadItemJob.CurrentTask;
                else
                    return _job.Result;
            }
        }

        /// <summary>
        /// Reset sets it back to WaitingToStart; Start does not change it.
        /// </summary>
        public Status Status { get; set; } = Status.WaitingToStart;

        public TransactionUploadItem(Func<Task<bool>> op)
        {
            _op = op;
            // A new job instance is requested for each item, so items never share a platform job.
            if (GlobalSettings.Instance.IsUsingNativePlatformToUpload)
                _uploadItemJob = DependencyService.Get<IUploadItemJob>(DependencyFetchTarget.NewInstance);
            Reset();
        }

        /// <summary>
        /// Used only by Start in native mode. Transaction must be set first, and Url is read from
        /// GlobalSettings on each call.
        /// </summary>
        private TransactionUpdateInfo CreateUpdateInfo()
        {
            return new TransactionUpdateInfo()
            {
                FileName = Path,
                Url = GlobalSettings.Instance.BinderEndPointUrl,
                Identifier = ParentIdentifier,
                ImageName = ImageName,
                GUID = Transaction.TransactionGuid,
                SearchString = Transaction.TransactionNumber,
                TransactionType = Transaction.TransactionAbbr
            };
        }

        /// <summary>
        /// Ignored while uploading, or while the task or the upload it returned is running. Otherwise
        /// the status goes back to WaitingToStart and a new unstarted task replaces the old one,
        /// since a Task can be started only once.
        /// </summary>
        public void Reset()
        {
            if (GlobalSettings.Instance.IsUsingNativePlatformToUpload)
            {
                if (Status == Status.Uploading)
                    return;

                _uploadItemJob?.Reset();
                Status = Status.WaitingToStart;
            }
            else
            {
                if (_job != null && (_job.Status == TaskStatus.Running || _job.Status == TaskStatus.RanToCompletion && !_job.Result.IsCompleted))
                    return;

                Status = Status.WaitingToStart;
                _job = new Task<Task<bool>>(_op);
            }
        }

        public void Start()
        {
            if (GlobalSettings.Instance.IsUsingNativePlatformToUpload)
            {
                // Each start gives the job a newly built TransactionUpdateInfo.
                if (Status != Status.Uploading)
                {
                    _uploadItemJob.SetInfo(CreateUpdateInfo());
                    _uploadItemJob.Start();
                }
            }
            else if (_job.Status == TaskStatus.Created)
                _job.Start();
        }

        /// <summary>
        /// When recoverFromFileSystem is true and a file exists at
        /// Helper.GetFullPathWithoutExtension(filePath) plus '.pdf', that file is uploaded instead.
        /// ImageName still comes from the original path, so 'scan1.jpg' keeps the name 'scan1'.
        /// </summary>
        public static TransactionUploadItem CreateNew(string filePath, TransactionUpload transactionUpload, bool recoverFromFileSystem)
        {
            var filePathTemp = filePath;
            if (recoverFromFileSystem && System.IO.File.Exists(Helper.GetFullPathWithoutExtension(filePath) + ".pdf"))
                filePathTemp = Helper.GetFullPathWithoutExtension(filePath) + ".pdf";

            var imageName = System.IO.Path.GetFileNameWithoutExtension(filePath);
            return new TransactionUploadItem(() => {
                return ServerController.UploadImage(new ServerController.UploadJob()
                {
                    Path = filePathTemp,
                    ImageName = imageName,
                    TransactionType = transactionUpload.Transaction.TransactionAbbr,
                    Guid = transactionUpload.Transaction.TransactionGuid,
                    TransactionID = transactionUpload.Identifier,
                    TransactionNumber = transactionUpload.Transaction.TransactionNumber,
                    SearchString = transactionUpload.Transaction.TransactionNumber
                });
            })
            {
                ParentIdentifier = transactionUpload.Identifier,
                GUID = transactionUpload.Transaction.TransactionGuid,
                ImageName = imageName,
                Path = filePathTemp,
                Transaction = transactionUpload.Transaction
            };
        }
    }
}
