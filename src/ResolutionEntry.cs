using System.Windows;

namespace CameraFX
{
    /// <summary>
    /// A capture resolution the Resolution list offers; the list shows it as e.g. "1280 x 960".
    /// </summary>
    public class ResolutionEntry
    {
        public ResolutionEntry(Size resolution)
        {
            this.resolution = resolution;
            this.name = string.Format("{0} x {1}", resolution.Width, resolution.Height);
        }

        public Size resolution { get; set; }
        public string name { get; set; }
    }
}
