/*
 * Contract for moving a gallery image or a document into the upload folder, returning a success
 * flag and a string.
 */
using System.Threading.Tasks;

namespace PhotoApp.Interfaces
{
    public interface IPicturePicker
    {
        Task<(bool, string)> MoveGalleryImageToUploadFolder();

        Task<(bool, string)> MoveDocumentToUploadFolder();

    }
}
