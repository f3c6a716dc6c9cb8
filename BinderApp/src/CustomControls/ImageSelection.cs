/*
 * Image subclass with a bindable PictureName string property whose default value is an empty
 * string.
 */
using Xamarin.Forms;

namespace BinderApp.CustomControls
{
    class ImageSelection : Image
    {
        string pictureName;

        public string PictureName
        {
            // The getter reads the bindable store, so values set by bindings show up here. The
            // pictureName field is written only when this setter runs.
            get { return (string)GetValue(PictureNameProperty); }
            set
            {
                pictureName = value;
                SetValue(PictureNameProperty, value);
            }
        }

        public static readonly BindableProperty PictureNameProperty =
          BindableProperty.Create("PictureName", typeof(string), typeof(ImageSelection), "");
    }
}
