using BinderApp.Helpers;
using BinderApp.Interfaces;
using BinderApp.Models;
using BinderApp.Views;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using Xamarin.Forms;

namespace BinderApp
{
    public partial class App : Application
    {
        private static GlobalSettings GlobalSettings
        {
            get; set;
        }
        private static Orientation orientation = Orientation.Portrait;
        public static Orientation Orientation
        {
            get
            {
                return orientation;
            }
            set
            {
                // OrientationChanged fires only when the value actually changes; setting the same
                // orientation again raises nothing.
                if (value != orientation)
                {
                    orientation = value;
                    OrientationChanged?.Invoke();
                }
                else
                {
                    orientation = value;
                }
            }
        }
        /// <summary>
        /// An event which gets triggered when the current orientation is changed
        /// </summary>
        public static event Action OrientationChanged;
        /// <summary>
        /// Navigation page used throughout the app for pushing and poping pages
        /// </summary>
        public static NavigationPage NavigationPage { get; private set; }
        /// <summary>
        /// Singleton for the RootPage
        /// </summary>
        public static RootPage RootPage { get; set; }
        public static App Instance { get; set; }
        public static bool MenuOptionSelected { get; set; }
        public static SearchType SearchOptionSelected { get; set; }
        public App()
        {
            GlobalSettings.Instance = new GlobalSettings();
            GlobalSettings.Instance.Initialize(null);
            if (Device.RuntimePlatform == Device.Android)
            {
                // The upload service is started here only on Android.
                DependencyService.Get<IUploadService>().Start();
            }

            Instance = this;
            InitializeComponent();

            //Define the Master and Detail page
            MenuPage menuPage = new MenuPage();
            //Home page will be our first page.
            //This will be the Detail page when the app starts
            Color barBackground = Device.RuntimePlatform == Device.iOS ? Color.FromRgb(0, 92, 127) : Color.White;
            // iOS gets a blue bar with white text, other platforms a white bar with blue text.
            // These values are set directly, so they win over the NavigationPage style in
            // App.xaml.
            Color barText = Device.RuntimePlatform == Device.iOS ? Color.White : Color.FromRgb(0, 92, 127);
            NavigationPage = new NavigationPage(new MainPage()) { BarBackgroundColor = barBackground, BarTextColor = barText };

            //Construct and RootPage (MasterDetailPage)
            RootPage = new RootPage
            {
                Master = menuPage,
                Detail = NavigationPage
            };

            //Set the App's MainPage to the RootPage
            MainPage = RootPage;
        }
        /// <summary>
        /// Clears login state, pending uploads and stored credentials; it does not change the page
        /// shown.
        /// </summary>
        public static void Logout()
        {
            GlobalSettings.Instance.IsNetWorkIdTypedIn = false;
            GlobalSettings.Instance.IsUserLoggedIn = false;
            GlobalSettings.Instance.SignedUser = null;
            GlobalSettings.Instance.TransactionUploadList.Clear();
            GlobalSettings.Instance.DatabaseHelper.ClearCredentials();
        }
        private void IsPresentedChanged(object sender, EventArgs e)
        {
            bool c = RootPage.IsPresented;
        }

        protected override void OnStart()
        {
            AppCenter.Start(
            "android=YOUR_ANDROID_APP_SECRET;" +
            "ios=YOUR_IOS_APP_SECRET;", typeof(Analytics), typeof(Crashes));
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }

        public bool DoBack
        {
            get
            {

                // Returning true lets the back press go ahead: a modal page, a pushed detail page
                // or an open menu is there to go back from.
                if (Current.MainPage is MasterDetailPage mainPage)
                {
                    //this makes sure the hardware back buttong returns to the top of the details view if there is deatil
                    if (mainPage.Navigation.ModalStack.Count > 0)// modal page
                        return true;
                    else
                        if (mainPage.Detail.Navigation.NavigationStack.Count > 1 || mainPage.IsPresented)// page
                        return true;
                    else
                    {
                        // On the root detail page with the menu closed, back opens the menu
                        // instead of leaving the app; returning false cancels the back press.
                        mainPage.IsPresented = true;// force open master
                        return false;//cancels back
                    }
                }

                // If the main page is not a master-detail page, back is always allowed.
                return true;
            }
        }
    }
}
