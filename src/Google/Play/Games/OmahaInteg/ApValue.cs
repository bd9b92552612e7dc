namespace Google.Play.Games.OmahaInteg
{
    /// <summary>
    /// The Omaha "ap" value of an installed client.
    /// </summary>
    public sealed class ApValue
    {
    }
}
