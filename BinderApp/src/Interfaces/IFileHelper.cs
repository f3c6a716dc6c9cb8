/*
 * Contract for setting up folders for a given network ID.
 */
namespace BinderApp.Interfaces
{
    public interface IFileHelper
    {
        void InitFolders(string networkID);
    }
}
