/// <summary>
/// What the training scene runs when it loads.
/// </summary>
public enum TrainingSceneType
{
    Training,
    OpenTraining,
    WarmUp,
    Preview,
    Demo,
    AnaglyphSettings,
    AdvancedTrainingPreference,
    PreAdvancedTraining
}

/// <summary>
/// The dashboard a scene returns to.
/// </summary>
public enum DashboardPage
{
    Organization,
    Enduser
}

/// <summary>
/// Pages of the organisation dashboard. Home comes first, so a fresh DataManager opens on it.
/// </summary>
public enum OrgDashboardPage
{
    Home,
    Organization,
    Help,
    Stats,
    QuestionnaireBuilder,
    QuestionnaireList
}

/// <summary>
/// Tables of the organisation section. Callers cast 0 for the end-user table and 2 for the
/// trainer table, and name each table two ways, so the names share values. Value 1, the groups
/// table, is never named.
/// </summary>
public enum OrgDashboardOrgSectionPage
{
    Enduser = 0,
    Users = Enduser,
    Trainer = 2,
    Admins = Trainer
}

/// <summary>
/// Pages of the end-user dashboard. Home comes first, so a fresh DataManager opens on it.
/// </summary>
public enum EnduserDashboardPage
{
    Home,
    Help,
    Billing,
    FamilyAccount,
    IndividualStats,
    UpdateProfile
}
