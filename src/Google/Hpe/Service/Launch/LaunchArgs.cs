namespace Google.Hpe.Service.Launch
{
    /// <summary>
    /// The arguments the service was launched with.
    /// </summary>
    public sealed class LaunchArgs
    {
        /// <summary>
        /// Whether this is a test launch, in which no update traffic reaches the local Omaha service.
        /// </summary>
        public bool IsTest { get; init; }
    }
}
