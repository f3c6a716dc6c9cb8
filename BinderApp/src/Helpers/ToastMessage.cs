/*
 * Shows a toast through the platform IToastMessage, dispatching every call onto the main thread.
 */
using BinderApp.Interfaces;
using Xamarin.Forms;

namespace BinderApp.Helpers
{
    static class ToastMessage
    {
        public static void ShowMessage(string text)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // The implementation is resolved anew on each call.
                DependencyService.Get<IToastMessage>().ShowMessage(text);
            });
        }
    }
}
