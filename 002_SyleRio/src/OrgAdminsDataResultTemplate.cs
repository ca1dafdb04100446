/*
 * Defines a paged list of organisation admins; OrgAdmin extends OrgUser, so each entry carries
 * every user field plus counts and a permission flag.
 */
using System;

[Serializable]
public class OrgAdminsDataResult
{
    public OrgAdminsData Data;
    public string Result;
    public string Message;
}

[Serializable]
public class OrgAdminsData
{
    public PaginationData Pagination;
    public OrgAdmin[] Users;
}

[Serializable]
public class OrgAdmin:OrgUser
{
    public string NumGroups;
    public string NumUsers;
    public bool IsAbleToAddEndusers;
}
