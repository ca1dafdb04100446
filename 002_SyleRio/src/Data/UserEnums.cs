/// <summary>
/// Licence kinds an organisation hands out.
/// </summary>
public enum UserLicenseType
{
    Full,
    External,
    Baseline,
    Admin,
    Enduser
}

/// <summary>
/// State of a family sub-account seat.
/// </summary>
public enum SubAccountStatus
{
    Active,
    Pending,
    Available
}

/// <summary>
/// Activity of a coached user. The value indexes UserActivity.Data, so the order must match
/// that list.
/// </summary>
public enum UserActivityEnum
{
    Active,
    Idle,
    Inactive,
    Churned,
    Deleted
}

/// <summary>
/// How a table row is drawn while one row is selected.
/// </summary>
public enum RowRenderStyle
{
    Neutral,
    Highlighted,
    Blurred
}

/// <summary>
/// Integer accepts whole numbers only; Numeric accepts decimals.
/// </summary>
public enum NumberType
{
    Integer,
    Numeric
}
