using Google.Play.Games.OmahaInteg;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Service.OmahaUpdate
{
    /// <summary>
    /// Provides ability to request an update through Omaha
    /// </summary>
    public interface IOmahaUpdateService
    {
        /// <summary>
        /// Requests an on-demand update via Omaha
        /// </summary>
        /// <remarks>
        /// Transient errors result in an undefined number of retries, with some waiting inbetween.
        /// A permanent error may not abort subsequent updates indefinitely if the error is cleared externally.
        /// </remarks>
        /// <param name="targetVersion">Target client version.</param>
        /// <param name="targetVariant">The exact desired thin/fat variant, if any - if Unspecified, choose the current shape.</param>
        /// <param name="ct">CancellationToken to, er... cancel the operation.</param>
        IAsyncEnumerable<OmahaUpdateState> UpdateAsync(
            string targetVersion,
            InstallVariant targetVariant,
            CancellationToken ct = default);

        /// <summary>
        /// Since Omaha is globaly accesible persistent app, we start a poll thread 
        /// to fetch the result so that the UI can promptly display any results from the async Update operations.
        /// </summary>
        /// <param name="ct">CancellationToken to abort reading.</param>
        IAsyncEnumerable<OmahaUpdateState> ObserveExistingUpdateAsync(InstallVariant targetVariant, CancellationToken ct);

        /// <summary>
        /// Enable/disable automatic updates (Omaha UpdateCheck) via local Omaha service.
        /// </summary>
        /// <param name="enable">Whether to enable or disable Omaha auto-updates.</param>
        /// <param name="ct">CancellationToken to abort the operation.</param>
        /// <returns>Exit code returned by Omaha for the Enable operation.</returns>
        Task<int> EnableAutoUpdateAsync(bool enable, CancellationToken ct = default);

        /// <summary>
        /// Determines whether a given Omaha client update is available w/o installing it
        /// </summary>
        IAsyncEnumerable<OmahaUpdateState> CheckForUpdateAsync(InstallVariant targetVariant, CancellationToken ct=default);        
    }
}
