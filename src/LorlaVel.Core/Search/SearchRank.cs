/*
 * Orders search results by relevance: with a query by Match, then Heat, then favorite status, then
 * LastActivity; without one by LastActivity, then Heat.
 */
namespace LorlaVel.Core.Search;
public readonly record struct SearchRank(bool HasQuery, int Match, double Heat,
    bool IsFavorite, long LastActivity) : IComparable<SearchRank>
{
    public int CompareTo(SearchRank other)
    {
        int result = HasQuery ? Match.CompareTo(other.Match) :
            LastActivity.CompareTo(other.LastActivity);
        if (result != 0) return result;
        result = Heat.CompareTo(other.Heat);
        if (result != 0) return result;
        // Favorite status only breaks ties when a query is present, and false sorts before true.
        if (HasQuery)
        {
            result = IsFavorite.CompareTo(other.IsFavorite);
            if (result != 0) return result;
        }
        return LastActivity.CompareTo(other.LastActivity);
    }
}
