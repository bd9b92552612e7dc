/*
 * Registers the Omaha update service with the Jab container as one shared instance, built by the
 * nested module's factory method from the environment and the launch arguments.
 */
using Jab;
using Google.Hpe.Service.Launch;
using Google.Play.Games.Service.BattlestarEnvironment.API;

namespace Google.Play.Games.Service.OmahaUpdate
{
    /// <summary>
    /// Provider that builds a singleton instance of the OmahaUpdateService
    /// </summary>
    [ServiceProviderModule]
    [Import(typeof(OmahaUpdateServiceFactoryModule))]
    public interface IOmahaUpdateServiceProvider
    {
        [ServiceProviderModule]
        [Singleton(typeof(IOmahaUpdateService), Factory = nameof(CreateOmahaUpdateService))]
        public static class OmahaUpdateServiceFactoryModule
        {
            public static IOmahaUpdateService CreateOmahaUpdateService(
                IBattlestarEnvironment battlestarEnvironment,
                LaunchArgs launchArgs)
            {
                //Disable automatic updates for local test environments
                bool disableOmaha = string.IsNullOrEmpty(battlestarEnvironment.OmahaAppId) || launchArgs.IsTest;
                // A null or empty OmahaAppId, or a test launch, yields the no-op service;
                // otherwise the real service is built from the environment alone.
                return disableOmaha ? new NoOpOmahaUpdateService() : new OmahaUpdateService(battlestarEnvironment);
            }
        }
    }
}
