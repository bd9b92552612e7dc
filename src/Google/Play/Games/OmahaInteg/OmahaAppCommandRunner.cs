using System;
using System.Collections.Generic;
using Omaha;

namespace Google.Play.Games.OmahaInteg
{
    /// <summary>
    /// Runs one app command of an app registered with the local Omaha service.
    /// </summary>
    public sealed class OmahaAppCommandRunner : IDisposable
    {
        readonly AppCommand _command;

        OmahaAppCommandRunner(AppCommand command)
        {
            _command = command;
        }

        /// <summary>
        /// Connects to the command; throws when the app or the command is not registered.
        /// </summary>
        public static OmahaAppCommandRunner Create(string appId, string commandName) =>
            new(OmahaService.GetAppCommand(appId, commandName));

        /// <summary>
        /// Executes the command, then yields its current state each time it is asked, until the
        /// state is Error or Complete. The caller paces the polls.
        /// </summary>
        public IEnumerable<OmahaAppCommandState> ExecuteAndPollUntilDone(string arg1, string arg2, string arg3)
        {
            _command.Execute(arg1, arg2, arg3);
            while (true)
            {
                // The status is read first: exit code and output are final once it is Complete.
                var status = (OmahaAppCommandStatus) _command.Status;
                yield return new OmahaAppCommandState(status, _command.ExitCode, _command.Output);
                if (status is OmahaAppCommandStatus.Error or OmahaAppCommandStatus.Complete)
                {
                    yield break;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
