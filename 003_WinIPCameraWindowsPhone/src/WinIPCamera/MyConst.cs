namespace WinIPCamera
{
    /// <summary>
    /// Names of the app's settings
    /// </summary>
    public static class MyConst
    {
        // the selected camera (DeviceItem.Name)
        public const string AppSetting_CameraSelected = "CameraSelected";
        // the selected resolution "Width|Height", stored per camera under the camera's name followed by this
        public const string AppSetting_Resolution = "Resolution";
    }

    public static class SettingNames
    {
        public const string ShowPreview = "ShowPreview";
        public const string VideoCaptureDeviceName = MyConst.AppSetting_CameraSelected;
        public const string sBatteryMode = "sBatteryMode";
    }
}
