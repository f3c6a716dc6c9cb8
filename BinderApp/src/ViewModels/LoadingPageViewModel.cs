/*
 * Loading-page view model whose message, color and rotation are plain auto-properties, unlike
 * BaseViewModel's SetProperty-backed ones.
 */
using BinderApp.Helpers;
using Xamarin.Forms;

namespace BinderApp.ViewModels
{
    class LoadingPageViewModel : BaseViewModel
    {

        public string LoadingMessage { get; set; }
        public Color BlockColor { get; set; }
        public int Rotation { get; set; }

        public LoadingPageViewModel()
        {
            
        }
    }
}
