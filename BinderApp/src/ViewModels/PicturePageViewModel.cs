/*
 * Lists local images from Helper.GetImageList for display and deletes a picture together with its
 * related files.
 */
using BinderApp.Helpers;
using BinderApp.Models;
using System.Collections.ObjectModel;
using System.IO;

namespace BinderApp.ViewModels
{
    class PicturePageViewModel : BaseViewModel
    {
        public ObservableCollection<PictureData> PicItems { get; set; } = new ObservableCollection<PictureData>();
        string imageText;

        /// <summary>
        /// Appends without clearing, so a second call lists each image twice. IsPdf is true when a
        /// file with the same name and a .pdf extension exists.
        /// </summary>
        public void FillItemList()
        {
            foreach (var item in Helper.GetImageList())
            {
                bool pdfExist = File.Exists(Path.ChangeExtension(item,"pdf"));
                PicItems.Add(new PictureData { PictureUrl = item,
                    PictureName = Path.GetFileNameWithoutExtension(item),
                    IsPdf = pdfExist });
            }
        }

        public string ImageText
        {
            get { return imageText; }
            set { SetProperty(ref imageText, value); }
        }

        public void RemovePicture(int index)
        {
            // ChangeExtension with null strips the extension, so '/a/b.jpg' becomes '/a/b', and
            // '/a/b.jpg', '/a/b' and '/a/b.pdf' are then deleted if present. An invalid index
            // throws here, before anything is removed.
            var path = Path.ChangeExtension(PicItems[index].PictureUrl, null);

            PicItems.RemoveAt(index);

            if(File.Exists(path + ".jpg"))
                File.Delete(path + ".jpg");

            if (File.Exists(path))
                File.Delete(path);

            if (File.Exists(path+ ".pdf"))
                File.Delete(path + ".pdf");
        }
    }
}
