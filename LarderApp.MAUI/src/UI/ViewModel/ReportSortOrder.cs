namespace LarderApp.MAUI.UI.ViewModel;

public enum ReportSortOrder
{
    /// <summary>Sort by category name, then by inventory item name within each category.</summary>
    CategoryThenName,
    /// <summary>Newest added first (on the <c>LastModified</c> proxy - the data model records
    /// no separate Created timestamp).</summary>
    RecentlyAdded
}
