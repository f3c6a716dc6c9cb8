/*
 * Backs the side menu. Upload and Settings push their page onto the detail navigation stack unless
 * one is already there, and Feedback opens an external web page. Scan and Search first set
 * App.MenuOptionSelected. They then send 'MenuPageOption' when Helper.AreFilesPending is true and
 * 'MenuOption' otherwise, each carrying the option name, so subscribers can tell whether files are
 * waiting.
 */
using BinderApp.Helpers;
using BinderApp.Views;
using System;
using System.Linq;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BinderApp.ViewModels
{
    /// <summary>
    /// Commands for the side menu entries.
    /// </summary>
    public class MenuPageViewModel
    {
        public ICommand FeedbackCommand { get; set; }
        public ICommand UploadStatusCommand { get; set; }
        public ICommand ScanCommand { get; set; }
        public ICommand SearchCommand { get; set; }
        public ICommand SettingsCommand { get; set; }

        public INavigation Navigation { get; set; }

        public MenuPageViewModel()
        {
            FeedbackCommand = new Command(Feedback);
            UploadStatusCommand = new Command(Upload);
            ScanCommand = new Command(Scan);
            SearchCommand = new Command(Search);
            SettingsCommand = new Command(Settings);
        }

        /// <summary>
        /// Launcher.OpenAsync passes the address to the device's default handler, usually the
        /// browser.
        /// </summary>
        private async void Feedback(object obj)
        {
            await Launcher.OpenAsync(new Uri("https://feedback.example/forums/909826-binder"));
        }

        private async void Upload()
        {
            // A LogPage is pushed only when none is already on the detail's stack. The menu is
            // closed first so the page shows in the detail area.
            var logPage = App.RootPage.Detail.Navigation.NavigationStack.Any(x => x is Views.LogPage);
            if (!logPage)
            {
                App.RootPage.IsPresented = false;

                await App.RootPage.Detail.Navigation.PushAsync(new Views.LogPage());
            }
        }

        public void Search()
        {
            App.MenuOptionSelected = true;

            if (Helper.AreFilesPending())
            {
                MessagingCenter.Send<MenuPageViewModel, string>(this, "MenuPageOption", "Search");
                return;
            }

            MessagingCenter.Send<MenuPageViewModel, string>(this, "MenuOption", "Search");
        }

        public void Scan()
        {
            App.MenuOptionSelected = true;

            if (Helper.AreFilesPending())
            {
                MessagingCenter.Send<MenuPageViewModel, string>(this, "MenuPageOption", "Scan");
                return;
            }

            MessagingCenter.Send<MenuPageViewModel, string>(this, "MenuOption", "Scan");
        }

        /// <summary>
        /// Works like Upload: the menu closes and a SettingsPage is pushed only when none is on the
        /// detail stack.
        /// </summary>
        private async void Settings()
        {
            var settingsPageActive = App.RootPage.Detail.Navigation.NavigationStack.Any(x => x is Views.SettingsPage);
            if (!settingsPageActive)
            {
                App.RootPage.IsPresented = false;

                await App.RootPage.Detail.Navigation.PushAsync(new Views.SettingsPage());
            }
        }
    }
}
