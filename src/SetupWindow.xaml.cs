/*
 * Runs an interactive installation over a Setup object, across three pages: welcome, customize and
 * install. On load it hides the controls and scans the packages in a BackgroundWorker, with
 * progress shown on pb_Initialize. Afterwards it rebuilds the groups and adds one check box per
 * group or ungrouped package; these boxes set the requests. The install page lists the packages
 * that are not ignored, in InstallPrio order, and starts Setup's sequence. Callbacks arrive from
 * worker threads and are marshalled with Dispatcher.Invoke to drive each package's bar and the
 * overall bar pb_Complete. When the sequence ends, Cancel becomes Finish: it disposes the log,
 * opens the configured file and shuts down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SetupBootstrapper
{
    /// <summary>
    /// Interaction logic for SetupWindow.xaml: the interactive installation with the pages
    /// welcome, customize and install.
    /// </summary>
    public partial class SetupWindow
    {
        private Setup setup;
        private System.Resources.ResourceManager rm;
        /// <summary>
        /// Index into panels, from 0 (welcome) to 2 (install); Back and Next keep it in that range.
        /// </summary>
        private int panelIndex;
        private List<Grid> panels;
        /// <summary>
        /// Separator for cutting an msi message down to its last sentence; set in Setup_Loaded from
        /// the language.
        /// </summary>
        private string messageSplit;
        /// <summary>
        /// the share of the overall bar one package gets
        /// </summary>
        private double progressIncStep = 100;
        /// <summary>
        /// Count of shown packages started so far; the overall bar's share for the running package
        /// ends at progressCount * progressIncStep.
        /// </summary>
        private int progressCount;
        /// <summary>
        /// Status text and bar of the running package's row; both are null when that package has no
        /// row, and every callback checks for that.
        /// </summary>
        private TextBlock lb_currentStatus;
        private ProgressBar pb_currentProgress;
        /// <summary>
        /// Sum of type-2 progress steps not yet applied to the bars.
        /// </summary>
        private double progressInc;
        /// <summary>
        /// Package ticks per unit of the overall bar, at least 1. With 2000 ticks and a share of 25
        /// it is 80, so 400 ticks move the overall bar by 5.
        /// </summary>
        private double completeProgressFactor = 1.0;
        /// <summary>
        /// Threshold for the gathered type-2 steps: 1% of the package's ticks after type 0, 0.5%
        /// after type 1.
        /// </summary>
        private double minProgress;
        /// <summary>
        /// Set when the sequence has ended; from then on the Cancel button acts as Finish.
        /// </summary>
        private bool finished;

        #region init
        public SetupWindow(string baseDir, ConfigLoader config)
        {
            InitializeComponent();
            // adminMode false, so the platform is the machine's own; a LangSuffix of "_jpn"
            // selects the resource set "SetupBootstrapper.Resources.Resources_jpn".
            setup = new Setup(baseDir, config, false);
            rm = new System.Resources.ResourceManager("SetupBootstrapper.Resources.Resources" + setup.LangSuffix, System.Reflection.Assembly.GetExecutingAssembly());

            lb_Wait.Content = rm.GetString("Progress_Descr");

            // These two handlers live for the whole window; the status and result events are
            // hooked only when the installation starts.
            setup.NextPackage += new currentPackage(setup_NextPackage);
            setup.ReportError += new reportError(setup_ReportError);

            // The list order is the page order that panelIndex walks.
            panels = new List<Grid>() { pn_Welcome, pn_Customize, pn_Install };
            panelIndex = 0;
        }

        private void Setup_Loaded(object sender, RoutedEventArgs e)
        {
            //hide the ui while loading all the packages
            lb_Welcome_Title.Visibility = Visibility.Hidden;
            tb_Welcome.Visibility = Visibility.Hidden;
            btn_Back.Visibility = Visibility.Hidden;
            btn_Cancel.Visibility = Visibility.Hidden;
            btn_Next.Visibility = Visibility.Hidden;

            // Same choice as setup.Title: the configured title, else the company.
            if (setup.Config.SetupTitle != null)
            {
                this.Title = setup.Config.SetupTitle + " " + rm.GetString("SetupString");
            }
            else
            {
                this.Title = setup.Config.Company + " " + rm.GetString("SetupString");
            }

            messageSplit = ". ";
            // The Japanese resource set ends its sentences with an ideographic full stop, and its
            // Next button is made 12 units wider.
            if (setup.LangSuffix == "_jpn")
            {
                messageSplit = "。 ";
                btn_Next.Width += 12;
            }

            // a disc change can be asked for during the scan and during the installation
            foreach (Media media in setup.Config.Media)
            {
                // Media raises DiskChange on the worker thread, so media_DiskChange marshals its
                // dialog.
                media.DiskChange += media_DiskChange;
            }

            // Shows the welcome page before the scan; the buttons stay hidden until the scan
            // completes.
            updatePanels();
            scanPackages();
        }

        /// <summary>
        /// reads in the packages, selects the platform and shows the gui
        /// </summary>
        private void scanPackages()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;

            worker.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                // The worker is passed on as the sender so GetMsiPackages can report progress; the
                // returned list is not kept, because the window reads the packages through setup's
                // groups.
                setup.GetMsiPackages(s);
            };
            worker.ProgressChanged += delegate (object s, ProgressChangedEventArgs args)
            {
                pb_Initialize.Value = args.ProgressPercentage;
            };
            worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                // Runs on the UI thread that started the worker. It rebuilds the groups for the
                // platform, which drops any groups built before, so it has to come before
                // createSelections.
                setup.SetPlatform(setup.SelectedPlatform);
                getTextStrings();

                btn_Back.Visibility = Visibility.Visible;
                btn_Next.Visibility = Visibility.Visible;
                btn_Cancel.Visibility = Visibility.Visible;
                lb_Welcome_Title.Visibility = Visibility.Visible;
                tb_Welcome.Visibility = Visibility.Visible;
                lb_Wait.Visibility = Visibility.Hidden;
                pb_Initialize.Visibility = Visibility.Hidden;

                // The check boxes keep references to these groups and packages; if the groups were
                // rebuilt later, the boxes would point at dropped objects.
                createSelections();
                updatePanels();
                btn_Next.Focus();
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// set ui strings from the langmodule
        /// </summary>
        private void getTextStrings()
        {
            btn_Cancel.Content = rm.GetString("btn_Cancel");
            btn_Back.Content = rm.GetString("btn_Back");
            lb_Welcome_Title.Content = string.Format(rm.GetString("pn_Welcome_Title"), setup.Title);
            tb_Welcome.Text = string.Format(rm.GetString("lb_Welcome"), setup.Title);
            lb_Customize_Title.Content = rm.GetString("pn_Customize_Title");
            tb_CustomizeDesc.Text = rm.GetString("lb_CustomizeDesc");
            lb_Install_Title.Content = rm.GetString("pn_Install_Title");
        }

        /// <summary>
        /// hide all the panels and show only the current panel
        /// </summary>
        private void updatePanels()
        {
            foreach (Grid panel in panels)
            {
                panel.Visibility = Visibility.Hidden;
            }
            panels[panelIndex].Visibility = Visibility.Visible;

            btn_Back.IsEnabled = panelIndex > 0;
            // Rebuilding the rows every time the install page is shown keeps them in line with the
            // check boxes, even after the user goes Back and changes a selection.
            if (panels[panelIndex] == pn_Install)
            {
                createExecuteList();
                btn_Next.Content = rm.GetString("btn_Install");
            }
            else
            {
                btn_Next.Content = rm.GetString("btn_Next");
            }
        }
        #endregion

        #region buttons
        private void btn_Back_Click(object sender, RoutedEventArgs e)
        {
            if (panelIndex > 0)
            {
                panelIndex--;
                updatePanels();
            }
        }

        private void btn_Next_Click(object sender, RoutedEventArgs e)
        {
            // On the last page Next starts the installation instead of moving on;
            // startInstallSequence hides Next so this happens once per click.
            if (panels[panelIndex] == pn_Install)
            {
                startInstallSequence();
                return;
            }
            panelIndex++;
            updatePanels();
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // After the sequence has ended, Cancel works as Finish.
            if (finished)
            {
                //cleanup tmpinstall
                setup.InstallLog.Dispose();
                setup.OpenFile();
                Application.Current.Shutdown();
                return;
            }
            // ask to cancel installation
            MessageBoxResult res = MessageBox.Show(rm.GetString("Cancel_Text"), "", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (res == MessageBoxResult.Yes)
            {
                //the installation is running, so the setup has to stop it
                if (pb_Complete.IsVisible)
                {
                    setup.Cancel();
                    MessageBox.Show(string.Format(rm.GetString("msg_Canceled_Text"), setup.Title), rm.GetString("msg_Canceled_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    Application.Current.Shutdown();
                }
            }
        }
        #endregion

        #region Page_Customize
        /// <summary>
        /// one check box for each group and each ungrouped package of the selected platform
        /// </summary>
        private void createSelections()
        {
            string platform = setup.SelectedPlatform;
            foreach (MSIGroup group in setup.Groups)
            {
                // A group with no packages for the platform gets no box. A group's box is checked
                // when any of its packages is requested.
                if (group.Packages(platform).Count > 0)
                {
                    addSelection(group, group.Packages(platform).Any(p => isRequested(p)));
                }
            }
            foreach (ICustomizable package in setup.UngroupedMsiPackages.Packages(platform))
            {
                addSelection(package, isRequested(package));
            }
        }

        private static bool isRequested(ICustomizable item)
        {
            // Only a WindowsInstallerPackage whose request is ignore counts as not requested; any
            // other item counts as requested.
            return !(item is WindowsInstallerPackage package && package.Request == Request.ignore);
        }

        private void addSelection(ICustomizable item, bool isChecked)
        {
            CheckBox cb = new CheckBox();
            cb.Content = item.Name;
            cb.Tag = item;
            cb.IsChecked = isChecked;
            cb.Margin = new Thickness(0, 2, 0, 2);
            cb.Checked += selection_Changed;
            cb.Unchecked += selection_Changed;
            pn_Selections.Children.Add(cb);
        }

        /// <summary>
        /// a checked box keeps the default request, a cleared one ignores the package
        /// </summary>
        private void selection_Changed(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            ICustomizable item = (ICustomizable)cb.Tag;
            // A null IsChecked is treated as cleared and gives ignore.
            item.SetRequest(cb.IsChecked.GetValueOrDefault() ? Request.setDefault : Request.ignore);
        }
        #endregion

        #region Page_Install
        /// <summary>
        /// one row for each package that is not ignored: name, progress bar and status text; bar
        /// and text carry the package's CompressedGuid so setup_NextPackage finds them
        /// </summary>
        private void createExecuteList()
        {
            // Clears the old rows first, because this page can be shown more than once.
            gd_installationList.Children.Clear();
            gd_installationList.RowDefinitions.Clear();

            string platform = setup.SelectedPlatform;
            List<ICustomizable> items = new List<ICustomizable>();
            foreach (MSIGroup group in setup.Groups)
            {
                items.AddRange(group.Packages(platform));
            }
            items.AddRange(setup.UngroupedMsiPackages.Packages(platform));

            int i = 0;
            // Rows use the same InstallPrio order as Setup's sequence, so the rows match the run
            // order. Ignored packages are skipped, so i counts only the rows that are shown.
            foreach (WindowsInstallerPackage package in items.OfType<WindowsInstallerPackage>().OrderBy(p => p.InstallPrio))
            {
                if (package.Request == Request.ignore)
                {
                    continue;
                }
                gd_installationList.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(30) });

                TextBlock name = new TextBlock();
                name.Text = package.Name;
                name.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetRow(name, i);
                gd_installationList.Children.Add(name);

                ProgressBar pb = new ProgressBar();
                // Bar and text share the package's CompressedGuid as Uid; setup_NextPackage
                // matches on it to find the row.
                pb.Uid = package.CompressedGuid;
                pb.Visibility = Visibility.Hidden;
                pb.Width = 180;
                pb.Height = 10;
                pb.Margin = new Thickness(20, 0, 0, 0);
                Grid.SetColumn(pb, 1);
                Grid.SetRow(pb, i);
                gd_installationList.Children.Add(pb);

                TextBlock status = new TextBlock();
                status.Text = rm.GetString("todoInstall");
                status.Uid = package.CompressedGuid;
                status.VerticalAlignment = VerticalAlignment.Center;
                status.Margin = new Thickness(20, 0, 0, 0);
                Grid.SetColumn(status, 2);
                Grid.SetRow(status, i);
                gd_installationList.Children.Add(status);
                i++;
            }
        }

        /// <summary>
        /// run the installation
        /// </summary>
        private void startInstallSequence()
        {
            int packageCount = gd_installationList.RowDefinitions.Count;
            // Each shown package gets an equal share of the overall bar: a Maximum of 100 with 4
            // rows gives 25 each. With no rows the share is 0.
            progressIncStep = packageCount > 0 ? pb_Complete.Maximum / packageCount : 0.0;

            btn_Next.Visibility = Visibility.Hidden;
            btn_Back.Visibility = Visibility.Hidden;
            pb_Complete.Visibility = Visibility.Visible;
            foreach (UIElement ctrl in gd_installationList.Children)
            {
                if (ctrl is ProgressBar)
                {
                    ctrl.Visibility = Visibility.Visible;
                }
            }

            setup.MsiStatusUpdate += package_MsiStatusUpdate;
            setup.ReportInstallationProcess += setup_installation_done;
            setup.RunInstallationSequence(false);
        }

        /// <summary>
        /// when the setup is done Cancel becomes Finish
        /// </summary>
        private void setup_installation_done(bool result)
        {
            // Called from the worker's completion and marshalled to the window. It hides the bars,
            // which also makes the Cancel button stop treating the setup as running.
            Dispatcher.Invoke(new Action(() =>
            {
                pb_Complete.Visibility = Visibility.Hidden;
                foreach (UIElement ctrl in gd_installationList.Children)
                {
                    if (ctrl is ProgressBar)
                    {
                        ctrl.Visibility = Visibility.Hidden;
                    }
                }
                finished = true;
                btn_Cancel.Content = rm.GetString("btn_Finish");
            }));
        }

        /// <summary>
        /// gets called every time a new package will be installed
        /// </summary>
        private void setup_NextPackage(WindowsInstallerPackage package, ICustomizable runningGroup)
        {
            // Invoke blocks the worker until the row is found and the handlers are hooked, so the
            // package's first messages already find pb_currentProgress.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                pb_currentProgress = null;
                lb_currentStatus = null;
                foreach (UIElement ctrl in gd_installationList.Children)
                {
                    if (ctrl is ProgressBar pb && pb.Uid == package.CompressedGuid)
                    {
                        pb_currentProgress = pb;
                    }
                    else if (ctrl is TextBlock tb && tb.Uid == package.CompressedGuid)
                    {
                        lb_currentStatus = tb;
                    }
                }
                // an ignored package has no row: it is run but not shown
                if (pb_currentProgress == null || lb_currentStatus == null)
                {
                    pb_currentProgress = null;
                    lb_currentStatus = null;
                    return;
                }
                // Moves the overall bar to the start of this package's share, then counts the
                // package. For the third row with a share of 25, the bar is set to 50,
                // progressCount becomes 3, and addProgress caps the bar at 75.
                pb_Complete.Value = progressCount * progressIncStep;
                progressCount++;
                pb_currentProgress.BringIntoView();

                package.NewMsiMessage += package_NewMsiMessage;
                package.PackageStatusUpdate += package_MsiStatusUpdate;
                package.MsiProgressUpdate += package_MsiProgressUpdate;
                package.ReportError += package_ReportError;
            }));
        }

        private bool setup_ReportError(string productName, string error, string message, int errorCode)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                MessageBoxResult result = MessageBoxResult.Cancel;
                string appError = string.Format(rm.GetString(error), setup.Title);
                // Only 1603 asks OK or Cancel. With every other code the result stays Cancel, so
                // after the message the cancel question always follows.
                if (errorCode == 1603) //ERROR_INSTALL_FAILURE
                {
                    result = MessageBox.Show(this, rm.GetString(message) + "\r\n\r\n" + productName, appError, MessageBoxButton.OKCancel, MessageBoxImage.Asterisk);
                }
                else if (errorCode == 1706)
                {
                    MessageBox.Show(this, string.Format(rm.GetString(message), productName, setup.Title), appError, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show(this, rm.GetString(message), appError, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Cancel goes through the normal cancel question
                if (result == MessageBoxResult.Cancel)
                {
                    btn_Cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            }));
            // Always lets Setup go on; stopping goes through the cancel question, which calls
            // setup.Cancel while pb_Complete is visible.
            return true;
        }
        #endregion

        #region call backs
        /// <summary>
        /// asks the user to insert the next disk, cancels the setup if the dialog is not confirmed
        /// </summary>
        private bool media_DiskChange(string volumeLabel, string packageName, string driveLetter, System.Windows.Media.Imaging.BitmapImage diskPicture)
        {
            bool diskchangeResult = false;
            // Called from a worker thread during the scan or the installation. Invoke blocks until
            // the dialog closes, so diskchangeResult is set before it is returned.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                DiskChangeWindow diskChangeWindow = new DiskChangeWindow(rm, packageName, volumeLabel, driveLetter, diskPicture);
                diskChangeWindow.Owner = this;
                if (diskChangeWindow.ShowDialog() == true)
                {
                    diskchangeResult = true;
                }
                else
                {
                    // A dialog that is not confirmed raises the cancel question, and false is
                    // returned either way.
                    btn_Cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            }));
            return diskchangeResult;
        }

        /// <summary>
        /// shows the last sentence of an msi message as the current status
        /// </summary>
        private void package_NewMsiMessage(string message)
        {
            if (message == null)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                // Keeps the text after the last separator: with ". " the message "A. B" becomes
                // "B". A message without a separator is kept whole.
                int split = message.LastIndexOf(messageSplit);
                if (split >= 0)
                {
                    message = message.Substring(split + messageSplit.Length);
                }
                message = message.Replace('>', ' ');
                // An empty remainder leaves the current status unchanged.
                if (lb_currentStatus != null && message != "")
                {
                    lb_currentStatus.Text = message;
                }
            }));
        }

        /// <summary>
        /// msi progress messages: type 0 sets the tick total (and starts the package when
        /// field 4 is 1), 1 adds to it, 2 is a step and 8 an absolute value
        /// </summary>
        private void package_MsiProgressUpdate(string[] messages)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                // Field 1 is the message type and field 3 the tick value; shorter messages, or
                // messages with an empty value, are ignored, as is any message while no row is
                // running.
                if (pb_currentProgress == null || messages.Length < 4 || messages[3] == "")
                {
                    return;
                }
                double value = Convert.ToDouble(messages[3]);
                switch (messages[1])
                {
                    // Type 0 with field 7 = 1 starts the package: the bar is reset and the overall
                    // bar goes back to the start of this package's share. For 2000 ticks and a
                    // share of 25, the factor is 80 and minProgress is 20.
                    case "0":
                        pb_currentProgress.Maximum = value;
                        if (messages.Length > 7 && messages[7] == "1")
                        {
                            pb_currentProgress.Value = 0.0;
                            progressInc = 0.0;
                            pb_Complete.Value = (progressCount - 1) * progressIncStep;
                            completeProgressFactor = Math.Max(pb_currentProgress.Maximum / progressIncStep, 1.0);
                            minProgress = pb_currentProgress.Maximum / 100;
                        }
                        break;

                    case "1":
                        // Type 1 adds ticks to the total and recomputes the factor and threshold
                        // from the new maximum.
                        pb_currentProgress.Maximum += value;
                        completeProgressFactor = Math.Max(pb_currentProgress.Maximum / progressIncStep, 1.0);
                        minProgress = pb_currentProgress.Maximum / 200;
                        break;

                    case "2":
                        // small steps are gathered until they reach minProgress
                        progressInc += value;
                        // Steps are applied only when the message has more than five fields and
                        // the gathered sum reaches the threshold. For example, steps of 5 with a
                        // threshold of 20 move the bar every fourth step.
                        if (messages.Length > 5 && progressInc >= minProgress)
                        {
                            addProgress(progressInc);
                            progressInc = 0.0;
                        }
                        break;

                    case "8":
                        if (messages.Length > 5)
                        {
                            // Type 8 gives an absolute position, turned into an increment that can
                            // be negative.
                            addProgress(value - pb_currentProgress.Value);
                        }
                        break;
                }
            }));
        }

        /// <summary>
        /// moves the package bar and the overall bar on, neither past its maximum nor the overall
        /// bar past the end of the package's share
        /// </summary>
        private void addProgress(double increment)
        {
            // With a factor of 80, a share of 25 and progressCount 3, an increment of 400 fills
            // 400 more ticks of the package bar and moves the overall bar by 5, never past 75.
            pb_currentProgress.Value = Math.Min(pb_currentProgress.Value + increment, pb_currentProgress.Maximum);
            double complete = pb_Complete.Value + increment / completeProgressFactor;
            pb_Complete.Value = Math.Min(complete, Math.Min(progressCount * progressIncStep, pb_Complete.Maximum));
        }

        /// <summary>
        /// shows a package error
        /// </summary>
        private void package_ReportError(string name, string error, string message, int errorCode)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                // user canceled the installation
                if (errorCode == 1602) // ERROR_INSTALL_USEREXIT
                {
                    // 1602 means the user left the installation; the window is closed.
                    Close();
                    return;
                }
                // The resource for error is a format that takes the package name.
                string appError = string.Format(rm.GetString(error), name);
                if (lb_currentStatus != null)
                {
                    lb_currentStatus.Text = appError;
                }
                MessageBox.Show(appError + "\r\n" + message + "\r\n" + rm.GetString("errorCode") + " " + errorCode, appError, MessageBoxButton.OK, MessageBoxImage.Error);
            }));
        }

        /// <summary>
        /// shows the status of the running package; statDone fills its bar
        /// </summary>
        private void package_MsiStatusUpdate(string status, string name)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                if (lb_currentStatus == null)
                {
                    return;
                }
                // Setup sends statDone for packages that had nothing to do; the bar is filled
                // whatever ticks came before. Both row controls are set together, so
                // pb_currentProgress is not null here.
                if (status == "statDone")
                {
                    pb_currentProgress.Maximum = 1;
                    pb_currentProgress.Value = pb_currentProgress.Maximum;
                }
                // The status is a resource key; an unknown key gives null and leaves the text as
                // it was.
                string text = rm.GetString(status);
                if (text != null)
                {
                    lb_currentStatus.Text = text;
                }
            }));
        }
        #endregion
    }
}
