/*
 * Contract for rotating a named image in either direction, reporting success asynchronously.
 */
using System.Threading.Tasks;

namespace PhotoApp.Interfaces
{
    public interface IPictureHelper
    {
        Task<bool> RotateImageAsync(string imageName, bool clockWise);
    }
}
