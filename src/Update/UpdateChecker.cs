namespace LanvoRo.Update
{
    /// <summary>
    /// Stand-in for the maker's update service, which can't be had here: it contacts nothing.
    /// </summary>
    public static class UpdateChecker
    {
        public static void Run(string appName, string version)
        {
        }
    }
}
