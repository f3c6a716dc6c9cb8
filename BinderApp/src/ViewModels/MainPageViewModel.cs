/*
 * Searches transactions through ServerController and exposes the results for binding. It then
 * sends a message telling subscribers how many were found.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BinderApp.Helpers;
using BinderApp.ViewModels;
using System.Collections.ObjectModel;
using BinderApp.Views;
using BinderApp.Models;
using Xamarin.Forms;
using BinderApp.i18n;
using Xamarin.Essentials;

namespace BinderApp.ViewModels
{
    class MainPageViewModel : BaseViewModel
    {
        public Transaction CurrentTransaction { get; set; }

        ObservableCollection<Transaction> transactionItems = new ObservableCollection<Transaction>();
        public ObservableCollection<Transaction> TransactionItems
        {
            get { return transactionItems; }
            set { SetProperty(ref transactionItems, value); }
        }

        public Command LoadTransactionsCommand { get; set; }

        public MainPageViewModel()
        {
            // The command parameter is the search text passed to
            // ServerController.GetTransactionItems.
            LoadTransactionsCommand  = new Command<string>(async searchTransactionID =>
             {
                 await LoadItems(searchTransactionID);
             });
        }

        private async Task LoadItems(string transactionId)
        {
            TransactionItems = await ServerController.GetTransactionItems(transactionId);

            // CurrentTransaction is set only when exactly one result comes back; otherwise it
            // keeps its earlier value.
            if (transactionItems.Count == 1)
                CurrentTransaction = transactionItems.First();

            // Subscribers to 'FoundResults' receive the result count, which is 0 when nothing
            // matched.
            MessagingCenter.Send<MainPageViewModel,int>(this, "FoundResults",TransactionItems.Count);
        }
    }
}
