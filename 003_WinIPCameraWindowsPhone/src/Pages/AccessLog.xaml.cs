using ClassLibraryUniversal;
using System;
using Windows.UI.Core;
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
            SystemNavigationManager.GetForCurrentView().BackRequested += Page_BackRequested;

            tbTitle.Text = XRUtils.GetString("access_log");
            btClear.Content = XRUtils.GetString("clear_log");

            //entries are appended to the file, so the newest is the last
            tbLog.Text = await Utility.GetLogAsync(App.sAccessLogFileName) ?? string.Empty;
            svLog.UpdateLayout();
            svLog.ChangeView(null, svLog.ScrollableHeight, null);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            SystemNavigationManager.GetForCurrentView().BackRequested -= Page_BackRequested;
            base.OnNavigatedFrom(e);
        }

        private void Page_BackRequested(object sender, BackRequestedEventArgs e)
        {
            if (Frame.CanGoBack)
            {
                e.Handled = true;
                Frame.GoBack();
            }
        }

        private void btClear_Click(object sender, RoutedEventArgs e)
        {
            Utility.UpdateLogAsync(App.sAccessLogFileName, string.Empty);
            tbLog.Text = string.Empty;
        }
    }
}
