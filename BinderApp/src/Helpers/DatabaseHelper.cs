/*
 * Keeps the app configuration and upload transactions in a SQLite database and rebuilds the
 * in-memory upload list after a restart. Init creates the tables and loads the single
 * configuration row into AppConfigurations, which other code reads directly, so Init must finish
 * first. LoadPendingTransactions fills GlobalSettings.Instance.TransactionUploadList: first with
 * transactions rebuilt from image folders on disk, then with the current network's finished or
 * not-found records. GetPendingTransactions also deletes leftover files and folders as it scans.
 */
using BinderApp.data;
using BinderApp.DependencyManagement;
using BinderApp.Models;
using SQLite;
using SQLiteNetExtensionsAsync.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BinderApp.Helpers
{
    public class DatabaseHelper
    {
        SQLiteAsyncConnection conn;

        internal AppLocalConfig AppConfigurations { get; set; }

        public DatabaseHelper(string databasepath)
        {
            // The second argument is sqlite-net's storeDateTimeAsTicks flag.
            conn = new SQLiteAsyncConnection(databasepath, true);
        }

        public DatabaseHelper(IDependencyService dependencyService)
        {
            var filename = "photoapp.db3";
            // The platform ISQLite service resolves the file location, so the database path
            // differs per platform.
            var filelocation = dependencyService.Get<ISQLite>().GetDatabasePath(filename);
            conn = new SQLiteAsyncConnection(filelocation, true);
        }

        public async Task Init()
        {

            // The three table creations run concurrently and all must finish before the config
            // table is read.
            await Task.WhenAll(new List<Task>
            {
                conn.CreateTableAsync<AppLocalConfig>(),
                conn.CreateTableAsync<Models.Transaction>(),
                conn.CreateTableAsync<TransactionUpload>()
            }.ToArray()).ConfigureAwait(false);

            var appConfigurations = await conn.Table<AppLocalConfig>().ToListAsync().ConfigureAwait(false);
            // On first run there is no row; a default one is saved and re-read so
            // AppConfigurations carries its assigned Id and later saves update it instead of
            // replacing it.
            if (appConfigurations.Count == 0)
            {
                await SaveConfigAsync(new AppLocalConfig { RememberUserNamePass = false }).ConfigureAwait(false);
                appConfigurations = await conn.Table<AppLocalConfig>().ToListAsync().ConfigureAwait(false);
            }

            // If several rows exist, the last one returned is used.
            AppConfigurations = appConfigurations?.LastOrDefault() ?? new AppLocalConfig();

        }

        public void ClearCredentials()
        {
            // Only the remember flag is cleared; the stored row is then saved through
            // SaveConfigAsync.
            AppConfigurations.RememberUserNamePass = false;
            UpdateConfig();
        }


        public async Task<bool> LoadPendingTransactions()
        {
            // Pending transactions are added before the finished and not-found ones, so they come
            // first in the list.
            var pendingTransactions = await GetPendingTransactions(GlobalSettings.Instance.UploadPictureFolder);
            GlobalSettings.Instance.TransactionUploadList.AddRange(pendingTransactions);

            //Load finished and not found transactions
            var notFoundTransactions = await conn.Table<TransactionUpload>().Where(x => (x.Finished == true || x.NotFound) && x.NetworkId == GlobalSettings.Instance.NetworkID).OrderByDescending(x => x.TimeStamp).ToListAsync();
            foreach (var item in notFoundTransactions)
            {
                // Each row is fetched again with its children because the Table query returns rows
                // without their related objects.
                var notFoundTransaction = await conn.GetWithChildrenAsync<TransactionUpload>(item.Id);
                GlobalSettings.Instance.TransactionUploadList.Add(notFoundTransaction);
            }
            return true;
        }

        //Controlling configuration
        public void UpdateConfig()
        {
            SaveConfigAsync(AppConfigurations);
        }

        public Task<int> SaveConfigAsync(AppLocalConfig item)
        {
            // A non-zero Id means the row is already stored; with Id 0 the table is emptied before
            // the insert, keeping at most one config row.
            if (item.Id != 0)
            {
                return conn.UpdateAsync(item);
            }
            else
            {
                // Unwrap turns the nested task so callers get the insert's row count.
                return conn.ExecuteAsync("DELETE FROM AppLocalConfig").ContinueWith(_ => conn.InsertAsync(item)).Unwrap();
            }
        }

        public async Task<int> SaveTransactionAsync(TransactionUpload item)
        {
            int res = 0;
            // Updates return the affected row count; the insert path returns 0.
            if (item.Id != 0)
            {
                res = await conn.UpdateAsync(item);
            }
            else
            {
                 // With recursive false, related child objects are not inserted themselves.
                 await conn.InsertWithChildrenAsync(item,false);
            }

            return res;
        }

        public async Task<int> DeleteTransactionAsync(TransactionUpload item)
        {
            // Id 0 means the item was never stored, so nothing is deleted and 0 is returned.
            if (item.Id != 0)
            {
                return await conn.DeleteAsync(item);
            }
            else
            {
                return 0;
            }
        }

        public async Task<TransactionUpload> GetTransactionUploadById(string identifier)
        {
            // The identifier matches the image folder name; with several matches the first is
            // used.
            var transaction = await conn.Table<TransactionUpload>().Where(trans => trans.Identifier == identifier).FirstOrDefaultAsync();
            if (transaction == null)
                return null;

            return await conn.GetWithChildrenAsync<TransactionUpload>(transaction.Id);

        }

        /// <summary>
        /// Each subfolder of path is named after a transaction identifier and holds that
        /// transaction's .jpg images; folders with images and a usable transaction become pending
        /// uploads, and all other subfolders are deleted.
        /// </summary>
        public static async Task<List<TransactionUpload>> GetPendingTransactions(string path)
        {

            var pendingTransactions = new List<TransactionUpload>();
            // Subfolders are listed before root files are deleted; only files are removed, so the
            // list stays valid.
            var transactionDirectories = Directory.GetDirectories(path);
            
            //Delete any file left over in the upload directory root
            var filesToDelete =  Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly);
            foreach (var file in filesToDelete)
            {
                File.Delete(file);
            }
              
            foreach (var transactionDirectory in transactionDirectories)
            {

                // Only .jpg files directly in the folder count; a folder with other files alone is
                // deleted.
                var image_files = Directory.GetFiles(transactionDirectory, "*.jpg");
                if (image_files.Any())
                {
                    var identifier = Path.GetFileName(transactionDirectory);

                    //Go ahead and check transaction
                    var transaction = await GlobalSettings.Instance.DatabaseHelper.GetTransactionUploadById(identifier);

                    //If no transaction found for identifier, just go ahead and delete the folder.
                    if (transaction == null || transaction.Transaction == null)
                    {
                        Directory.Delete(transactionDirectory, true);
                        continue;
                    }

                    //If the transaction was not found, go ahead and delete folder
                    if (transaction.NotFound)
                    {
                        Directory.Delete(transactionDirectory, true);
                        continue;
                    }

                    foreach (var image_file in image_files)
                    {
                        // One upload item is created per image file found and attached to the
                        // transaction.
                        var newImage = TransactionUploadItem.CreateNew(image_file,transaction,true);
                        transaction.TransactionUploadItemList.Add(newImage);
                    }

                    pendingTransactions.Add(transaction);
                }
                else
                {
                    Directory.Delete(transactionDirectory, true);
                }
            }

            return pendingTransactions;
        }
    }
}
