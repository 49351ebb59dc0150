using System.IO;
using System.Resources;
using System.Windows;
using System.Windows.Controls;

namespace SetupBootstrapper
{
    /// <summary>
    /// One package of the admin customize page: whether it is executed and the folder of its
    /// administrative image.
    /// </summary>
    public partial class AdminSelection : UserControl
    {
        private readonly ICustomizable package;
        private readonly string type;
        /// <summary>
        /// true once the user has typed into the target path box
        /// </summary>
        private bool edited;
        private bool settingPath;

        public AdminSelection(ICustomizable package, ResourceManager rm, string type)
        {
            InitializeComponent();
            this.package = package;
            this.type = type;
            tb_PackageName.Text = package.Name;
            tb_PackageName.ToolTip = package.Name;
            tb_TargetPath.ToolTip = rm.GetString("tb_TargetPath_tooltip");
        }

        /// <summary>
        /// the kind of the package ("msi" or "content") the view check boxes filter on
        /// </summary>
        public string Type
        {
            get { return type; }
        }

        public ICustomizable Package
        {
            get { return package; }
        }

        /// <summary>
        /// true when the package is checked for the administrative installation
        /// </summary>
        public bool Execute
        {
            get { return cb_Execute.IsChecked.GetValueOrDefault(); }
        }

        public string TargetPath
        {
            get { return tb_TargetPath.Text; }
        }

        public void Show()
        {
            Visibility = Visibility.Visible;
        }

        public void Hide()
        {
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// sets the target path to networkLocation\package name when reset is asked or the user has
        /// not edited the box
        /// </summary>
        public void SetPath(string networkLocation, bool reset)
        {
            if (reset || !edited)
            {
                settingPath = true;
                tb_TargetPath.Text = Path.Combine(networkLocation, package.Name);
                settingPath = false;
                edited = false;
            }
        }

        private void tb_TargetPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!settingPath)
            {
                edited = true;
            }
        }
    }
}
