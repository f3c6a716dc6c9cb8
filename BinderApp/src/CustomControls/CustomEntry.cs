/*
 * Subclass of Entry that adds no behaviour; its constructor is empty.
 */
using Xamarin.Forms;

namespace BinderApp.CustomControls
{
    public class CustomEntry : Entry
    {
        public CustomEntry()
        {

        }
    }
}
