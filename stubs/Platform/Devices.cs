// Part of the stand-in for the phone: its devices. The camera gives a blank placeholder frame; the
// gravity sensor, the gallery and the network are set by a typed command or a test.
using System;
using System.Threading.Tasks;

namespace FormsPlatform
{
    public static class Camera
    {
        /// <summary>A blank frame: JPEG start and end markers around empty data.</summary>
        public static byte[] Capture()
        {
            var frame = new byte[1024];
            frame[0] = 0xFF;
            frame[1] = 0xD8;
            frame[frame.Length - 2] = 0xFF;
            frame[frame.Length - 1] = 0xD9;
            return frame;
        }
    }

    public static class GravitySensor
    {
        public static event Action<double, double, double> Reading;

        /// <summary>The phone held in a new way: gravity along x (landscape) or y (portrait), in m/s².</summary>
        public static void Turn(string orientation)
        {
            switch (orientation)
            {
                case "landscape": Reading?.Invoke(9.8, 0, 0); break;
                case "reverse-landscape": Reading?.Invoke(-9.8, 0, 0); break;
                case "reverse-portrait": Reading?.Invoke(0, -9.8, 0); break;
                case "portrait": Reading?.Invoke(0, 9.8, 0); break;
                default: throw new ArgumentException("portrait, landscape, reverse-landscape or reverse-portrait");
            }
        }
    }

    public static class Gallery
    {
        private static TaskCompletionSource<string> picking;

        public static bool IsOpen => picking != null;

        /// <summary>Opens the gallery; the answer is the chosen file, or null when the user cancels.</summary>
        public static Task<string> OpenAsync()
        {
            picking = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            return picking.Task;
        }

        public static bool Pick(string path)
        {
            var open = picking;
            picking = null;
            open?.SetResult(path);
            return open != null;
        }
    }
}
