/// <summary>
/// Plain data for a dropdown entry: list position, name, category.
/// </summary>
public class DropdownSelectItem {
  public int    ListIndex;
  public string Name;
  public string Category;
}
