namespace Google.Play.Games.OmahaInteg
{
    /// <summary>
    /// Update status the applicator stores as int in the UpdateResult registry value StateValue.
    /// </summary>
    public enum OmahaUpdateStatus
    {
        Ok = 0,
        NoUpdate = 1,
        Installing = 2,
        Error = 3,
    }
}
