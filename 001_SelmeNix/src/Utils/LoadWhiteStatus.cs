namespace SelmeNix.Utils;

/// <summary>
/// Which list holds an item, as WhiteListFile.LoadWhiteList_AndCheck and
/// BlackListFile.LoadBlackList_AndCheck tell it.
/// </summary>
public enum LoadWhiteStatus
{
    NotInWhiteList,
    InSaasWhiteList,
    InUserWhiteList,
    InSaasBlackList,
    InUserBlackList
}
