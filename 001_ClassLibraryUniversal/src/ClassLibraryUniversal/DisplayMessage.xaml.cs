using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

namespace ClassLibraryUniversal
{
    /// <summary>
    /// A message shown as a fly-out at the bottom of the grid it is added to (Utility.ShowMessageFlyout); a tap anywhere hides it.
    /// </summary>
    public sealed partial class DisplayMessage : UserControl
    {
        public DisplayMessage()
        {
            this.InitializeComponent();
        }

        public void SetMessage(string sMessage)
        {
            tbMessage.Text = sMessage;
        }

        private void UserControl_Tapped(object sender, TappedRoutedEventArgs e)
        {
            Panel pParent = this.Parent as Panel;
            if (pParent != null)
            {
                pParent.Children.Remove(this);
            }
        }
    }
}
