/*
 * Wraps one picture path for a list whose entries can be selected; only IsSelected raises
 * PropertyChanged, so bound views follow selection.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Xamarin.Forms;

namespace BinderApp.Models
{
    public class PictureListContainer : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        //Properties

        public string PicturePath { get; set; }
        /// <summary>
        /// Built anew from PicturePath on each read; no change is announced when PicturePath
        /// changes.
        /// </summary>
        public ImageSource Picture { get { return ImageSource.FromFile(PicturePath); } }

        private bool isSelected = false;

        public bool IsSelected
        {
            get { return isSelected; }
            set {
                isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
