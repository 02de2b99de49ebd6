namespace ELREVIA.Utilities.Shell
{
    /// <summary>
    /// Exit codes of the product's tools started through IShellService.RunProcess.
    /// </summary>
    public static class ShellServiceResult
    {
        public static class ExitCode
        {
            /// <summary>
            /// The plug-in cache tool (IPMCLI) ends with 1 when it has built the cache.
            /// </summary>
            public const int Success = 1;
        }
    }
}
