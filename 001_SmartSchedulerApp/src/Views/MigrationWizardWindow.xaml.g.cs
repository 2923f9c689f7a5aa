#pragma warning disable CS1591

namespace SmartScheduler.App.Views {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    
    
    /// <summary>
    /// MigrationWizardWindow
    /// </summary>
    public partial class MigrationWizardWindow : MahApps.Metro.Controls.MetroWindow, System.Windows.Markup.IComponentConnector {
        
        
        #pragma warning disable 1591
        
        
        #line 9 "..\..\..\..\..\src\SmartScheduler.App\Views\MigrationWizardWindow.xaml"
        internal System.Windows.Controls.PasswordBox PasswordBoxControl;
        
        #line default
        #line hidden
        
        #pragma warning restore 1591

        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.12.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/SmartScheduler.App;component/views/migrationwizardwindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\src\SmartScheduler.App\Views\MigrationWizardWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.12.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.PasswordBoxControl = ((System.Windows.Controls.PasswordBox)(target));
            
            #line 9 "..\..\..\..\..\src\SmartScheduler.App\Views\MigrationWizardWindow.xaml"
            this.PasswordBoxControl.PasswordChanged += new System.Windows.RoutedEventHandler(this.PasswordBoxControl_PasswordChanged);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore CS1591
