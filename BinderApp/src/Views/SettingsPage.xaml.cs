/*
 * Settings page with a switch for Wi-Fi-only uploads. The switch is loaded from the stored app
 * configuration each time the page appears. Turning it records an analytics event, saves the new
 * value and resumes pending uploads when uploading is now allowed.
 */
using BinderApp.Helpers;
using BinderApp.i18n;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BinderApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// This stays false until the first OnAppearing has set the switch from the configuration,
        /// so the Toggled event raised by that initial assignment is ignored.
        /// </summary>
        bool fireEvent;
        public SettingsPage()
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, AppResource.back);
            Title = AppResource.settings;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            switchSelectWifi.IsToggled = 
                GlobalSettings.Instance.DatabaseHelper.AppConfigurations.UseWifiForUploads;
            fireEvent = true;
        }

        private void OnWifiSwitchToggled(object sender, EventArgs e)
        {
            if (!fireEvent)
            {
                return;
            }
            Segment.Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "Settings Changed", new Segment.Model.Properties
            {
                { "Username", GlobalSettings.Instance.SignedUser.Username },
                { "Settings Type", "Network settings" },
                { "Value", switchSelectWifi.IsToggled ? "Wifi" : "Cellular" },
                { "Network type",  GlobalSettings.Instance.ConnectivityManager.GetActiveNetworkProfile().ToString() }
            });
            GlobalSettings.Instance.DatabaseHelper.AppConfigurations.UseWifiForUploads = switchSelectWifi.IsToggled;
            GlobalSettings.Instance.DatabaseHelper.UpdateConfig();
            // Uploads resume only when the connectivity manager allows image uploads under the new
            // setting and there are pending transactions.
            if (GlobalSettings.Instance.ConnectivityManager.CanUploadImage() &&
                GlobalSettings.Instance.HasPendingTransactions())
            {
                ToastMessage.ShowMessage(AppResource.uploading_photos);
                GlobalSettings.Instance.ResumeUploads();
            }
        }
    }
}
