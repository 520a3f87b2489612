namespace ClassLibraryUniversal
{
    partial class UCFeedbackPrompt : global::Windows.UI.Xaml.Markup.IComponentConnector
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.TextBlock tbPrompt;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private bool _contentLoaded;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;
            global::Windows.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///ClassLibraryUniversal/UCFeedbackPrompt.xaml"), global::Windows.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            this.tbPrompt = (global::Windows.UI.Xaml.Controls.TextBlock)(this.FindName("tbPrompt"));
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    #line 1 "UCFeedbackPrompt.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).Tapped += this.UserControl_Tapped;
                    #line default
                    break;
            }
            this._contentLoaded = true;
        }
    }
}
