using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.OmahaInteg;

#nullable enable

namespace Google.Play.Games.Service.OmahaUpdate;

using BattlestarEnvironment.API;
using Microsoft.Win32;

public class OmahaUpdateService : IOmahaUpdateService
{
    const string PipeRootPath = @"\\.\pipe\";

    static readonly Logger _log = Logger.ForEnclosingType();

    readonly IBattlestarEnvironment _battlestarEnvironment;
    readonly string _updateResultKey;

    public OmahaUpdateService(IBattlestarEnvironment battlestarEnvironment)
    {
        _battlestarEnvironment = battlestarEnvironment;
        // A non-empty Omaha app ID is required, because every command runner is created with it.
        Require.True(battlestarEnvironment.OmahaAppId?.Length > 0);

        // The registry key where the Omaha Applicator writes the execution ID of the process that
        // is performing an update. This allows multiple instances of the client service to monitor
        // the update state during a self-update.
        // Like:
        //   "SOFTWARE\Google\Play Games Developer Emulator\UpdateResult"

        _updateResultKey = @"SOFTWARE\Google\" + _battlestarEnvironment.ProductName + "\\UpdateResult";
    }

    public async Task<int> EnableAutoUpdateAsync(bool enable, CancellationToken ct = default)
    {
        _log.Info($"EnableAutoUpdate requested: enable={enable}");

        // This command has no execution ID, so FetchRegistryState returns only status and exit
        // code for it.
        var cmdData = new OmahaCommandData(
            "enable-auto-update",
            ExecutionId: null,
            Arg1: enable ? "1" : "0");

        OmahaUpdateState? state = null;
        // Only the last yielded state matters here. If nothing was yielded, or the command did not
        // complete, the result is -1 or int.MinValue.
        await foreach (OmahaUpdateState currentState in ExecuteCommandAsync(cmdData, ct))
        {
            state = currentState;
        }

        return state?.CommandExitCode ?? -1;
    }

    public IAsyncEnumerable<OmahaUpdateState> CheckForUpdateAsync(
        InstallVariant targetVariant, CancellationToken ct = default)
    {
        _log.Info($"CheckForUpdate requested: targetVariant={targetVariant}");
        return InternalExecuteUpdateAsync("c", targetVariant, ct);
    }

    public IAsyncEnumerable<OmahaUpdateState> UpdateAsync(
        string targetVersion, InstallVariant targetVariant, CancellationToken ct = default)
    {
        _log.Info($"Update requested: targetVersion={targetVersion}, targetVariant={targetVariant}");
        return InternalExecuteUpdateAsync(targetVersion, targetVariant, ct);
    }

    public async IAsyncEnumerable<OmahaUpdateState> ObserveExistingUpdateAsync(
        InstallVariant targetVariant, [EnumeratorCancellation] CancellationToken ct)
    {
        _log.Info($"Checking for existing update with targetVariant={targetVariant}");

        // If there's an existing update data in the subkey and the process is still running,
        // they will be returned here (i.e., ExecutionId, software version, etc).

        ApplicatorInfo currentInfo = ReadApplicatorInfo();
        // default(ApplicatorInfo) means the key is missing, or the execution ID, version or
        // variant is absent or empty.
        if (currentInfo == default)
        {
            _log.Info($"No update data found.");
            yield break;
        }

        if (!PipeExists(currentInfo.ExecutionId))
        {
            _log.Info($"Applicator process does not exist.");
            yield break;
        }

        _log.Info($"Existing applicator process found.");

        // "c" in the Version field marks a check-only run, which is the same argument
        // CheckForUpdateAsync passes as targetVersion.
        if (currentInfo.Version == "c")
        {
            _log.Info($"Applicator is checking for updates. Will not monitor.");
            yield break;
        }

        // The variant is stored as the int value of InstallVariant, matching Arg3 in
        // InternalExecuteUpdateAsync.
        if (currentInfo.Variant != (int) targetVariant)
        {
            _log.Info($"Applicator updating different variant ({currentInfo.Variant}).");
            yield break;
        }

        _log.Info($"Monitoring existing Applicator update process with ",
            $"execution ID {currentInfo.ExecutionId}...");

        // It's running...
        OmahaUpdateState? previousState = null;
        bool seenRealInstallerProgress = false;  // Omaha pre-populates InstallProgress=100 before InstallerResultCode

        // The named pipe for the execution ID lasting is taken as the sign that the applicator
        // process is still alive. Each change of state is yielded once, and identical polls are
        // suppressed by comparing records.
        while (PipeExists(currentInfo.ExecutionId))
        {
            OmahaUpdateState currentState = FetchRegistryState(
                currentInfo.ExecutionId, OmahaAppCommandStatus.Running, 0, ref seenRealInstallerProgress);
            if (currentState != previousState)
            {
                previousState = currentState;
                yield return previousState;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }

        // The pipe is gone, so the run is reported as Complete. The exit code comes from the
        // registry, and int.MinValue means it could not be read.
        OmahaUpdateState finalState = FetchRegistryState(
            currentInfo.ExecutionId, OmahaAppCommandStatus.Complete, GetExitCode(), ref seenRealInstallerProgress);

        _log.Info($"Finished monitoring update with final state: {finalState}");
        yield return finalState;
    }

    bool PipeExists(string executionId)
    {
        // The search pattern is the execution ID, so exactly one match is needed. No match, or
        // more than one, counts as "no pipe".
        return Directory.GetFiles(PipeRootPath, executionId, SearchOption.TopDirectoryOnly).Length == 1;
    }

    int GetExitCode()
    {
        // HKLM:\Software\Google\Play Games Daily Build\UpdateResult 'ExitCode'

        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(_updateResultKey);
            // A missing key, a missing value, or a non-DWORD value all map to int.MinValue, the
            // same as a read failure.
            return key?.GetValue("ExitCode") as int? ?? int.MinValue;
        }
        catch (Exception ex)
        {
            _log.Warn($"Failed to read exit code from registry: {ex:Full}");
            return int.MinValue;
        }
    }

    private record struct ApplicatorInfo(string ExecutionId, string Version, int Variant);

    private record OmahaCommandData(
        string CommandName, string? ExecutionId, string Arg1, string? Arg2 = null, string? Arg3 = null);

    private ApplicatorInfo ReadApplicatorInfo()
    {
        using var key = Registry.LocalMachine.OpenSubKey(_updateResultKey);
        if (key?.GetValue(null) is string executionId && executionId.Length > 0 &&
            key.GetValue("Version") is string version && version.Length > 0 &&
            key.GetValue("Variant") is int variant)
        {
            return new(executionId, version, variant);
        }

        return default;
    }

    IAsyncEnumerable<OmahaUpdateState> InternalExecuteUpdateAsync(
        string targetVersion, InstallVariant targetVariant, CancellationToken ct = default)
    {
        // A fresh GUID is used as the execution ID. It is passed both as the runner argument and
        // as the ID that FetchRegistryState checks against the key's default value.
        string executionId = Guid.NewGuid().ToString();
        var cmdData = new OmahaCommandData(
            "update",
            executionId,
            Arg1: executionId,
            Arg2 : targetVersion,
            Arg3 : ((int) targetVariant).ToString());

        return ExecuteCommandAsync(cmdData, ct);
    }

    async IAsyncEnumerable<OmahaUpdateState> ExecuteCommandAsync(
        OmahaCommandData cmdData, [EnumeratorCancellation] CancellationToken ct)
    {
        // Helper for use within the executor thread.
        OmahaAppCommandRunner CreateCommandRunner()
        {
            return OmahaAppCommandRunner.Create(_battlestarEnvironment.OmahaAppId, cmdData.CommandName);
        }

        // Logically this is a "startup" operation, so we move it to a worker thread, as the BITS
        // verification can take an extremely long time, blocking the calling thread (e.g., UI thread).

        _log.Info($"Connecting to Omaha for cmd {cmdData.CommandName}...");
        using OmahaAppCommandRunner runner = await Task.Run(CreateCommandRunner, ct);

        _log.Info($"Executing cmd {cmdData.CommandName}...");
        var seenRealInstallerProgress = false;
        foreach (OmahaAppCommandState commandState in runner.ExecuteAndPollUntilDone(
                     cmdData.Arg1, cmdData.Arg2, cmdData.Arg3))
        {
            yield return FetchAndLogCommandState(commandState, cmdData, ref seenRealInstallerProgress);

            // Error and Complete are terminal, so iteration stops after yielding that final state.
            if (commandState.Status is OmahaAppCommandStatus.Error or OmahaAppCommandStatus.Complete)
            {
                break;
            }

            // The caller's token cancels the one-second pause between polls, which ends the
            // enumeration with OperationCanceledException.
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
    }

    OmahaUpdateState FetchAndLogCommandState(OmahaAppCommandState appCommandState,
        OmahaCommandData cmdData, ref bool seenRealInstallerProgress)
    {
        OmahaUpdateState state = FetchRegistryState(
            cmdData.ExecutionId,
            appCommandState.Status,
            (int) appCommandState.ExitCode,
            ref seenRealInstallerProgress);

        // The Complete case logs the applicator output only when it contains a visible character.
        // Output made only of whitespace or control characters is skipped.
        switch (appCommandState?.Status)
        {
            case OmahaAppCommandStatus.Complete:
            {
                if (!String.IsNullOrWhiteSpace(appCommandState.Output) &&
                    appCommandState.Output.Any(c => !char.IsControl(c) && !char.IsWhiteSpace(c)))
                {
                    _log.Info($"----------------");
                    _log.Info($"Applicator log:\n  {appCommandState.Output.Replace("\n", "\n  ").Trim()}");
                    _log.Info($"----------------");
                }

                _log.Info($"Cmd {cmdData.CommandName} completed with exit code {appCommandState.ExitCode}");
                break;
            }

            case OmahaAppCommandStatus.Error:
            {
                _log.Warn($"Error running cmd {cmdData.CommandName} and no error info");
                break;
            }
        }

        return state;
    }

    OmahaUpdateState FetchRegistryState(
        string? executionId, OmahaAppCommandStatus status, int exitCode, ref bool seenRealInstallerProgress)
    {
        // int.MinValue means "no exit code yet". A real exit code is only passed on when the
        // status is Complete.
        int commandExitCode = (status == OmahaAppCommandStatus.Complete ? exitCode : int.MinValue);

        // The default string value in this key identifies the execution ID of the last executed
        //   command. This allows us to validate that the other values reflect the latest executed
        //   command.

        if (String.IsNullOrEmpty(executionId))
        {
            return new OmahaUpdateState(status, commandExitCode);
        }

        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(_updateResultKey);
            // The default value of this key must match this command's execution ID. If another run
            // wrote the key, or nothing has written it yet, only status and exit code are
            // returned, so that stale fields are never reported.
            if (key == null || executionId != key.GetValue(String.Empty) as string)
            {
                return new OmahaUpdateState(status, commandExitCode);
            }

            // Values that are missing, of the wrong type, or not defined in the enum all fall back
            // to Ok.
            OmahaUpdateStatus innerStatus = key.GetValue("StateValue") is int stateValue &&
                                            Enum.IsDefined(typeof(OmahaUpdateStatus), stateValue)
                ? (OmahaUpdateStatus)stateValue
                : OmahaUpdateStatus.Ok;

            long bytesDownloaded = ParseOmahaByteCount(key, "BytesDownloaded");
            long bytesTotal = ParseOmahaByteCount(key, "TotalBytesToDownload");
            // Negative counts, or a sentinel total, are unknown: zero them out.
            if (bytesDownloaded < 0 || bytesTotal < 0 ||
                IsOmahaSentinel(bytesTotal))
            {
                bytesDownloaded = 0;
                bytesTotal = 0;
            }

            // Values outside 0..100, or of a non-int type, become 0.
            int installProgress = key.GetValue("InstallProgress") is int ip && ip >= 0 && ip <= 100 ? ip : 0;

            // The InstallProgress key has been observed to remain there after the AppCommandState has
            // completed. Therefore, this should be cleared for "no-progress" states.
            if (innerStatus == OmahaUpdateStatus.Installing && !seenRealInstallerProgress)
            {
                // Example: the first Installing poll reads 100, which is a value left over from
                // before, so it is reported as 0. If a poll then reads 37, the flag is set, and a
                // later 100 is passed through.
                if (installProgress < 100)
                {
                    // A value below 100 means this update reports real progress -- mark as such.
                    seenRealInstallerProgress = true;
                }
                else
                {
                    // As described, this key is generally not cleared and lags behind other states, so
                    // we need to clear the value for updates that don't support true progress reports.
                    installProgress = 0;
                }
            }

            return new OmahaUpdateState(
                status,
                commandExitCode,
                innerStatus,
                key.GetValue("AvailableVersion") as string ?? String.Empty,
                (uint) Math.Min(uint.MaxValue, bytesDownloaded),
                (uint) Math.Min(uint.MaxValue, bytesTotal),
                installProgress,
                key.GetValue("InstallerResultCode") as int? ?? 0,
                key.GetValue("CompletionMessage") as string ?? String.Empty,
                key.GetValue("OmahaErrorCode") as int? ?? 0
            );
        }
        catch (Exception ex)
        {
            _log.Error($"Error reading registry key UpdateResult: {ex}");
        }

        return new OmahaUpdateState(status, commandExitCode);
    }

    // Known Omaha sentinel values for "unknown total bytes".
    private static bool IsOmahaSentinel(long value) => value is -1 or 0x7fffffff or 0xffffffff or 0x7fffffffffffffff;

    // Reads a byte-count registry value from Omaha and normalizes it to long for arithmetic.
    //
    // Omaha writes byte counts as a mix of REG_DWORD and REG_QWORD. Registry.GetValue surfaces
    // each as 'int' or 'long' respectively, so a strict 'as int' cast silently fails on
    // QWORD-stored counts.
    //
    // Sentinel values (see IsOmahaSentinel above): -1, 0x7fffffff, 0xffffffff, 0x7fffffffffffffff.
    static long ParseOmahaByteCount(RegistryKey key, string valueName) =>
        key.GetValue(valueName) switch
        {
            int i => i,
            long l => l,
            _ => 0
        };
}
