/// <summary>
/// Table item that pairs a group's Instance id with its OrgGroup data for rendering.
/// </summary>
public class TableItemGroup : TableItem
{
    public OrgGroup GroupData;

    public TableItemGroup(string ID, OrgGroup group) : base(ID)
    {
        GroupData = group;
    }
}
