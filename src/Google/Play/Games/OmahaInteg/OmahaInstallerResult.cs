namespace Google.Play.Games.OmahaInteg
{
    /// <summary>
    /// Installer result codes the applicator stores in the registry value InstallerResultCode.
    /// </summary>
    public enum OmahaInstallerResult
    {
        FIRST_VALUE = 0,
    }
}
