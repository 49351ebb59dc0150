/*
 * Runs a three-page wizard that copies the selected setup packages and content to a target folder
 * as an administrative installation. The steps are loading the packages, choosing a folder and a
 * set of items, and then running the sequence while showing its progress. Admin_Loaded sets the
 * titles and batch files and calls AdminShown. AdminShown loads the packages on a BackgroundWorker
 * and then builds one AdminSelection control per package or library manager. Next and Back move
 * panelIndex, and the install page rebuilds packagesToExecute and its row grid each time it
 * becomes visible. Callbacks from Setup and from each package go through the UI dispatcher and
 * share pb_currentProgress, lb_currentStatus, progressCount and progressIncStep, which tie each
 * package's bar to the overall bar.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SetupBootstrapper
{
    /// <summary>
    /// Interaction logic for AdminWindow.xaml
    /// </summary>
    public partial class AdminWindow
    {
        /// <summary>
        /// Created with a true third argument; provides the config, the language suffix, the
        /// package lists and the events this window subscribes to.
        /// </summary>
        private Setup setup;
        /// <summary>
        /// Every caption, tooltip and error text in the window is looked up through this manager,
        /// whose base name carries the language suffix.
        /// </summary>
        private System.Resources.ResourceManager rm;
        /// <summary>
        /// Index into panels; Back and Next clamp it to the range 0 to panels.Count - 1.
        /// </summary>
        private int panelIndex;
        private List<Grid> panels;
        /// <summary>
        /// Width of one package's slice of pb_Complete. startInstallSequence recomputes it as
        /// pb_Complete.Maximum divided by the number of items, so a maximum of 100 and 4 items
        /// gives 25.
        /// </summary>
        private double progressIncStep = 100;
        /// <summary>
        /// Separator after which package messages are cut, so only the last sentence is shown;
        /// Admin_Loaded sets it per language.
        /// </summary>
        private string messageSplit;
        /// <summary>
        /// Stays empty until setTargetPaths accepts a path, and Next on the customize page stays
        /// disabled while it is empty.
        /// </summary>
        private string networkLocation;
        /// <summary>
        /// Kinds of AdminSelection currently shown; both kinds start visible, and the two view
        /// checkboxes add or remove their kind.
        /// </summary>
        private List<string> viewTypes = new List<string>() { "msi", "content" };
        /// <summary>
        /// Stays null until background loading has finished and createAdminSelections has run.
        /// </summary>
        private List<AdminSelection> selections;
        /// <summary>
        /// Rebuilt from the executable selections each time the install page becomes visible.
        /// </summary>
        private MSIGroup packagesToExecute;
        /// <summary>
        /// Number of packages started so far; setup_NextPackage increments it, and the overall bar
        /// uses progressCount * progressIncStep as the end of the current slice.
        /// </summary>
        private int progressCount;
        /// <summary>
        /// Status text and progress bar of the package now running, found through their Uid in
        /// setup_NextPackage.
        /// </summary>
        private TextBlock lb_currentStatus;
        private ProgressBar pb_currentProgress;
        /// <summary>
        /// Sum of small progress increments not yet applied, kept until it reaches minProgress.
        /// </summary>
        private double progressInc;
        /// <summary>
        /// Divisor that turns units of the current package bar into units of pb_Complete; it is
        /// kept at 1 or more.
        /// </summary>
        private double completeProgressFactor;
        /// <summary>
        /// Threshold of accumulated increments below which the bars are not redrawn.
        /// </summary>
        private double minProgress;
        /// <summary>
        /// Both batch files are named after the setup title, get the network location as target,
        /// and can be edited in the batch options window.
        /// </summary>
        private BatchFile installBatchFile;
        private BatchFile advertiseBatchFile;

        #region init
        /// <summary>
        /// Creates the setup and resource manager and hooks the Setup events before any
        /// installation can start.
        /// </summary>
        public AdminWindow(string baseDir, ConfigLoader config) 
        {
            InitializeComponent();
            setup = new Setup(baseDir, config, true);
            // Appending the suffix picks a localized resource set, for example "_jpn" for the
            // Japanese strings.
            rm = new System.Resources.ResourceManager("SetupBootstrapper.Resources.Resources" + setup.LangSuffix, System.Reflection.Assembly.GetExecutingAssembly());

            lb_AdminWait.Content = rm.GetString("Progress_Descr");

            // NextPackage drives the per-package progress rows, and ReportError shows failures
            // from the setup itself.
            setup.NextPackage += new currentPackage(setup_NextPackage);
            setup.ReportError += new reportError(setup_ReportError);

            panelIndex = 0;

            networkLocation = "";

        }

        /// <summary>
        /// if window is completely loaded we select the page to show and set the texts
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Admin_Loaded(object sender, RoutedEventArgs e)
        {
            //logo
            switchBrand();

            //hide the ui while loading all the packages
            lb_AdminWait.Visibility = Visibility.Visible;

            // The welcome text and all navigation buttons stay hidden until the worker in
            // AdminShown has finished and shows them again.
            lb_AdminWelcome_Title.Visibility = Visibility.Hidden;
            tb_AdminWelcome.Visibility = Visibility.Hidden;
            btn_AdminBack.Visibility = Visibility.Hidden;
            btn_AdminCancel.Visibility = Visibility.Hidden;
            btn_AdminNext.Visibility = Visibility.Hidden;

            // Only the two tooltips are set here; the remaining captions are set by getTextStrings
            // once loading has finished.
            initTooltip();

            //set the window title
            if (setup.Config.SetupTitle != null)
            {
                // This replaces the title switchBrand just set, so the admin caption is the one
                // shown; the company name is used when no setup title is configured.
                this.Title = setup.Config.SetupTitle + " " + rm.GetString("AdminSetupstring");
            }
            else
            {
                this.Title = setup.Config.Company + " " + rm.GetString("AdminSetupstring");
            }

            // Shows the welcome panel (index 0) while the packages are still loading.
            panels = getPanels();
            updatePanels();

            messageSplit = ". ";
            // Japanese messages end sentences with the ideographic full stop, so the split string
            // changes with them.
            if (setup.LangSuffix == "_jpn")
            {
                messageSplit = "。 ";
                // Make next button wider, to allow for some real Japanese text
                btn_AdminNext.Width += 12;
            }

            // The welcome page is first, so there is nothing to go back to.
            btn_AdminBack.IsEnabled = false;

            installBatchFile = new BatchFile(setup.Config.SetupTitle, BatchFileType.Install);
            advertiseBatchFile = new BatchFile(setup.Config.SetupTitle, BatchFileType.Advertise);

            // Must come last, because the worker's completion handler relies on panels and the
            // resource strings being ready.
            AdminShown();
        }
        /// <summary>
        /// read in and set the packages and show the gui
        /// </summary>
        private void AdminShown()
        {
            // Package loading runs off the UI thread so the wait label and pb_AdminInitialize can
            // be updated meanwhile.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;

            worker.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                // The worker is handed on as the sender, and any progress it reports arrives in
                // ProgressChanged, which moves pb_AdminInitialize.
                setup.GetMsiPackages(s);
            };

            worker.ProgressChanged += delegate (object s, ProgressChangedEventArgs args)
            {
                pb_AdminInitialize.Value = args.ProgressPercentage;
            };

            worker.RunWorkerAsync();

            // BackgroundWorker raises this on the thread that started it, so the controls can be
            // changed here directly.
            worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                panels = getPanels();
                // The platform is set to "all" before createAdminSelections asks for the packages
                // of that same platform.
                setup.SetPlatform("all");
                updatePanels();
                getTextStrings();

                btn_AdminBack.Visibility = Visibility.Visible;
                btn_AdminNext.Visibility = Visibility.Visible;
                btn_AdminCancel.Visibility = Visibility.Visible;

                lb_AdminWelcome_Title.Visibility = Visibility.Visible;
                tb_AdminWelcome.Visibility = Visibility.Visible;

                lb_AdminWait.Visibility = Visibility.Hidden;
                pb_AdminInitialize.Visibility = Visibility.Hidden;

                // Built only now, because the selection controls need the loaded packages and
                // library managers.
                createAdminSelections();
                btn_AdminNext.Focus();
            };
        }
        /// <summary>
        /// brand logo switch
        /// </summary>
        private void switchBrand()
        {
            // For one company value the alternate logo replaces the default one; every other value
            // keeps the default logo.
            switch (setup.Config.Company)
            {
                case "Cytador":
                    break;
                case "Ralleria":
                    CytadorLogo.Visibility = Visibility.Hidden;
                    RalleriaLogo.Visibility = Visibility.Visible;
                    break;
                default:
                    break;
            }
            // The title falls back to the company name when no setup title is configured;
            // Admin_Loaded later overwrites it with the admin caption.
            if (setup.Config.SetupTitle != null)
            {
                this.Title = setup.Config.SetupTitle + " " + rm.GetString("SetupString");
            }
            else
            {
                this.Title = setup.Config.Company + " " + rm.GetString("SetupString");
            }
        }
        /// <summary>
        /// Sets only the tooltips of the reset and batch options buttons.
        /// </summary>
        private void initTooltip()
        {
            btn_resetFolder.ToolTip = rm.GetString ("cm_resetPaths_tooltip");
            btn_batchOptions.ToolTip = rm.GetString("btn_batchOptions_tooltip");
        }
        /// <summary>
        /// creates a list of the content panels
        /// </summary>
        /// <returns>list of the content panels</returns>
        private List<Grid> getPanels()
        {
            // The order of this list is the page order (0 welcome, 1 customize, 2 install), which
            // Back, Next and the visibility handlers rely on.
            List<Grid> panels = new List<Grid>();

            panels.Add(pn_AdminWelcome);
            panels.Add(pn_AdminCustomize);
            panels.Add(pn_AdminInstall);

            return panels;
        }
        /// <summary>
        /// hide all the panels and show only the current panel
        /// </summary>
        private void updatePanels()
        {
            // Hiding every panel first ensures that only one panel is visible, which the
            // IsVisibleChanged handlers use to switch button states.
            foreach (Grid panel in panels)
            {
                panel.Visibility = Visibility.Hidden;
            }

            // panelIndex must already be inside the list's range; the button handlers clamp it.
            panels[panelIndex].Visibility = Visibility.Visible;
        }
        /// <summary>
        /// set ui strings from the langmodule
        /// </summary>
        private void getTextStrings() 
        {
            btn_AdminCancel.Content = rm.GetString("btn_Cancel");
            btn_AdminNext.Content = rm.GetString("btn_Next");
            btn_AdminBack.Content = rm.GetString("btn_Back");
            // The placeholder in the localized text is filled with setup.Title.
            lb_AdminWelcome_Title.Content = string.Format(rm.GetString("pn_AdminWelcome_Title"), setup.Title);
            lb_AdminCustomize_Title.Content = rm.GetString("pn_Customize_Title");
            lb_AdminInstall_Title.Content = rm.GetString("pn_Install_Title");
            tb_AdminWelcome.Text = string.Format(rm.GetString("lb_AdminWelcome"), setup.Title);
            lb_AdminCustomize_Title.Content = rm.GetString("pn_Customize_Title");
            tb_adminCustomizeDesc.Text = rm.GetString("lb_adminCustomizeDesc");
            lb_NetworkLocation.Content = rm.GetString("lb_NetworkLocation");
            lb_admin_view.Content = rm.GetString("lb_admin_view");
            cb_content.Content = rm.GetString("cb_content");
            cb_msi.Content = rm.GetString("cb_msi");
            resetPaths.Header = rm.GetString("cm_resetPaths");
            batchfileSettingsToolStripMenuItem.Header = rm.GetString("batchfileSettings");
            cb_batchFiles.Content = rm.GetString("cb_batchFiles");
            btn_resetFolder.Content = rm.GetString("btn_resetFolder");
            btn_batchOptions.Content = rm.GetString("btn_batchOptions");
        }
        /// <summary>
        /// create the Control to select packages for the admin installation
        /// </summary>
        private void createAdminSelections() 
        {
            // MSI packages are added before library managers, so that order also holds for the
            // rows on the install page.
            selections = new List<AdminSelection>();

            foreach (MSIPackage package in setup.GetPackagesToInstallForPlatform("all")) 
            {
                selections.Add(new AdminSelection(package, rm, "msi"));
            }

            foreach (LibraryManager libManager in setup.LibraryManagers)
            {
                selections.Add(new AdminSelection(libManager, rm, "content"));
            }

            foreach (AdminSelection select in selections) 
            {
                // Adds every control to the panel; visibility alone then decides what the user
                // sees.
                pn_AdminSelections.Children.Add(select);
            }

            // Applies the current viewTypes filter, which may have changed before the controls
            // existed.
            updateSelectionList();
        }
        /// <summary>
        /// Shows each selection whose Type is in viewTypes and hides the others.
        /// </summary>
        private void updateSelectionList() 
        {
            // Until selections exists, checkbox changes are only recorded in viewTypes and applied
            // later by createAdminSelections.
            if (selections != null)
            {
                foreach (AdminSelection select in selections)
                {
                    if (viewTypes.Contains(select.Type))
                    {
                        select.Show();
                    }
                    else
                    {
                        select.Hide();
                    }
                }
            }
        }
        #endregion

        #region buttons
        /// <summary>
        /// Steps one page back; setting panelIndex and calling updatePanels triggers the page's
        /// visibility handler.
        /// </summary>
        private void btn_AdminBack_Click(object sender, RoutedEventArgs e)
        {
            panelIndex--;
            // Clamping keeps the index at 0 when Back is pressed on the first page.
            if (panelIndex <= 0)
            {
                panelIndex = 0;
            }
            updatePanels();
        }
        private void btn_AdminNext_Click(object sender, RoutedEventArgs e)
        {
            // On the install page the button is captioned Install, so it starts the sequence
            // instead of moving on.
            if (pn_AdminInstall.IsVisible)
            {
                startInstallSequence();
                return;
            }

            panelIndex++;
            // Clamping keeps panelIndex on the last page even if Next is pressed again.
            if (panelIndex > panels.Count() - 1)
            {
                panelIndex = panels.Count() - 1;
            }
            updatePanels();
        }
        private void btn_AdminCancel_Click(object sender, RoutedEventArgs e)
        {
            // The finished state is recognized by comparing the caption with the localized Finish
            // text that setup_installation_done sets.
            if (btn_AdminCancel.Content.ToString() == rm.GetString("btn_Finish"))
            {
                //cleanup tmpinstall
                setup.InstallLog.Dispose();
                setup.OpenFile();
                Application.Current.Shutdown();
                return;
            }
            // ask to cancel installation
            string cancel = rm.GetString("Cancel_Text");
            // No is the default, so accidentally confirming the dialog does not cancel.
            MessageBoxResult res = MessageBox.Show(cancel, "", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (res == MessageBoxResult.Yes)
            {
                //the installation is currently running so we have to cancel it and tell the setup
                if (pb_Complete.IsVisible)
                {
                    setup.Cancel();
                    MessageBox.Show(string.Format(rm.GetString("msg_Canceled_Text"), setup.Title), rm.GetString("msg_Canceled_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    // Before or after a run, confirming ends the application at once.
                    Application.Current.Shutdown();
                }
            }
        }
        #endregion

        #region Page_Welcome
        /// <summary>
        /// Keeps Back disabled on the first page and enables it on every other page.
        /// </summary>
        private void pn_AdminWelcome_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (pn_AdminWelcome.IsVisible)
            {
                // The handler can fire before the buttons exist, so it only touches them once they
                // are there.
                if (btn_AdminBack != null)
                { 
                    btn_AdminBack.IsEnabled = false;
                    btn_AdminNext.IsEnabled = true;
                }
            }
            else
            {
                if (btn_AdminBack != null)
                {
                    btn_AdminBack.IsEnabled = true;
                }
            }
        }
        #endregion

        #region Page_Customize
        /// <summary>
        /// On entering the customize page, Next is blocked until a target folder has been accepted.
        /// </summary>
        private void pn_AdminCustomize_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (pn_AdminCustomize.IsVisible && btn_AdminNext != null)
            {
                if (string.IsNullOrEmpty(networkLocation))
                {
                    btn_AdminNext.IsEnabled = false;
                }
                // Also resets the Cancel caption, which may have been changed on another page.
                pn_AdminCustomize.Visibility = Visibility.Visible;
                btn_AdminCancel.Content = rm.GetString("btn_Cancel");
            }
        }
        /// <summary>
        /// Opens a WinForms folder browser that starts at the current location.
        /// </summary>
        private void btn_NetworkLocationBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = rm.GetString("NetworkLocationBrowser_text");
            dialog.SelectedPath = networkLocation;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tb_NetworkLocation.Text = dialog.SelectedPath;
                // A chosen folder goes through the same validation as typed text.
                setTargetPaths(dialog.SelectedPath);
            }
            dialog.Dispose();
        }
        /// <summary>
        /// The four view checkbox handlers add or remove their kind only once and then refresh
        /// which selections are visible.
        /// </summary>
        private void cb_content_Checked(object sender, RoutedEventArgs e)
        {
            if (!viewTypes.Contains("content"))
            {
                viewTypes.Add("content");
            }
            updateSelectionList();
        }
        private void cb_content_Unchecked(object sender, RoutedEventArgs e)
        {
            if (viewTypes.Contains("content"))
            {
                viewTypes.Remove("content");
            }
            updateSelectionList();
        }
        private void cb_msi_Checked(object sender, RoutedEventArgs e)
        {
            if (!viewTypes.Contains("msi"))
            {
                viewTypes.Add("msi");
            }
            updateSelectionList();
        }
        private void cb_msi_Unchecked(object sender, RoutedEventArgs e)
        {
            if (viewTypes.Contains("msi"))
            {
                viewTypes.Remove("msi");
            }
            updateSelectionList();
        }
        /// <summary>
        /// Cleans up the typed text on each change, so invalid input is removed as it is entered.
        /// </summary>
        private void tb_NetworkLocation_TextChanged(object sender, TextChangedEventArgs e)
        {
            #region seemless input handler (not needed to click on "NEXT" to continue)
            // Assigning Text inside this handler raises TextChanged again; the second pass sees
            // the cleaned text and makes no further change.
            if (tb_NetworkLocation.Text.Length > 0)
            {
                // Only the character just typed at the end is checked, not the whole string.
                int lastPos = tb_NetworkLocation.Text.Length - 1;
                //do not allow empty path
                if (tb_NetworkLocation.Text[0] == ' ')
                {
                    // A leading space clears the whole box, so a path can never start with a
                    // blank.
                    tb_NetworkLocation.Text = "";
                    return;
                }
                //check if last entered character is an invalid character
                if (Path.GetInvalidPathChars().Contains(tb_NetworkLocation.Text[lastPos]))
                {
                    //remove the last character
                    tb_NetworkLocation.Text = tb_NetworkLocation.Text.Remove(lastPos);
                    // Assigning Text moves the caret, so it is put back at the end where typing
                    // continues.
                    tb_NetworkLocation.SelectionStart = lastPos;
                }
            }
            #endregion
        }
        /// <summary>
        /// The typed path is committed only when the box loses focus, not on every keystroke.
        /// </summary>
        private void tb_NetworkLocation_LostFocus(object sender, RoutedEventArgs e)
        {
            setTargetPaths(tb_NetworkLocation.Text);
        }
        /// <summary>
        /// Accepts the path only if Util.IsValidFilePath approves it; otherwise networkLocation and
        /// the Next state are left as they were.
        /// </summary>
        private void setTargetPaths(string path)
        {
            if (Util.IsValidFilePath(path))
            {
                btn_AdminNext.IsEnabled = true;
                networkLocation = path;
                foreach (AdminSelection select in selections)
                {
                    // Passes the base folder to every selection with the flag false; both reset
                    // handlers pass true instead.
                    select.SetPath(networkLocation, false);
                }
            }
        }
        /// <summary>
        /// Return and Escape move focus to the label, which raises LostFocus and so commits the
        /// typed path.
        /// </summary>
        private void tb_NetworkLocation_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                lb_NetworkLocation.Focus();
                return;
            }
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                lb_NetworkLocation.Focus();
                return;
            }
        }
        /// <summary>
        /// Menu version of btn_resetFolder_Click; both push the current network location to every
        /// selection with the flag true.
        /// </summary>
        private void resetPaths_Click(object sender, EventArgs e)
        {
            foreach (AdminSelection select in selections)
            {
                select.SetPath(networkLocation, true);
            }
        }
        #endregion

        #region Page_Install
        /// <summary>
        /// The Next caption changes to Install on this page and back to Next on leaving it.
        /// </summary>
        private void pn_AdminInstall_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (pn_AdminInstall.IsVisible)
            {
                // The execute list is rebuilt on each visit, so selection changes made on the
                // customize page are picked up.
                createExecuteList();
                // The handler can fire before rm and the buttons exist, so the caption is set only
                // when both are there.
                if (btn_AdminNext != null && rm != null)
                {
                    btn_AdminNext.Content = rm.GetString("btn_Install");
                }
            }
            else
            {
                //if window has loaded
                if (btn_AdminNext != null && rm != null)
                {
                    btn_AdminNext.Content = rm.GetString("btn_Next");
                }
            }
        }
        /// <summary>
        /// create a list of all packages need to be installed
        /// </summary>
        private void createExecuteList()
        {
            // The group and the grid children and rows are rebuilt every time the install page
            // becomes visible, so selections changed on the previous page are picked up.
            packagesToExecute = new MSIGroup("adminInstallations", "all");
            // Rows and children from an earlier visit are removed before the grid is rebuilt.
            gd_installationList.Children.Clear();
            gd_installationList.RowDefinitions.Clear();

            // i is the grid row of the current selection, one row per executable selection.
            int i = 0;
            foreach (AdminSelection select in selectionsToExecute)
            {
                //create row
                RowDefinition row = new RowDefinition();
                // Each row is 30 pixels high and holds the name, a progress bar and a status text
                // in columns 0 to 2.
                row.Height = new GridLength(30);
                gd_installationList.RowDefinitions.Add(row);

                //create name textblock
                TextBlock name = new TextBlock();
                name.Text = select.Package.Name;
                name.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(name, 0);
                Grid.SetRow(name, i);
                gd_installationList.Children.Add(name);

                //create progressbar
                ProgressBar pb = new ProgressBar();
                // The compressed GUID in Uid links the bar to its package, and setup_NextPackage
                // uses it to find the bar; other items get no Uid.
                if (select.Package is WindowsInstallerPackage package)
                {
                    pb.Uid = package.CompressedGuid;
                }
                // Bars stay hidden until startInstallSequence shows them.
                pb.Visibility = Visibility.Hidden;
                pb.Width = 180;
                pb.Height = 10;
                pb.Margin = new Thickness(20, 0, 0, 0);
                Grid.SetColumn(pb, 1);
                Grid.SetRow(pb, i);
                gd_installationList.Children.Add(pb);

                //create warn textblock
                TextBlock warn = new TextBlock();
                warn.Text =  rm.GetString("todoInstall");
                if (select.Package is WindowsInstallerPackage installerPackage)
                {
                    warn.Uid = installerPackage.CompressedGuid;
                }
                warn.VerticalAlignment = VerticalAlignment.Center;
                warn.Margin = new Thickness(20, 0, 0, 0);
                Grid.SetColumn(warn, 2);
                Grid.SetRow(warn, i);
                gd_installationList.Children.Add(warn);

                // MSI packages and library managers are added to the group through different
                // methods; other package types are not added.
                if (select.Package is MSIPackage msiPackage)
                {
                    packagesToExecute.AddPackage(msiPackage);
                }
                else if (select.Package is LibraryManager libraryManager)
                {
                    packagesToExecute.AddLibraryManager(libraryManager);
                }

                // Each package carries its own selection's target folder into the sequence.
                select.Package.AdminTargetPath = select.TargetPath;
                i++;
            }
        }
        /// <summary>
        /// Builds a new list on every access with only the selections marked Execute; it is empty
        /// while selections is null.
        /// </summary>
        private List<AdminSelection> selectionsToExecute
        {
            get 
            {
                List<AdminSelection> execSelections = new List<AdminSelection>();

                if (selections != null)
                {
                    foreach (AdminSelection select in selections)
                    {
                        if (select.Execute)
                        {
                            execSelections.Add(select);
                        }
                    }
                }
                return execSelections;
            }
        }

        /// <summary>
        /// run the installation
        /// </summary>
        private void startInstallSequence()
        {
            // Disk change requests from any medium during the sequence are answered by
            // media_DiskChange.
            foreach (Media media in setup.Config.Media)
            {
                media.DiskChange += media_DiskChange;
            }

            // Marks each item in the group for an admin installation before the sequence runs.
            foreach (ICustomizable e in packagesToExecute.Packages("all"))
            {
                e.SetRequest(Request.adminInstall);
            }
            // MSI packages and library managers together set the number of slices of the overall
            // bar.
            int packageCount = packagesToExecute.MsiPackages("all").Count;
            packageCount += packagesToExecute.LibraryManagers.Count;
            if (packageCount > 0)
            {
                // For example, a maximum of 100 and 5 items gives a step of 20 per item.
                progressIncStep = pb_Complete.Maximum / packageCount;
            }
            else
            {
                // With no items the step is 0, which avoids dividing by zero.
                progressIncStep = 0.0;
            }

            //gui
            btn_AdminNext.Visibility = Visibility.Hidden;
            btn_AdminBack.Visibility = Visibility.Hidden;
            // Making pb_Complete visible also tells the Cancel handler that a sequence is running.
            pb_Complete.Visibility = Visibility.Visible;

            // Shows the per-row bars created hidden in createExecuteList.
            foreach (UIElement ctrl in gd_installationList.Children)
            {
                if (ctrl is ProgressBar)
                {
                    ctrl.Visibility = Visibility.Visible;
                }
            }

            //install each msi
            setup.MsiStatusUpdate += package_MsiStatusUpdate;
            // The done handler is subscribed before the run starts, so the completion report is
            // not missed.
            setup.ReportInstallationProcess += setup_installation_done;
            setup.RunAdminInstallationSequence(packagesToExecute, networkLocation);
        }

        /// <summary>
        /// when the setup is done
        /// </summary>
        /// <param name="result"></param>
        private void setup_installation_done(bool result)
        {
            // Hiding pb_Complete marks the sequence as no longer running for the Cancel handler.
            pb_Complete.Visibility = Visibility.Hidden;
            foreach (UIElement ctrl in gd_installationList.Children)
            {
                if (ctrl is ProgressBar)
                {
                    ctrl.Visibility = Visibility.Hidden;
                }
            }
            // Both batch files get the network location as target even when no batch files are
            // written.
            installBatchFile.TargetPath = networkLocation;
            advertiseBatchFile.TargetPath = networkLocation;
            //create the batch files
            if (cb_batchFiles.IsChecked.GetValueOrDefault())
            {
                List<string> msiPaths = new List<string>();
                foreach (MSIPackage package in packagesToExecute.MsiPackages("all"))
                {
                    // Only packages whose Request reached done are written to the batch files.
                    if (package.Request == Request.done)
                    {
                        // For example, target "X:\Admin\App" and package file "D:\pkg\app.msi"
                        // give "X:\Admin\App\app.msi".
                        msiPaths.Add(Path.Combine(package.AdminTargetPath, Path.GetFileName(package.PackageFile)));
                    }
                }
                // Both batch files get the same MSI paths and library managers.
                installBatchFile.Create(msiPaths, packagesToExecute.LibraryManagers);
                advertiseBatchFile.Create(msiPaths, packagesToExecute.LibraryManagers);
            }

            // The Finish caption switches the Cancel button to its close path.
            btn_AdminCancel.Content = rm.GetString("btn_Finish");
            btn_AdminNext.IsEnabled = false;
            btn_AdminBack.IsEnabled = false;
        }

        /// <summary>
        /// gets called every time a new msi will be installed
        /// </summary>
        /// <param name="package">the package to install</param>
        private void setup_NextPackage(WindowsInstallerPackage package, ICustomizable runningGroup)
        {
            // Invoke waits for the UI thread, so the row and the event hooks are in place before
            // this handler returns.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
              new Action(() =>
              {
                  // The overall bar is set before the counter is raised; with a step of 25 the
                  // third package starts at 2 * 25 = 50 and progressCount becomes 3.
                  pb_Complete.Value = progressCount * progressIncStep;
                  progressCount++;

                  //get the current added progressbar
                  foreach (UIElement ctrl in gd_installationList.Children)
                  {
                      // The bar and the status text are found by matching their Uid to the
                      // package's compressed GUID.
                      if (ctrl is ProgressBar pb)
                      {
                          if (pb.Uid == package.CompressedGuid)
                          {
                              pb_currentProgress = pb;
                          }
                      }
                      else if (ctrl is TextBlock tb)
                      {
                          if (tb.Uid == package.CompressedGuid)
                          {
                              lb_currentStatus = tb;
                          }
                      }
                  }

                  // The row's vertical offset in the grid drives a scroll that leaves it about 20
                  // pixels below the top, at 120 pixels per second.
                  double offset = pb_currentProgress.TranslatePoint(new Point(0, 0), gd_installationList).Y;
                  shiftScrollViewer(sv_installationList, offset - 20, 120);

                  //set events
                  package.NewMsiMessage += package_NewMsiMessage;
                  package.PackageStatusUpdate += package_MsiStatusUpdate;
                  package.MsiProgressUpdate += package_MsiProgressUpdate;
                  package.ReportError += package_ReportError;
              }
          )
            );
        }

        /// <summary>
        /// Shows a setup error on the UI thread and, unless the user confirms with OK, starts
        /// cancelling.
        /// </summary>
        private bool setup_ReportError(string productName, string error, string message, int errorCode)
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
              new Action(() =>
              {
                  // result stays Cancel in every branch except the OK/Cancel question, so any
                  // other error also leads to the cancel prompt.
                  MessageBoxResult result = MessageBoxResult.Cancel;
                  // The error text is formatted with setup.Title and used as the caption in the
                  // last two branches.
                  string appError = string.Format(rm.GetString(error), setup.Title);
                  if (errorCode == 1603) //ERROR_INSTALL_FAILURE
                  {                 
                      result = MessageBox.Show(this, rm.GetString(message) + "\r\n\r\n" + productName,
                          rm.GetString(error),
                          MessageBoxButton.OKCancel,
                          MessageBoxImage.Asterisk);
                  }
                  else if (errorCode == 1706)
                  {
                      // For this code, the message is formatted with the product name and the
                      // setup title.
                      string msg = string.Format(rm.GetString(message), productName, setup.Title);
                      MessageBox.Show(this, msg,
                          appError,
                          MessageBoxButton.OK,
                          MessageBoxImage.Error);
                  }
                  else
                  {
                      MessageBox.Show(this, rm.GetString(message),
                          appError,
                          MessageBoxButton.OK,
                          MessageBoxImage.Error);
                  }
                  // Raising Click runs btn_AdminCancel_Click, which still asks the user to
                  // confirm.
                  if (result == MessageBoxResult.Cancel)
                  {
                      RoutedEventArgs clickEvent = new RoutedEventArgs(Button.ClickEvent);
                      btn_AdminCancel.RaiseEvent(clickEvent);
                  }
              }
              )
            );
            // Always reports true to the caller, whatever the user chose.
            return true;
        }

        /// <summary>
        /// Scrolls target by distance at speed pixels per second, frame by frame on
        /// CompositionTarget.Rendering.
        /// </summary>
        private void shiftScrollViewer(ScrollViewer target, double distance, double speed = 40.0)
        {
            double startOffset = target.VerticalOffset;
            double destinationOffset = target.VerticalOffset + distance;
            // The destination is clamped to 0..ScrollableHeight, and distance is changed to the
            // distance actually scrolled.
            if (destinationOffset < 0)
            {
                destinationOffset = 0;
                distance = -target.VerticalOffset;
            }
            if (destinationOffset > target.ScrollableHeight)
            {
                destinationOffset = target.ScrollableHeight;
                distance = target.ScrollableHeight - target.VerticalOffset;
            }

            // For example, 240 pixels at 120 per second take 2 seconds; a negative distance gives
            // a negative time, so the first frame jumps straight to the destination.
            double animationTime = distance / speed;
            DateTime startTime = DateTime.Now;

            // Declared as null first so the lambda can refer to itself and unsubscribe.
            EventHandler renderHandler = null;
            renderHandler = (sender, args) =>
            {
                double runTime = (DateTime.Now - startTime).TotalSeconds;
                if (runTime >= animationTime)
                {
                    target.ScrollToVerticalOffset(destinationOffset);
                    // The handler removes itself after the final position is set, so it stops
                    // running on every frame.
                    CompositionTarget.Rendering -= renderHandler;
                    return;
                }
                // Between frames the position moves linearly from the start offset by elapsed
                // seconds times speed.
                target.ScrollToVerticalOffset(startOffset + runTime * speed);
            };
            CompositionTarget.Rendering += renderHandler;
        }

        private void btn_batchOptions_Click(object sender, RoutedEventArgs e)
        {
            // The modal window edits the two BatchFile objects it receives, and
            // setup_installation_done later writes them.
            AdminBatchFileOptionsWindow batchFileOptWindow = new AdminBatchFileOptionsWindow(rm, installBatchFile, advertiseBatchFile);
            batchFileOptWindow.Owner = this;
            batchFileOptWindow.ShowDialog();
            batchFileOptWindow.Close();
        }

        private void btn_resetFolder_Click(object sender, RoutedEventArgs e)
        {
            foreach(AdminSelection select in selections)
            {
                select.SetPath(networkLocation, true);
            }
        }
        #endregion

        #region call backs
        /// <summary>
        /// asks the user to insert the next disk, cancels the setup if the dialog is not confirmed
        /// </summary>
        private bool media_DiskChange(string volumeLabel, string packageName, string driveLetter, System.Windows.Media.Imaging.BitmapImage diskPicture)
        {
            // Set inside the dispatched action; Invoke is synchronous, so the value is final when
            // it is returned.
            bool diskchangeResult = false;
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
              new Action(() =>
              {
                  DiskChangeWindow diskChangeWindow = new DiskChangeWindow(rm, packageName, volumeLabel, driveLetter, diskPicture);
                  diskChangeWindow.Owner = this;
                  bool? dialogResult = diskChangeWindow.ShowDialog();
                  // A null or false dialog result raises the cancel path and returns false.
                  if (dialogResult.HasValue && dialogResult.Value)
                  {
                      diskchangeResult = true;
                  }
                  else
                  {
                      RoutedEventArgs clickEvent = new RoutedEventArgs(Button.ClickEvent);
                      btn_AdminCancel.RaiseEvent(clickEvent);
                  }
              }
              )
            );
            return diskchangeResult;
        }

        /// <summary>
        /// when a new msi is inastalled update the current textblock and the cuurent progressbar
        /// </summary>
        /// <param name="message"></param>
        private void package_NewMsiMessage(string message)
        {
            if (message != null)
            {
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                  new Action(() =>
                  {
                      //update texts
                      if (message.Contains(messageSplit))
                      {
                          message = message.Substring(message.LastIndexOf(messageSplit) + messageSplit.Length);
                      }
                      // Every '>' becomes a space, and a message left empty does not overwrite the
                      // status.
                      message = message.Replace('>', ' ');
                      if (!message.Equals(""))
                      {
                          lb_currentStatus.Text = message;
                      }
                  }
                  )
                );
            }
        }
        /// <summary>
        /// gets called every time a msi progress update was triggered
        /// </summary>
        /// <param name="messages"></param>
        private void package_MsiProgressUpdate(string[] messages)
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
              new Action(() =>
              {
                  switch (messages[1])
                  {
                      case "0":
                          // set max pb value
                          pb_currentProgress.Maximum = Convert.ToDouble(messages[3]);

                          if (messages[7] == "1")
                          {
                              pb_currentProgress.Value = 0.0;
                              progressInc = 0.0;
                              // progressCount was already raised for this package, so
                              // (progressCount - 1) * progressIncStep is the start of its slice.
                              pb_Complete.Value = (progressCount - 1) * progressIncStep;
                              // For example, a maximum of 5000 and a step of 25 give a factor of
                              // 200 and a threshold of 50; with a maximum of 10 the factor is
                              // raised to 1.
                              completeProgressFactor = pb_currentProgress.Maximum / progressIncStep;
                              minProgress = pb_currentProgress.Maximum / 100;
                              if (completeProgressFactor < 1.0)
                              {
                                  completeProgressFactor = 1.0;
                              }
                          }
                          break;

                      case "1":
                          // add to max pb value
                          pb_currentProgress.Maximum += Convert.ToDouble(messages[3]);
                          // The factor is recomputed for the larger maximum, and the threshold
                          // becomes maximum / 200, half the size used in case 0.
                          completeProgressFactor = pb_currentProgress.Maximum / progressIncStep;
                          minProgress = pb_currentProgress.Maximum / 200;
                          if (completeProgressFactor < 1.0)
                          {
                              completeProgressFactor = 1.0;
                          }
                          break;

                      case "2":
                          if (messages.Length > 5 && !(messages[3] == ""))
                          {
                              // progress update was triggered
                              double increment = Convert.ToDouble(messages[3]);

                              // Increments are summed until they reach minProgress. The sum is
                              // then applied, and starts again from zero.
                              progressInc += increment;
                              // With a threshold of 50, increments of 20, 20 and 20 show nothing
                              // until the third makes 60, which is then applied in one step.
                              if (progressInc >= minProgress)
                              {
                                  increment = progressInc;
                                  progressInc = 0.0;

                                  // Each bar is advanced only if it does not pass its maximum;
                                  // otherwise that step is dropped.
                                  if (pb_currentProgress.Maximum >= pb_currentProgress.Value + increment)
                                  {
                                      pb_currentProgress.Value += increment;
                                  }

                                  if (pb_Complete.Value + increment / completeProgressFactor <= pb_Complete.Maximum)
                                  {
                                      // With a factor of 200, an applied 60 adds 0.3 to the
                                      // overall bar.
                                      pb_Complete.Value += increment / completeProgressFactor;
                                  }
                              }
                          }
                          break;

                      case "8":
                          // set simple
                          if (messages.Length > 5 && !(messages[3] == ""))
                          {
                              double newPbVal = Convert.ToDouble(messages[3]);
                              // Case 8 sets an absolute value, so the overall bar gets only the
                              // difference from the previous value, scaled by the factor.
                              double pbValDifference = newPbVal - pb_currentProgress.Value;

                              if (pb_currentProgress.Maximum >= newPbVal)
                              {
                                  pb_currentProgress.Value = newPbVal;
                              }

                              // also increment complete pb if previous value has not completed the task
                              if (pb_Complete.Value + pbValDifference / completeProgressFactor < progressCount * progressIncStep)
                              {
                                  if (pb_Complete.Value + pbValDifference / completeProgressFactor <= pb_Complete.Maximum)
                                  {
                                      pb_Complete.Value += pbValDifference / completeProgressFactor;
                                  }
                              }
                          }
                          break;
                  }
              }
              )
            );
        }

        /// <summary>
        /// gets the errors
        /// </summary>
        /// <param name="error">the error to show</param>
        private void package_ReportError(string name, string error, string message, int errorCode)
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
              new Action(() =>
              {
                  // user canceled the installation
                  if (errorCode == 1602) // ERROR_INSTALL_USEREXIT
                  {
                      Close();
                      return;
                  }
                  // normal install error
                  string appError = string.Format(rm.GetString(error), name);
                  lb_currentStatus.Text = appError;
                  MessageBox.Show(appError + "\r\n" + message + "\r\n" + rm.GetString("errorCode") + " " + errorCode, appError, MessageBoxButton.OK, MessageBoxImage.Error);
              }
              )
            );
        }

        /// <summary>
        /// sets the msi status
        /// </summary>
        /// <param name="status">the new status</param>
        private void package_MsiStatusUpdate(string status, string actuator)
        {
            // lb_currentStatus is null until setup_NextPackage has found a row, so no status is
            // applied before then.
            if (status == "statDone" && lb_currentStatus != null)
            {
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                  new Action(() =>
                  {
                      //set progressbar and status text to fully completed status
                      pb_currentProgress.Maximum = 1;
                      pb_currentProgress.Value = pb_currentProgress.Maximum;
                      // The status string itself serves as the resource key for the displayed
                      // text.
                      lb_currentStatus.Text = rm.GetString(status);
                  }
                  )
                );
            }
        }
        #endregion
    }
}
