/*
 * Enumerates which device camera to use, the rear or the front one.
 */
namespace BinderApp.CustomControls
{
    public enum CameraOptions
    {
        Rear,
        Front,
    }
}
