using System;

namespace PCLMellavan.NVT
{
    /// <summary>
    /// The reply of Win IP Camera to a discovery probe (serialised to JSON)
    /// </summary>
    public class WinIPCamera
    {
        public String Type { get; set; }
        public String Ver { get; set; }
        public String DeviceName { get; set; }
        public String IP { get; set; }
    }
}
