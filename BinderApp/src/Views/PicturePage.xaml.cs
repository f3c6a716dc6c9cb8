/*
 * Shows the pictures waiting for upload in a carousel and lets the user delete them one at a time.
 * On first appearance it fills the view model's list, picks the start position and binds the
 * carousel. Later appearances only refresh the "image X of Y" caption. Deleting asks for
 * confirmation, and the page closes once no files remain.
 */
using BinderApp.Helpers;
using BinderApp.i18n;
using BinderApp.ViewModels;
using CarouselView.FormsPlugin.Abstractions;
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace BinderApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PicturePage : ContentPage
    {
        private PicturePageViewModel picturePageViewModel;
        private string imageSource;
        private int amountFiles;
        private int picIndex;

        public PicturePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A pictureIndex of -1 means the start position is found by matching imageSource against
        /// each item's PictureUrl.
        /// </summary>
        public PicturePage(string imageSource, int pictureIndex)
        {
            InitializeComponent();
            BindingContext = picturePageViewModel = new PicturePageViewModel();
            picIndex = pictureIndex;
            this.imageSource = imageSource;

            On<iOS>().SetUseSafeArea(true);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            amountFiles = Helper.GetFilesToUploadCount();
            // The list is filled and bound only once, so coming back to this page keeps the
            // current carousel position.
            if (CarouselControl.ItemsSource == null)
            {
                picturePageViewModel.FillItemList();

                // If no URL matches, the loop leaves picIndex equal to the item count, one past
                // the last item.
                if (picIndex == -1)
                {
                    picIndex = 0;

                    foreach (var pic in picturePageViewModel.PicItems)
                    {
                        if (pic.PictureUrl == imageSource)
                            break;

                        picIndex += 1;
                    }
                }

                CarouselControl.Position = picIndex;
                CarouselControl.ItemsSource = picturePageViewModel.PicItems;
                // Indicators stay on only if they were already on and there are at most 20 files,
                // so 21 files turns them off.
                CarouselControl.ShowIndicators &= amountFiles <= 20;
                Title = string.Format("{0} | {1}", GlobalSettings.Instance.SelectedTransaction.TransactionNumber,
                    GlobalSettings.Instance.SelectedTransaction.TransactionType);
            }

            UpdateDisplayText();
        }

        private void UpdateDisplayText()
        {
            // Position is zero-based, so position 0 with 3 files reads as image 1 of 3.
            picturePageViewModel.ImageText = string.Format("{0} {1} {2} {3}", AppResource.image, CarouselControl.Position + 1, AppResource.of, Helper.GetFilesToUploadCount());
        }

        private async void OnDeleteButtonClicked(object sender, EventArgs e)
        {
            var result = await DisplayAlert(AppResource.confirm, 
                AppResource.msg_delete_picture, 
                AppResource.delete, 
                AppResource.cancel);
            if (result)
            {
                picturePageViewModel.RemovePicture(CarouselControl.Position);
            }

            // The count is read again even when the user cancelled.
            amountFiles = Helper.GetFilesToUploadCount();
            if (amountFiles == 0)
            {
                await App.RootPage.Detail.Navigation.PopAsync();
            }
        }

        private void OnPositionSelected(object sender, PositionSelectedEventArgs e)
        {
            // With an empty list there is no caption to update.
            if (picturePageViewModel.PicItems.Count > 0)
            {
                UpdateDisplayText();
                picIndex = e.NewValue;
            } 
        }
    }
}
