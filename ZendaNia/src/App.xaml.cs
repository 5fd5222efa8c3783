/*
 * Sets up the application at startup. Settings are saved on every change, WPF elements format
 * values with the current culture, and settings from an earlier installed version are carried over
 * once. If enabled, a rolling Serilog file logger is built, and on exit it is flushed and closed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using ZendaNia.Properties;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace ZendaNia
{
    [Localizable(false)]
    [SuppressMessage("ReSharper", "LocalizableElement")]
    public partial class App
    {
        /// <summary>
        /// Computed when the App instance is created, so it is ready before the startup handler
        /// writes it to the log.
        /// </summary>
        public string Version = GetAppVersion();

        /// <summary>
        /// The one folder the log files are written to and attached to support requests from.
        /// </summary>
        public static readonly string LogDirectory =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZendaNia\\Logs");

        private static string GetAppVersion()
        {
            var ver = Assembly.GetExecutingAssembly().GetName().Version;
            return $"{ver.Major}.{ver.Minor}.{ver.Build}";
        }

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            // by adding this event handler we automatically save the user settings upon modification
            Settings.Default.PropertyChanged += ApplicationSettingChanged;
            // ReSharper disable once AssignNullToNotNullAttribute
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.Name)));

            // if required, restore settings from previous version
            if (Settings.Default.UpgradeRequired)
            {
                // Copies values saved by a previous version, then clears and saves the flag so
                // later starts skip the copy; Reload rereads the saved values.
                Settings.Default.Upgrade();
                Settings.Default.UpgradeRequired = false;
                Settings.Default.Save();
                Settings.Default.Reload();
            }

            if (Settings.Default.UseLogger)
            {
                const string filename = "logfile.txt";
                var logPathFilename = Path.Combine(LogDirectory, filename);

                // The initial Information level is replaced right away: VerboseLogLevel chooses
                // Verbose, otherwise Debug, so by default Verbose events are dropped.
                var levelSwitch = new LoggingLevelSwitch(initialMinimumLevel: LogEventLevel.Information)
                {
                    MinimumLevel = Settings.Default.VerboseLogLevel ? LogEventLevel.Verbose : LogEventLevel.Debug
                };

                // The file sink accepts every level and leaves filtering to the switch. It starts
                // a new file each day or at 10485760 bytes (10 MiB), keeps the 7 newest files and
                // flushes once a minute.
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.ControlledBy(levelSwitch)
                    .WriteTo.File(logPathFilename, LogEventLevel.Verbose,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 10485760L,
                        rollingInterval: RollingInterval.Day,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 7,
                        flushToDiskInterval: new TimeSpan(0, 1, 0)
                        )
                    .CreateLogger();
            }


            // When UseLogger is off, Log.Logger is still Serilog's default silent logger, so this
            // and later Log calls write nothing.
            Log.Debug("\n\nApplication Ver. " + Version + " started.\n");
        }

        private static void ApplicationSettingChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Saves the whole settings store on any property change, so each assignment is written
            // at once, including the UpgradeRequired change during startup.
            Settings.Default.Save();
        }

        private void App_OnExit(object sender, ExitEventArgs e)
        {
            if (Log.Logger != null)
            {
                Log.Debug("\nApplication shutdown.\n\n");
                // Writes out events still held back by the one-minute flush interval before the
                // process ends.
                Log.CloseAndFlush();
            }
        }
    }
}
