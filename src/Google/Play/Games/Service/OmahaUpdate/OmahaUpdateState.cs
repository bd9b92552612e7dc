using Google.Play.Games.OmahaInteg;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Service.OmahaUpdate
{
    /// <summary>
    /// Holds the state describing one or more Omaha Update commands
    /// </summary>
    public record OmahaUpdateState(
        OmahaAppCommandStatus CommandStatus,
        int CommandExitCode = int.MinValue,
        OmahaUpdateStatus UpdateStatus = OmahaUpdateStatus.NoUpdate,
        string AvailableVersion = "",
        uint BytesDownloaded = 0,
        uint TotalBytesToDownload = 0,
        int InstallProgress = 0,
        int InstallerResultCode = (int)OmahaInstallerResult.FIRST_VALUE,
        string CompletionMessage = "",
        int OmahaErrorCode = 0)
    {
        /// <summary>
        /// Returns the Exit Code that should be considered relevant
        /// for UI/telemetry purposes
        /// </summary>
        public int RelevantExitCode =>
            UpdateStatus == OmahaUpdateStatus.Error &&
            OmahaErrorCode != 0 ?
            OmahaErrorCode : CommandExitCode;
    }
}
