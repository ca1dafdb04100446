/// <summary>
/// One row's record in a Table, keyed by ID (a user's, admin's or group's Instance). Subclasses
/// carry the record itself.
/// </summary>
public class TableItem
{
    public string ID;

    public TableItem(string ID)
    {
        this.ID = ID;
    }
}
