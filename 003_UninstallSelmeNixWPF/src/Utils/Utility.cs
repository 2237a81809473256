namespace UninstallSelmeNix_WPF.Utils
{
    /// <summary>
    /// Has no members.
    /// </summary>
    internal class Utility
    {
    }
}
