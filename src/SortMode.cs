namespace ChestTerminal
{
    /// <summary>
    /// Order of the items in the terminal. The sort button steps through the members in this
    /// order, and Loc holds a "sort_" text for each.
    /// </summary>
    public enum SortMode
    {
        Category,
        Name,
        Amount,
        Recent
    }
}
