using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace BinderApp.CustomControls
{
    /// <summary>
    /// The camera's live picture. The platform fills CameraClick with the shutter and calls
    /// SendPictureFinished: true once the shot's files are saved, false to give the shutter back.
    /// </summary>
    public class CameraPreview : View
    {
        public static readonly BindableProperty CameraProperty =
            BindableProperty.Create(nameof(Camera), typeof(CameraOptions), typeof(CameraPreview), CameraOptions.Rear);

        public static readonly BindableProperty CameraClickProperty =
            BindableProperty.Create(nameof(CameraClick), typeof(ICommand), typeof(CameraPreview), null);

        public CameraOptions Camera
        {
            get { return (CameraOptions)GetValue(CameraProperty); }
            set { SetValue(CameraProperty, value); }
        }

        public ICommand CameraClick
        {
            get { return (ICommand)GetValue(CameraClickProperty); }
            set { SetValue(CameraClickProperty, value); }
        }

        public event Action<bool> PictureFinished;

        public void SendPictureFinished(bool processed)
        {
            PictureFinished?.Invoke(processed);
        }
    }
}
