namespace SelmeNix.Views
{
    /// <summary>
    /// Only the company's ignored process names, which ExeFileCheckerModel skips. Empty unless set.
    /// </summary>
    public class ConfigWindow
    {
        public static HashSet<string> IgnoreCompanyProcesses = new HashSet<string>();
    }
}
