/*
 * Runs the camera screen for the selected transaction: it takes pictures, shows a thumbnail strip
 * and a picture count, and sends the pictures for upload. OnAppearing leaves the page if no
 * transaction is selected. Otherwise it starts the gravity sensor and subscribes to orientation
 * changes, and OnDisappearing undoes both. A camera tap shows a loading popup, disables the button
 * and starts a capture. The preview's PictureFinished callback refreshes the count and thumbnails
 * through UpdateImagePreview. That method also calls Scrolled, which brightens the strip and dims
 * it after three idle seconds. Submitting asks for confirmation, copies and uploads the images,
 * then sends "PopToRoot".
 */
using BinderApp.CustomControls;
using BinderApp.Helpers;
using BinderApp.Interfaces;
using BinderApp.i18n;
using BinderApp.ViewModels;
using Plugin.StoreReview;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using SQLite;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;
using ClioClient.Requests;
using System.Net.Http;
using ClioClient.Requests.Objects;
using NavigationPage = Xamarin.Forms.NavigationPage;

namespace BinderApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CameraPage : ContentPage
    {
        /// <summary>
        /// Also the BindingContext. It holds the picture count, the thumbnail items and the
        /// rotation angle that the code-behind writes to.
        /// </summary>
        CameraPageViewModel cameraPageViewModel;
        /// <summary>
        /// On iOS, OnCameraClicked clears this flag before waiting 1500 ms, and OnPictureFinished
        /// sets it when a picture is processed. A flag still false after the wait means no result
        /// came back.
        /// </summary>
        bool photoCallBackCalled;
        /// <summary>
        /// Token source for the pending dim-after-idle delay. Each accepted Scrolled call cancels
        /// the previous source and stores a new one, so only the latest scroll schedules the fade.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Tick count of the last accepted Scrolled call. Starting at -1 makes the first difference
        /// larger than the 300 ms threshold (3,000,000 ticks), so the first call always passes.
        /// </summary>
        long lastEventTime = -1;

        public CameraPage()
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, AppResource.back);
            BindingContext = cameraPageViewModel = new CameraPageViewModel();
            // Subscribed once in the constructor, so capture results reach this page for its whole
            // lifetime.
            CameraPreview.PictureFinished += OnPictureFinished;
            On<iOS>().SetUseSafeArea(true);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Title is built from the selected transaction, so without one the page pops itself
            // and returns before starting the sensor.
            if (GlobalSettings.Instance.SelectedTransaction == null)
            {
                await App.RootPage.Detail.Navigation.PopAsync();
                return;
            }

            // Paired with StopSensor and the unsubscribe in OnDisappearing, so a hidden page
            // neither rotates controls nor gains a second handler when it reappears.
            DependencyService.Get<IGravitySensor>().StartSensor();
            App.OrientationChanged += OrientationChanged;
            // Refreshes counts and thumbnails each time the page shows again, for example when
            // returning from PicturePage.
            UpdateImagePreview();
            // For example, transaction number 42 of type X gives the title "42 | X".
            Title = GlobalSettings.Instance.SelectedTransaction.TransactionNumber + " | " + GlobalSettings.Instance.SelectedTransaction.TransactionType;
        }

        void UpdateImagePreview()
        {
            // Posted to the main thread because it changes controls; OnPictureFinished also calls
            // it.
            Device.BeginInvokeOnMainThread(async () =>
            {
                //Wait to get all the images saved
                await Task.Delay(90);
                
                // This one count drives the view model, the submit button's visibility and the
                // counter label.
                var fileamount = Helper.GetFilesToUploadCount();

                cameraPageViewModel.PictureAmount = fileamount;

                // The list is rebuilt before the scroll below reads PicItems.Count to target the
                // last thumbnail.
                cameraPageViewModel.FillItemList();

                if (fileamount > 0)
                {
                    SubmitButtonContainer.IsVisible = true;
                }
                else
                {
                    SubmitButtonContainer.IsVisible = false;
                }

                // With five or more pictures the strip scrolls to its last item so the newest
                // picture is visible. With four or fewer it does not scroll.
                if (fileamount > 4)
                {
                    thumbnailPics.ScrollTo(cameraPageViewModel.PicItems.Count - 1, -1, Xamarin.Forms.ScrollToPosition.End, true);
                }

                picturesTaken.Text = fileamount.ToString();

                // Called with null arguments as if the user had scrolled: the strip returns to
                // full opacity and the dim timer restarts, subject to the 300 ms throttle.
                Scrolled(null, null);
            });

           
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            DependencyService.Get<IGravitySensor>().StopSensor();
            App.OrientationChanged -= OrientationChanged;
        }

        void OrientationChanged()
        {
            var orientation = App.Orientation;

            // Landscape maps to 90, ReverseLandscape to -90 and anything else to 0. iOS negates
            // the angle, so Landscape gives -90 there. The angle is stored so the loading popup in
            // OnCameraClicked uses it too.
            cameraPageViewModel.Rotation = orientation == BinderApp.Models.Orientation.ReverseLandscape ? -90 : orientation == BinderApp.Models.Orientation.Landscape ? 90 : 0;
            if (Device.RuntimePlatform == Device.iOS)
                cameraPageViewModel.Rotation *= -1;
            // The three controls turn over 210 ms to match the device orientation.
            picturesTaken.RotateTo(cameraPageViewModel.Rotation, 210);
            CameraButton.RotateTo(cameraPageViewModel.Rotation, 210);
            SubmitButton.RotateTo(cameraPageViewModel.Rotation, 210);
        }

        async void OnImageClicked(object sender, System.EventArgs e)
        {
            // IsBusy blocks repeated taps from pushing several PicturePages. It is reset after the
            // try block.
            if (IsBusy == true)
            {
                return;
            }

            IsBusy = true;

            try
            {
                var selectedImage = sender as ImageSelection;
                // The tapped thumbnail is matched by PictureName. Its index and "<name>.jpg" go to
                // PicturePage. Any exception from the lookup or navigation ends in the catch, so
                // IsBusy is still cleared.
                var item = cameraPageViewModel.PicItems.First(x => x.PictureName == selectedImage.PictureName);
                var i = cameraPageViewModel.PicItems.IndexOf(item);
                await App.RootPage.Detail.Navigation.PushAsync(new PicturePage(item.PictureName + ".jpg", i));
            }
            catch (Exception ex)
            {
            }

            IsBusy = false;
        }

        private async void OnPictureFinished(bool processed)
        {
            // A processed picture updates the count and sets the flag that OnCameraClicked checks
            // on iOS.
            if (processed)
            {
                var fileamount = Helper.GetFilesToUploadCount();
                picturesTaken.Text = string.Format("{0}", fileamount);
                cameraPageViewModel.PictureAmount = fileamount;
                photoCallBackCalled = true;
            }
            else
            {
                CameraButtonContainer.IsEnabled = true;
                CameraButton.IsEnabled = true;
                // The popup is popped only when one is open, so an unprocessed result with no
                // popup leaves navigation unchanged.
                if (Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Count > 0)
                {
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                }
            }
            
            // Both outcomes refresh the thumbnails and the submit button.
            UpdateImagePreview();
        }

        async void Scrolled(object sender, EventArgs e)
        {
            var time_now = DateTime.Now.Ticks;
            // Calls within 300 ms of the last accepted one are dropped. For example, after a call
            // accepted at time t, a call at t+200 ms is ignored and one at t+350 ms runs.
            if ((time_now - lastEventTime) < TimeSpan.FromMilliseconds(300).Ticks)
                return;

            lastEventTime = time_now;
            System.Console.WriteLine("Scrolled");
            // Cancels the previous dim timer so a fresh scroll keeps the strip fully visible.
            cancellationTokenSource?.Cancel();
            
            if (thumbnailPics.Opacity < 1)
                await thumbnailPics.FadeTo(1, 250);

            cancellationTokenSource = new CancellationTokenSource();
            // After 3000 ms with no newer accepted scroll, the strip is dimmed to half opacity.
            Task.Run(async () =>
            {
                await Task.Delay(3000, cancellationTokenSource.Token); //raised exception

                if (cancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }

                // The fade animates a view, so it is posted to the main thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await thumbnailPics.FadeTo(0.5, 250);
                });

            }, cancellationTokenSource.Token);
        }

        private async void OnCameraClicked(object sender, System.EventArgs e)
        {
            // The popup is shown before the capture starts and is rotated to the current angle.
            await PopupNavigation.Instance.PushAsync(new LoadingPage(AppResource.msg_taking_picture + "...", Color.Transparent, cameraPageViewModel.Rotation, true));

            // The button stays disabled until an unprocessed result in OnPictureFinished
            // re-enables it.
            CameraButtonContainer.IsEnabled = false;
            CameraButton.IsEnabled = false;
            CameraPreview.CameraClick.Execute(null);

            // On iOS, if no callback arrives within 1500 ms, the capture is handled as
            // unprocessed: the buttons are re-enabled and the popup is closed.
            if (Device.RuntimePlatform == Device.iOS)
            {
                photoCallBackCalled = false;
                await Task.Delay(1500);
                if (photoCallBackCalled == false)
                {
                    OnPictureFinished(false);
                }
            }
            
        }

        protected override bool OnBackButtonPressed()
        {
            // Once pictures exist, returning true cancels the default back navigation and a
            // confirmation is shown instead. Yes deletes the picture folder and pops the page.
            // With no pictures the default back behavior runs.
            if (cameraPageViewModel.PictureAmount > 0)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var result = await DisplayAlert(AppResource.confirm, AppResource.msg_if_go_back, AppResource.yes, AppResource.no);
                    if (result)
                    {
                        ImageFileHelper.DeletePictureFolder();
                        await App.RootPage.Detail.Navigation.PopAsync();
                    }
                });
                return true;
            }
            else
            {
                return base.OnBackButtonPressed();
            }
        }

        private async void OnDoneClicked(object sender, EventArgs e)
        {
            await App.RootPage.Detail.Navigation.PushAsync(new PictureSelectionPage());
        }

        private async void OnSubmitButtonClicked(object sender, EventArgs e)
        {
            // With nothing to upload the tap does nothing.
            if (Helper.GetFilesToUploadCount() == 0)
            {
                return;
            }

            var ans = AppResource.msg_upload_attachments + " " + Helper.GetFilesToUploadCount().ToString() + " " + AppResource.attachments + "?";

            // With exactly one file, the singular message replaces the counted one.
            if (Helper.GetFilesToUploadCount() == 1)
            {
                ans = AppResource.msg_upload_attachment;
            }

            var result = await DisplayAlert("", ans, AppResource.yes, AppResource.no);
           
            if (result)
            {
                //check if is first time and is using cellular
                if (GlobalSettings.Instance.DatabaseHelper.AppConfigurations.FirstTimeWifiMessageShown == false && GlobalSettings.Instance.ConnectivityManager.GetActiveNetworkProfile() == Xamarin.Essentials.ConnectionProfile.Cellular)
                {
                    // The flag is saved before the question is asked, so the prompt appears only
                    // once whatever the answer.
                    GlobalSettings.Instance.DatabaseHelper.AppConfigurations.FirstTimeWifiMessageShown = true; //change to true to have only one message
                    GlobalSettings.Instance.DatabaseHelper.UpdateConfig();

                    var enable = await DisplayAlert("", AppResource.msg_you_can_now_upload, AppResource.enable, AppResource.cancel);
                    if (enable)
                    {
                        // Only "enable" changes the setting, and cancelling leaves it as it was.
                        // The analytics event below records the resulting choice either way.
                        GlobalSettings.Instance.DatabaseHelper.AppConfigurations.UseWifiForUploads = true;
                        GlobalSettings.Instance.DatabaseHelper.UpdateConfig();
                    }


                    //SEGMENT
                    Segment.Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "Settings Changed", new Segment.Model.Properties()
                    {
                        { "Username", GlobalSettings.Instance.SignedUser.Username },
                        { "Settings Type", "Network settings First Time" },
                        { "Value", GlobalSettings.Instance.DatabaseHelper.AppConfigurations.UseWifiForUploads ? "Wifi" : "Cellular" },
                         { "Network type", GlobalSettings.Instance.ConnectivityManager.GetActiveNetworkProfile().ToString() }

                    });

                }

                // The upload is awaited, so "PopToRoot" is sent only after it completes.
                await UploadFiles();

                MessagingCenter.Send((ContentPage)this, "PopToRoot");
            }
        }

        Task UploadFiles()
        {
            // Images are copied first. The returned upload task is what OnSubmitButtonClicked
            // awaits.
            ImageFileHelper.CopyImagesToUploadFolder();
            return ServerController.UploadFiles();
        }
    }
}
