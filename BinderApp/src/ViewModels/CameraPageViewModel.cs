/*
 * Backs the camera page's picture list. The constructor seeds the list with one blank entry.
 * FillItemList then clears the list and rebuilds it with one entry per path from
 * Helper.GetImagesToUploadList, marking entries that have a matching PDF next to them.
 */
using BinderApp.Helpers;
using BinderApp.Models;
using System.Collections.Generic;
using System.IO;

namespace BinderApp.ViewModels
{
    class CameraPageViewModel : BaseViewModel
    {
        public int PictureAmount { get; set; }
        public int Rotation { get; set; }
        public ObservableRangeCollection<PictureData> PicItems { get; set; }
        public string PicturesTaken { get => picturesTaken; set => SetProperty(ref picturesTaken, value); }
        string picturesTaken = "0";

        public CameraPageViewModel()
        {
            PicItems = new ObservableRangeCollection<PictureData>();
            PicItems.Add (new PictureData { PictureName = "", PictureUrl = ""});
        }

        public void FillItemList()
        {
            PicItems.Clear();

            List<string> fileList = Helper.GetImagesToUploadList();
            List<PictureData> picDataList = new List<PictureData>();
            
            foreach (string f in fileList)
            {
                // A file counts as a PDF when the same path with a .pdf extension exists; for
                // example, scan1.jpg is marked when scan1.pdf sits beside it.
                bool isPdf = File.Exists(Path.ChangeExtension(f, "pdf"));
                picDataList.Add(new PictureData {
                    PictureUrl = f,
                    PictureName = Path.GetFileNameWithoutExtension (f),
                    IsPdf = isPdf
                });
            }

            PicItems.AddRange(picDataList);
        }
    }
}
