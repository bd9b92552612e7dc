namespace Google.Play.Games.OmahaInteg
{
    /// <summary>
    /// One poll of an Omaha app command: its status, exit code and output.
    /// </summary>
    public record OmahaAppCommandState(OmahaAppCommandStatus Status, uint ExitCode, string Output);
}
