namespace CameraFX
{
    /// <summary>
    /// A mask the Masks list offers: its name, its preview image and the gray mask image applied to
    /// the frames. A null MaskName marks "None".
    /// </summary>
    public class BasicMask
    {
        public BasicMask(string name, string imageName, string maskName)
        {
            this.Name = name;
            this.ImageName = imageName;
            this.MaskName = maskName;
        }

        public string Name { get; set; }
        public string ImageName { get; set; }
        public string MaskName { get; set; }
    }
}
