using Microsoft.Devices;

namespace CameraFX
{
    /// <summary>
    /// A flash mode the Flash list offers, with the name the list shows.
    /// </summary>
    public class FlashModeEntry
    {
        public FlashModeEntry(FlashMode flashMode, string name)
        {
            this.flashMode = flashMode;
            this.name = name;
        }

        public FlashMode flashMode { get; set; }
        public string name { get; set; }
    }
}
