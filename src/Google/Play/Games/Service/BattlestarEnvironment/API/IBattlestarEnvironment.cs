namespace Google.Play.Games.Service.BattlestarEnvironment.API
{
    /// <summary>
    /// The environment the service runs in; the caller's container hands it in.
    /// </summary>
    public interface IBattlestarEnvironment
    {
        /// <summary>
        /// The client's app ID with the local Omaha service; empty where Omaha does not manage it.
        /// </summary>
        string OmahaAppId { get; }

        /// <summary>
        /// The product name, which names the client's registry key.
        /// </summary>
        string ProductName { get; }
    }
}
