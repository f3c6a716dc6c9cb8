// Stand-in for ZXing.Net.Mobile.Forms (not served): the scanner page. The camera is a device: the
// stand-in platform, a typed command or a test holds a code in front of it with Show; results come
// as ZXing.Result from the served ZXing.Net, only while the page is scanning.
using ZXing;
using Xamarin.Forms;

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerPage : ContentPage
    {
        public static readonly BindableProperty IsScanningProperty =
            BindableProperty.Create(nameof(IsScanning), typeof(bool), typeof(ZXingScannerPage), false);

        public bool IsScanning
        {
            get { return (bool)GetValue(IsScanningProperty); }
            set { SetValue(IsScanningProperty, value); }
        }

        public event ScanResultDelegate OnScanResult;

        /// <summary>
        /// A barcode in front of the camera: read when the page is scanning.
        /// </summary>
        public bool Show(string text, BarcodeFormat format = BarcodeFormat.CODE_128)
        {
            if (!IsScanning)
                return false;
            OnScanResult?.Invoke(new Result(text, null, null, format));
            return true;
        }
    }
}
