// Stand-in for the package Xam.Plugin.Media (Plugin.Media), which no registry here serves: the
// camera takes the picture that the device hands in. With none handed in, there is no camera.
// Only the members that TelroRel uses.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public class StoreCameraMediaOptions
    {
    }

    public class MediaFile : IDisposable
    {
        private readonly byte[] data;

        public MediaFile(byte[] data)
        {
            this.data = data;
        }

        public Stream GetStream()
        {
            return new MemoryStream(data);
        }

        public void Dispose()
        {
        }
    }
}

namespace Plugin.Media
{
    public class CrossMedia
    {
        public static CrossMedia Current { get; } = new CrossMedia();

        /// <summary>
        /// The picture that the camera would take; null when the device has no camera.
        /// </summary>
        public byte[] Picture { get; set; }
        public bool IsCameraAvailable
        {
            get { return Picture != null; }
        }
        public bool IsTakePhotoSupported
        {
            get { return Picture != null; }
        }

        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            return Task.FromResult(Picture == null ? null : new MediaFile(Picture));
        }
    }
}
