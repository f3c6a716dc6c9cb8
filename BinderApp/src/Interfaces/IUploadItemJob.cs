/*
 * Contract for one upload job: start and reset around a bool task, plus update info and a
 * background session that receives a callback.
 */
using BinderApp.Models;
using System.Threading.Tasks;

namespace BinderApp.Interfaces
{
    public interface IUploadItemJob
    {
        Task<bool> CurrentTask { get; set; }
        void Start();

        void Reset();

        void SetInfo(TransactionUpdateInfo transactionUpdateInfo);

        void StartBackgroundSession(System.Action uploadPendingItems);

    }
}
