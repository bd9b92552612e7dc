namespace Google.Play.Games.OmahaInteg
{
    /// <summary>
    /// The thin/fat shape of an installed client. Passed to the update command as its int value.
    /// </summary>
    public enum InstallVariant
    {
        Unspecified = 0,
        Thin = 1,
        Fat = 2,
    }
}
