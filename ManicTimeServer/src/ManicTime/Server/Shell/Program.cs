/*
 * Console entry point that builds layered server settings, creates a web host controller and, in
 * console-host mode, keeps the server running until Ctrl+C or process unload. Main parses the
 * arguments, and Start does the work and returns the exit code. Start returns -2 when building
 * settings fails, -1 when the host throws, and 0 otherwise. The static stopwatch and cancellation
 * source are shared by the host, the Ctrl+C handler and the unload handler. Two wait handles order
 * the shutdown so that unloading blocks until Shutdown has run.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Loader;
using System.Security.Principal;
using System.Threading;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using ServerStartupArguments = Oblatix.ManicTime.Server.ServerStartupArguments;

namespace ManicTime.Server.Shell
{
    public class Program
    {
        const int Win32ErrorCanceledByUser = -2147467259;

        /// <summary>
        /// Started when the class is initialized; the host reads its elapsed time through a
        /// delegate each time it asks, not as a value captured at startup.
        /// </summary>
        static readonly Stopwatch _appStopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Shared by the Ctrl+C handler, the unload handler and the token passed to
        /// serverHost.Start, so either handler cancels the running server.
        /// </summary>
        static readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public static int Main(string[] args)
        {
            var startupArguments = new ServerStartupArguments(args);
            var result = Start(startupArguments);

            // With the Wait flag the console stays open until a key is pressed, whatever Start
            // returned; the exit code is still Start's result.
            if (startupArguments.Wait)
            {
                Console.WriteLine();
                Console.WriteLine("Press any key to continue...");
                Console.ReadKey(true);
            }

            return result;
        }

        private static int Start(ServerStartupArguments startupArguments)
        {
            // Only the exact lower-case value json selects JSON output; any other value, including
            // none, falls back to plain console output.
            if (startupArguments.ConsoleOutputFormat == "json")
            {
                ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
            }
            else
            {
                ConsoleWriter.Output = new ConsoleWriterOutput();
            }

            GlobalAppSettings appSettings;

            // The ManicTimeServerHost variable equal to iis in any case means Web; otherwise an
            // interactive session means console application and a non-interactive one means
            // Windows service.
            HostEnvironment.Type = Environment.GetEnvironmentVariable("ManicTimeServerHost").EqualsIgnoringCase("iis")
                ? HostEnvironmentType.Web
                : Environment.UserInteractive
                    ? HostEnvironmentType.ConsoleApplication
                    : HostEnvironmentType.WindowsService;

            try
            {
                // A .install marker beside the application puts the writable settings file under
                // the machine-wide application data folder; without it the file goes in the Data
                // folder resolved by Paths.GetAbsolutePath.
                var settingsFile = File.Exists(Path.Combine(Paths.ApplicationDir, ".install"))
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ManicTime", "Server", "ManicTimeServerSettings.json")
                    : Path.Combine(Paths.GetAbsolutePath("Data"), "ManicTimeServerSettings.json");

                var settingsFileDir = Path.GetDirectoryName(settingsFile);
                if (!Directory.Exists(settingsFileDir)) Directory.CreateDirectory(settingsFileDir);

                // Sources are added in this order: an empty in-memory source, the settings file
                // resolved by Paths.GetAbsolutePath, then the install or Data file chosen above.
                appSettings = new GlobalAppSettings();
                appSettings.AddSource(new MemorySettingsSource(new DynamicSettings()));
                appSettings.AddSource(new FileSettingsSource(Paths.GetAbsolutePath("ManicTimeServerSettings.json")));
                appSettings.AddSource(new FileSettingsSource(settingsFile));

                // Runs after those three sources are in place, so its additionalSettings list can
                // come from any of them.
                LoadAdditionalSettings(appSettings);

                // These three values go in a separate in-memory source that is set as the default
                // source after every file source has been added.
                var overridenDynamicSettingsSource = new MemorySettingsSource(
                    new DynamicSettings()
                        .Update("activityReport.enabled", "true")
                        .Update("groupReport.enabled", "true")
                        .Update("plugins.cacheEnabled", "false")
                );
                appSettings.SetDefaultSource(overridenDynamicSettingsSource);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return -2;
            }

            var serverHost = new global::Server.Shell.WebHostController(appSettings, () => _appStopwatch.Elapsed);
            ManualResetEvent shutdownWaitHandle = null;

            if (HostEnvironment.Type == HostEnvironmentType.WindowsService)
            {
                throw new NotImplementedException("Windows service not supported yet");
            }

            try
            {
                serverHost.Initialize(startupArguments);

                if (startupArguments.Stop)
                {
                    throw new NotImplementedException("Windows service not supported yet");
                }
                
                if (startupArguments.Uninstall)
                {
                    throw new NotImplementedException("Windows service not supported yet");
                }

                if (startupArguments.Install)
                {
                    throw new NotImplementedException("Windows service not supported yet");
                }
                
                if (startupArguments.Start)
                {
                    throw new NotImplementedException("Windows service not supported yet");
                }

                if (startupArguments.ConsoleHost)
                {
                    ConsoleWriter.Info("Starting console host...", ConsoleLineEnding.OneBreakLine);

                    var stopWaitHandle = new ManualResetEvent(false);

                    shutdownWaitHandle = new ManualResetEvent(false);
                    
                    Console.CancelKeyPress += (sender, eventArgs) =>
                    {
                        // Setting Cancel keeps the process alive after Ctrl+C, so the main thread
                        // can go on to run Stop and Shutdown itself.
                        eventArgs.Cancel = true;
                        _cancellationTokenSource.Cancel();
                        stopWaitHandle.SafeSet();
                    };

                    AssemblyLoadContext.Default.Unloading += ctx =>
                    {
                        // A zero timeout tests the stop handle without blocking, so a stop already
                        // begun by Ctrl+C is not signalled or cancelled a second time.
                        if (!stopWaitHandle.WaitOne(TimeSpan.Zero))
                        {
                            stopWaitHandle.SafeSet();
                            _cancellationTokenSource.Cancel();
                        }

                        // Blocks unloading until the finally block has run Shutdown and set this
                        // handle.
                        shutdownWaitHandle.WaitOne();
                    };
                    
                    // An empty or null connection string skips the wait, so the server is stopped
                    // again at once.
                    var connectionString = serverHost.Start<ManicTimeServer.ServerStartup>(true, startupArguments, _cancellationTokenSource.Token);
                    if (!string.IsNullOrEmpty(connectionString))
                    {
                        Console.WriteLine("Press Ctrl+C to stop.");
                        stopWaitHandle.WaitOne();
                    }

                    ConsoleWriter.Info("Stopping...", ConsoleLineEnding.OneBreakLine);
                    serverHost.Stop();
                    ConsoleWriter.Info("Stopped.", ConsoleLineEnding.OneBreakLine);

                    return 0;
                }

                return 0;
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                Console.WriteLine(ex);

                return -1;
            }
            finally
            {
                // Runs after every return and after the catch; Shutdown comes before the handle is
                // set, so an unload waiting on it sees a finished shutdown.
                serverHost.Shutdown();
                shutdownWaitHandle?.Set();
            }
        }

        /// <summary>
        /// Reads the additionalSettings array once from a snapshot, resolves each entry with
        /// Paths.GetAbsolutePath and adds each existing file as a source; missing files are only
        /// logged. Files added here are not scanned for further additionalSettings entries.
        /// </summary>
        private static void LoadAdditionalSettings(GlobalAppSettings appSettings)
        {
            var additionalSettings = appSettings.GetSnapshot().GetArray<string>("additionalSettings");

            foreach (var settingsFile in additionalSettings)
            {
                var path = Paths.GetAbsolutePath(settingsFile);
                if (File.Exists(path))
                {
                    appSettings.AddSource(new FileSettingsSource(path));
                    ApplicationLog.WriteInfo($"Settings file '{path}' added.");
                }
                else
                {
                    ApplicationLog.WriteInfo($"Settings file '{path}' does not exist.");
                }
            }
        }


        private static bool RunningAsAdmin()
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Relaunches the executing assembly with the runas verb and the original arguments with
        /// -wait appended, then blocks until that process exits. Returns true after the process
        /// ends or when the user cancels, and false for any other Win32Exception.
        /// </summary>
        private static bool RunAsAdmin(ServerStartupArguments startupArguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    Arguments = startupArguments.Arguments + " -wait",
                    FileName = System.Reflection.Assembly.GetExecutingAssembly().Location,
                    Verb = "runas"
                };

                var proc = Process.Start(startInfo);
                proc.WaitForExit();

                return true;
            }
            catch (Win32Exception ex)
            {
                ApplicationLog.WriteError(ex);

                if (ex.ErrorCode == Win32ErrorCanceledByUser)
                {
                    ConsoleWriter.Error("Canceled by user.");
                    return true;
                }

                return false;
            }
        }
    }
}
