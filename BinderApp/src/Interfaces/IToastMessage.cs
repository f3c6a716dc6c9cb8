/*
 * Platform contract for showing a short text message, used by ToastMessage.
 */
namespace BinderApp.Interfaces
{
    public interface IToastMessage
    {
        void ShowMessage(string text);
    }
}
