/*
 * Tracks the upload of a batch of files for one transaction. UploadFiles lists the paths, and
 * LoadItems or ResetPendingItems turns them into TransactionUploadItem jobs. The item statuses
 * feed UploadStatusEnum, which the text properties turn into localized display text. The item list
 * is left out of the JSON, so after PrepareTransaction the items must be rebuilt with LoadItems.
 * Callers use NotifyChanges to refresh bound views.
 */
using BinderApp.Helpers;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using static BinderApp.Helpers.ServerController;

namespace BinderApp.Models
{
    public class TransactionUpload : INotifyPropertyChanged
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string NetworkId { get; set; }
        public string Identifier { get; set; }
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Links to the Transaction row; the OneToOne cascade reads and inserts that Transaction
        /// together with this row.
        /// </summary>
        [ForeignKey(typeof(Transaction))]
        public int TransactionId { get; set; }

        [OneToOne(CascadeOperations = CascadeOperation.CascadeRead | CascadeOperation.CascadeInsert)]
        public Transaction Transaction { get; set; }
        public bool Finished { get; set; }

        /// <summary>
        /// Ignored by both JSON and SQLite-net, so it exists only in memory. When true, it yields
        /// WaitingForWifi unless NotFound or Finished is also set.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public bool WaitingForConnection { get; set; }

        private bool isSelected = false;

        [JsonIgnore]
        [Ignore]
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        [JsonIgnore]
        [Ignore]
        public List<TransactionUploadItem> TransactionUploadItemList { get; private set; } = new List<TransactionUploadItem>();

        /// <summary>
        /// The denominator of UploadStatusDescription. When Finished or NotFound is set, this count
        /// is the only one read.
        /// </summary>
        public int InitialItemsCount { get; set; }
        public bool NotFound { get; set; }

        /// <summary>
        /// The setter ignores its value and only raises PropertyChanged; NotifyChanges relies on
        /// this.
        /// </summary>
        public string UploadStatusDescription
        {
            get
            {
                if (Finished)
                {
                    return string.Format("{0} {1} {2}", InitialItemsCount, i18n.AppResource.of, InitialItemsCount);
                }
                else if (NotFound)
                {
                    return string.Format("0 {0} {1}", i18n.AppResource.of, InitialItemsCount);
                }

                var countDone = TransactionUploadItemList.Count(x => x.Status == Status.Success);
                // Items not created yet count as done. For example, with InitialItemsCount 5 and
                // three items, two of them Success, countNotCreated is 2 and countDone is 2, which
                // gives 4, then the localized 'of' text, then 5.
                var countNotCreated = InitialItemsCount - TransactionUploadItemList.Count;
                return string.Format("{0} {1} {2}", countNotCreated + countDone, i18n.AppResource.of, InitialItemsCount);
            }
            set
            {
                OnPropertyChanged("UploadStatusDescription");
            }
        }

        public string UploadStatus
        {
            get
            {
                switch (UploadStatusEnum)
                {
                    case Status.Success:
                        return i18n.AppResource.done;
                    case Status.Failed:
                        return i18n.AppResource.error;
                    case Status.Uploading:
                        return i18n.AppResource.uploading;
                    case Status.Unknown:
                        return i18n.AppResource.unknown;
                    case Status.WaitingToStart:
                        return i18n.AppResource.error;
                    case Status.NotFound:
                        return i18n.AppResource.not_found;
                    case Status.WaitingForWifi:
                        return i18n.AppResource.pending;
                    default:
                        return i18n.AppResource.uploading;
                }
            }
            // Ignores its value and only raises PropertyChanged.
            set
            {
                OnPropertyChanged("UploadStatus");
            }
        }

        /// <summary>
        /// The checks run in order: NotFound, then Finished, then WaitingForConnection. After that,
        /// the first item in list order whose status is Failed, WaitingToStart, Uploading or
        /// NotFound decides the result. Other statuses are skipped, and an empty list gives
        /// Success.
        /// </summary>
        public Status UploadStatusEnum
        {
            get
            {
                if (NotFound)
                    return Status.NotFound;
                if (Finished)
                    return Status.Success;
                if (WaitingForConnection)
                    return Status.WaitingForWifi;

                foreach (var item in TransactionUploadItemList)
                {
                    switch (item.Status)
                    {
                        case Status.Failed:
                        case Status.WaitingToStart:
                            return Status.Failed;
                        case Status.Uploading:
                            return Status.Uploading;
                        case Status.NotFound:
                            return Status.NotFound;
                        default:
                            continue;
                    }
                }

                return Status.Success;
            }
        }

        /// <summary>
        /// Does nothing while UploadStatusEnum reports Uploading. Unknown or WaitingToStart items
        /// are replaced by fresh ones from CreateNew, which may pick a .pdf file from disk, and
        /// move to the end of the list. UploadFiles then holds only those pending paths.
        /// </summary>
        public void ResetPendingItems()
        {
            if (UploadStatusEnum == Status.Uploading)
                return;

            var pendingItems = TransactionUploadItemList.FindAll(x => x.Status == Status.Unknown || x.Status == Status.WaitingToStart);
            TransactionUploadItemList = TransactionUploadItemList.FindAll(x => x.Status != Status.Unknown && x.Status != Status.WaitingToStart);
            UploadFiles.Clear();

            foreach (var pendingItem in pendingItems)
            {
                TransactionUploadItemList.Add(TransactionUploadItem.CreateNew(pendingItem.Path,this, true));
                UploadFiles.Add(pendingItem.Path);
            }
        }

        /// <summary>
        /// Takes the transaction and network ID from GlobalSettings. Newtonsoft.Json also calls
        /// this public parameterless constructor when deserializing, then overwrites the values
        /// found in the JSON.
        /// </summary>
        public TransactionUpload()
        {
            Identifier = Guid.NewGuid().ToString();
            TimeStamp = DateTime.Now;
            Transaction = GlobalSettings.Instance.SelectedTransaction;
            NetworkId = GlobalSettings.Instance.NetworkID;
            UploadFiles = new List<string>();
        }

        public TransactionUpload(Transaction transaction)
        {
            Identifier = Guid.NewGuid().ToString();
            TimeStamp = DateTime.Now;
            Transaction = transaction;
            NetworkId = GlobalSettings.Instance.NetworkID;
            TransactionUploadItemList = new List<TransactionUploadItem>();
            UploadFiles = new List<string>();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Ignored by SQLite-net but kept in the JSON, so a serialized batch keeps the paths that
        /// LoadItems needs.
        /// </summary>
        [Ignore]
        public List<string> UploadFiles { get; set; }

        /// <summary>
        /// Appends one item per path without clearing the list, so a second call adds duplicates.
        /// Each lambda captures its own filePath and reads Transaction only when it runs. No .pdf
        /// substitute is looked for here.
        /// </summary>
        public void LoadItems()
        {
            foreach (var filePath in UploadFiles)
            {
                var imageName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                var item = new TransactionUploadItem(() => {
                    return UploadImage(new UploadJob()
                    {
                        Path = filePath,
                        ImageName = imageName,
                        TransactionType = Transaction.TransactionAbbr,
                        Guid = Transaction.TransactionGuid,
                        TransactionID = Identifier,
                        TransactionNumber = Transaction.TransactionNumber,
                        SearchString = Transaction.TransactionNumber
                    });
                })
                {
                    ParentIdentifier = Identifier,
                    GUID = Transaction.TransactionGuid,
                    ImageName = imageName,
                    Path = filePath,
                    Transaction = Transaction,
                };
                TransactionUploadItemList.Add(item);
            }
        }

        public static TransactionUpload PrepareTransaction(string serialized)
        {
            return JsonConvert.DeserializeObject<TransactionUpload>(serialized);
        }

        public string SerializeTransaction()
        {
            return JsonConvert.SerializeObject(this);
        }

        public void NotifyChanges()
        {
            UploadStatusDescription = "";
            UploadStatus = "";
        }
    }
}
