/*
 * Describes one picture to display; each read of PictureSource builds a new ImageSource from the
 * file at PictureUrl.
 */
using Xamarin.Forms;

namespace BinderApp.Models
{
    public class PictureData
    {
        public string PictureName { get; set; }
        public string PictureUrl { get; set; }
        public ImageSource PictureSource { get { return ImageSource.FromFile(PictureUrl); } }
        public bool IsPdf { get; set; } = false;
    }
}
