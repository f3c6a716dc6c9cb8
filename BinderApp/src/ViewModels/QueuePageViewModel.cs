/*
 * Shows the upload queue from GlobalSettings. This view model holds that same collection instance,
 * so any change shows in both places.
 */
using System;
using System.Threading.Tasks;
using BinderApp.Helpers;
using BinderApp.Models;
using Xamarin.Forms;

namespace BinderApp.ViewModels
{
    class QueuePageViewModel : BaseViewModel
    {
        public bool IsSelectionModeEnabled { get; set; } = false;
        public Command LoadItemsCommand { get; set; }

        public ObservableRangeCollection<TransactionUpload> TransactionQueueItem { get; set; }

        public int Count { get { return TransactionQueueItem.Count; } }

        public void DeselectItems()
        {
            foreach (var item in TransactionQueueItem)
                item.IsSelected = false;
        }

        public QueuePageViewModel()
        {

            TransactionQueueItem = GlobalSettings.Instance.TransactionUploadList;

            // Clears the selection on every item of the shared queue each time this view model is
            // created.
            DeselectItems();

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
        }

        async Task ExecuteLoadItemsCommand()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            // Loading fetches nothing; it only asks the collection to announce that its items
            // changed.
            TransactionQueueItem.NotifyItemChanged();

            IsBusy = false;
        }
    }
}
