/*
 * Enumerates four screen orientations, including both reversed variants.
 */
namespace BinderApp.Models
{
    public enum Orientation
    {
        Landscape,
        ReverseLandscape,
        Portrait,
        ReversePortrait,
    }
}
