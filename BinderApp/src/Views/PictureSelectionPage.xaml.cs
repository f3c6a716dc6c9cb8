/*
 * Code-behind for a page that lists pictures pending upload for the selected transaction and lets
 * the user attach more, delete some or submit all of them. The page keeps one view model, which
 * holds the picture items and the selection state, while Helper's pending-file count decides
 * whether the list or the empty placeholder shows. A selection mode, switched from the trash
 * toolbar button, changes the toolbar icons, the submit button's text and what tapping a picture
 * does. The fireToggleEvent flag keeps the Select All handler from reacting when code sets the
 * switch. Toolbar buttons are added and removed at runtime and matched by their ClassId.
 */
using BinderApp.ViewModels;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PhotoApp.Interfaces;
using BinderApp.Helpers;
using System.Threading.Tasks;
using Plugin.StoreReview;
using BinderApp.i18n;
using BinderApp.CustomControls;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace BinderApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PictureSelectionPage : ContentPage
    {
        /// <summary>
        /// Created once in the constructor and shared by every handler, so selection state and
        /// loaded items last while the page is alive.
        /// </summary>
        readonly PictureSelectionPageViewModel picViewModel;
        /// <summary>
        /// Set after a picture is opened, so the next OnAppearing reloads the list instead of
        /// reusing the cached items.
        /// </summary>
        public bool ReloadPics { get; set; }
        /// <summary>
        /// Turned false around code that sets switchSelectAll.IsToggled, so
        /// OnSelectAllButtonClicked returns early and does not change the selection.
        /// </summary>
        private bool fireToggleEvent = true;

        public PictureSelectionPage()
        {
            InitializeComponent();

            // The binding context goes on the page's Content, not on the page itself, and the same
            // instance is kept in picViewModel for the handlers.
            Content.BindingContext = picViewModel = new PictureSelectionPageViewModel();

            // Keeps the content clear of the iOS status bar and notch insets.
            this.On<iOS>().SetUseSafeArea(true);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            // Loads when nothing is cached or a reload was requested. Otherwise the cached items
            // are kept, but selection mode is left and EnterSelection(false) is called.
            if (picViewModel.PicItems.Count == 0 || ReloadPics)
                picViewModel.LoadItemsCommand.Execute(null);
            else
            {
                picViewModel.IsSelectionModeEnabled = false;
                picViewModel.EnterSelection(false);
            }

            // Visibility follows the pending-file state from Helper, not the count of loaded
            // items.
            if (Helper.AreFilesPending())
            {
                PicturesEmpty.IsVisible = false;
                PicturesListView.IsVisible = true;
                SubmitButton.IsVisible = true;
            }
            else
            {
                PicturesEmpty.IsVisible = true;
                // The 200 top padding pushes the empty placeholder down the screen.
                PicturesEmpty.Padding = new Thickness(16, 200, 16, 0);
                PicturesListView.IsVisible = false;
                SubmitButton.IsVisible = false;
            }

            // Runs after the selection flag is reset above, so the attach button is restored
            // whenever selection mode was left.
            ShowHideToolbarIcons();

            // Gives, for example, "1234 | Delivery" from the selected transaction's number and
            // type.
            Title = GlobalSettings.Instance.SelectedTransaction.TransactionNumber + " | " + GlobalSettings.Instance.SelectedTransaction.TransactionType;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Resets the selection UI when the page is hidden. The view model's selection flag is
            // reset later, in OnAppearing.
            ShowHideSelectionUI(false);
        }

        async void OnImageClicked(object sender, EventArgs e)
        {
            try
            {
                // The sender's PictureName is matched against PicturePath. If no item matches,
                // First throws and the catch below ends the handler.
                ImageSelection customImage = (ImageSelection)sender;
                var item = picViewModel.PicItems.First(x => x.PicturePath == customImage.PictureName);
                int index = picViewModel.PicItems.IndexOf(item);

                //If selection mode is enabled mark this picture as selected
                if (picViewModel.IsSelectionModeEnabled)
                {
                    // Taps toggle selection. For example, with 3 pictures and 2 selected, tapping
                    // the third makes IsAllSelected true, so the Select All switch is turned on
                    // without firing its handler.
                    item.IsSelected = !item.IsSelected;
                    UpdateSelectionText();

                    //Verify if all items are selected and make sure the switch is On
                    if (!picViewModel.IsAllSelected())
                    {
                        // The flag is cleared while setting the switch, so
                        // OnSelectAllButtonClicked does not deselect every item in reaction.
                        fireToggleEvent = false;
                        switchSelectAll.IsToggled = false;
                        fireToggleEvent = true;
                        return;
                    }

                    // Only reached when every item is selected; if the switch is already on,
                    // nothing changes.
                    if (!switchSelectAll.IsToggled)
                    {
                        fireToggleEvent = false;
                        switchSelectAll.IsToggled = true;
                        fireToggleEvent = true;
                        return;
                    }
                    
                }
                else
                {
                    //Open image on tap
                    await App.RootPage.Detail.Navigation.PushAsync(new PicturePage(item.PicturePath + ".jpg", index));
                    // Marks the list for reload when the page reappears, because the picture page
                    // may have changed the files.
                    ReloadPics = true;
                }
            }
            catch (Exception)
            {
                
            }
        }

        async void OnCameraButtonClicked(object sender, EventArgs e)
        {
            // Goes back to the previous page, which the button treats as the camera.
            await App.RootPage.Detail.Navigation.PopAsync();
        }

        /// <summary>
        /// Switches the toolbar, the selection grid and the submit button between selection mode
        /// (true) and normal mode (false).
        /// </summary>
        void ShowHideSelectionUI(bool selection)
        {
            if (selection)
            {
                GridSelectionPage.IsVisible = true;

                //Replace Trash Can icon for Cancel icon
                if (ToolbarItems.Any(x => x.ClassId == "MenuDelete"))
                    (ToolbarItems.First(x => x.ClassId == "MenuDelete")).IconImageSource = "cancel_icon.png";

                // Attaching is not offered while selecting, and the submit button becomes the
                // delete action.
                AddRemoveToolbarButton(false, "", "", "MenuAttach");

                SubmitButton.Text = i18n.AppResource.delete;
            }
            else
            {
                GridSelectionPage.IsVisible = false;
                // Turns the switch off without running its handler, so the next selection session
                // starts unchecked.
                fireToggleEvent = false;
                switchSelectAll.IsToggled = false;
                fireToggleEvent = true;

                //Replace Cancel icon for Trash Can icon
                if (ToolbarItems.Any(x => x.ClassId == "MenuDelete"))
                    (ToolbarItems.First(x => x.ClassId == "MenuDelete")).IconImageSource = "delete_icon.png";

                // Re-adds the attach button. AddRemoveToolbarButton skips the add if one with this
                // ClassId already exists.
                AddRemoveToolbarButton(true, "", "attach.png", "MenuAttach", OnGalleryClicked);

                SubmitButton.Text = i18n.AppResource.submit;

                selectedAmount.Text = "";

                // Checked again because deletions may have emptied the pending files while in
                // selection mode.
                if (Helper.AreFilesPending())
                {
                    PicturesEmpty.IsVisible = false;
                    PicturesListView.IsVisible = true;
                    SubmitButton.IsVisible = true;
                }
                else
                {
                    PicturesEmpty.IsVisible = true;
                    PicturesEmpty.Padding = new Thickness(16, 200, 16, 0);
                    PicturesListView.IsVisible = false;
                    SubmitButton.IsVisible = false;
                }

                ShowHideToolbarIcons();
            }
        }

        /// <summary>
        /// Handler of the trash toolbar button, which toggles selection mode. It does nothing when
        /// there are no files to upload.
        /// </summary>
        void OnSelectButtonClicked(object sender, EventArgs e)
        {
            if (!picViewModel.IsSelectionModeEnabled)
            {
                //Show buttons if selection is possible
                if (Helper.GetFilesToUploadCount() == 0)
                    return;

                picViewModel.IsSelectionModeEnabled = true;
                // Passes false, the same value sent when the Select All switch is turned off.
                picViewModel.EnterSelection(false);

                UpdateSelectionText();
            }
            else
            {
                picViewModel.IsSelectionModeEnabled = false;
                picViewModel.EnterSelection(false);
            }

            ShowHideSelectionUI(picViewModel.IsSelectionModeEnabled);
        }

        /// <summary>
        /// Passes the switch state to EnterSelection, but only in selection mode and only when the
        /// toggle came from the user.
        /// </summary>
        void OnSelectAllButtonClicked(object sender, EventArgs e)
        {
            if (!fireToggleEvent)
                return;

            Switch senderSwitch = (Switch)sender;

            if (picViewModel.IsSelectionModeEnabled)
            {
                if (senderSwitch.IsToggled)
                    picViewModel.EnterSelection(true);
                else
                    picViewModel.EnterSelection(false);

                UpdateSelectionText();
            }
        }

        void UpdateSelectionText()
        {
            //Update selection text
            selectedAmount.Text = picViewModel.GetAmountSelected().ToString() + " " + i18n.AppResource.of + " " + Helper.GetFilesToUploadCount();
        }

        void OnCancelSelection(object sender, EventArgs e)
        {
            picViewModel.IsSelectionModeEnabled = false;
            picViewModel.EnterSelection(false);
            ShowHideSelectionUI(picViewModel.IsSelectionModeEnabled);
        }

        async void OnGalleryClicked(object sender, EventArgs e)
        {
            bool result = false;
            string message = "";

            // iOS asks whether to pick from the gallery or from documents. Cancelling leaves
            // result false and message empty, so nothing is shown. Other platforms go straight to
            // the gallery.
            if (Device.RuntimePlatform == Device.iOS)
            {
                string selection = await DisplayActionSheet(i18n.AppResource.attach_from, i18n.AppResource.cancel, null, i18n.AppResource.gallery, i18n.AppResource.documents);

                if (selection == i18n.AppResource.gallery)
                    (result, message) = await DependencyService.Get<IPicturePicker>().MoveGalleryImageToUploadFolder();
                else if (selection == i18n.AppResource.documents)
                    (result, message) = await DependencyService.Get<IPicturePicker>().MoveDocumentToUploadFolder();
            }
            else
            {
                (result, message) = await DependencyService.Get<IPicturePicker>().MoveGalleryImageToUploadFolder();
            }

            if (result)
            {
                //Update the picture list
                picViewModel.LoadItemsCommand.Execute(null);

                // Runs when the first file is attached while the empty placeholder is showing: the
                // list and submit button are revealed and the toolbar is rebuilt so the trash
                // button appears.
                if (PicturesEmpty.IsVisible && picViewModel.PicItems.Count > 0)
                {
                    picViewModel.EnterSelection(false);
                    PicturesEmpty.IsVisible = false;
                    PicturesListView.IsVisible = true;
                    SubmitButton.IsVisible = true;
                    ShowHideToolbarIcons();
                }
            }
            else if (!String.IsNullOrEmpty(message))
                await DisplayAlert("", message, AppResource.got_it);
        }

        /// <summary>
        /// In selection mode the submit button deletes the selected pictures after confirmation.
        /// Otherwise it uploads every pending file.
        /// </summary>
        async void OnSubmitButtonClicked(object sender, EventArgs e)
        {
            if (Helper.GetFilesToUploadCount() == 0)
                return;

            //If selection mode is enabled, delete pictures
            if (picViewModel.IsSelectionModeEnabled)
            {
                if (picViewModel.GetAmountSelected() == 0)
                {
                    await DisplayAlert(AppResource.msg_no_pictures_selected, AppResource.msg_sel_attachment_del, AppResource.got_it);
                }
                else if (picViewModel.IsSelectionModeEnabled)
                {
                    // For 3 selected pictures the message is the delete prompt, then "3", then the
                    // attachments word, then "?". Exactly one selected uses the singular message
                    // instead.
                    string msg = AppResource.msg_delete_pictures + " " + picViewModel.GetAmountSelected().ToString() + " " + AppResource.attachments + "?";

                    if (picViewModel.GetAmountSelected() == 1)
                        msg = AppResource.msg_delete_picture;

                    if (await DisplayAlert(AppResource.confirm, msg, AppResource.delete, AppResource.cancel))
                    {
                        if (picViewModel.DeleteSelected())
                        {
                            // Flips the mode, which is true here, back to false, then reloads and
                            // restores the normal UI. Nothing changes when DeleteSelected returns
                            // false.
                            picViewModel.IsSelectionModeEnabled = !picViewModel.IsSelectionModeEnabled;
                            picViewModel.LoadItemsCommand.Execute(null);
                            ShowHideSelectionUI(picViewModel.IsSelectionModeEnabled);
                        }
                    }
                }
            }
            else
            {
                //Show upload prompt
                string msg = AppResource.msg_upload_attachments + " " + Helper.GetFilesToUploadCount().ToString() + " " + AppResource.attachments + "?";

                if (Helper.GetFilesToUploadCount() == 1)
                    msg = AppResource.msg_upload_attachment;

                if (await DisplayAlert("", msg, AppResource.yes, AppResource.no))
                {
                    //--------------------------------------------------------
                    //Offer Wi-Fi only uploads the first time an upload runs on cellular
                    if (!GlobalSettings.Instance.DatabaseHelper.AppConfigurations.FirstTimeWifiMessageShown && GlobalSettings.Instance.ConnectivityManager.GetActiveNetworkProfile() == Xamarin.Essentials.ConnectionProfile.Cellular)
                    {
                        GlobalSettings.Instance.DatabaseHelper.AppConfigurations.FirstTimeWifiMessageShown = true;
                        GlobalSettings.Instance.DatabaseHelper.UpdateConfig();

                        if (await DisplayAlert("", AppResource.msg_you_can_now_upload, AppResource.enable, AppResource.cancel))
                        {
                            GlobalSettings.Instance.DatabaseHelper.AppConfigurations.UseWifiForUploads = true;
                            GlobalSettings.Instance.DatabaseHelper.UpdateConfig();
                        }

                        //Send analytics event
                        Segment.Analytics.Client.Track(GlobalSettings.Instance.NetworkID,
                        "Settings Changed", new Segment.Model.Properties()
                        {
                            { "Username", GlobalSettings.Instance.SignedUser.Username },
                            { "Settings Type", "Network settings First Time" },
                            { "Value", GlobalSettings.Instance.DatabaseHelper.AppConfigurations.UseWifiForUploads ? "Wifi" : "Cellular" },
                            { "Network type", GlobalSettings.Instance.ConnectivityManager.GetActiveNetworkProfile().ToString() },
                        });
                    }
                    //--------------------------------------------------------

                    //Continue to Upload
                    await UploadFiles();

                    // After the upload finishes, the page sends "PopToRoot" through
                    // MessagingCenter when no picture is selected.
                    if (picViewModel.GetAmountSelected() == 0)
                    {
                        //Go back
                        MessagingCenter.Send<ContentPage>(this, "PopToRoot");
                    }
                }
            }          
        }

        /// <summary>
        /// Images are copied into the upload folder before the server upload starts, and the
        /// upload's task is returned so the caller can await it.
        /// </summary>
        Task UploadFiles()
        {
            //Copy images to upload folder
            ImageFileHelper.CopyImagesToUploadFolder();

            //Send to server
            return ServerController.UploadFiles();
        }

        private void ShowHideToolbarIcons()
        {
            //Hide and add toolbar icons (dynamic toolbar)
            if (Helper.AreFilesPending())
            {
                // Removing and re-adding the attach button after the delete button keeps the
                // order. Each add inserts at position 0, so attach ends up left of delete.
                AddRemoveToolbarButton(false, "", "", "MenuAttach");
                AddRemoveToolbarButton(true, "", "delete_icon.png", "MenuDelete", OnSelectButtonClicked);
                AddRemoveToolbarButton(true, "", "attach.png", "MenuAttach", OnGalleryClicked);  
            }
            else
            {
                AddRemoveToolbarButton(false, "", "", "MenuDelete");
            }

            //Control toolbar
            if (!picViewModel.IsSelectionModeEnabled)
                AddRemoveToolbarButton(true, "", "attach.png", "MenuAttach", OnGalleryClicked);
            else
                AddRemoveToolbarButton(false, "", "", "MenuAttach");
        }

        /// <summary>
        /// Adding does nothing if a button with the same ClassId exists, so repeated calls leave a
        /// single copy. Removing takes out only the first match. A null clickEvent adds a button
        /// with no click handler.
        /// </summary>
        private void AddRemoveToolbarButton(bool add, string title, string icon, string name, EventHandler clickEvent = null)
        {

            if (add)
            {
                //Check if button exist
                if (ToolbarItems.Any(x => x.ClassId == name))
                    return;

                var actionIcon = new ToolbarItem
                {
                    Order = ToolbarItemOrder.Primary,
                    ClassId = name,
                    IconImageSource = icon,
                    Priority = 0,
                    Text = title
                };
                
                actionIcon.Clicked += clickEvent;
                // Inserting at 0 puts the newest button first in the toolbar.
                ToolbarItems.Insert(0, actionIcon);
            }
            else
            {
                for (int i = 0; i < ToolbarItems.Count; i++)
                {
                    if (ToolbarItems[i].ClassId == name)
                    {
                        ToolbarItems.RemoveAt(i);
                        return;
                    }
                }
            }
        }
    }
}
