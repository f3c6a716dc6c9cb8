/*
 * Shows the side menu and turns logout and other menu requests into final "MenuOption" messages.
 * When files are pending, logout sends "MenuPageOption" instead. This page subscribes to that
 * message and asks whether to delete the pictures before forwarding the choice. Each time the root
 * page's menu opens, the page refreshes the count of attached pictures.
 */
using BinderApp.Helpers;
using BinderApp.i18n;
using BinderApp.ViewModels;
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace BinderApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : ContentPage
    {
        /// <summary>
        /// Held so that every message this page sends carries the same view model as sender.
        /// </summary>
        private MenuPageViewModel menuPageViewModel;


        public MenuPage()
        {
            this.BindingContext = this.menuPageViewModel = new MenuPageViewModel
            {
                Navigation = this.Navigation
            };
            Title = "Menu";
            InitializeComponent();
            // Accepts "MenuPageOption" from any MenuPageViewModel, not only logout, so other menu
            // requests also pass through the deletion prompt.
            MessagingCenter.Subscribe<MenuPageViewModel, string>(this, "MenuPageOption", (item, option) => ConfirmPictureDeletion(item, option));
            months.Text = Helper.CapsFirstLetter(CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(DateTime.Now.Month));
            On<iOS>().SetUseSafeArea(true);
        }

        async void OnLogoutClicked(object sender, EventArgs e)
        {
            if (await DisplayAlert(AppResource.confirm, AppResource.msg_logout, AppResource.yes, AppResource.no))
            {
                // Only pending files trigger the deletion prompt. Otherwise logout is forwarded
                // directly as the final option.
                if (Helper.AreFilesPending())
                {
                    MessagingCenter.Send(this.menuPageViewModel, "MenuPageOption", "Logout");
                }
                else
                    MessagingCenter.Send(this.menuPageViewModel, "MenuOption", "Logout");
            }
        }

        private void ConfirmPictureDeletion(MenuPageViewModel item, string option){
			// DisplayAlert must run on the UI thread, and the message may arrive from elsewhere.
			Device.BeginInvokeOnMainThread(async () =>
			{
				// "Logout" maps to the sign-out text, "Scan" to the scan text, and any other
				// option to the search text.
				string optionText = option == "Logout" ? AppResource.signout :
								option == "Scan" ? AppResource.txt_select_scan_option : AppResource.txt_select_search_option;
				if (await DisplayAlert(AppResource.confirm, "If you " + optionText + ", the pictures you took  will be deleted. Are you sure?", AppResource.yes, AppResource.go_back))
				{
					ImageFileHelper.DeletePictureFolder();
					MessagingCenter.Send(this.menuPageViewModel, "MenuOption", option);
				}
				else
				{
					// Declining keeps the pictures and sends "GoBack" in place of the requested
					// option.
					MessagingCenter.Send(this.menuPageViewModel, "MenuOption", "GoBack");
				}
			});
        }

        private async void IsPresentedChanged(object sender, EventArgs e)
        {
            // Stops a second refresh from starting while the awaited server check is still
            // running.
            if (IsBusy)
            { return; }
            if (App.RootPage.IsPresented)
            {
                IsBusy = true;
                int result = await ServerController.CheckPicturesAttached();
                // A result of -1 keeps the previous count. For example, stored 3 and result -1
                // stays 3, while result 5 becomes 5.
                GlobalSettings.Instance.PicturesTaken = (result == -1) ? GlobalSettings.Instance.PicturesTaken : result;             
                // A stored -1 is shown as "-".
                picturesTaken.Text = (GlobalSettings.Instance.PicturesTaken != -1) ? GlobalSettings.Instance.PicturesTaken.ToString() : "-";         
                info_icon.IsVisible = ServerController.IsRetryVisible();             
                IsBusy = false;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Removed before it is added, so however often the page appears it holds one subscription.
            App.RootPage.IsPresentedChanged -= IsPresentedChanged;
            App.RootPage.IsPresentedChanged += IsPresentedChanged;
        }
    }
}
