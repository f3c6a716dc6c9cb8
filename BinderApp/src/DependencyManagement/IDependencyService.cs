/*
 * Abstraction for resolving a registered class instance from its type.
 */
namespace BinderApp.DependencyManagement
{
    public interface IDependencyService
    {
        T Get<T>() where T : class;
    }
}
