/*
 * Build-time flags and settings for the update service; every flag here is a compile-time false.
 */
namespace Google.Play.Games.Service.OmahaUpdate
{
  internal static class BuildTimeConstants
  {
    internal static readonly string FlatHomeDir;
    internal const bool IsEngLocal = false;
    internal const bool IsInternalBuild = false;
    internal const bool IsNexus = false;
    internal const string ApplicationSuffix = "";
  }
}
