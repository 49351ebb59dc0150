/*
 * Asks for a disc: the message fills msg_DiskChange with volumeLabel as {0}, driveLetter as {1}
 * and packageName as {2}. The disc picture is shown when one is given; otherwise the image is
 * collapsed and takes no room.
 */
using System.Resources;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SetupBootstrapper
{
    /// <summary>
    /// Asks for the disc that holds the next package; DialogResult is true once the user confirms.
    /// </summary>
    public partial class DiskChangeWindow : Window
    {
        public DiskChangeWindow(ResourceManager rm, string packageName, string volumeLabel, string driveLetter, BitmapImage picture)
        {
            InitializeComponent();
            Title = rm.GetString("DiskChange_Title");
            tb_DiskChange.Text = string.Format(rm.GetString("msg_DiskChange"), volumeLabel, driveLetter, packageName);
            btn_OK.Content = rm.GetString("btn_OK");
            btn_Cancel.Content = rm.GetString("btn_Cancel");
            if (picture != null)
            {
                img_Disk.Source = picture;
            }
            else
            {
                img_Disk.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// DialogResult true is the confirmation; setting it also closes the window.
        /// </summary>
        private void btn_OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
