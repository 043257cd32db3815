namespace LanvoRo.Update
{
    /// <summary>
    /// Stand-in for the maker's update service, which can't be had here: it fetches and offers
    /// nothing.
    /// </summary>
    public class CheckUpdate
    {
        public void CheckUpdateMt(string appId, string versionWeb, string assemVersion, string appWeb)
        {
        }
    }
}
