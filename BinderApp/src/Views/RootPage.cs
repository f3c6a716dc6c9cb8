using Xamarin.Forms;

namespace BinderApp.Views
{
    /// <summary>
    /// The app's root: the menu as Master and the navigation page as Detail, the menu sliding over
    /// the detail as on a phone.
    /// </summary>
    public class RootPage : MasterDetailPage
    {
        public RootPage()
        {
            MasterBehavior = MasterBehavior.Popover;
        }
    }
}
