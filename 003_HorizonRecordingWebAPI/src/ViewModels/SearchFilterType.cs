namespace Horizon.Recording.WebAPI.ViewModels
{
    /// <summary>
    /// View model for search filter type
    /// </summary>
    public enum SearchFilterType
    {
        /// <summary>
        /// Each member names one kind of search filter.
        /// </summary>
        User,
        Machine,
        Pool,
        Launch,
    }
}
