/*
 * Base view model with a busy flag and a title, both set through SetProperty inherited from
 * ObservableObject.
 */
using BinderApp.Helpers;

namespace BinderApp.ViewModels
{
    class BaseViewModel : ObservableObject
    {
        public bool IsBusy { get => isBusy; set => SetProperty(ref isBusy, value); }
        public string Title { get => title; set => SetProperty(ref title, value); }

        bool isBusy;

        string title = string.Empty;

        public BaseViewModel()
        {

        }
    }
}
