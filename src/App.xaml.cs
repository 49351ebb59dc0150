/*
 * Parses the command line once at start-up, then picks exactly one mode: a silent install or
 * uninstall run, a result-list run, console help, or the interactive window. Option values are
 * checked with Util helpers, and a bad value ends the process with its own exit code before any
 * mode starts. A named mutex lets only the first running instance pick a mode. A static
 * constructor hooks assembly resolution so that dependencies embedded as manifest resources can be
 * loaded when the runtime cannot find them on its own.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using WixToolset.Dtf.WindowsInstaller;
using System.Runtime.InteropServices;
using System.Xaml;
using System.Linq;
using System.IO;
using System.Threading;

namespace SetupBootstrapper
{
    /// <summary>
    /// Interaktionslogik für "App.xaml"
    /// </summary>    
    public partial class App : Application
    {
        /// <summary>
        /// Win32 call that joins the console of a given process; with ATTACH_PARENT_PROCESS it
        /// joins the console of the process that started setup, so Console output from the silent
        /// and help branches appears in the calling terminal.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool AttachConsole(int dwProcessId);
        private const int ATTACH_PARENT_PROCESS = -1;

        protected override void OnStartup(StartupEventArgs e)
        {
            // The default working directory is the folder holding this executable; --installerDir
            // replaces it.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string resultXML = "";
            string artifactInfo = "";
            string statusFile = "";
            string artifactID = "";
            bool silent = false;
            bool admin = false;
            bool help = false;
            bool allUsers = false;
            bool test = false;
            string platform = "";
            bool uninstall = false;
            string logDir = "";
            // With no arguments every flag keeps its default and the interactive window opens.
            if (e.Args.Length != 0)
            {
                //read command line arguments
                if (e.Args[0] == "silent" || e.Args[0] == "--silent" || e.Args[0] == "/s" || e.Args[0] == "-Args")
                {
                    // Platform and the other silent switches are read only when the first argument
                    // selects silent mode; anywhere else on the line they are ignored.
                    silent = true;
                    #region read silent argumets
                    // Each token must match a whole argument exactly, case included. The checks
                    // run in order and later ones win: 'x86 x64' gives x64, and 'Arm64' beats both
                    // and is stored lowercase as arm64.
                    if (e.Args.Contains("x86"))
                    {
                        platform = "x86";
                    }
                    if (e.Args.Contains("x64"))
                    {
                        platform = "x64";
                    }
                    if (e.Args.Contains("Arm64"))
                    {
                        platform = "arm64";
                    }
                    if (e.Args.Contains("uninstall"))
                    {
                        uninstall = true;
                    }
                    // Only these four spellings count; for example 'ALLUSERS=1' does not match.
                    if (e.Args.Contains("allusers") || e.Args.Contains("allusers=1") || e.Args.Contains("Allusers=true") || e.Args.Contains("AllUsers=1"))
                    {
                        allUsers = true;
                    }
                    if (e.Args.Contains("--test"))
                    {
                        test = true;
                    }
                    #endregion
                }
                else if (e.Args[0] == "?" || e.Args[0] == "--?" || e.Args[0] == "help" || e.Args[0] == "--help")
                {
                    // Help is recognised only as the first argument.
                    help = true;
                }

                // i tracks the index of item so an option can read the value that follows it as
                // e.Args[i + 1]. Every argument is scanned, option values included, and this loop
                // runs in every mode.
                int i = 0;
                foreach (var item in e.Args)
                {
                    if (item == "admin" || item == "--admin")
                    {
                        admin = true;
                    }
                    if (item == "--installerDir")
                    {
                        // The installer directory is checked as given and is not passed through
                        // Util.ConvertPath, unlike the other path options.
                        if (e.Args.Length > i + 1 && Util.IsValidFilePath(e.Args[i + 1]))
                        {
                            dir = e.Args[i + 1];
                        }
                        else
                        {
                            // A missing or rejected value ends the process at once; each path
                            // option uses its own exit code, 171 to 175, so a caller can tell
                            // which option failed.
                            Environment.Exit(171);
                        }
                    }
                    else if (item == "--resultXML")
                    {
                        string resultXMLpath = e.Args.Length > i + 1 ? Util.ConvertPath(e.Args[i + 1]) : "";
                        // The result path must also carry an extension, so C:\out\Result is
                        // refused while C:\out\Result.xml is accepted.
                        if (Util.IsValidFilePath(resultXMLpath) && Path.HasExtension(resultXMLpath))
                        {
                            resultXML = resultXMLpath;
                        }
                        else
                        {
                            Environment.Exit(172);
                        }
                    }
                    else if (item == "--artifactInfo")
                    {
                        string artifactInfoPath = e.Args.Length > i + 1 ? Util.ConvertPath(e.Args[i + 1]) : "";
                        if (Util.IsValidFilePath(artifactInfoPath))
                        {
                            // A valid path to a file that does not exist is not an error:
                            // artifactInfo stays empty and startup continues.
                            if (File.Exists(artifactInfoPath))
                            {
                                artifactInfo = artifactInfoPath;
                            }
                        }
                        else
                        {
                            Environment.Exit(173);
                        }
                    }
                    if (item == "--status-file")
                    {
                        string statusFilePath = e.Args.Length > i + 1 ? Util.ConvertPath(e.Args[i + 1]) : "";
                        if (Util.IsValidFilePath(statusFilePath))
                        {
                            statusFile = statusFilePath;
                        }
                        else
                        {
                            Environment.Exit(175);
                        }
                    }
                    // Without a following value this option is ignored rather than ending the
                    // process.
                    if (item == "--artifact-id" && e.Args.Length > i + 1)
                    {
                        artifactID = e.Args[i + 1];
                    }
                    if (item == "--log" || item == "--logv")
                    {
                        if (e.Args.Length > i + 1 && Util.IsValidFilePath(e.Args[i + 1]))
                        {
                            logDir = e.Args[i + 1];
                            if (item == "--logv")
                            {
                                // --logv marks verbosity by prefixing the path, so '--logv
                                // C:\logs' yields logDir 'verboseC:\logs'.
                                logDir = "verbose" + logDir;
                            }
                        }
                        else
                        {
                            Environment.Exit(174);
                        }
                    }
                    i++;
                }
            }
            //start the program depending on command line arguments
            bool instanceOK = true;
            // The named mutex lets only one instance act; a second instance skips every branch
            // below and shuts down.
            using (Mutex mtx = new Mutex(true, "Setup.exe", out instanceOK))
            {
                if (instanceOK)
                {
                    // The branches are tried in this order, so silent mode wins over --resultXML,
                    // which wins over help. In the --resultXML branch silent is false, so platform
                    // is still empty.
                    if (silent == true)
                    {
                        AttachConsole(ATTACH_PARENT_PROCESS);
                        // Only the constructor call is made; the instance is not stored.
                        new RunSilent(dir, platform, uninstall, allUsers, test, artifactInfo, logDir, statusFile, artifactID);
                    }
                    else if (resultXML != "")
                    {
                        new RunSilent(dir, platform, resultXML);
                    }
                    else if (help)
                    {
                        AttachConsole(ATTACH_PARENT_PROCESS);
                        Console.WriteLine("\nSetup");
                        Console.WriteLine("----------------");
                        Console.WriteLine("Setup.exe --admin");
                        Console.WriteLine("adminmode\t- open admin mode to create server images from installation packages.");
                        Console.WriteLine("Setup.exe --silent ( <x86> <uninstall> <allusers> <test>)");
                        Console.WriteLine("--silent\t- install all platform specific packages in silent mode.");
                        Console.WriteLine("  x86\t\t- install/uninstall x86 packages on x64 platform");
                        Console.WriteLine("  x64\t\t- install/uninstall x64 packages on Arm64 platform");
                        Console.WriteLine("  uninstall\t- uninstall all platform specific packages.");
                        Console.WriteLine("  allusers\t- install for all users");
                        Console.WriteLine("  --test\t- run installation in testmode (no systemchanges)");
                        Console.WriteLine("  --status-file\t- absolute path for statusfile when running silent (SDA)");
                        Console.WriteLine("  --artifact-id\t- ID for SDA artifact assignment");
                        Console.WriteLine("Setup.exe --resultXML <path to Result.xml> --installerDir <working directory>");
                        Console.WriteLine("  create installation xml list");
                        Console.WriteLine("Setup.exe --log || --logv <path to logFiles>");
                        Console.WriteLine("  create installation log files. use --logv for verbose log output including msi log files");
                    }
                    else
                    {
                        // Interactive mode receives the directory plus admin and artifactInfo; the
                        // other parsed values are not passed on.
                        new RunApp(dir, admin, artifactInfo);
                    }
                }
                // Non-silent runs and a second instance shut the WPF application down explicitly
                // once their branch returns.
                if (!silent || !instanceOK)
                {
                    if (App.Current != null)
                    {
                        App.Current.Shutdown();
                    }
                }
            }
        }

        /// <summary>
        /// The static constructor runs before the App instance is used, so the resolver is in place
        /// before OnStartup runs.
        /// </summary>
        static App()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
        }

        /// <summary>
        /// Called when the runtime cannot load an assembly by itself. The simple name becomes a
        /// file name: a request for 'Foo, Culture=neutral' looks for the first manifest resource
        /// whose name ends with 'Foo.dll' and loads its bytes.
        /// </summary>
        static System.Reflection.Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            var assemblyName = new System.Reflection.AssemblyName(args.Name);
            var resourceName = assemblyName.Name + ".dll";
            var resources = System.Array.Find(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames(),
                                               element => element.EndsWith(resourceName));
            // Array.Find gives null when no resource matches; returning null lets the runtime
            // continue with its normal failure.
            if (resources == null)
            {
                return null;
            }
            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resources))
            {
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                return System.Reflection.Assembly.Load(buffer);
            }
        }
    }
}
