using Windows.Devices.Enumeration;

namespace WinIPCamera
{
    /// <summary>
    /// A video capture device as listed in the camera ComboBox
    /// </summary>
    public class DeviceItem
    {
        public string Name { get; set; }
        public DeviceInformation di { get; set; }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(Name) && di != null)
            {
                return di.Name;
            }
            return Name;
        }
    }
}
