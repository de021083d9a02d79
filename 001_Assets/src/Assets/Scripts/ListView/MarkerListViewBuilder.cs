/// <summary>
/// Closes the generic list view builder over MarkerElement2 items and MarkerElementView views,
/// adding no members.
/// </summary>
public class MarkerListViewBuilder : ListViewBuilder<MarkerElement2, MarkerElementView>
{
}
