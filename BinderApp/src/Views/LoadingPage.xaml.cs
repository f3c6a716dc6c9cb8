/*
 * Shows a loading popup with a message over a tinted backdrop whose content is bound to a view
 * model built from the constructor arguments. When made dismissable, a background tap closes it
 * only after three seconds have passed.
 */
using BinderApp.ViewModels;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BinderApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingPage : PopupPage
    {
        private readonly LoadingPageViewModel loadingPageViewModel;

        private long startTime;
        private bool isDismisable;
        /// <summary>
        /// The default backdrop is black with alpha 80 of 255, about 31% opaque, with no rotation,
        /// and it cannot be dismissed.
        /// </summary>
        public LoadingPage(string loadingMessage) : this(loadingMessage, Color.FromRgba(0, 0, 0, 80), 0, false)
        {
            
        }

        public LoadingPage(string loadingMessage, Color blockColor, int rotation, bool isDismisable)
        {
            InitializeComponent();
            Content.BindingContext = loadingPageViewModel = new LoadingPageViewModel { LoadingMessage = loadingMessage, BlockColor = blockColor, Rotation = rotation };
            this.isDismisable = isDismisable;
            // Turns off the popup's own close-on-tap, so only OnBackGroundClicked's rules can
            // close it.
            CloseWhenBackgroundIsClicked = false;
            startTime = DateTime.Now.Ticks;
        }

        private async void OnBackGroundClicked(object sender, EventArgs e)
        {
            if (isDismisable)
            {
                TimeSpan diffInSeconds = TimeSpan.FromTicks(DateTime.Now.Ticks - startTime);
                // For example, a tap 2.5 seconds after construction does nothing, while one at 3.1
                // seconds pops the topmost popup.
                if (diffInSeconds.TotalSeconds > 3 && PopupNavigation.Instance.PopupStack.Count > 0)
                {
                    await PopupNavigation.Instance.PopAsync();
                }
            }
        }
    }
}
