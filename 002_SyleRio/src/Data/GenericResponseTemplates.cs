using System;

[Serializable]
public class GenericIntResponse
{
    public int Data;
    public string Result;
    public string Message;
}

[Serializable]
public class GenericBoolResponse
{
    public bool Data;
    public string Result;
    public string Message;
}

[Serializable]
public class AuthDataResponse
{
    public AuthData Data;
    public string Result;
    public string Message;
}

[Serializable]
public class AllUserStats
{
    public UserStats Data;
    public string Result;
    public string Message;
}

[Serializable]
public class UserProgramInfo
{
    public ProgramInfo Data;
    public string Result;
    public string Message;
}

/// <summary>
/// The answer of admin/CreateUser. Data carries the new user's id and download link, in the shape
/// of a row of the CSV import output.
/// </summary>
[Serializable]
public class CreatedUserData
{
    public ImportUsersCSV Data;
    public string Result;
    public string Message;
}

/// <summary>
/// The answer of admin/UpdatePaymentInfo: the card as now stored, masked.
/// </summary>
[Serializable]
public class UpdatePaymentInfoResponse
{
    public PaymentInfo Data;
    public string Result;
    public string Message;
}

/// <summary>
/// The answer of programs/ArchiveProgram. When the program is still in some users' queues the
/// archive is refused and Data lists those users.
/// </summary>
[Serializable]
public class DeleteResultArchiveProgram
{
    public DeleteResultArchiveProgramUser Data;
    public string Result;
    public string Message;
}

[Serializable]
public class DeleteResultArchiveProgramUser
{
    public DeleteResultArchiveProgramUserInfo[] Users;
}

[Serializable]
public class DeleteResultArchiveProgramUserInfo
{
    public string FullName;
    public string Instance;
}
