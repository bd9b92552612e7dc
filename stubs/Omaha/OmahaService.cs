// Stand-in for the local Omaha update service, a system service reached over COM on Windows.
// It holds only what OmahaAppCommandRunner and the example call, and does the work in-process:
// the "update" command writes the UpdateResult registry values and the pipe marker as the
// client's applicator would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Omaha
{
    /// <summary>Status of an app command, numbered as the local Omaha service reports it.</summary>
    public enum AppCommandStatus
    {
        Init = 0,
        Running = 1,
        Error = 2,
        Complete = 3,
    }

    /// <summary>The host's part: the apps registered with the service, and their commands.</summary>
    public static class OmahaService
    {
        /// <summary>The folder in which the applicator's named pipes are counted.</summary>
        internal const string PipeRootPath = @"\\.\pipe\";

        static readonly Dictionary<string, OmahaApp> Apps = new();

        /// <summary>
        /// Registers an app under its ID, with the installed version and the one the update server serves.
        /// </summary>
        public static void RegisterApp(string appId, string productName, string installedVersion, string servedVersion)
        {
            // The pipe folder always exists on Windows.
            Directory.CreateDirectory(PipeRootPath);
            var app = new OmahaApp(productName, installedVersion, servedVersion);
            lock (Apps)
            {
                Apps[appId] = app;
            }
        }

        /// <summary>Connects to a command of a registered app; throws for an unknown app or command.</summary>
        public static AppCommand GetAppCommand(string appId, string commandName)
        {
            OmahaApp app;
            lock (Apps)
            {
                if (appId == null || !Apps.TryGetValue(appId, out app))
                {
                    throw new InvalidOperationException($"App '{appId}' is not registered with Omaha.");
                }
            }
            return commandName switch
            {
                "update" => new AppCommand(app.Update),
                "enable-auto-update" => new AppCommand(app.EnableAutoUpdate),
                _ => throw new InvalidOperationException($"App '{appId}' has no command '{commandName}'."),
            };
        }
    }

    /// <summary>One app command: it runs in the background once executed.</summary>
    public sealed class AppCommand
    {
        readonly Func<string[], List<string>, uint> _run;
        volatile AppCommandStatus _status = AppCommandStatus.Init;

        internal AppCommand(Func<string[], List<string>, uint> run)
        {
            _run = run;
        }

        public AppCommandStatus Status => _status;

        public uint ExitCode { get; private set; }

        /// <summary>The lines the command logged, once it has ended.</summary>
        public string Output { get; private set; } = "";

        public void Execute(params string[] args)
        {
            _status = AppCommandStatus.Running;
            Task.Run(() =>
            {
                var log = new List<string>();
                try
                {
                    ExitCode = _run(args, log);
                    Output = string.Join("\n", log);
                    _status = AppCommandStatus.Complete;
                }
                catch (Exception ex)
                {
                    // A command that cannot be run ends in Error.
                    log.Add(ex.Message);
                    Output = string.Join("\n", log);
                    _status = AppCommandStatus.Error;
                }
            });
        }
    }

    /// <summary>An app registered with the service, and what its commands do.</summary>
    sealed class OmahaApp
    {
        // The numbers of the client's update status in the registry value StateValue.
        const int StateOk = 0, StateNoUpdate = 1, StateInstalling = 2, StateError = 3;

        // HRESULT "element not found": the update server does not serve the requested version.
        const int VersionNotServedError = unchecked((int) 0x80070490);

        const int StepMilliseconds = 1000;
        const int Steps = 4;

        readonly string _productName;
        readonly string _servedVersion;
        string _installedVersion;
        bool _autoUpdateEnabled;

        internal OmahaApp(string productName, string installedVersion, string servedVersion)
        {
            _productName = productName;
            _installedVersion = installedVersion;
            _servedVersion = servedVersion;
        }

        // Arguments: "1" or "0".
        internal uint EnableAutoUpdate(string[] args, List<string> log)
        {
            if (args[0] is not ("1" or "0"))
            {
                log.Add($"Invalid argument '{args[0]}': expected 1 or 0.");
                return 1;
            }
            _autoUpdateEnabled = args[0] == "1";
            log.Add($"Automatic updates {(_autoUpdateEnabled ? "enabled" : "disabled")}.");
            return 0;
        }

        // Arguments: execution ID, target version or "c" for a check, variant as an int.
        internal uint Update(string[] args, List<string> log)
        {
            string executionId = args[0];
            string version = args[1];
            int variant = int.Parse(args[2]);
            string marker = Path.Combine(OmahaService.PipeRootPath, executionId);

            using RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Google\" + _productName + @"\UpdateResult");
            foreach (string name in key.GetValueNames())
            {
                key.DeleteValue(name);
            }
            key.SetValue("", executionId);
            key.SetValue("Version", version);
            key.SetValue("Variant", variant, RegistryValueKind.DWord);
            File.Create(marker).Dispose();
            log.Add($"Applicator {executionId} started: version {version}, variant {variant}.");
            try
            {
                Thread.Sleep(StepMilliseconds);
                uint exitCode = version == "c" ? Check(key, log)
                    : version == _servedVersion ? Install(key, version, variant, log)
                    : Fail(key, version, log);
                key.SetValue("ExitCode", (int) exitCode, RegistryValueKind.DWord);
                // Mono reloads a key from disk once no handle holds it open: save the values before closing it.
                key.Flush();
                return exitCode;
            }
            finally
            {
                File.Delete(marker);
            }
        }

        uint Check(RegistryKey key, List<string> log)
        {
            if (_servedVersion == _installedVersion)
            {
                key.SetValue("StateValue", StateNoUpdate, RegistryValueKind.DWord);
                log.Add($"No update: {_installedVersion} is installed.");
            }
            else
            {
                key.SetValue("StateValue", StateOk, RegistryValueKind.DWord);
                key.SetValue("AvailableVersion", _servedVersion);
                log.Add($"Update available: {_servedVersion}.");
            }
            return 0;
        }

        uint Install(RegistryKey key, string version, int variant, List<string> log)
        {
            // A fat package is bigger than a thin one.
            long totalBytes = (variant + 1) * 16L * 1024 * 1024;
            key.SetValue("StateValue", StateOk, RegistryValueKind.DWord);
            key.SetValue("AvailableVersion", version);
            key.SetValue("TotalBytesToDownload", totalBytes, RegistryValueKind.QWord);
            for (int step = 0; step <= Steps; step++)
            {
                key.SetValue("BytesDownloaded", totalBytes * step / Steps, RegistryValueKind.QWord);
                Thread.Sleep(StepMilliseconds);
            }
            log.Add($"Downloaded {totalBytes} bytes.");

            key.SetValue("StateValue", StateInstalling, RegistryValueKind.DWord);
            for (int step = 0; step <= Steps; step++)
            {
                key.SetValue("InstallProgress", 100 * step / Steps, RegistryValueKind.DWord);
                Thread.Sleep(StepMilliseconds);
            }

            string message = $"Updated from {_installedVersion} to {version}.";
            _installedVersion = version;
            key.SetValue("InstallerResultCode", 0, RegistryValueKind.DWord);
            key.SetValue("CompletionMessage", message);
            key.SetValue("StateValue", StateOk, RegistryValueKind.DWord);
            log.Add(message);
            return 0;
        }

        uint Fail(RegistryKey key, string version, List<string> log)
        {
            string message = $"Version {version} is not served; the server serves {_servedVersion}.";
            key.SetValue("OmahaErrorCode", VersionNotServedError, RegistryValueKind.DWord);
            key.SetValue("CompletionMessage", message);
            key.SetValue("StateValue", StateError, RegistryValueKind.DWord);
            log.Add(message);
            return 1;
        }
    }
}
