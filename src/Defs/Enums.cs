/*
 * Categories, selection modes and types for asset groups, plus per-file status; AssetGroup matches
 * Mode and Type pairs to choose its selection rules.
 */
namespace SelteZa.Defs
{
    public enum GroupCategory
    {
        CLIENT,
        MOD,
        ASSETS
    }

    public enum GroupMode
    {
        ANY,
        ALL,
        ONE
    }
    public enum GroupType
    {
        REQUIRED,
        RECOMMENDED,
        OPTIONAL,
        DEPENDENCY,
        DEPRECATED
    }

    public enum FileStatus
    {
        Nothing,
        UpToDate,
        Download,
        Delete,
        Hidden,
        Whitelisted,
        Blacklisted
    }
}
