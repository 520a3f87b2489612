namespace WinIPCamera
{
    partial class Users : global::Windows.UI.Xaml.Controls.Page, global::Windows.UI.Xaml.Markup.IComponentConnector
    {
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.TextBlock tbTitle;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.ListView lvUsers;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.TextBox tbUserName;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.PasswordBox pbPassword;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.ComboBox cbProfile;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.ToggleSwitch tsAllowAnonymous;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.Button btAdd;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.Button btChangePassword;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private global::Windows.UI.Xaml.Controls.Button btRemove;
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        private bool _contentLoaded;

        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;
            global::Windows.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Users.xaml"), global::Windows.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            this.tbTitle = (global::Windows.UI.Xaml.Controls.TextBlock)(this.FindName("tbTitle"));
            this.lvUsers = (global::Windows.UI.Xaml.Controls.ListView)(this.FindName("lvUsers"));
            this.tbUserName = (global::Windows.UI.Xaml.Controls.TextBox)(this.FindName("tbUserName"));
            this.pbPassword = (global::Windows.UI.Xaml.Controls.PasswordBox)(this.FindName("pbPassword"));
            this.cbProfile = (global::Windows.UI.Xaml.Controls.ComboBox)(this.FindName("cbProfile"));
            this.tsAllowAnonymous = (global::Windows.UI.Xaml.Controls.ToggleSwitch)(this.FindName("tsAllowAnonymous"));
            this.btAdd = (global::Windows.UI.Xaml.Controls.Button)(this.FindName("btAdd"));
            this.btChangePassword = (global::Windows.UI.Xaml.Controls.Button)(this.FindName("btChangePassword"));
            this.btRemove = (global::Windows.UI.Xaml.Controls.Button)(this.FindName("btRemove"));
        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    #line 14 "Users.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.Selector)(target)).SelectionChanged += this.lvUsers_SelectionChanged;
                    #line default
                    break;
                case 2:
                    #line 19 "Users.xaml"
                    ((global::Windows.UI.Xaml.Controls.ToggleSwitch)(target)).Toggled += this.tsAllowAnonymous_Toggled;
                    #line default
                    break;
                case 3:
                    #line 21 "Users.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btAdd_Click;
                    #line default
                    break;
                case 4:
                    #line 22 "Users.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btChangePassword_Click;
                    #line default
                    break;
                case 5:
                    #line 23 "Users.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btRemove_Click;
                    #line default
                    break;
            }
            this._contentLoaded = true;
        }
    }
}
