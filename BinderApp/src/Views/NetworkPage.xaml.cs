/*
 * Lets the user enter a five-character network ID, looks it up on the server, sets the database
 * endpoint, and, once the user confirms, stores the company and ID in global settings and closes
 * the modal page. When the page appears with remembered credentials and a stored nonzero ID, it
 * fills the entry and runs the same connect handler itself. The connect handler first secures
 * storage permission, then shows a loading popup that every later path pops. IsBusy blocks
 * overlapping runs and is reset on each return after it is set. The text and focus handlers keep
 * the entry to at most five characters and warn when it is left shorter.
 */
using System;
using System.Threading.Tasks;
using BinderApp.Helpers;
using BinderApp.i18n;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Entry = Xamarin.Forms.Entry;

namespace BinderApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class NetworkPage : ContentPage
    {
        public NetworkPage()
        {
            InitializeComponent();
            On<iOS>().SetUseSafeArea(true);
        }

        #region EVENTS
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // When AppConfigurations is null, the entry is neither filled nor focused.
            if (GlobalSettings.Instance.DatabaseHelper.AppConfigurations != null)
            {
                if (GlobalSettings.Instance.DatabaseHelper.AppConfigurations.RememberUserNamePass
                    && GlobalSettings.Instance.DatabaseHelper.AppConfigurations.NetworkID != 0)
                {
                    networkEntry.Text = GlobalSettings.Instance.DatabaseHelper.AppConfigurations.NetworkID.ToString();
                    // The handler ignores its arguments and reads networkEntry.Text, so the text
                    // must be set first. If the stored ID is not five characters long, for example
                    // 1234 giving "1234", the handler returns silently.
                    OnConnectNetworkID(null, null);
                }
                else
                {
                    networkEntry.Focus();
                }
            }
        }

        /// <summary>
        /// Returns true if permission is granted or the final status is Unknown. Returns false if
        /// the user declines the rationale, if the final status is any other non-granted value, or
        /// if an exception is thrown.
        /// </summary>
        async private Task<bool> GetFileAccessPermission()
        {
            try
            {
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync<StoragePermission>();
                if (status != PermissionStatus.Granted)
                {
                    // The rationale dialog appears only when the platform asks for it; choosing
                    // cancel skips the permission request entirely.
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Storage))
                    {
                        if (!await DisplayAlert(AppResource.msg_storage_access, AppResource.msg_storage_access_work, AppResource.enable, AppResource.cancel))
                        {
                            return false;
                        }
                    }

                    status = await CrossPermissions.Current.RequestPermissionAsync<StoragePermission>();
                }

                if (status == PermissionStatus.Granted)
                {
                    return true;
                }
                else if (status != PermissionStatus.Unknown)
                {
                    await DisplayAlert(AppResource.msg_could_not_access_storage, AppResource.msg_storage_access_work_verbose, AppResource.got_it);
                    return false;
                }
            }
            catch
            {
                return false;
            }
            // Reached only when the status after the request is Unknown.
            return true;
        }

        async void OnConnectNetworkID(System.Object sender, System.EventArgs e)
        {
            if (IsBusy)
            {
                return;
            }

            string networkID = networkEntry.Text;
            // Null text also returns here, because null?.Length yields null, which is not equal to
            // 5.
            if (networkID?.Length != 5)
                return;

            // Set before awaiting the permission prompt so a second trigger during the prompt is
            // ignored.
            IsBusy = true;
            if (!await GetFileAccessPermission())
            {
                IsBusy = false;
                return;
            }

            await PopupNavigation.Instance.PushAsync(new LoadingPage(AppResource.connecting + "..."));

            (string endPoint, string companyName) = await ServerController.CheckNetworkId(networkID);
            // A null endpoint means the ID was not found. The error is shown before the loading
            // popup is removed.
            if (endPoint == null)
            {
                await DisplayAlert(AppResource.connection_error, AppResource.msg_binder_not_locate + " " + networkID + ". " + AppResource.msg_verify_nid, AppResource.got_it);
                await PopupNavigation.Instance.PopAsync();
                IsBusy = false;
                return;
            }
            else if (endPoint == "NotCompatible")
            {
                await DisplayAlert(AppResource.hey + " " + companyName, AppResource.msg_incompatible_version, AppResource.got_it);
                await PopupNavigation.Instance.PopAsync();
                IsBusy = false;
                return;
            }

            bool res = await ServerController.SetDatabaseEndpoint(endPoint);
            if (!res)
            {
                await DisplayAlert(AppResource.connection_error, AppResource.msg_could_not_connect + " \n " + companyName, AppResource.got_it);
                await PopupNavigation.Instance.PopAsync();
                IsBusy = false;
                return;
            }

            // On the success path, the popup is removed before the company confirmation dialog.
            await PopupNavigation.Instance.PopAsync(); 

            if (!String.IsNullOrEmpty(companyName))
            {
                if (await DisplayAlert(AppResource.company_found, AppResource.msg_about_login_to + " \n" + companyName, AppResource._continue, AppResource.cancel))
                {
                    // These settings are written only after the user confirms; the modal page then
                    // closes.
                    GlobalSettings.Instance.CompanyName = companyName;

                    GlobalSettings.Instance.NetworkID = networkID;
                    GlobalSettings.Instance.IsNetWorkIdTypedIn = true;
                    
                    await Navigation.PopModalAsync();
                }
                else
                {
                    // Clears the entry after a cancel so a different ID can be typed.
                    networkEntry.Text = "";
                    networkEntry.Focus();
                }
            }
            else
            {
                // Shown when the endpoint was set but no company name came back; the entry keeps
                // its text.
                await DisplayAlert(AppResource.error, $"We found no company with Calratix Network ID {networkID}.", AppResource.got_it);
            }
            IsBusy = false;
        }

        private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            //Accept only 5 characters
            Entry entry = (Entry)sender;
            // Setting Text raises this event again, so longer input is trimmed from the end one
            // character per call. For example, "1234567" becomes "123456" and then "12345".
            if (entry.Text.Length > 5)
            {
                entry.Text = entry.Text.Remove(entry.Text.Length - 1);
            }
        }

        async void OnUnfocused(object sender, FocusEventArgs e)
        {
            var entry = (Entry)sender;
            // Empty text is accepted without a warning; only one to four characters trigger it.
            if ((!string.IsNullOrEmpty(entry.Text)) && entry.Text.Length < 5)
            {
                await DisplayAlert(AppResource.error, AppResource.msg_nid_5_digits 
                                   + " \n\n" + AppResource.hint_network_id, AppResource.got_it);
                entry.Focus();
            }

        }
        #endregion
    }
}
