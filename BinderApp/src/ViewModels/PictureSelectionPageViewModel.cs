/*
 * Lists the images waiting for upload as selectable entries. The user can select them all, count
 * the selection, or delete the selected files from disk. LoadItemsCommand rebuilds the list from
 * Helper.GetImagesToUploadList and leaves selection mode off with nothing selected. After
 * DeleteSelected the list is empty until it is loaded again.
 */
using BinderApp.Helpers;
using BinderApp.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Forms;

namespace BinderApp.ViewModels
{
    class PictureSelectionPageViewModel : BaseViewModel
    {
        public Command LoadItemsCommand { get; set; }

        public ObservableRangeCollection<PictureListContainer> PicItems { get; set; }

        public Transaction SelectedTransaction { get { return GlobalSettings.Instance.SelectedTransaction; } }

        bool isSelectionModeEnabled = false;
        public bool IsSelectionModeEnabled
        {
            get { return isSelectionModeEnabled; }
            set {
                    isSelectionModeEnabled = value;
                    OnPropertyChanged("IsSelectionModeEnabled");
                }
        }

        public PictureSelectionPageViewModel()
        {
            PicItems = new ObservableRangeCollection<PictureListContainer>();
            LoadItemsCommand = new Command(() => ExecuteLoadItemsCommand());
        }

        void ExecuteLoadItemsCommand()
        {
            // IsBusy stops loads from overlapping; when there are no images, the list is simply
            // left empty.
            if (IsBusy)
                return;
            IsBusy = true;
            PicItems.Clear();
            List<string> picturePath = Helper.GetImagesToUploadList();
            if (picturePath.Any())
            {
                var items = new List<PictureListContainer>();

                foreach (var item in picturePath)
                {
                    items.Add(new PictureListContainer() { PicturePath = item});
                }

                PicItems.AddRange(items);
                IsSelectionModeEnabled = false;
                EnterSelection(false);
            }

            IsBusy = false;
        }

        public void EnterSelection(bool selection)
        {
            foreach (var item in PicItems)
            {
                item.IsSelected = selection;
            }
        }

        /// <summary>
        /// Extensions are appended to the stored path as it is, so for 'x.jpg' it tries
        /// 'x.jpg.jpg', 'x.jpg' and 'x.jpg.pdf'. Afterwards the whole list is cleared, unselected
        /// entries too. Any exception returns false, keeps the list, and may leave some files
        /// already deleted.
        /// </summary>
        public bool DeleteSelected()
        {
            try
            {
                foreach (var item in PicItems)
                {
                   if(item.IsSelected)
                    {
                        if (File.Exists(item.PicturePath + ".jpg"))
                            File.Delete(item.PicturePath + ".jpg");

                        if (File.Exists(item.PicturePath))
                            File.Delete(item.PicturePath);

                        if (File.Exists(item.PicturePath + ".pdf"))
                            File.Delete(item.PicturePath + ".pdf");
                    } 
                }
                PicItems.Clear();
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Compares against Helper.GetFilesToUploadCount, not against PicItems.Count, so it is true
        /// only when the selection count equals that helper's count.
        /// </summary>
        public bool IsAllSelected()
        {
            return GetAmountSelected() == Helper.GetFilesToUploadCount();
        }

        public int GetAmountSelected()
        {
            return PicItems.Count(x => x.IsSelected);
        }
    }
}
