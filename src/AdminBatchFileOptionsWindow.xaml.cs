/*
 * Shows a dialog that edits the Enabled and AllUser flags of the install and the advertise
 * BatchFile handed in by the caller. The constructor labels every control from the ResourceManager
 * and loads the four flags into check boxes. Nothing is written back until OK copies the boxes
 * into the same two BatchFile references and sets DialogResult to true; Cancel only sets it to
 * false.
 */
using System.Resources;
using System.Windows;

namespace SetupBootstrapper
{
    /// <summary>
    /// Edits Enabled and AllUser of the install and the advertise batch file.
    /// </summary>
    public partial class AdminBatchFileOptionsWindow : Window
    {
        private readonly BatchFile installBatchFile;
        private readonly BatchFile advertiseBatchFile;

        public AdminBatchFileOptionsWindow(ResourceManager rm, BatchFile installBatchFile, BatchFile advertiseBatchFile)
        {
            // InitializeComponent creates the named controls, so it must run before any of them is
            // labelled or checked.
            InitializeComponent();
            this.installBatchFile = installBatchFile;
            this.advertiseBatchFile = advertiseBatchFile;

            Title = rm.GetString("batchfileSettings");
            gb_InstallBatchFile.Header = rm.GetString("gb_InstallBatchFile");
            gb_AdvertiseBatchFile.Header = rm.GetString("gb_AdvertiseBatchFile");
            cb_InstallEnabled.Content = rm.GetString("cb_BatchFileEnabled");
            cb_AdvertiseEnabled.Content = rm.GetString("cb_BatchFileEnabled");
            cb_InstallAllUser.Content = rm.GetString("cb_BatchFileAllUser");
            cb_AdvertiseAllUser.Content = rm.GetString("cb_BatchFileAllUser");
            btn_OK.Content = rm.GetString("btn_OK");
            btn_Cancel.Content = rm.GetString("btn_Cancel");

            cb_InstallEnabled.IsChecked = installBatchFile.Enabled;
            cb_InstallAllUser.IsChecked = installBatchFile.AllUser;
            cb_AdvertiseEnabled.IsChecked = advertiseBatchFile.Enabled;
            cb_AdvertiseAllUser.IsChecked = advertiseBatchFile.AllUser;
        }

        private void btn_OK_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, and GetValueOrDefault turns an indeterminate box into
            // false.
            installBatchFile.Enabled = cb_InstallEnabled.IsChecked.GetValueOrDefault();
            installBatchFile.AllUser = cb_InstallAllUser.IsChecked.GetValueOrDefault();
            advertiseBatchFile.Enabled = cb_AdvertiseEnabled.IsChecked.GetValueOrDefault();
            advertiseBatchFile.AllUser = cb_AdvertiseAllUser.IsChecked.GetValueOrDefault();
            // Setting DialogResult closes a window opened with ShowDialog and makes ShowDialog
            // return this value.
            DialogResult = true;
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
