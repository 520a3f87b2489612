using ClassLibraryUniversal;
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace WinIPCamera
{
    /// <summary>
    /// Shows Access.log, the remote accesses and commands, newest last, and clears it
    /// </summary>
    public sealed partial class AccessLog : Page
    {
        public AccessLog()
        {
            this.InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            tbTitle.Text = XRUtils.GetString("access_log");
            btClear.Content = XRUtils.GetString("clear_log");

            //entries are appended to the file, so the newest is the last
            tbLog.Text = await Utility.GetLogAsync(App.sAccessLogFileName) ?? string.Empty;
            svLog.UpdateLayout();
            svLog.ChangeView(null, svLog.ScrollableHeight, null);
        }

        private void btClear_Click(object sender, RoutedEventArgs e)
        {
            Utility.UpdateLogAsync(App.sAccessLogFileName, string.Empty);
            tbLog.Text = string.Empty;
        }
    }
}
