namespace Google.Play.Games.OmahaInteg
{
    /// <summary>
    /// Status of an Omaha app command, in the numbering the local Omaha service reports.
    /// </summary>
    public enum OmahaAppCommandStatus
    {
        Init = 0,
        Running = 1,
        Error = 2,
        Complete = 3,
    }
}
