using System.Collections.Generic;

/// <summary>
/// The filters of an organisation table, kept while an admin visits a user's dashboard so the
/// table can be shown again as it was: filter name ("Groups", "Status", ...) to the selected
/// values.
/// </summary>
public class FilterData
{
    public Dictionary<string, List<string>> Filters = new Dictionary<string, List<string>>();
}
