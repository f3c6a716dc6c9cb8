/*
 * Drives the main search screen, where a transaction is looked up by typed number or barcode scan
 * and the camera page is then opened for taking pictures. Searches run through the view model's
 * LoadTransactionsCommand behind a loading popup, and the result count comes back as a
 * "FoundResults" message that decides whether to show a retry prompt, open the camera for the
 * single match, or show the result list. Other messages from the scan page, the menu and any
 * content page drive scanning, menu actions and returning to the root page. A transaction switch
 * can discard pending picture files. Every camera or scanner navigation first goes through
 * GetCameraPermission.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BinderApp.Helpers;
using BinderApp.Models;
using BinderApp.ViewModels;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;
using Analytics = Microsoft.AppCenter.Analytics.Analytics;
using Device = Xamarin.Forms.Device;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace BinderApp.Views
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Also the page's BindingContext; its CurrentTransaction and TransactionItems are read
        /// after a search to pick and list matches.
        /// </summary>
        private readonly MainPageViewModel mainPageViewModel;

        public MainPage()
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, i18n.AppResource.back);
            BindingContext = mainPageViewModel = new MainPageViewModel();
            // Subscriptions are made once here, so the handlers stay registered for the life of
            // this page instance.
            SetupEvents();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, so returning to this page while logged out brings back the
            // login screen.
            CheckCredentials();
        }
        void SetupEvents()
        {
            // The count is the number of transactions the last search found. Zero shows the retry
            // or error path, one opens the camera, and any other value shows the result list.
            MessagingCenter.Subscribe<MainPageViewModel, int>(this, "FoundResults", async (sender, count) =>
            {
                // Closes the loading popup that OnSearchButtonClicked pushed before running the
                // search.
                await PopupNavigation.Instance.PopAsync();

                if (count == 0)
                {
                    SearchImageContainer.IsVisible = true;
                    WHItemsListViewContainer.IsVisible = false;
                    BarcodeButtonContainer.IsVisible = true;
                    WHItemsListViewContainer.IsVisible = false;

                    // With no server error recorded, a zero count is treated as a real no-match.
                    // The else branch handles a zero count caused by a server error.
                    if (ServerController.LastServerError == "")
                    {
                        var response = await DisplayAlert(i18n.AppResource.try_again, i18n.AppResource.msg_no_trans_item_found,
                            i18n.AppResource.scan.ToUpper(), i18n.AppResource.got_it);
                            
                        // DisplayAlert returns true for its first button, here the scan label.
                        // False means the user picked "got it", so the entry is cleared for a new
                        // manual search.
                        if(!response)
                        {
                            transactionNumberEntry.Text = "";
                            transactionNumberEntry.Focus();
                        } else
                        {
                            IsBusy = true;
                            await Navigation.PushModalAsync(new CustomScanPage());
                            IsBusy = false;
                        }
                    } else
                    {
                        ServerController.LastServerError = "";
                        // The error is cleared before the picture count is re-fetched, so a later
                        // search does not see this stale error.
                        GlobalSettings.Instance.PicturesTaken = await ServerController.CheckPicturesAttached();

                        // A count of -1 keeps the retry dialog open. The first button, labelled
                        // cancel, returns true and leaves the loop with -1 still stored. Retry
                        // queries the server again.
                        while (GlobalSettings.Instance.PicturesTaken == -1)
                        {
                            var response = await DisplayAlert(i18n.AppResource.msg_went_wrong, i18n.AppResource.msg_having_trouble + 
                                " \n\n " + i18n.AppResource.msg_please_try_again, i18n.AppResource.cancel, i18n.AppResource.retry.ToUpper());

                            if(response == true) break;

                            GlobalSettings.Instance.PicturesTaken = await ServerController.CheckPicturesAttached();
                        }
                    }
                } else if(count == 1)
                {
                    ResetScreen(false);
                    // Free users may continue only while under the limit. For example, with 10
                    // allowed and 10 taken, 10 < 10 is false and the limit alert is shown instead.
                    if(GlobalSettings.Instance.IsPaidVersion || GlobalSettings.Instance.PicturesTaken < GlobalSettings.Instance.PicturesAllowed)
                    {
                        Segment.Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "Find Transaction", new Segment.Model.Properties()
                        .Add("Find method", App.SearchOptionSelected));

                        // Pending files belong to the previously selected transaction. Answering
                        // yes switches to the new one and deletes those files. Going back keeps
                        // the old selection, and the camera still opens for it.
                        if (Helper.AreFilesPending() && !GlobalSettings.Instance.SelectedTransaction.Equals(mainPageViewModel.CurrentTransaction))
                        {
                            var response = await DisplayAlert(i18n.AppResource.confirm, i18n.AppResource.msg_pending_pictures + " " + 
                                GlobalSettings.Instance.SelectedTransaction.FullName + ", " + i18n.AppResource.msg_if_continue,
                                i18n.AppResource.yes, i18n.AppResource.go_back);

                            if (response == true)
                            {
                                GlobalSettings.Instance.SelectedTransaction = mainPageViewModel.CurrentTransaction;
                                ImageFileHelper.DeletePictureFolder();
                            }
                            await OpenCamera();
                        } else
                        {
                            GlobalSettings.Instance.SelectedTransaction = mainPageViewModel.CurrentTransaction;
                            await OpenCamera();
                        }
                    } else
                    {
                        Segment.Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "Picture Limit Reached", 
                            new Segment.Model.Properties().Add("Pictures Limit", GlobalSettings.Instance.PicturesAllowed)
                            .Add("Pictures Taken", GlobalSettings.Instance.PicturesTaken));
                        await DisplayAlert(i18n.AppResource.msg_picture_limit_reached, 
                            "You have reached the maximum amount of pictures Binder can submit. \n\nContact Calratix if you need assistance.", 
                            i18n.AppResource.got_it);
                    }
                } else
                {
                    // A multi-match search re-reads the picture count and shows the list. The
                    // barcode button is hidden while the list is visible.
                    GlobalSettings.Instance.PicturesTaken = await ServerController.CheckPicturesAttached();
                    Segment.Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "Find Transaction", 
                        new Segment.Model.Properties().Add("Find method", Enum.GetName(typeof(SearchType), App.SearchOptionSelected)));
                    SearchImageContainer.IsVisible = true;
                    WHItemsListViewContainer.IsVisible = true;
                    BarcodeButtonContainer.IsVisible = false;
                }

            });

            // Passing a null sender skips OnSearchButtonClicked's busy guard and leaves
            // App.SearchOptionSelected unchanged, so a scan is not recorded as a manual search.
            MessagingCenter.Subscribe<CustomScanPage, string>(this, "BarcodeRead", (item, text) => {
                transactionNumberEntry.Text = text;
                searchBarContainer.IsVisible = true;

                OnSearchButtonClicked(null, null);
            });

            // After returning to the root page, a review may be requested.
            MessagingCenter.Subscribe<ContentPage>(this, "PopToRoot", async (item) => {
                await PopAllModalPages();
                bool askForReview = false;
                // 25% chance to ask for review
                if (new Random(DateTime.Now.Minute).Next(4) == 3)
                {
                    // iOS gets the platform review request with no 30-day check. Other platforms
                    // ask the user first, and only when the stored date is at least 30 days old.
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        Plugin.StoreReview.CrossStoreReview.Current.RequestReview();
                    } else
                    {
                        // The default value stands for "never reviewed". DateTime.Now minus it far
                        // exceeds 30 days, so the first eligible draw always prompts.
                        DateTime lastDate = default(DateTime);

                        if (GlobalSettings.Instance.DatabaseHelper.AppConfigurations.LastReviewDate != default(DateTime))
                        {
                            lastDate = GlobalSettings.Instance.DatabaseHelper.AppConfigurations.LastReviewDate;
                        }

                        // Review only if past 30 days from last review. There will be a 25% chance.
                        if (DateTime.Now - lastDate > TimeSpan.FromDays(30))
                        {
                            askForReview = true;
                        }

                        if (askForReview)
                        {
                            var response = await DisplayAlert(i18n.AppResource.txt_feedback, i18n.AppResource.msg_binder_feedback, 
                                i18n.AppResource.yes_i_am, i18n.AppResource.not_really);

                            if (response == true)
                            {
                                // Opens the store review page for the app's package id only when
                                // the user answers yes.
                                Plugin.StoreReview.CrossStoreReview.Current.OpenStoreReviewPage("com.calratix.binder");
                            }

                        }

                    }

                    // The date is stored only when a review was asked for, so the 30-day window
                    // restarts from the last prompt.
                    if (askForReview || Device.RuntimePlatform == Device.iOS)
                    {
                        GlobalSettings.Instance.DatabaseHelper.AppConfigurations.LastReviewDate = DateTime.Now;
                        GlobalSettings.Instance.DatabaseHelper.UpdateConfig();
                    }

                }
            });

            // Closes the flyout menu and returns to the root page before acting, so each option
            // starts from a clean screen. Unrecognised or null options do nothing further.
            MessagingCenter.Subscribe<MenuPageViewModel, string>(this, "MenuOption", async (item, option) => {
                App.RootPage.IsPresented = false;
                await PopAllModalPages();
                App.MenuOptionSelected = false;

                if (option != null)
                {
                    switch (option)
                    {
                        case "Scan":
                            OnBarcodeClicked(null, null);
                            break;
                        case "Search":
                            if (!searchBarContainer.IsVisible)
                            {
                                searchBarContainer.IsVisible = true;
                            }
                            transactionNumberEntry.Focus();
                            break;
                        case "GoBack":
                            await OpenCamera();
                            break;
                        case "Logout":
                            App.Logout();
                            // Logout clears the session, then CheckCredentials pushes the login
                            // page because the user is no longer logged in.
                            CheckCredentials();
                            break;

                    }
                }
            });
        }

        /// <summary>
        /// Returns to the empty search state: list hidden, barcode button and search image shown.
        /// clearText also empties the search entry.
        /// </summary>
        void ResetScreen(bool clearText)
        {
            WHItemsListViewContainer.IsVisible = false;
            BarcodeButtonContainer.IsVisible = true;
            SearchImageContainer.IsVisible = true;
            
            if(clearText)
            {
                transactionNumberEntry.Text = "";
            }
        }

        /// <summary>
        /// Handles a tap on a row of the multi-result list.
        /// </summary>
        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            var item = args.SelectedItem as Models.Transaction;
            // Clearing SelectedItem later raises this event again with a null item, which is
            // ignored here.
            if (item == null) return;

            // Compares by reference against the currently selected transaction. Yes deletes the
            // pending files and continues with the tapped item. No reopens the camera for the old
            // transaction and leaves.
            if (Helper.AreFilesPending() && GlobalSettings.Instance.SelectedTransaction != item)
            {
                var response = await DisplayAlert(i18n.AppResource.confirm, i18n.AppResource.msg_pending_pictures + " " + 
                    GlobalSettings.Instance.SelectedTransaction.FullName + ", " + i18n.AppResource.msg_if_continue,
                    i18n.AppResource.yes, i18n.AppResource.go_back);

                if (response == true)
                {
                    ImageFileHelper.DeletePictureFolder();
                } else
                {
                    await OpenCamera();
                    IsBusy = false;
                    // Resetting the selection lets the same row be tapped again, since selection
                    // events fire only when the selection changes.
                    WHItemsListView.SelectedItem = null;
                    return;
                }
            }

            // Same picture-limit rule as in the single-result path.
            if (GlobalSettings.Instance.IsPaidVersion || GlobalSettings.Instance.PicturesTaken < GlobalSettings.Instance.PicturesAllowed)
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    await Task.Delay(50);
                }

                GlobalSettings.Instance.SelectedTransaction = item;
                await OpenCamera();
            } else
            {
                Segment.Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "Picture Limit Reached",
                new Segment.Model.Properties().Add("Pictures Limit", GlobalSettings.Instance.PicturesAllowed).Add("Pictures Taken", GlobalSettings.Instance.PicturesTaken));
                await DisplayAlert(i18n.AppResource.msg_picture_limit_reached, "You have reached the maximum amount of pictures Binder can submit. \n\nContact Calratix if you need assistance.", i18n.AppResource.got_it);
            }

            WHItemsListView.SelectedItem = null;
        }

        /// <summary>
        /// The ModalStack check stops a second LoginPage being pushed when this runs from several
        /// places, such as OnAppearing, PopAllModalPages and Logout.
        /// </summary>
        public async void CheckCredentials()
        {
            if(!GlobalSettings.Instance.IsUserLoggedIn) {
                if (!Navigation.ModalStack.Any((x) => x is LoginPage))
                {
                    await Navigation.PushModalAsync(new LoginPage(), false);
                }
            }
        }

        /// <summary>
        /// A first tap only reveals and focuses the search bar. A tap with text starts the search,
        /// and a tap with empty text refocuses the entry.
        /// </summary>
        private async void OnSearchButtonClicked(object sender, EventArgs args)
        {
            // Only real button taps are blocked while busy. Programmatic calls with a null sender
            // from the barcode handler always go through.
            if (IsBusy && sender != null) return;

            IsBusy = true;

            // Manual search
            if (sender != null) App.SearchOptionSelected = SearchType.Manual;
            
            if (!searchBarContainer.IsVisible)
            {
                searchBarContainer.IsVisible = true;
                transactionNumberEntry.Focus();
            } else if (!String.IsNullOrEmpty(transactionNumberEntry.Text))
            {
                await PopupNavigation.Instance.PushAsync(new LoadingPage(i18n.AppResource.searching + "..."));
                var num = transactionNumberEntry.Text;
                transactionNumberEntry.Unfocus();
                // The results arrive later through the "FoundResults" message, which also closes
                // this loading popup.
                mainPageViewModel.LoadTransactionsCommand.Execute(num);
            }
            else
            {
                transactionNumberEntry.Focus();
            }
            // Cleared right after the command is started, not when results arrive.
            IsBusy = false;
        }

        private void OnClearButtonClicked(object sender, EventArgs args)
        {
            ResetScreen(true);
        }

        /// <summary>
        /// With more than one listed result, closing clears the list and returns to the empty
        /// state. Otherwise it just empties and hides the search bar.
        /// </summary>
        private void OnCloseSearchButtonClicked(object sender, EventArgs args)
        {
            if(mainPageViewModel.TransactionItems != null && mainPageViewModel.TransactionItems.Count > 1)
            {
                ResetScreen(true);
                mainPageViewModel.TransactionItems.Clear();
            } else
            {
                transactionNumberEntry.Text = "";
                searchBarContainer.IsVisible = false;
            }
        }

        /// <summary>
        /// Pops the detail navigation stack to its root without animation, then resets the screen
        /// and re-checks login.
        /// </summary>
        public async Task PopAllModalPages()
        {
            await App.RootPage.Detail.Navigation.PopToRootAsync(false);
            ResetScreen(true);
            CheckCredentials();
        }

        private async void OnBarcodeClicked(object sender, EventArgs args)
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            transactionNumberEntry.Unfocus(); //need this so that the search doesn't get stuck
            await OpenScanner();
            IsBusy = false;
        }

        /// <summary>
        /// Returns (granted, requestedNow). requestedNow is true only when the system permission
        /// request ran during this call and the result was granted.
        /// </summary>
        private async Task<(bool, bool)> GetCameraPermission()
        {
            try
            {
                var isFirstTime = false;
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync<CameraPermission>();
                if (status != PermissionStatus.Granted)
                {
                    // When the platform suggests a rationale, the user is asked first. Declining
                    // returns (false, false) without requesting permission.
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(
                        Plugin.Permissions.Abstractions.Permission.Camera))
                    {
                        var answer = await DisplayAlert(i18n.AppResource.msg_camera_access, i18n.AppResource.msg_camera_access_work, 
                            i18n.AppResource.enable, i18n.AppResource.cancel);
                        
                        if(!answer)
                        {
                            return (false, false);
                        }
                    }

                    isFirstTime = true;
                    status = await CrossPermissions.Current.RequestPermissionAsync<CameraPermission>();
                }

                // Granted returns success. Denied or restricted shows an alert and fails. Unknown
                // falls through and is treated as granted without a request.
                if (status == PermissionStatus.Granted)
                {
                    return (true, isFirstTime);
                } else if (status != PermissionStatus.Unknown)
                {
                    await DisplayAlert(i18n.AppResource.msg_could_not_access_camera, i18n.AppResource.msg_camera_access_work_verbose, 
                        i18n.AppResource.got_it);
                    return (false, false);
                }
            }
            catch (Exception)
            {
                // Any exception from the permission plugin counts as no permission.
                return (false, false); //something went wrong
            }

            return (true, false);
        }

        /// <summary>
        /// Pushes CameraPage onto the detail navigation stack, not as a modal, so PopAllModalPages'
        /// PopToRootAsync removes it.
        /// </summary>
        private async Task<bool> OpenCamera()
        {
            var hasCameraPermission = (await GetCameraPermission()).Item1;
            if (hasCameraPermission)
            {
                await App.RootPage.Detail.Navigation.PushAsync(new CameraPage());
            }

            return hasCameraPermission;
        }

        /// <summary>
        /// Opens the barcode scan page modally. The scanned text comes back through the
        /// "BarcodeRead" message.
        /// </summary>
        private async Task<bool> OpenScanner()
        {
            var (hasCameraPermission, isFirstTime) = await GetCameraPermission();

            if (hasCameraPermission)
            {
                // Waits 300 ms before showing the scan page, but only when permission was just
                // requested.
                if(isFirstTime)
                {
                    await Task.Delay(300);
                }
                await Navigation.PushModalAsync(new CustomScanPage());
            }

            return hasCameraPermission;
        }
    }
}
