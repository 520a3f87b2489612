namespace WinIPCamera
{
    partial class Email : global::Windows.UI.Xaml.Controls.Page, global::Windows.UI.Xaml.Markup.IComponentConnector
    {
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.TextBlock tbTitle;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.TextBox tbRecipient;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.TextBox tbSmtpServer;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.TextBox tbSmtpPort;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.TextBox tbUserName;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.PasswordBox pbPassword;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.Button btSave;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private bool _contentLoaded;

        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;
            global::Windows.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Email.xaml"), global::Windows.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            this.tbTitle = (global::Windows.UI.Xaml.Controls.TextBlock)(this.FindName("tbTitle"));
            this.tbRecipient = (global::Windows.UI.Xaml.Controls.TextBox)(this.FindName("tbRecipient"));
            this.tbSmtpServer = (global::Windows.UI.Xaml.Controls.TextBox)(this.FindName("tbSmtpServer"));
            this.tbSmtpPort = (global::Windows.UI.Xaml.Controls.TextBox)(this.FindName("tbSmtpPort"));
            this.tbUserName = (global::Windows.UI.Xaml.Controls.TextBox)(this.FindName("tbUserName"));
            this.pbPassword = (global::Windows.UI.Xaml.Controls.PasswordBox)(this.FindName("pbPassword"));
            this.btSave = (global::Windows.UI.Xaml.Controls.Button)(this.FindName("btSave"));
        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    #line 15 "Email.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btSave_Click;
                    #line default
                    break;
            }
            this._contentLoaded = true;
        }
    }
}
