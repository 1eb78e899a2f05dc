/*
 * Starts the panel from a custom STA entry point. It takes or creates a named mutex, opens the
 * per-user registry key, and resolves the poll rate and serial number from the registry and the
 * command line. It then prepares history and configuration storage and runs the WPF app with a
 * Main window. The static properties share state with the windows, so Registry must be assigned
 * before AutoConnect or any window reads it.
 */
using Microsoft.Win32;
using Mono.Options;
using JalviRio.ZalveRex.PowerGenius.Classes;
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Forms;

namespace JalviRio.ZalveRex.PowerGenius.Panel
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        // Registry entry:
        public static RegistryKey Registry { get; set; }

        // Registry autoconnect:
        internal static bool AutoConnect
        {
            get
            {
                // RegistryKey.SetValue stores a bool as the string "True" or "False", so the value
                // is read back through ToString and bool.Parse; a missing value defaults to true.
                return bool.Parse(Registry.GetValue("Autoconnect", true).ToString());
            }
            set
            {
                Registry.SetValue("Autoconnect", value);
            }
        }
        // Application mutex:
        internal static Mutex ApplicationMutex { get; set; }

        // Command-line bindings:
        internal static int? PollRate { get; set; }
        internal static string SerialNumber { get; set; }

        // Version:
        internal static Version MinVersion
        {
            get
            {
                // Returns the version of the executing assembly.
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        // History Manager:
        public static History History { get; set; }

        // Connection Status:
        internal static PowerGenius.Classes.Device CurrentConfig { get; set; }

        [STAThread]
        public static void Main(params string[] args)
        {
            #region Mutex:

            // OpenExisting throws when no mutex of that name exists, and the catch then creates
            // one initially owned by this thread.
            try { ApplicationMutex = Mutex.OpenExisting("PowerGeniusDesktop"); }
            catch { ApplicationMutex = new Mutex(true, "PowerGeniusDesktop"); }

            #endregion

            #region Embedded:

            // CreateSubKey also opens an existing key; it must run before AutoConnect is read or
            // written below.
            Registry = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\BRATALIN Signature\\Power Genius");

            // The stored serial is read before parsing, so an -s argument replaces it.
            if (AutoConnect)
                SerialNumber = (string)Registry.GetValue("SerialNumber", null);

            // Both options need a value: for example, -t 500 sets PollRate to 500, and a
            // non-numeric value makes int.Parse throw. Passing -s also writes Autoconnect as True
            // to the registry.
            OptionSet Parser = new OptionSet()
            .Add("t=", "Poll rate", t => PollRate = int.Parse(t))
            .Add("s=", "Serial number", s => { SerialNumber = s; AutoConnect = true; });

            Parser.Parse(args);

            // Init application
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            // Register History Manager:
            History = new History(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\4O3A Signature\Power Genius");
            History.Cleanup();

            // Load Configuration:
            Configuration.Load(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\4O3A Signature\Power Genius\Configuration.xml");

            // Configure Cleanup:
            System.Timers.Timer Cleanup = new System.Timers.Timer(1000 * 60);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so Cleanup runs off the
            // UI thread every 60 000 ms for the life of the process.
            Cleanup.Elapsed += (ss, ee) => { History.Cleanup(); };
            Cleanup.Start();
            #endregion
            #region https://www.codeproject.com/Articles/5167/Startup-option-and-Instance-handling-for-WPF-appli
            App AppObject = new App();
            // The app ends when the window held in MainWindow closes; Device.Window_Closing
            // assigns and shows a new Main as MainWindow.
            AppObject.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            AppObject.InitializeComponent();
            AppObject.DispatcherUnhandledException += AppObject_DispatcherUnhandledException;
            AppObject.Run(new Main());
            #endregion
        }

        #region https://www.codeproject.com/Articles/1024609/WPF-Log-Errors-To-Windows-Event-Log
        /// <summary>
        /// Handled is left false, so WPF still treats the exception as unhandled after logging. Any
        /// failure while writing the entry is swallowed.
        /// </summary>
        public static void AppObject_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                EventLog eLog = new EventLog("Application");
                eLog.Source = "BRATALIN Signature";
                // The exception message fills Description and its type name fills Exception Info;
                // every entry uses event id 1.
                eLog.WriteEntry(string.Format("Application: {0}\nVersion: {1}\nFramework Version: {2}\nDescription: {3}\nException Info: {4}\nStack:\n{5}",
                                        AppDomain.CurrentDomain.FriendlyName,
                                        FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion,
                                        Environment.Version,
                                        e.Exception.Message, e.Exception.GetType().ToString(),
                                        e.Exception.StackTrace), EventLogEntryType.Error, 1);

            }
            catch
            {
                // ignored
            }
        }
    #endregion
}
}
