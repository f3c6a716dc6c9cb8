/*
 * Implements IDependencyService by forwarding every Get call to the static Xamarin.Forms
 * DependencyService.
 */
using BinderApp.DependencyManagement;

namespace BinderApp.DependencyManagement
{
    internal class XamarinDependencyService : IDependencyService
    {
        public T Get<T>() where T : class
        {
            return Xamarin.Forms.DependencyService.Get<T>();
        }
    }
}
