/*
 * Contract for an asynchronous pass or fail check of a URL.
 */
using System.Threading.Tasks;

namespace BinderApp.Interfaces
{
    public interface IEndpointTest
    {
        Task<bool> TestEndpoint(string url);
    }
}
