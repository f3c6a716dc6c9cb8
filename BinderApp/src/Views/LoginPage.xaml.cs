/*
 * Runs the login screen. When the page appears, it either opens NetworkPage to collect a network
 * ID or refills remembered credentials and the company name. The login button checks the input and
 * sets GlobalSettings.Instance.SignedUser. It then asks ServerController for credentials, license
 * and picture counts and shows free-tier notices. After that it saves AppConfigurations, prepares
 * folders, loads and uploads pending transactions, reports analytics and closes this modal. All
 * state is shared through GlobalSettings.Instance, and configuration changes are written through
 * DatabaseHelper.UpdateConfig.
 */
using BinderApp.Helpers;
using BinderApp.i18n;
using BinderApp.Interfaces;
using BinderApp.Models;
using Rg.Plugins.Popup.Services;
using Segment;
using Segment.Model;
using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Entry = Xamarin.Forms.Entry;

namespace BinderApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public LoginPage()
        {
            InitializeComponent();
            // SetUseSafeArea pads the content away from the iOS notch and status bar and is only
            // applied for the iOS platform configuration.
            On<iOS>().SetUseSafeArea(true);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            if (!GlobalSettings.Instance.IsNetWorkIdTypedIn)
            {
                // The top of the modal stack is checked so that OnAppearing running again while
                // NetworkPage is already on top does not push a second copy.
                if (Navigation.ModalStack.Count == 0 || Navigation.ModalStack.Last().GetType() != typeof(NetworkPage))
                {
                    await Navigation.PushModalAsync(new NetworkPage(), false);
                }
            }
            else
            {
                SwitchRememberUP.IsToggled = GlobalSettings.Instance.DatabaseHelper.AppConfigurations.RememberUserNamePass;
                // Stored credentials are filled in only when the remember switch is on and the
                // saved network ID equals the current one; int.Parse throws if NetworkID is not an
                // integer string.
                if (SwitchRememberUP.IsToggled && GlobalSettings.Instance.DatabaseHelper.AppConfigurations.NetworkID == int.Parse(GlobalSettings.Instance.NetworkID))
                {
                    usernameEntry.Text = GlobalSettings.Instance.DatabaseHelper.AppConfigurations.Username;
                    passwordEntry.Text = GlobalSettings.Instance.DatabaseHelper.AppConfigurations.Password;
                }
                CompanyText.Text = GlobalSettings.Instance.CompanyName;
            }
        }

        void EntryHideShow(System.Object sender, System.EventArgs e)
        {
            var entry = (Entry)sender;
            // The two entries are told apart by IsPassword: an entry with IsPassword set drives
            // passwordText and any other drives usernameText, so each label shows only while its
            // entry holds text.
            if (entry.IsPassword)
            {
                if (entry.Text == string.Empty)
                    passwordText.IsVisible = false;
                else
                    passwordText.IsVisible = true;
            }
            else
            {
                if (entry.Text == string.Empty)
                    usernameText.IsVisible = false;
                else
                    usernameText.IsVisible = true;
            }
        }

        void OnHideShowButtonClicked(System.Object sender, System.EventArgs e)
        {
            // An entry whose text is exactly empty keeps its current masking; otherwise each tap
            // flips IsPassword.
            if (passwordEntry.Text == string.Empty)
                return;
            if (passwordEntry.IsPassword)
                passwordEntry.IsPassword = false;
            else
                passwordEntry.IsPassword = true;
        }

        void SwitchToggled(System.Object sender, System.EventArgs e)
        {
            // The switch state is saved at once, so it survives even if no login follows.
            GlobalSettings.Instance.DatabaseHelper.AppConfigurations.RememberUserNamePass = SwitchRememberUP.IsToggled;
            GlobalSettings.Instance.DatabaseHelper.UpdateConfig();
        }

        async void OnLoginButtonClicked(object sender, EventArgs e)
        {
            // IsBusy stays true across the awaits below, so a second tap during a login attempt
            // returns immediately.
            if (IsBusy)
            {
                return;
            }

            if (GlobalSettings.Instance.IsUserLoggedIn)
            {

                return;
            }

            if (string.IsNullOrEmpty(usernameEntry.Text) || string.IsNullOrEmpty(passwordEntry.Text))
            {
                await DisplayAlert(AppResource.login_error, AppResource.msg_enter_us_pass + " \n\n " + AppResource.hint_us_pass, AppResource.got_it);
                return;
            }

            IsBusy = true;

            // The username is lowercased and trimmed, and only the SHA-256 hash from
            // Helper.GetHashSha256 is kept on SignedUser.
            GlobalSettings.Instance.SignedUser = new User()
            {
                Username = usernameEntry.Text.ToLower().Trim(),
                Password = Helper.GetHashSha256(passwordEntry.Text)
            };


            // Each path below that leaves after this push pops the loading popup first: on
            // success, on zero allowance, and on bad credentials.
            await PopupNavigation.Instance.PushAsync(new LoadingPage(AppResource.signing_in + "..."), true);

            var isUser = await ServerController.CheckCredentials();
            if (isUser)
            {
                // The logged-in flag is set before the license checks and is cleared again further
                // down if the allowance turns out to be zero.
                GlobalSettings.Instance.IsUserLoggedIn = true;

                (GlobalSettings.Instance.IsPaidVersion, GlobalSettings.Instance.PicturesAllowed) =
                   await ServerController.CheckLicense();

                GlobalSettings.Instance.PicturesTaken = await ServerController.CheckPicturesAttached();

                if (!GlobalSettings.Instance.IsPaidVersion)
                {
                    // A LastLoggedDate still at DateTime.MinValue marks the first login on this
                    // configuration, which gets the welcome text instead of a reminder.
                    if (GlobalSettings.Instance.DatabaseHelper.AppConfigurations.LastLoggedDate == DateTime.MinValue)
                    {
                        await DisplayAlert("Binder", "Welcome and thank you for trying out Binder. " +
                            $"Your company can submit up to {GlobalSettings.Instance.PicturesAllowed} attachments per month",
                            AppResource.got_it);
                    }
                    else if (GlobalSettings.Instance.PicturesTaken > GlobalSettings.Instance.PicturesAllowed / 2 &&
                        !GlobalSettings.Instance.DatabaseHelper.AppConfigurations.FreeMessageShown)
                    {
                        GlobalSettings.Instance.DatabaseHelper.AppConfigurations.FreeMessageShown = true;
                        if (GlobalSettings.Instance.PicturesAllowed - GlobalSettings.Instance.PicturesTaken > 0)
                        {
                            await DisplayAlert(AppResource.reminder, $"You can upload {GlobalSettings.Instance.PicturesAllowed} pictures a month \n" +
                                $"and you have {GlobalSettings.Instance.PicturesAllowed - GlobalSettings.Instance.PicturesTaken} remaining \n", AppResource.got_it);
                        }
                        else
                        {
                            await DisplayAlert(AppResource.reminder, AppResource.msg_reached_monthly_limit, AppResource.got_it);
                        }
                    }
                    // Once usage drops below half, for example 10 taken of 100, the flag is
                    // cleared so the reminder can appear again. At exactly half, the flag is
                    // neither set nor cleared.
                    if (GlobalSettings.Instance.PicturesTaken < GlobalSettings.Instance.PicturesAllowed / 2)
                        GlobalSettings.Instance.DatabaseHelper.AppConfigurations.FreeMessageShown = false;
                }

                GlobalSettings.Instance.DatabaseHelper.AppConfigurations.LastLoggedDate = DateTime.Now;
                // Saving here also stores any FreeMessageShown change made above.
                GlobalSettings.Instance.DatabaseHelper.UpdateConfig();

                // An allowance of zero is treated as a failed login, even though the credentials
                // were accepted.
                if (GlobalSettings.Instance.PicturesAllowed == 0)
                {
                    GlobalSettings.Instance.IsUserLoggedIn = false;
                    await DisplayAlert(AppResource.login_error, AppResource.msg_error_login, AppResource.got_it);
                    await PopupNavigation.Instance.PopAsync(true);
                    IsBusy = false;
                    return;
                }

                // The raw entry texts and the network ID are stored so that OnAppearing can match
                // the network and refill both fields next time.
                if (SwitchRememberUP.IsToggled)
                {
                    GlobalSettings.Instance.DatabaseHelper.AppConfigurations.Username = usernameEntry.Text;
                    GlobalSettings.Instance.DatabaseHelper.AppConfigurations.Password = passwordEntry.Text;
                    GlobalSettings.Instance.DatabaseHelper.AppConfigurations.NetworkID = int.Parse(GlobalSettings.Instance.NetworkID);
                    GlobalSettings.Instance.DatabaseHelper.UpdateConfig();
                }


                // Folders for the current network are set up before the picture folder is deleted
                // and pending transactions are loaded for upload.
                DependencyService.Get<IFileHelper>().InitFolders(GlobalSettings.Instance.NetworkID);

                ImageFileHelper.DeletePictureFolder();

                await GlobalSettings.Instance.DatabaseHelper.LoadPendingTransactions();

                // With the native option the upload runs inside a platform background session from
                // a fresh IUploadItemJob instance; otherwise this method waits for the upload to
                // finish before continuing.
                if (GlobalSettings.Instance.IsUsingNativePlatformToUpload)
                {
                    DependencyService.Get<IUploadItemJob>(DependencyFetchTarget.NewInstance).
                        StartBackgroundSession(() =>
                        {
                            ServerController.UploadRecentPendingItems();
                        });
                }
                else
                {
                    await ServerController.UploadRecentPendingItems();
                }

#region Analytics
                // Segment receives the network ID as the user ID for both the identify and the
                // track calls, with the username attached as a trait and a property.
                Analytics.Client.Identify(GlobalSettings.Instance.NetworkID, new Traits
                {
                    {"Username", GlobalSettings.Instance.SignedUser.Username }
                });

                Analytics.Client.Track(GlobalSettings.Instance.NetworkID, "Login", new Properties
                {
                    {"Username", GlobalSettings.Instance.SignedUser.Username },
                    {"OS", Xamarin.Forms.Device.RuntimePlatform},
                    { "iOSVersion", "1.0" },
                    { "AndroidVersion", "1.0" },
                    { "Language", CultureInfo.CurrentCulture.TwoLetterISOLanguageName },
                    {"IsLocalEndpoint", GlobalSettings.Instance.IsLocalEndpoint },
                    {"IsPaidVersion", GlobalSettings.Instance.IsPaidVersion }
                });
#endregion

                await PopupNavigation.Instance.PopAsync(true);

                // Removing the login modal returns to the page beneath it.
                await Navigation.PopModalAsync();

            }
            else
            {
                await PopupNavigation.Instance.PopAsync(true);
                await DisplayAlert(AppResource.login_error, AppResource.msg_invalid_us_password + " \n\n" + AppResource.hint_us_pass, AppResource.got_it);
                passwordEntry.Focus();
            }

            // The success path and the bad-credentials path both end here, clearing IsBusy so the
            // button works again.
            IsBusy = false;
        }
    }
}
