/*
 * A WPF window that serves as its own binding source. It lists the Certificates collection set by
 * the caller, keeps the chosen row in SelectedCertificate, and enables OK only while a row is
 * chosen. OK closes with the choice kept, while Cancel clears it before closing. A caller that
 * reads SelectedCertificate after the window closes therefore gets null when nothing was picked.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;

namespace InstallerUtilities
{
    /// <summary>
    /// Interaction logic for SelectCertificate.xaml
    /// </summary>
    public partial class SelectCertificate : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        
        private CertificateInfo _selectedCertificate;
        private ObservableCollection<CertificateInfo> _certificates;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SelectCertificate()
        {
            InitializeComponent();
            // Every binding in the XAML, including the column headers reached through the Window
            // ancestor's DataContext, reads the properties of this window.
            this.DataContext = this;
            WindowUtilities.RemoveControlBox(this);
            // Runs on every activation, not just the first one, so the window is raised again each
            // time it regains focus.
            Activated += (source, args) =>
            {
                WindowUtilities.BringWindowToTop(this);
            };
        }

        public string DialogTitle
        {
            get { return Localization.L.Instance.__("KEY_TITLE_INSTALLATION"); }
        }

        public string DialogLabel
        {
            get { return Localization.L.Instance.__("KEY_LABEL_SSL_CERTIFICATE"); }
        }

        public string DialogDescription
        {
            get { return Localization.L.Instance.__("KEY_LABEL_SELECT_SSL_CERTIFICATE"); }
        }

        public object IssuedToColumnHeader
        {
            get { return Localization.L.Instance.__("KEY_LABEL_ISSUED_TO"); }
        }

        public string FriendlyNameColumnHeader
        {
            get { return Localization.L.Instance.__("KEY_LABEL_FRIENDLY_NAME"); }
        }

        public string StoreNameColumnHeader
        {
            get { return Localization.L.Instance.__("KEY_LABEL_STORE_NAME"); }
        }

        public string ExpiresColumnHeader
        {
            get { return Localization.L.Instance.__("KEY_LABEL_EXPIRES"); }
        }

        public string ImportButtonLabel
        {
            get { return Localization.L.Instance.__("KEY_LABEL_IMPORT_BUTTON"); }
        }

        public string OKButtonLabel
        {
            get { return Localization.L.Instance.__("KEY_LABEL_OK_BUTTON"); }
        }

        public string CancelButtonLabel
        {
            get { return Localization.L.Instance.__("KEY_LABEL_CANCEL_BUTTON"); }
        }

        public Visibility ImportVisibility
        {
            get { return Visibility.Hidden; }
        }

        /// <summary>
        /// Bound to the OK button's IsEnabled, so OK can be clicked only while a row is selected;
        /// this is why the OK handler can read SelectedCertificate.Thumbprint without a null check.
        /// </summary>
        public bool IsButtonEnabled
        {
            get { return SelectedCertificate != null; }
        }

        public ObservableCollection<CertificateInfo> Certificates
        {
            get { return _certificates; }
            // Replacing the whole collection raises a change notification so the ListView rebinds
            // to it; additions and removals within the collection are reported by the
            // ObservableCollection itself.
            set
            {
                _certificates = value;
                NotifyPropertyChanged("Certificates");
            }
        }

        public CertificateInfo SelectedCertificate
        {
            get { return _selectedCertificate; }
            // Also raises IsButtonEnabled because that property is computed from the selection, so
            // without it the OK button would not update when the row changes.
            set
            {
                _selectedCertificate = value;
                NotifyPropertyChanged("SelectedCertificate");
                NotifyPropertyChanged("IsButtonEnabled");
            }
        }

        private void OKButton_OnClick(object sender, RoutedEventArgs e)
        {
            Logging.UpdateLogFile("Certificate selected: " + SelectedCertificate.Thumbprint);
            Close();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            Logging.UpdateLogFile("Cancelled - closing dialog...");
            // Clearing the selection is how the caller tells Cancel apart from OK, because the
            // window has no other result value.
            SelectedCertificate = null;
            Close();
        }

        private void ImportButton_OnClick(object sender, RoutedEventArgs e)
        {
            Logging.UpdateLogFile("Import certificate...");
            // Looks for the local machine certificate console under the Windows directory; if it
            // is missing, a message is shown and the dialog stays open.
            var filePath = Path.Combine(Environment.GetEnvironmentVariable("windir"), "system32\\certlm.msc");
            if (!File.Exists(filePath))
            {
                Logging.UpdateLogFile("Unable to locate " + filePath);
                Windows.ShowMessage(Localization.L.Instance.__("KEY_MSG_CANNOT_LAUNCH_CERT_MGR"), Localization.L.Instance.__("KEY_TITLE_IMPORT_SSL_CERTIFICATE"));
                return;
            }
            Windows.ShowMessage(Localization.L.Instance.__("KEY_MSG_IMPORT_CERTIFICATE_PROPERLY"), Localization.L.Instance.__("KEY_TITLE_IMPORT_SSL_CERTIFICATE"));
            try
            {
                Logging.UpdateLogFile("Launching " + filePath);
                Process.Start(filePath);
                Logging.UpdateLogFile("Closing dialog...");
                // Once the console starts, the dialog closes through the Cancel path, so no
                // certificate is returned. If the launch throws, the error is shown and the dialog
                // stays open.
                CancelButton_OnClick(sender, e);
            }
            catch (Exception exception)
            {
                Logging.UpdateLogFile("Exception launching " + filePath + ": " + Windows.GetExceptionMessages(exception));
                Windows.ShowMessage(Windows.GetExceptionMessages(exception), null);
            }
        }
    }
}
