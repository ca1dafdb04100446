/*
 * Defines a paged list of organisation groups, each with an id, name, description, owner and user
 * count, inside the Result/Message envelope.
 */
using System;

[Serializable]
public class OrgGroupsDataResult
{
    public OrgGroupsData Data;
    public string Result;
    public string Message;
}

[Serializable]
public class OrgGroupsData
{
    public PaginationData Pagination;
    public OrgGroup[] Groups;
}

[Serializable]
public class OrgGroup
{
    public string Instance;
    public string GroupName;
    public string Description;
    public string Owner;
    public int NumUsers;
}
