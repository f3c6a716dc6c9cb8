/*
 * Decides whether the current network allows photo uploads and, for instances not created from a
 * service, resumes pending uploads when connectivity changes. GetActiveNetworkProfile reduces the
 * active profiles to one value, and CanUploadImage combines it with the UseWifiForUploads setting.
 * That setting comes from DatabaseHelper.AppConfigurations, so DatabaseHelper.Init must have run
 * before either CanUploadImage or the change handler is used.
 */
using System.Linq;
using Xamarin.Essentials;

namespace BinderApp.Helpers
{
    public class ConnectivityManager
    {
        /// <summary>
        /// WiFi is checked first, so it wins when WiFi and cellular are both active; any other mix,
        /// including no connection, gives Unknown.
        /// </summary>
        public ConnectionProfile GetActiveNetworkProfile()
        {
            var activeConnectionProfiles = Connectivity.ConnectionProfiles;
            if (activeConnectionProfiles.Contains(ConnectionProfile.WiFi))
            {
                return ConnectionProfile.WiFi;
            }
            else if (activeConnectionProfiles.Contains(ConnectionProfile.Cellular))
            {
                return ConnectionProfile.Cellular;
            }
            else
            {
                return ConnectionProfile.Unknown;
            }
        }

        public ConnectivityManager(bool runningFromService = false)
        {
            // Instances created from a service skip the subscription, so they only answer direct
            // calls.
            if (!runningFromService)
                Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        }

       

        public bool CanUploadImage()
        {
            // For example, UseWifiForUploads on while on cellular gives false; with the setting
            // off the result is true on any network, even Unknown.
            if (GlobalSettings.Instance.DatabaseHelper.AppConfigurations.UseWifiForUploads && GetActiveNetworkProfile() != ConnectionProfile.WiFi)
                return false;

            return true;
        }

        void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            if (!GlobalSettings.Instance.IsUserLoggedIn)
                return;

            // The WiFi branch skips CanUploadImage because WiFi always passes it.
            if (GetActiveNetworkProfile() == ConnectionProfile.WiFi)
            {
                if (GlobalSettings.Instance.HasPendingTransactions())
                {
                    ToastMessage.ShowMessage(i18n.AppResource.connected_wifi);
                    GlobalSettings.Instance.ResumeUploads();
                }
            }
            else
            {
                // Off WiFi, uploads resume only when the WiFi-only setting is off.
                if (CanUploadImage())
                {
                    if (GlobalSettings.Instance.HasPendingTransactions())
                    {
                        ToastMessage.ShowMessage(i18n.AppResource.uploading_photos);
                        GlobalSettings.Instance.ResumeUploads();
                    }

                }
            }
        }
    }
}
