/*
 * Scanner page that turns the first barcode read into a scan search. It scans while shown, stops
 * on the first result, closes itself, and sends the code to subscribers of the BarcodeRead
 * message.
 */
using BinderApp.Models;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace BinderApp.Views
{
    /// <summary>
    /// The barcode scanner: the first code read becomes a scan search on the main page.
    /// </summary>
    public class CustomScanPage : ZXingScannerPage
    {
        public CustomScanPage()
        {
            Title = i18n.AppResource.scan;
            OnScanResult += (result) =>
            {
                // Scanning is turned off at once on the first result, before the page is closed on
                // the main thread.
                IsScanning = false;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The search type is set and the page popped before the message goes out, so
                    // the receiver already sees Scan selected and the page closed.
                    App.SearchOptionSelected = SearchType.Scan;
                    await Navigation.PopModalAsync();
                    MessagingCenter.Send<CustomScanPage, string>(this, "BarcodeRead", result.Text);
                });
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsScanning = true;
        }

        protected override void OnDisappearing()
        {
            IsScanning = false;
            base.OnDisappearing();
        }
    }
}
