namespace WinIPCamera
{
    partial class AccessLog : global::Windows.UI.Xaml.Controls.Page, global::Windows.UI.Xaml.Markup.IComponentConnector
    {
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.TextBlock tbTitle;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.ScrollViewer svLog;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.TextBlock tbLog;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.Button btClear;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private bool _contentLoaded;

        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;
            global::Windows.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///AccessLog.xaml"), global::Windows.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            this.tbTitle = (global::Windows.UI.Xaml.Controls.TextBlock)(this.FindName("tbTitle"));
            this.svLog = (global::Windows.UI.Xaml.Controls.ScrollViewer)(this.FindName("svLog"));
            this.tbLog = (global::Windows.UI.Xaml.Controls.TextBlock)(this.FindName("tbLog"));
            this.btClear = (global::Windows.UI.Xaml.Controls.Button)(this.FindName("btClear"));
        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    #line 17 "AccessLog.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btClear_Click;
                    #line default
                    break;
            }
            this._contentLoaded = true;
        }
    }
}
