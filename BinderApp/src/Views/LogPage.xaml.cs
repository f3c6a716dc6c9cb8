/*
 * Shows the upload queue page, binding its content to a QueuePageViewModel and adding or removing
 * toolbar buttons based on selection mode and ServerController.IsRetryVisible. The delete button
 * works in two steps: the first press turns on selection mode, and a press while it is on deletes
 * each selected item from the database and the global upload list. Taps toggle an item's
 * selection, and cancel leaves selection mode and clears the choices. Both the delete and cancel
 * paths then redraw the toolbar and reload the items through LoadItemsCommand.
 */
using System;
using System.Linq;
using BinderApp.Helpers;
using BinderApp.Models;
using BinderApp.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BinderApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogPage : ContentPage
    {
        /// <summary>
        /// Kept so the handlers can read and change selection mode and the item list that the page
        /// content is bound to.
        /// </summary>
        readonly QueuePageViewModel queuePageViewModel;

        public LogPage()
        {
            InitializeComponent();

            // Sets the binding context on Content and stores the same instance in the field for
            // the handlers.
            Content.BindingContext = queuePageViewModel = new QueuePageViewModel();

            if (ServerController.IsRetryVisible())
            {
                AddRemoveToolbarButton(true, "","refresh.png", "MenuRetry", OnRetryButtonClicked);
            }

            // Each StatusChange message re-checks retry visibility, but only outside selection
            // mode, so the retry button stays hidden while items are being selected.
            Xamarin.Forms.MessagingCenter.Subscribe<TransactionUpload>(this, "StatusChange", (item) =>
            {
                if (!queuePageViewModel.IsSelectionModeEnabled)
                {
                    if (ServerController.IsRetryVisible())
                    {
                        AddRemoveToolbarButton(true, "", "refresh.png", "MenuRetry", OnRetryButtonClicked);
                    }
                    else
                    {

                        AddRemoveToolbarButton(false, "", "", "MenuRetry", null);
                    }
                }

            });

            Title = i18n.AppResource.uploads_menu;

        }

        /// <summary>
        /// Starts an upload of all pending items through ServerController.
        /// </summary>
        async void OnRetryButtonClicked(object sender, EventArgs e)
        {
            await ServerController.UploadPendingItems();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        async void OnDeleteButtonClicked(object sender, EventArgs e)
        {

            if (queuePageViewModel.IsSelectionModeEnabled)
            {
                // Walks the bound list by index. When a selected item's database delete reports
                // more than zero rows, the entry at that index is removed from the global upload
                // list, and i is stepped back so the next pass reads position i again. For
                // example, if item 1 is deleted, i goes from 1 back to 0 and then returns to 1.
                for (int i = 0; i < queuePageViewModel.TransactionQueueItem.Count; i++)
                {
                    TransactionUpload itemToDelete = queuePageViewModel.TransactionQueueItem[i];

                    if (itemToDelete.IsSelected)
                    {
                        int result = await GlobalSettings.Instance.DatabaseHelper.DeleteTransactionAsync(itemToDelete);
                        if (result > 0)
                        {
                            GlobalSettings.Instance.TransactionUploadList.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }
            else
            {
                // The first press only turns on selection mode, and nothing is deleted.
                queuePageViewModel.IsSelectionModeEnabled = true;
            }

            // Runs after either branch, so the toolbar and item list match the current mode.
            ShowHideSelectionUI(queuePageViewModel.IsSelectionModeEnabled);

            queuePageViewModel.LoadItemsCommand.Execute(null);
        }

        void ShowHideSelectionUI(bool selection)
        {

            // Entering selection mode adds a cancel button and removes the retry button. Leaving
            // it removes cancel and restores retry if it is still visible.
            if (selection)
            {
                var item = ToolbarItems.First(x => x.ClassId == "MenuDelete");
                item.IconImageSource = "delete_icon.png";
                AddRemoveToolbarButton(true, "", "cancel_icon.png", "cancelButton", OnCancelSelection);

                if (ServerController.IsRetryVisible())
                {
                    AddRemoveToolbarButton(false, "", "refresh.png", "MenuRetry", null);
                }
                
            }
            else
            {
                var item = ToolbarItems.First(x => x.ClassId == "MenuDelete");
                item.IconImageSource = "delete_icon.png";
                AddRemoveToolbarButton(false, "", "", "cancelButton", null);

                if (ServerController.IsRetryVisible())
                {
                    AddRemoveToolbarButton(true, "","refresh.png", "MenuRetry", OnRetryButtonClicked);
                }
            }
        }

         void OnCancelSelection(object sender, EventArgs e)
        {
            queuePageViewModel.IsSelectionModeEnabled = false;
            queuePageViewModel.DeselectItems();
            ShowHideSelectionUI(queuePageViewModel.IsSelectionModeEnabled);
            queuePageViewModel.LoadItemsCommand.Execute(null);
        }

        void OnItemTapped(object sender, EventArgs e)
        {
            // Taps outside selection mode are ignored, and items with Status.Uploading cannot be
            // toggled.
            if (queuePageViewModel.IsSelectionModeEnabled)
            {
                var lv = sender as ListView;
                // The cast expects the sender to be a ListView whose selected item is a
                // TransactionUpload.
                TransactionUpload selectedItem = (TransactionUpload)lv.SelectedItem;

                if (selectedItem.UploadStatusEnum != Status.Uploading)
                {
                    selectedItem.IsSelected = !selectedItem.IsSelected;
                }
            }
        }

        //adds and removes toolbar button for selection mode
        private void AddRemoveToolbarButton(bool add, string title, string icon, string name, EventHandler clickEvent, string automationId="")
        {
            // ClassId serves as the key. Adding skips a name that is already present, and removing
            // deletes only the first match and does nothing if no match is found.
            if (add)
            {
                if (ToolbarItems.Any(x=> x.ClassId == name))
                {
                    //already exists
                    return;
                }
                //add
                var toolbarItem = new ToolbarItem
                {
                    
                    Order = ToolbarItemOrder.Primary,
                    AutomationId = automationId,
                    ClassId = name,
                    IconImageSource = icon,
                    Priority = 0,
                    Text = title
                };

                // The removal path passes null here, and adding a null handler attaches nothing.
                toolbarItem.Clicked += clickEvent;

                ToolbarItems.Add(toolbarItem);
            }
            else
            {
                for (var i = 0; i < ToolbarItems.Count; i++)
                {
                    if (ToolbarItems[i].ClassId == name)
                    {
                        ToolbarItems.RemoveAt(i);
                        break;
                    }
                }
            }
        }
    }
}
