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
    /// ExportSuccessDialog
    /// </summary>
    public partial class ExportSuccessDialog : MahApps.Metro.Controls.MetroWindow, System.Windows.Markup.IComponentConnector {
        
        
        #pragma warning disable 1591
        
        internal System.Windows.Controls.TextBlock RecordsText;
        
        internal System.Windows.Controls.TextBlock FormatText;
        
        internal System.Windows.Controls.TextBlock StatusFilterText;
        
        internal System.Windows.Controls.TextBlock ScheduleFilterText;
        
        internal System.Windows.Controls.TextBlock DateFilterText;
        
        internal System.Windows.Controls.TextBox FilePathTextBox;
        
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
            System.Uri resourceLocater = new System.Uri("/SmartScheduler.App;component/views/exportsuccessdialog.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\src\SmartScheduler.App\Views\ExportSuccessDialog.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
    }
}

#pragma warning restore CS1591
