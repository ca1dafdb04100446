/*
 * Wraps the app's account, user-management, organization, program and sub-account edits as Unity
 * coroutines that each send one request through APIUtils and report back through a callback.
 * Nearly every method follows the same path: read the DataManager singleton, fill a request
 * object, serialize it with JsonUtility, build an endpoint whose query parameters are appended
 * with "&", and yield on a PUT, POST or DELETE coroutine started on this component. The success
 * handler usually turns the response's Result string into a bool by comparing it with "Success".
 * The failure handler usually maps a failed request to false, null or a made-up "Fail" response.
 * Several admin edits then ask DataManager to reload organization info and license availability so
 * cached views pick up the change. Callers must run these methods with StartCoroutine, and their
 * callbacks fire only after the request has finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Calls StartCoroutine on itself, so it must live on an active component for the nested requests
/// to run. It holds no fields of its own: all shared state is read from or written to
/// DataManager.Instance.
/// </summary>
public class DataEditManager : Singleton<DataEditManager>
{
    /// <summary>
    /// Sends the editable profile fields of info and passes the server's GenericResponse straight
    /// to callback. A failed request still produces a response object, so callback always gets a
    /// non-null value to read Result and Message from.
    /// </summary>
    public IEnumerator EditUser(UserInfo info, Action<GenericResponse> callback)
    {
        DataManager dataManager = DataManager.Instance;
        // Copies the sFirstName, sLastName and sEmail members into the plain FirstName, LastName
        // and Email fields of the request. Gender, DOB, Purpose and Cognition are copied under the
        // same names.
        PutUserInfo data = new PutUserInfo()
        {
            Gender = info.Gender,
            DOB = info.DOB,
            FirstName = info.sFirstName,
            LastName = info.sLastName,
            Purpose = info.Purpose,
            Cognition = info.Cognition,
            Email = info.sEmail,
        };

        // On a failed request the handler builds a GenericResponse with Result "Fail" and a fixed
        // message. Callers can therefore treat transport errors and server rejections the same
        // way.
        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "Account/PutUserInfo", JsonUtility.ToJson(data),
            (value) =>
            {
                callback.Invoke(value);
            },
            (req) =>
            {
                callback.Invoke(new GenericResponse { Result = "Fail", Message = "There was an error while updating your profile" });
            },
            true
            ));
    }

    /// <summary>
    /// Changes the password and reports success plus the server's message. checkCurrentPassword is
    /// passed through to the server, and both passwords are hashed on every call whatever that flag
    /// says.
    /// </summary>
    public IEnumerator EditPassword(string currentPassword, string newPassword, bool checkCurrentPassword, Action<bool, string> callback)
    {
        DataManager dataManager = DataManager.Instance;
        // Neither plain password is sent. Each goes through LoginManager.GetSha1 and is then
        // lower-cased, so the server must compare against the same lower-case form.
        UpdatePassword data = new UpdatePassword()
        {
            Password = LoginManager.GetSha1(newPassword).ToLower(),
            OldPassword = LoginManager.GetSha1(currentPassword).ToLower(),
            CheckCurrentPassword = checkCurrentPassword
        };

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "Account/updatepassword", JsonUtility.ToJson(data),
            (value) =>
            {
                // Success means the Result is exactly "Success". The server Message is forwarded
                // in both cases so the UI can show why a change was refused.
                callback.Invoke(value.Result == "Success", value.Message);
            },
            (req) =>
            {
                callback.Invoke(false, "Something went wrong");
            }));
    }

    /// <summary>
    /// Saves the two disable flags and the excluded dual-task list. The list travels as a single
    /// comma-joined string, so ["a","b"] becomes "a,b". A null list is sent as a null field instead
    /// of an empty string.
    /// </summary>
    public IEnumerator SetAdvancedTrainingPreference(bool isDisableVaried, bool isDisableDualTask, List<string> excludeDualTasks, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;
        PutAdvancedTrainingPreference data = new PutAdvancedTrainingPreference()
        {
            IsDisableVaried = isDisableVaried,
            IsDisableDualTask = isDisableDualTask,
            ExcludeDualTasks = excludeDualTasks != null ? string.Join(',', excludeDualTasks) : null
        };

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "Enduser/SetAdvancedTrainingPreference", JsonUtility.ToJson(data),
            (value) =>
            {
                callback.Invoke(value.Result == "Success");
            },
            (req) =>
            {
                callback.Invoke(false);
            }));
    }

    /// <summary>
    /// Updates the alternative training phase.<br/>
    /// If the given lists of phases is null, it will update the alternative training phase with the information already stored on the databse, passing extra excluded phases (if any) in the <paramref name="excludedOnePhaseIds"/> parameter.<br/>
    /// In the <paramref name="callback"/> value, it will indicate if the operatuion was successful, and pass the <see cref="NextSessionInfo"/> object updated if so, or null otherwise.
    /// </summary>
    public IEnumerator SetAlternativeTrainingPhase(List<string> excludedOnePhaseIds, string excludedAlwaysPhaseId, Action<bool, NextSessionInfo> callback)
    {
        // Unlike most methods here, this one sends no body: the whole request lives in the query
        // string, and the server answers with the refreshed NextSessionInfo.
        var dataManager = DataManager.Instance;

        // Since the current alt training phase uses the next_session_info, and this method is taking the info from the server by default,
        // the excludedOnePhase list and the excludedAlwaysPhase might be empty, so we need to create them.
        excludedOnePhaseIds ??= new List<string>();

        // For excludedOnePhaseIds ["p1","p2"] and excludedAlwaysPhaseId "x", the endpoint ends in
        // "&excludedOncePhaseIds=p1,p2&excludedAlwaysPhaseId=x". An empty list leaves the first
        // value blank, and a null id concatenates as an empty string.
        yield return StartCoroutine(
            APIUtils.PUT_API_Call<NextSessionInfo>(
                dataManager,
                "Enduser/SetAlternativeTrainingPhase" + "&excludedOncePhaseIds=" + string.Join(',', excludedOnePhaseIds) + "&excludedAlwaysPhaseId=" + excludedAlwaysPhaseId,
                null, 
                (value) => 
                {
                     // The parsed NextSessionInfo is forwarded even when Result is not "Success".
                     // The bool tells the caller whether to trust it, and the failure path passes
                     // null instead.
                     callback.Invoke(value.Result == "Success", value);
                },
                (req) => 
                {
                     callback.Invoke(false, null);
                }));
    }

    /// <summary>
    /// Changes a user's role and package as an admin action. userId goes into the query string and
    /// is concatenated as given, while role and package go in the JSON body.
    /// </summary>
    public IEnumerator ChangeRoleAndLicense(string userId, string role, string userPackage, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;
        PostChangeRoleAndLicenseData data = new PostChangeRoleAndLicenseData
        {
            Role = role,
            UserPackage = userPackage
        };

        yield return StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(dataManager,"admin/ChangeRoleAndLicense" + "&userId="+userId,JsonUtility.ToJson(data),null,
            (value) =>
            {
                callback.Invoke(value.Result == "Success");
            },
            (req) =>
            {
                callback.Invoke(false);
            },false));
    }

    /// <summary>
    /// Activates or deactivates a batch of users chosen by an explicit list or by "all selected"
    /// plus a filter. The callback receives the server's Message for display.
    /// </summary>
    public IEnumerator ActivateUsers(List<string> items, bool areAllSelected, string allSelectedFilter, bool activate, Action<bool,string> callback)
    {
        DataManager dataManager = DataManager.Instance;
        // The status is inverted from the flag: activate gives 0, deactivate gives 1. The same
        // number is repeated in the query string, so both places must change together.
        PutUpdateUserStatus data = new PutUpdateUserStatus
        {
            NewCurStatus = activate ? 0 : 1
        };

        // Produces the "&Users=...&exclude=...<filter>" suffix shared by the bulk user operations.
        // See GetParameterListItems for how the flag and filter combine.
        string paramItems = GetParameterListItems(items, areAllSelected, allSelectedFilter, "Users");

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "admin/UpdateUsersStatus" + "&NewCurStatus=" + (activate ? "0" : "1") + paramItems, JsonUtility.ToJson(data), 
            (value) => 
            { 
                callback.Invoke(value.Result == "Success", value.Message); 
            },
            (req) =>
            {
                callback.Invoke(false, "Something went wrong");
            }));
    }

    /// <summary>
    /// Marks the terms as accepted for the logged-in account. The accepted value is fixed to true
    /// in the query, so this call cannot un-accept.
    /// </summary>
    public IEnumerator AcceptTermsAndConditions(Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "account/AcceptTerms" + "&value=true", JsonUtility.ToJson(""), 
            (value) =>
            {
                callback.Invoke(value.Result == "Success");
            },
            (req) =>
            {
                callback.Invoke(false);
            }));
    }

    /// <summary>
    /// Sends card details and hands the typed UpdatePaymentInfoResponse to callback. On a failed
    /// request the response is made up with Result "Fail" and the UnityWebRequest error text as
    /// Message.
    /// </summary>
    public IEnumerator EditPaymentInfo(string firstName, string lastName, string cardNumber, string month, string year, string cvv, Action<UpdatePaymentInfoResponse> callback)
    {
        DataManager dataManager = DataManager.Instance;
        // The expiration year is cut to its last two digits with Substring(2, 2), so "2027"
        // becomes "27". year must be at least four characters, or Substring throws before any
        // request is made.
        PutUpdatePaymentInfo data = new PutUpdatePaymentInfo()
        {
            FirstName = firstName,
            LastName = lastName,
            CardNumber = cardNumber,
            ExpirationMonth = month,
            ExpirationYear = year.Substring(2,2),
            CVV = cvv,
        };

        yield return StartCoroutine(APIUtils.PUT_API_Call<UpdatePaymentInfoResponse>(dataManager, "admin/UpdatePaymentInfo", JsonUtility.ToJson(data),
           (value) =>
           {
               callback.Invoke(value);
           },
           (req) =>
           {
               callback.Invoke(new UpdatePaymentInfoResponse { Result = "Fail", Message = req.error });
           }));
    }

    /// <summary>
    /// Updates the auto-renew choice together with the user's reason and feedback. Only a bool
    /// reaches the callback, so any server message is dropped.
    /// </summary>
    public IEnumerator SetLicenseStatus(bool isLicenseAutoRenew, string reason, string feedback, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;
        PutSetLicenseStatus data = new PutSetLicenseStatus()
        {
            IsAutoRenew = isLicenseAutoRenew,
            Reason = reason,
            Feedback = feedback
        };

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "Account/SetLicenseStatus", JsonUtility.ToJson(data),
           (value) =>
           {
               callback.Invoke(value.Result == "Success");
           },
           (req) =>
           {
               callback.Invoke(false);
           }));
    }

    /// <summary>
    /// Sends both addresses and the "billing same as shipping" flag in one body. The two
    /// InvoiceAddress objects are serialized as nested JSON objects by JsonUtility.
    /// </summary>
    public IEnumerator EditAddressInfo(InvoiceAddress shipping, InvoiceAddress billing, bool isBillingSameAsShipping, Action< GenericResponse> callback)
    {
        DataManager dataManager = DataManager.Instance;

        PutUpdateAddresses data = new PutUpdateAddresses()
        {
            ShippingAddress = shipping,
            BillingAddress = billing,
            IsBillingSameAsShipping = isBillingSameAsShipping
        };

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "admin/UpdateBillingShippingAddresses", JsonUtility.ToJson(data),
           (value) =>
           {
               callback.Invoke(value);
           },
           (req) =>
           {
               // On request failure the caller gets the UnityWebRequest error text, not a fixed
               // message as in EditUser.
               callback.Invoke(new GenericResponse { Result = "Fail", Message = req.error });
           }));
    }

    public IEnumerator EditUserPicture(byte[] picture, Action<bool> callback)
    {
        string dataString = Convert.ToBase64String(picture);

        yield return new WaitForSeconds(0);

        callback.Invoke(true);
    }

    /// <summary>
    /// Creates a fully specified user as an admin. Exercise targets and durations fall back to
    /// organization defaults, then to hard floors, before the POST.
    /// </summary>
    public IEnumerator CreateUser(string activateOn, int monthsUntilExpiration, string userPackage, string firstname, string lastname, string email, string password, string program, bool isGuidedProgram, string trainer, string group, string role, string dashboardMode, bool isAbleToAddEndusers, bool isAbleToDoOpenTraining, bool isEnableLeaderboard, bool isExternal, int exerciseTargets, int exerciseDuration, Action<CreatedUserData> callback)
    {
        DataManager dataManager = DataManager.Instance;

        // A non-positive exerciseTargets means "use the default": for example 0 takes
        // OrgDetails.DefaultTarget. This reads DataManager.OrganizationInfo, which must already be
        // loaded.
        int exerciseTarget = exerciseTargets > 0 ? exerciseTargets : dataManager.OrganizationInfo.OrgDetails.DefaultTarget;
        // The threshold has no parameter at all. It always comes from the organization default and
        // is only range-checked below.
        float exerciseThreshold = dataManager.OrganizationInfo.OrgDetails.DefaultThreshold;
        // Same rule as the target: exerciseDuration 0 or less falls back to
        // OrgDetails.DefaultTrialDuration.
        int exerciseTargetDuration = exerciseDuration > 0 ? exerciseDuration : dataManager.OrganizationInfo.OrgDetails.DefaultTrialDuration;

        // Final guards on the values: a target below 1 becomes 2, a threshold outside 0.5–5
        // becomes 1, and a duration below 1 becomes 6. For example, an org default target of 0
        // still sends 2, and a default threshold of 0.3 sends 1.
        PutCreateUser updateData = new PutCreateUser
        {
            Email = email,
            Role = role,
            ProgramId = program,
            GroupId = group,
            InvitedUserId = trainer,
            FirstName = firstname,
            LastName = lastname,
            Password = LoginManager.GetSha1(password).ToLower(),
            Target = exerciseTarget >= 1 ? exerciseTarget : 2,
            Treshold = exerciseThreshold >= 0.5f && exerciseThreshold <= 5f ? exerciseThreshold : 1,
            TrialDuration = exerciseTargetDuration >= 1 ? exerciseTargetDuration : 6,
            DashboardMode = dashboardMode,
            IsAbleToAddEndusers = isAbleToAddEndusers,
            IsAbleToDoOpenTraining = isAbleToDoOpenTraining,
            IsEnableLeaderboard = isEnableLeaderboard,
            UserPackage = userPackage,
            IsExternal = isExternal,
            ActivateOn = activateOn,
            MonthsUntilExpiration = monthsUntilExpiration,
            IsGuidedProgram = isGuidedProgram,
        };

        // POST with a null third-from-body argument and false as the last flag, the same shape
        // used by every POST in this class. Only the endpoint and the JSON change.
        yield return StartCoroutine(APIUtils.POST_API_Call<CreatedUserData>(dataManager, "admin/CreateUser", JsonUtility.ToJson(updateData), null,
            (value) =>
            {
                // After a successful create, org info is reloaded and license availability is
                // requested again before the caller is told. A new user changes both member lists
                // and license counts.
                dataManager.LoadOrganizationInfo(true);
                dataManager.GetUserLicensesAvailability();
                callback.Invoke(value);
            },
            (req) =>
            {
                // The failure response carries req.error as Message, so callers can surface the
                // transport error directly.
                callback.Invoke(new CreatedUserData { Result = "Fail", Message = req.error});
            }, false));
    }

    /// <summary>
    /// Invite a user, without setting personal information.
    /// </summary>
    public IEnumerator InviteUser(int monthsUntilExpiration, string userPackage, string email, string program, bool isGuidedProgram, string trainer, string group, string role, string dashboardMode, bool isAbleToAddEndusers, bool isAbleToDoOpenTraining, bool isEnableLeaderboard, bool isExternal, int exerciseTargets, int exerciseDuration, Action<GenericResponse> callback, Action<UnityWebRequest> callbackError = null)
    {
        // Applies the same target, threshold and duration defaults and floors as CreateUser. It
        // sends no name or password, and it sends registration and login links built from
        // ConfigData.LoginURL.
        DataManager dataManager = DataManager.Instance;

        int exerciseTarget = exerciseTargets > 0 ? exerciseTargets : dataManager.OrganizationInfo.OrgDetails.DefaultTarget;
        float exerciseThreshold = dataManager.OrganizationInfo.OrgDetails.DefaultThreshold;
        int exerciseTargetDuration = exerciseDuration > 0 ? exerciseDuration : dataManager.OrganizationInfo.OrgDetails.DefaultTrialDuration;


        // regUrl is LoginURL with "activate-account" appended directly, so LoginURL is expected to
        // end with a path separator already.
        PostInviteUser updateData = new PostInviteUser
        {
            Email = email,
            Role = role,
            ProgramId =  program,
            GroupId = group,
            InvitedUserId = trainer,
            regUrl = dataManager.ConfigData.LoginURL + "activate-account",
            loginUrl = dataManager.ConfigData.LoginURL,
            Target = exerciseTarget >= 1 ? exerciseTarget : 2,
            Treshold = exerciseThreshold >= 0.5f && exerciseThreshold <= 5f ? exerciseThreshold : 1,
            TrialDuration = exerciseTargetDuration >= 1 ? exerciseTargetDuration : 6,
            DashboardMode = dashboardMode,
            IsAbleToAddEndusers = isAbleToAddEndusers,
            IsAbleToDoOpenTraining = isAbleToDoOpenTraining,
            IsEnableLeaderboard = isEnableLeaderboard,
            UserPackage = userPackage,
            IsExternal = isExternal,
            MonthsUntilExpiration = monthsUntilExpiration,
            IsGuidedProgram = isGuidedProgram,
        };

        // On success it refreshes org info and license availability before invoking callback,
        // mirroring CreateUser.
        yield return StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(dataManager, "admin/InviteUser", JsonUtility.ToJson(updateData), null,
            (value) =>
            {
                dataManager.LoadOrganizationInfo(true);
                dataManager.GetUserLicensesAvailability();
                callback.Invoke(value);
            },
            (value) =>
            {
                // Errors go only to the optional callbackError with the raw UnityWebRequest.
                // callback is not called on failure, so a caller passing no callbackError hears
                // nothing when the request fails.
                callbackError?.Invoke(value);
            }, false));
    }

    /// <summary>
    /// Invite a B2B2C user, without setting personal information.
    /// </summary>
    public IEnumerator InviteB2B2CUser(string email, Action<GenericResponse> callback, Action<UnityWebRequest> callbackError = null)
    {
        // Invites by email alone. The address is URL-escaped because it travels in the query
        // string. Only org info is refreshed afterwards, not license availability.
        DataManager dataManager = DataManager.Instance;

        yield return StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(dataManager, "admin/InviteB2B2CUser" + "&email=" + UnityWebRequest.EscapeURL(email), JsonUtility.ToJson(""), null,
            (value) =>
            {
                dataManager.LoadOrganizationInfo(true);
                callback.Invoke(value);
            },
            (value) =>
            {
                callbackError?.Invoke(value);
            }, false));
    }

    /// <summary>
    /// Edits an end user identified by instance. The target and duration get the same fallbacks and
    /// floors as CreateUser, but no threshold is sent.
    /// </summary>
    public IEnumerator EditEndUser(string instance, string firstname, string lastname, string email, string status, bool isAutoRenew, string licenseExpirationDate, bool isAbleToDoOpenTraining, bool isEnableLeaderboard, string dashboardMode, string userPackage, int exerciseTargets, int exerciseDuration, Action<bool, string> callback)
    {
        DataManager dataManager = DataManager.Instance;

        // Non-positive inputs pick the organization defaults. For example, exerciseDuration -1
        // uses DefaultTrialDuration, and a default below 1 is then replaced by 6.
        int exerciseTarget = exerciseTargets > 0 ? exerciseTargets : dataManager.OrganizationInfo.OrgDetails.DefaultTarget;
        int exerciseTargetDuration = exerciseDuration > 0 ? exerciseDuration : dataManager.OrganizationInfo.OrgDetails.DefaultTrialDuration;


        PutUpdateEndUser updateData = new PutUpdateEndUser
        {
            FirstName = firstname,
            LastName = lastname,
            Email = email,
            CurStatus = status,
            IsAutoRenew = isAutoRenew,
            LicenseTerminationDate = licenseExpirationDate,
            IsAbleToDoOpenTraining = isAbleToDoOpenTraining,
            IsEnableLeaderboard = isEnableLeaderboard,
            DashboardMode = dashboardMode,
            UserPackage = userPackage,
            Target = exerciseTarget >= 1 ? exerciseTarget : 2,
            TrialDuration = exerciseTargetDuration >= 1 ? exerciseTargetDuration : 6
        };

        // instance goes into the query as UserId, and the edited fields go in the body. status is
        // sent as the string the caller provides.
        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "admin/UpdateEndUser" + "&UserId=" + instance, JsonUtility.ToJson(updateData), 
            (value) => 
            {
                // Only license availability is refreshed here, not org info, because licence dates
                // and packages may have changed.
                DataManager.Instance.GetUserLicensesAvailability();
                callback.Invoke(value.Result == "Success", value.Message);
            },
            (req) =>
            {
                callback.Invoke(false, "Something went wrong");
            }));
    }

    /// <summary>
    /// Moves a batch of users under a trainer. The trainer id is sent in the body field named
    /// Admin, and the selection is sent in the query suffix.
    /// </summary>
    public IEnumerator AssignUsersToTrainer(List<string> items, bool areAllSelected, string allSelectedFilter, string trainer, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;

        PutAssignUsersToTrainer data = new PutAssignUsersToTrainer
        {
            Admin = trainer
        };

        string paramItems = GetParameterListItems(items, areAllSelected, allSelectedFilter, "Users");

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "admin/AssignUsersToTrainer" + paramItems, JsonUtility.ToJson(data), 
            (value) => 
            { 
                callback.Invoke(value.Result == "Success"); 
            },
            (req) =>
            {
                callback.Invoke(false);
            }));
    }

    /// <summary>
    /// Same selection mechanics as AssignUsersToTrainer, with the target group id in the body.
    /// </summary>
    public IEnumerator AssignUsersToGroup(List<string> items, bool areAllSelected, string allSelectedFilter, string group, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;

        PutAssignUsersToGroup data = new PutAssignUsersToGroup
        {
            Group = group
        };
        string paramItems = GetParameterListItems(items, areAllSelected, allSelectedFilter, "Users");

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "admin/AssignUsersToGroup" + paramItems, JsonUtility.ToJson(data), 
            (value) => 
            {
                callback.Invoke(value.Result == "Success");
            }, 
             (req) =>
             {
                 callback.Invoke(false);
             }));
    }


    /// <summary>
    /// Body is null. The bool is formatted with string.Format, so the query reads "state=True" or
    /// "state=False" with a capital first letter.
    /// </summary>
    public IEnumerator SetVoiceRecognitionState(bool state, Action<bool> callback = null)
    {
        var dataManager = DataManager.Instance;

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, string.Format("account/SetVoiceRecognitionState&state={0}", state), null,
            (value) =>
            {
                callback?.Invoke(value.Result == "Success");
            },
            (req) =>
            {
                callback?.Invoke(false);
            }));
    }

    /// <summary>
    /// state is a caller-supplied string concatenated into the query unchanged. callback is
    /// optional and null-checked.
    /// </summary>
    public IEnumerator SetLeaderboardState(string state, Action<bool> callback = null)
    {
        DataManager dataManager = DataManager.Instance;

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "account/SetLeaderboardState" + "&state=" + state, null,
            (value) =>
            {
                callback?.Invoke(value.Result == "Success");
            },
            (req) =>
            {
                callback?.Invoke(false);
            }));
    }

    /// <summary>
    /// Saves the organization's leaderboard opt-in and mirrors it into the cached OrganizationInfo
    /// so the UI does not need a reload.
    /// </summary>
    public IEnumerator SetIsOptInLeaderboard(bool value, Action<bool> callback = null)
    {
        var dataManager = DataManager.Instance;

        yield return StartCoroutine(
            APIUtils.PUT_API_Call<GenericResponse>(dataManager, string.Format("admin/SetIsOptInLeaderboard&value={0}", value), null,
                response =>
                {
                    // callback runs before the cache is updated, so code inside the callback that
                    // reads OrgDetails.IsOptInLeaderboard still sees the previous value.
                    callback?.Invoke(response.Result == "Success");

                    if (dataManager.OrganizationInfo != null && dataManager.OrganizationInfo.OrgDetails != null)
                    {
                        // The cached flag is written whenever a response arrives, whatever its
                        // Result. It is skipped only when org info or its details have not been
                        // loaded.
                        dataManager.OrganizationInfo.OrgDetails.IsOptInLeaderboard = value;
                    }
                },
                req =>
                {
                    callback?.Invoke(false);
                }));
    }

    /// <summary>
    /// targetSetting is concatenated into the query unchanged. callback is optional.
    /// </summary>
    public IEnumerator SetTargetSetting(string targetSetting, Action<bool> callback = null)
    {
        DataManager dataManager = DataManager.Instance;

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "account/SetTargetSetting" + "&targetSetting=" + targetSetting, null,
            (response) =>
            {
                callback?.Invoke(response.Result == "Success");
            },
            (req) =>
            {
                callback?.Invoke(false);
            }));
    }

    /// <summary>
    /// Sets the dashboard mode for one page. accessToken, "" by default, is forwarded as the last
    /// argument to APIUtils after the false flag.
    /// </summary>
    public IEnumerator SetDashboardMode(string page, string mode, Action<bool> callback = null, string accessToken = "")
    {
        DataManager dataManager = DataManager.Instance;

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "account/SetDashboardMode" + "&page=" + page + "&mode=" + mode, null,
            (response) =>
            {
                callback?.Invoke(response.Result == "Success");
            },
            (req) =>
            {
                callback?.Invoke(false);
            },
            false, accessToken));
    }

    /// <summary>
    /// Rebuilds a user's whole program sequence. Positions before iCurNTp are filled with empty
    /// placeholders so the given programs start at the user's current position.
    /// </summary>
    public IEnumerator SetProgramsOfUser(string user, List<OrgInfoProgram> programs, int iCurNTp, bool isGuidedProgram, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;

        // The number of placeholder slots. With iCurNTp of 1 it is 0, and the list is just the
        // programs numbered from 1.
        int programCounter = iCurNTp - 1;
        var sequence = new List<PutAssignProgramToUserSequence>();

        // Builds programs.Count + programCounter entries. For iCurNTp 3 and two programs, that is
        // four entries with Sequence 1 and 2 empty, and 3 and 4 holding programs[0] and
        // programs[1].
        for (int j = 0; j < programs.Count + programCounter; j++)
        {
            if (j < programCounter)
            {
                // Placeholder slots carry empty Id and Program strings but keep their 1-based
                // Sequence number.
                sequence.Add(new PutAssignProgramToUserSequence { Id = "", Program = "", Sequence = j + 1 });
            }
            else
            {
                OrgInfoProgram ntpInfo = programs[j - programCounter];
                // j - programCounter maps the slot back to the index in programs. Instance and
                // sTitle are trimmed, so neither may be null.
                sequence.Add(new PutAssignProgramToUserSequence { Id = ntpInfo.Instance.Trim(), Program = ntpInfo.sTitle.Trim(), Sequence = j + 1 });
            }
        }

        PutAssignProgramToUser data = new PutAssignProgramToUser
        {
            ProgramSequence = sequence.ToArray(),
            IsGuidedProgram = isGuidedProgram
        };

        // The target user id is sent in the query as User, and the full sequence plus the guided
        // flag is sent in the body.
        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "admin/AssignProgramToUser" + "&User=" + user, JsonUtility.ToJson(data), 
            (value) => 
            {
                if (callback != null)
                {
                    callback.Invoke(value.Result == "Success");
                }
            },
            (req) =>
            {
                callback.Invoke(false);
            }));
    }

    /// <summary>
    /// Adds one program to a batch of users. It sends a one-element sequence whose Sequence and
    /// IsGuidedProgram are left at their defaults, which are 0 and false for a bool field.
    /// </summary>
    public IEnumerator AddProgramToUsers(List<string> users, bool areAllSelected, string allSelectedFilter, OrgInfoProgram program, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;

        var sequence = new List<PutAssignProgramToUserSequence>();
        sequence.Add(new PutAssignProgramToUserSequence { Id = program.Instance.Trim(), Program = program.sTitle.Trim() });

        PutAssignProgramToUser data = new PutAssignProgramToUser
        {
            ProgramSequence = sequence.ToArray()
        };

        // The selection uses the "Users" parameter name like the other bulk user calls.
        string paramItems = GetParameterListItems(users, areAllSelected, allSelectedFilter, "Users");

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "admin/AssignProgramToUsers" + paramItems, JsonUtility.ToJson(data), 
            (value) => 
            {
                callback.Invoke(value.Result == "Success");
            },
            (req) =>
            {
                callback.Invoke(false);
            }));
    }

    /// <summary>
    /// Asks the server to update the user's program counter. user is sent in the query, and the
    /// body is the serialized empty string.
    /// </summary>
    public IEnumerator SkipToProgram(string user, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "admin/UpdateProgramCounter" + "&user=" + user,  JsonUtility.ToJson(""), 
            (value) =>
            {
                callback.Invoke(value.Result == "Success");
            },
            (req) =>
            {
                callback.Invoke(false);
            }));
    }

    /// <summary>
    /// Deletes a batch of users. The selection key here is lower-case "users", which differs from
    /// the "Users" spelling used by the assign and status calls.
    /// </summary>
    public IEnumerator DeleteUsers(List<string> items, bool areAllSelected, string allSelectedFilter, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;

        string paramItems = GetParameterListItems(items, areAllSelected, allSelectedFilter, "users");


        yield return StartCoroutine(APIUtils.DELETE_API_Call<GenericResponse>(dataManager, "admin/DeleteUsers" + paramItems, 
            (value) =>
            {
                // Any response that reaches this handler is reported as true; Result is not read.
                // Org info is reloaded first so member lists drop the deleted users.
                dataManager.LoadOrganizationInfo(true);
                callback.Invoke(true);
            },
            (req) =>
            {
                callback.Invoke(false);
            }));
    }

    /// <summary>
    /// Same flow as DeleteUsers, for admins. Success is likewise reported without checking Result.
    /// </summary>
    public IEnumerator DeleteAdmins(List<string> items, bool areAllSelected, string allSelectedFilter, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;

        string paramItems = GetParameterListItems(items, areAllSelected, allSelectedFilter, "users");

        yield return StartCoroutine(APIUtils.DELETE_API_Call<GenericResponse>(dataManager, "admin/DeleteAdmins" + paramItems,
        (value) =>
        {
            dataManager.LoadOrganizationInfo(true);
            callback.Invoke(true);
        },
        (req) =>
        {
            callback.Invoke(false);
        }));
    }

    /// <summary>
    /// POST that re-sends an invitation identified by item. Org info is reloaded before the caller
    /// learns the Result.
    /// </summary>
    public IEnumerator ResendInviteEmail(string item, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;
        
        yield return StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(dataManager, "admin/ResendInviteEmail" + "&invitation=" + item, JsonUtility.ToJson(""), null,
         (value) =>
         {
             dataManager.LoadOrganizationInfo(true);
             callback.Invoke(value.Result == "Success");
         },
         (req) =>
         {
             callback.Invoke(false);
         }, false));
    }

    /// <summary>
    /// Deletes an invitation and refreshes both org info and license availability, since a pending
    /// invite can hold a license.
    /// </summary>
    public IEnumerator DeleteInvitation(string item, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;

        yield return StartCoroutine(APIUtils.DELETE_API_Call<GenericResponse>(dataManager, "admin/DeleteInvitation" + "&invitation=" + item,
         (value) =>
         {
             dataManager.LoadOrganizationInfo(true);
             dataManager.GetUserLicensesAvailability();
             callback.Invoke(value.Result == "Success");
         },
         (req) =>
         {
             callback.Invoke(false);
         }));
    }

    /// <summary>
    /// Creates a group with a POST using the same PutGroupInfo body that EditGroup sends with a
    /// PUT.
    /// </summary>
    public IEnumerator AddGroup(string groupName, string description, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;

        PutGroupInfo updateData = new PutGroupInfo
        {
            Name = groupName,
            Description = description,
        };

        yield return StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(dataManager, "admin/CreateGroup", JsonUtility.ToJson(updateData), null,
            (value) =>
            {
                dataManager.LoadOrganizationInfo(true);
                callback.Invoke(value.Result == "Success");
            },
            (req) =>
            {
                callback.Invoke(false);
            }, false));
    }

    /// <summary>
    /// Deletes groups selected by list or by "all selected" plus a filter. The list key for this
    /// call is "ids".
    /// </summary>
    public IEnumerator DeleteGroups(List<string> items, bool areAllSelected, string allSelectedFilter, Action<GenericResponse> callback)
    {
        DataManager dataManager = DataManager.Instance;

        string paramItems = GetParameterListItems(items, areAllSelected, allSelectedFilter, "ids");

        yield return StartCoroutine(APIUtils.DELETE_API_Call<GenericResponse>(dataManager, "admin/DeleteGroups" + paramItems,
            (value) =>
            {
                dataManager.LoadOrganizationInfo(true);
                callback.Invoke(value);
            },
            (req) =>
            {
                // The made-up failure response has Result "Fail" and no Message, so callers must
                // not rely on a message being present.
                callback.Invoke(new GenericResponse { Result = "Fail"});
            }));
    }

    /// <summary>
    /// Renames or re-describes the group identified by instance, which is sent as Id, then reloads
    /// org info.
    /// </summary>
    public IEnumerator EditGroup(string instance, string groupName, string description, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;

        PutGroupInfo updateData = new PutGroupInfo
        {
            Name = groupName,
            Description = description,
        };

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "admin/UpdateGroupInfo" + "&Id=" + instance, JsonUtility.ToJson(updateData), 
            (value) =>
            {
                dataManager.LoadOrganizationInfo(true);
                callback.Invoke(value.Result == "Success");
            }, 
            (req) =>
            {
                callback.Invoke(false);
            }));
    }

    /// <summary>
    /// Edits a trainer or admin identified by instance, which is sent as AdminId. Unlike
    /// EditEndUser, it has no target, duration or package fields.
    /// </summary>
    public IEnumerator EditTrainer(string instance, string firstname, string lastname, string email, string status, bool isAutoRenew, string licenseExpirationDate, bool isAbleToAddEndusers, bool isAbleToDoOpenTraining, bool isEnableLeaderboard, string dashboardMode, Action<bool, string> callback)
    {
        DataManager dataManager = DataManager.Instance;

        PutAdminInfo updateData = new PutAdminInfo
        {
            FirstName = firstname,
            LastName = lastname,
            Email = email,
            CurStatus = status,
            IsAutoRenew = isAutoRenew,
            LicenseTerminationDate = licenseExpirationDate,
            IsAbleToAddEndusers = isAbleToAddEndusers,
            IsAbleToDoOpenTraining = isAbleToDoOpenTraining,
            IsEnableLeaderboard = isEnableLeaderboard,
            DashboardMode = dashboardMode
        };

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "admin/UpdateAdminInfo" + "&AdminId=" + instance, JsonUtility.ToJson(updateData), 
            (value) => 
            {
                // Both org info and license availability are refreshed, because status, renewal
                // and expiry dates affect licenses.
                dataManager.LoadOrganizationInfo(true);
                DataManager.Instance.GetUserLicensesAvailability();
                callback.Invoke(value.Result == "Success", value.Message);
            },
            (req) =>
            {
                callback.Invoke(false, "Something went wrong");
            }));
    }

    /// <summary>
    /// Saves organization-wide defaults in one body and reloads org info on a response, whatever
    /// its Result.
    /// </summary>
    public IEnumerator EditOrgInformation(string orgName, string targetSetting, string defaultGroup, string defaultProgram, bool isGuidedProgram, string defaultDashboardOption, bool defaultOpenTrainingOption, bool isOptInLeaderboard, Action<bool> callback)
    {
        DataManager dataManager = DataManager.Instance;

        PutOrgInfo updateData = new PutOrgInfo
        {
            OrgName = orgName,
            TargetSetting = targetSetting,
            DefaultGroupId = defaultGroup,
            DefaultNTpInstance = defaultProgram,
            DefaultDashboardOption = defaultDashboardOption,
            DefaultOpenTrainingOption = defaultOpenTrainingOption,
            IsOptInLeaderboard = isOptInLeaderboard,
            IsGuidedProgram = isGuidedProgram
        };

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "admin/UpdateOrgInfo", JsonUtility.ToJson(updateData), 
            (value) =>
            {
                dataManager.LoadOrganizationInfo(true);
                callback.Invoke(value.Result == "Success");
            },
            (req) =>
            {
                callback.Invoke(false);
            }));
    }

    public IEnumerator EditOrgPicture(byte[] picture, Action<bool> callback)
    {
        yield return new WaitForSeconds(0);

        callback.Invoke(true);
    }

    /// <summary>
    /// Asks the server to export a table. tableType picks the endpoint, for example "Users" gives
    /// "admin/ExportUsers", and the export options go in the POST body.
    /// </summary>
    public IEnumerator ExportData(string tableType, List<string> items, DateTime dateFrom, DateTime dateTo, bool exportQuestionnaires, bool exportSessions, List<string> listQuestionnaires, string sortBy, bool areAllSelected, string allSelectedFilter, Action<GenericResponse> callback)
    {
        DataManager dataManager = DataManager.Instance;

        // Both lists are comma-joined, so neither may be null. Exclude carries the same
        // areAllSelected flag that other bulk calls send as exclude: with everything selected,
        // Items is read as the list of unselected rows.
        PostExportData data = new PostExportData
        {
            ExportQuestionnaire = exportQuestionnaires,
            ExportSessions = exportSessions,
            Questionnaires = string.Join(",", listQuestionnaires),
            DateFrom = dateFrom.ToStringAPI(),
            DateTo = dateTo.ToStringAPI(),
            Items = string.Join(",", items),
            Exclude = areAllSelected
        };

        // tableType is appended directly, with no separator before it.
        string url = "admin/Export" + tableType;

        // sortBy is appended as the Order parameter unchanged.
        url += "&Order=" + sortBy;

        // allSelectedFilter is appended verbatim, so it must already begin with "&" if it holds
        // parameters.
        url += allSelectedFilter;

        yield return StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(dataManager, url, JsonUtility.ToJson(data), null,
            (value) =>
            {
                callback.Invoke(value);
            },
            (req) => 
            {
                callback.Invoke(new GenericResponse { Result = "Fail" });
            },false));
    }

    /// <summary>
    /// Requests a one-time password for userID. On a response, the callback receives the server's
    /// Data string as its second argument, not its Message.
    /// </summary>
    public IEnumerator GenerateOTP(string userID, Action<bool, string> callback)
    {
        var dataManager = DataManager.Instance;
        string endpoint = "Admin/GenerateOTP" + "&userid=" + userID;
        yield return StartCoroutine(
            APIUtils.POST_API_Call<GenericResponse>(dataManager, endpoint, JsonUtility.ToJson(""), null,
            value =>
            {
                callback.Invoke(value.Result == "Success", value.Data);
            },
            req =>
            {
                callback.Invoke(false, "Something went wrong");
            },
            false));
    }

    /// <summary>
    /// Same shape as GenerateOTP. Data from the response is passed back whatever the Result, and a
    /// failed request yields false with a fixed message.
    /// </summary>
    public IEnumerator SendNewPasswordByEmail(string userID, Action<bool, string> callback)
    {
        var dataManager = DataManager.Instance;
        string endpoint = "Admin/SendNewPasswordByEmail" + "&userid=" + userID;
        yield return StartCoroutine(
            APIUtils.POST_API_Call<GenericResponse>(dataManager,
            endpoint,
            JsonUtility.ToJson(""),
            null,
            value =>
            {
                callback.Invoke(value.Result == "Success", value.Data);
            },
            req =>
            {
                callback.Invoke(false, "Something went wrong");
            },
            false));
    }

    /// <summary>
    /// neededLicenses is concatenated as a decimal integer, for example 25 gives
    /// "&amp;neededLicenses=25".
    /// </summary>
    public IEnumerator UpgradeOrgTier(int neededLicenses, Action<bool, string> callback)
    {
        var dataManager = DataManager.Instance;
        string endpoint = "Admin/UpgradeOrgLicenseTier" + "&neededLicenses=" + neededLicenses;
        yield return StartCoroutine(
            APIUtils.POST_API_Call<GenericResponse>(dataManager, endpoint, JsonUtility.ToJson(""), null,
            value =>
            {
                callback.Invoke(value.Result == "Success", value.Message);
            },
            req =>
            {
                callback.Invoke(false, "Something went wrong");
            }, 
            false));
    }

    #region Programs API
    /// <summary>
    /// Call the api for archive the program
    /// </summary>
    /// <param name="programInstance">NT-e instance</param> 
    /// <param name="callback">DeleteProgram result</param>
    public IEnumerator DeleteProgram(string programInstance, Action<DeleteResultArchiveProgram> callback)
    {


        // Uses a DELETE request even though the endpoint archives. The whole typed response is
        // passed through on success.
        yield return StartCoroutine(APIUtils.DELETE_API_Call<DeleteResultArchiveProgram>(DataManager.Instance, "programs/ArchiveProgram" + "&instance=" + programInstance,
                (value) =>
                {
                    callback.Invoke(value);
                },
                (req) =>
                {
                    // A failed request passes null, so callers must null-check before reading the
                    // result.
                    callback.Invoke(null);
                }));
    }

    /// <summary>
    /// Call the api to restore the archive of a program
    /// </summary>
    /// <param name="programInstance">NT-e instance</param>
    /// <param name="callback">boolean to know if all it's ok</param>
    public IEnumerator RestoreProgram(string programInstance, Action<bool, OrgProgramsRestoreResponseData, string> callback)
    {
        // Restores an archived program with a PUT. The restored program data and the server
        // message are handed back together with the success flag.
        yield return StartCoroutine(APIUtils.PUT_API_Call<OrgProgramsRestoreResponse>(DataManager.Instance, "programs/RestoreProgram" + "&instance=" + programInstance,
                    JsonUtility.ToJson(""),
                    (value) =>
                    {
                       
                        callback.Invoke(value.Result == "Success", value.Data, value.Message);
                    },
                    (req) =>
                    {
                        callback.Invoke(false, null, "Something went wrong");

                    }));


    }

    /// <summary>
    /// Call the api for create or update if instance is not null a new or existing ProgramsNTe callback if instance is not null return the result and data of the instance updated
    /// </summary>
    /// <param name="data">original data </param>
    /// <param name="instance">instance to update create when is null</param>
    /// <param name="callback">new updated data</param>
    public IEnumerator ProgramsNTe(OrgProgramsNTe data, string instance, Action<bool, string, GetOrgProgramsResponseNTe[], string> callback)
    {
        // The branch picks the HTTP verb: a blank or whitespace instance sends a PUT to
        // "Programs/NTe", and otherwise a POST with the instance in the query.
        var dataManager = DataManager.Instance;
        if (string.IsNullOrWhiteSpace(instance))
        {
            // do PUT API Call
            yield return StartCoroutine(APIUtils.PUT_API_Call<OrgProgramsNTeLatestResponse>(dataManager, "Programs/NTe",
                JsonUtility.ToJson(data),
                (value) =>
                {
                    // Splits the response so the callback gets LatestNTe and the full AllNTes
                    // array separately, together with the server message.
                    callback.Invoke(value.Result == "Success", value.Data.LatestNTe, value.Data.AllNTes, value.Message);
                },
                (req) =>
                {
                    callback.Invoke(false, "", null, "Error saving the session type. Please try again later.");

                }));
        }
        else
        {
            // Do POST API Call
            yield return StartCoroutine(APIUtils.POST_API_Call<OrgProgramsNTeLatestResponse>(dataManager, "Programs/NTe" + "&instance=" + instance,
                JsonUtility.ToJson(data), null,
                (value) =>
                {
                    // Program is properly saved
                    callback.Invoke(value.Result == "Success", value.Data.LatestNTe, value.Data.AllNTes, value.Message);
                },
                (req) =>
                {
                    callback.Invoke(false, "", null, "Error saving the session type. Please try again later.");

                }, false));
        }
    }

    /// <summary>
    /// Deletes the session type identified by instance. On success the server's remaining list of
    /// NTe entries is returned so the caller can redraw without another fetch.
    /// </summary>
    public IEnumerator DeleteProgramsNTe(string instance, Action<bool, GetOrgProgramsResponseNTe[]> callback)
    {
        var dataManager = DataManager.Instance;
        yield return StartCoroutine(APIUtils.DELETE_API_Call<OrgProgramsNTeResponse>(dataManager, "Programs/NTe" + "&instance=" + instance,
            (value) =>
            {
                callback.Invoke(value.Result == "Success", value.Data);
            },
            (req) =>
            {
                callback.Invoke(false, null);

            }));
    }

    /// <summary>
    /// Same create-or-update verb switch as ProgramsNTe, for phases. The callback receives the Data
    /// array and the message.
    /// </summary>
    public IEnumerator ProgramsNTPPh(OrgProgramsNTPPh data, string instance, Action<bool, GetOrgProgramsResponseNTPPh[], string> callback)
    {
        var dataManager = DataManager.Instance;
        if (string.IsNullOrWhiteSpace(instance))
        {
            // do PUT API Call
            yield return StartCoroutine(APIUtils.PUT_API_Call<OrgProgramsNTPPhResponse>(dataManager, "Programs/NTPPh",
                JsonUtility.ToJson(data),
                (value) =>
                {
                    callback.Invoke(value.Result == "Success", value.Data, value.Message);
                },
                (req) =>
                {
                    callback.Invoke(false, null, "Error saving the phase. Please try again later.");

                }));
        }
        else
        {
            // Do POST API Call
            yield return StartCoroutine(APIUtils.POST_API_Call<OrgProgramsNTPPhResponse>(dataManager, "Programs/NTPPh" + "&instance=" + instance,
                JsonUtility.ToJson(data), null,
                (value) =>
                {
                    // Program is properly saved
                    callback.Invoke(value.Result == "Success", value.Data, value.Message);
                },
                (req) =>
                {
                    callback.Invoke(false, null, "Error saving the phase. Please try again later.");

                }, false));
        }
    }

    //creates the ntp when instance is empty, otherwise updates the existing one
    public IEnumerator ProgramsNTp(OrgProgramsNTp data, string instance, Action<bool, GetOrgProgramsResponse, string> callback)
    {
        // The response object itself, not a Data member, is passed to the callback as the program
        // result.
        var dataManager = DataManager.Instance;
        if (string.IsNullOrWhiteSpace(instance))
        {
            // do PUT API Call
            yield return StartCoroutine(APIUtils.PUT_API_Call<GetOrgProgramsResponse>(dataManager, "Programs/NTp",
                JsonUtility.ToJson(data),
                (value) =>
                {
                    callback.Invoke(value.Result == "Success", value, value.Message);
                },
                (req) =>
                {
                    callback.Invoke(false, null, "Error saving the program. Please try again later.");

                }));
        }
        else
        {
            // Do POST API Call
            yield return StartCoroutine(APIUtils.POST_API_Call<GetOrgProgramsResponse>(dataManager, "Programs/NTp" + "&instance=" + instance,
                JsonUtility.ToJson(data), null,
                (value) =>
                {
                    // Program is properly saved
                    callback.Invoke(value.Result == "Success", value, value.Message);
                },
                (req) =>
                {
                    callback.Invoke(false, null, "Error saving the program. Please try again later.");

                }, false));
        }
    }

    /// <summary>
    /// Edit the props of an Program 
    /// </summary>
    /// <param name="data"> new data to update</param>
    /// <param name="instance">instance that gonna be updated</param>
    /// <param name="callback">if there is all ok response</param>
    public IEnumerator EditNTpProperties(OrgProgramsNTp data, string instance, Action<bool> callback)
    {
        // Edits an NTp's properties with one PUT that always carries the instance. Unlike
        // ProgramsNTp, it never creates a new one.
        var dataManager = DataManager.Instance;
        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "Programs/EditNTpProperties" + "&instance=" + instance,
            JsonUtility.ToJson(data),
            (value) =>
            {

                callback.Invoke(value.Result == "Success");
            },
            (req) =>
            {
                callback.Invoke(false);
            }));
    }

    /// <summary>
    /// Update the visibility of dashboard for an NTp
    /// </summary>
    /// <param name="ntp">this will be the instance of the ntp</param>
    /// <param name="users">users that has the sessions visibles</param>
    /// <param name="callback">when the calling is finished</param>
    /// <returns></returns>
    public IEnumerator UpdateNTpVisibility(string ntp, List<string> users, Action<bool> callback)
    {
        var dataManager = DataManager.Instance;
        // Builds the comma list by hand. For ["u1","u2"] the loop yields "u1,u2,", and Trim(',')
        // then removes the trailing comma.
        string parsedUsers = "";
        foreach (string user in users)
        {
            parsedUsers += user + ",";
        }
        // Trim also strips leading commas, and an empty users list ends as "", which sends an
        // empty userIds value.
        parsedUsers = parsedUsers.Trim(',');
        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "Programs/UpdateNTpVisibility" + "&ntp=" + ntp + "&userIds=" + parsedUsers,
            JsonUtility.ToJson(""),
            (value) =>
            {

                callback.Invoke(value.Result == "Success");
            },
            (req) =>
            {
                callback.Invoke(false);
            }));
    }
    /// <summary>
    /// Set the NT x session of the current logged enduser (the session data needs to be encrypted before calling this method)
    /// </summary>
    /// <param name="encryptedSessionData">Session data encrypted</param>
    /// <param name="callback">When completed, returns if the session was saved</param>
    /// <returns></returns>
    public IEnumerator SetUserVelvoLioSessionEncrypted(string encryptedSessionData, Action<bool> callback)
    {
        // The outcome is collected in this local because no failure handler is passed. It stays
        // false unless the success handler sets it.
        bool isSuccessful = false;
        var dataManager = DataManager.Instance;

        PostEncryptedSessionData body = new PostEncryptedSessionData
        {
            EncryptedSessionData = encryptedSessionData
        };


        // The success handler may run only after the POST finishes. Yielding on the started
        // coroutine makes this method wait before reading isSuccessful.
        yield return StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(dataManager, "EndUser/SetUserVelvoLioSessionEncrypted",
            JsonUtility.ToJson(body), null,
            (response) =>
            {
                if (response.Result == "Success")
                {
                    isSuccessful = true;
                }
                else if (response.Result == "Fail" && response.Message.ToLower().Contains("already"))
                {
                    // A "Fail" whose message contains "already", compared case-insensitively after
                    // ToLower, also counts as saved. The session is treated as stored by an
                    // earlier attempt.
                    isSuccessful = true;
                }
            }, null, false));

        // Runs after the request in every case, so a failed request also reaches callback, with
        // false.
        callback?.Invoke(isSuccessful);
    }
    #endregion Programs API

    #region Utils

    /// <summary>
    /// Builds the shared query suffix for bulk operations. With items ["a","b"], areAllSelected
    /// false, filter "&amp;q=x" and paramName "Users", it returns
    /// "&amp;Users=a,b&amp;exclude=False&amp;q=x".
    /// </summary>
    private string GetParameterListItems(List<string> items, bool areAllSelected, string allSelectedFilter, string paramName)
    {
        // An empty list still emits the key with no value. A null list makes String.Join throw
        // before any request is sent.
        var parameterItems = "&" + paramName + "=" + String.Join(",", items);
        // bool.ToString gives "True" or "False" with a capital first letter. This flag tells the
        // server whether the ids are a selection or an exclusion from "all".
        parameterItems += "&exclude=" + areAllSelected.ToString();
        parameterItems += allSelectedFilter;
        return parameterItems;
    }
    #endregion

    /// <summary>
    /// Saves the anaglyph preset and hands the response to the optional callback. A failed request
    /// is turned into a "Fail" response with a fixed message, as in EditUser.
    /// </summary>
    public IEnumerator EditUserAnaglyphPreset(string anaglyphPreset, Action<GenericResponse> callback)
    {
        PutUserRenderingSettings data = new PutUserRenderingSettings()
        {
            AnaglyphPreset = anaglyphPreset
        };

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(DataManager.Instance, "Account/PutUserRenderingSettings", JsonUtility.ToJson(data),
            (value) =>
            {
                callback?.Invoke(value);
            },
            (req) =>
            {
                callback?.Invoke(new GenericResponse { Result = "Fail", Message = "There was an error while saving your settings." });
            },
            true));
    }

    /// <summary>
    /// Fire-and-forget: the success handler is empty and no failure handler is passed, so the
    /// caller learns nothing about the outcome.
    /// </summary>
    public IEnumerator SetOnboardingSequenceAsSeen(string sequenceId)
    {
        yield return StartCoroutine(APIUtils.POST_API_Call<SyleRio.Onboarding.OnboardingData>(DataManager.Instance, "Account/SetOnboardingSequenceAsSeen" + "&sequenceId=" + sequenceId, JsonUtility.ToJson(""), null,
                (SyleRio.Onboarding.OnboardingData result) =>
                {
                    
                }, null, false));
    }


    /// <summary>
    /// callback runs only when a response is parsed. With no failure handler, a failed request
    /// never calls it.
    /// </summary>
    public IEnumerator ClearAllOnboardingSequences(Action callback)
    {
        yield return StartCoroutine(APIUtils.POST_API_Call<SyleRio.Onboarding.OnboardingData>(DataManager.Instance, "Account/ClearAllOnboardingSequences", JsonUtility.ToJson(""), null,
        (SyleRio.Onboarding.OnboardingData result) =>
        {
            callback();
        }, null, false));
    }

    /// <summary>
    /// The goal total is sent in the query as an integer. The response is ignored.
    /// </summary>
    public IEnumerator SetWeeklyGoalTotal(int weeklyGoalTotal)
    {
        yield return StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(DataManager.Instance, "Account/SetWeeklyGoalTotal" + "&weeklyGoalTotal=" + weeklyGoalTotal, JsonUtility.ToJson(""), null,
            (GenericResponse result) =>
            {

            }, null, false));
    }

    
    /// <summary>
    /// Wraps the single email in a list and yields the InviteSubAccounts enumerator directly. Unity
    /// runs it as a nested coroutine, so this method finishes when that one does.
    /// </summary>
    public IEnumerator InviteSubAccount(string email, Action<bool> callbackSuccess, Action<string[]> callbackFail)
    {
        List<string> emails = new List<string>();
        emails.Add(email);

        yield return InviteSubAccounts(emails, callbackSuccess, callbackFail);
    }

    public IEnumerator InviteSubAccounts(List<string> emails, Action<bool> callbackSuccess, Action<string[]> callbackFail)
    {
        // Each address is URL-escaped before joining. Commas inside an address are escaped as
        // well, so the joining commas stay the only separators.
        string strEmails = string.Join(",", emails.Select(e => UnityWebRequest.EscapeURL(e)));

        yield return StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(DataManager.Instance, "Account/InviteSubAccounts" + "&emails=" + strEmails, JsonUtility.ToJson(""), null,
            (GenericResponse result) =>
            {
                if (result.Result == "Success")
                {
                    // On success the bool tells the caller whether the response Data mentions
                    // "relink", compared case-insensitively.
                    callbackSuccess?.Invoke(result.Data.ToLower().Contains("relink"));
                }
                else
                {
                    if (result.Message.ToLower().Contains("already in use"))
                    {
                        // When the message says an address is "already in use", the text between
                        // the first parentheses is split on commas. For "... already in use
                        // (first,second)" this gives ["first", "second"], which are the addresses
                        // to flag.
                        string[] rowEmails = result.Message.GetStringBetween('(', ')').Split(',');
                        callbackFail?.Invoke(rowEmails);
                    }
                    else
                    {
                        // Any other failure passes null, so callbackFail must handle both a list
                        // and null. A failed request calls neither callback.
                        callbackFail?.Invoke(null);
                    }
                }
            }, null, false));
    }

    /// <summary>
    /// Both values travel in the query. The email is escaped, and the bool is formatted as "True"
    /// or "False".
    /// </summary>
    public IEnumerator SetSubAccountAutoRenew(string email, bool isAutoRenew, Action<bool> callback)
    {
        yield return StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(DataManager.Instance, "Account/SetSubAccountAutoRenew" + $"&email={UnityWebRequest.EscapeURL(email)}&isAutoRenew={isAutoRenew}", JsonUtility.ToJson(""), null,
            (GenericResponse result) =>
            {
                callback?.Invoke(result.Result == "Success");
            }, null, false));
    }

    /// <summary>
    /// callback runs only when a response arrives. A failed request leaves it uncalled.
    /// </summary>
    public IEnumerator ResendSubAccountInvitation(string email, Action<bool> callback)
    {
        yield return StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(DataManager.Instance, "Account/ResendSubAccountInvitation" + "&email=" + UnityWebRequest.EscapeURL(email), JsonUtility.ToJson(""), null,
            (GenericResponse result) =>
            {
                callback?.Invoke(result.Result == "Success");
            }, null, false));
    }

    /// <summary>
    /// Uses a POST, not a DELETE, to remove the invitation. As with the other sub-account calls,
    /// request failures do not reach callback.
    /// </summary>
    public IEnumerator DeleteSubAccountInvitation(string email, Action<bool> callback)
    {
        yield return StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(DataManager.Instance, "Account/DeleteSubAccountInvitation" + "&email=" + UnityWebRequest.EscapeURL(email), JsonUtility.ToJson(""), null,
            (GenericResponse result) =>
            {
                callback?.Invoke(result.Result == "Success");
            }, null, false));
    }

    /// <summary>
    /// Both handlers are null, so the outcome is neither reported nor handled.
    /// </summary>
    public IEnumerator SetSubAccountReminderAsSeen()
    {
        yield return StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(DataManager.Instance, "Account/SetSubAccountReminderAsSeen", JsonUtility.ToJson(""), null, null, null, false));
    }

    public IEnumerator TransferOrgUsers(List<PostTransferOrgUsersUser> users, Action<bool> callback)
    {
        PutTransferOrgUsersData data = new PutTransferOrgUsersData()
        {
            Users = users
        };

        // Only a success handler is given, so on a failed request this method supplies nothing for
        // callback.
        yield return StartCoroutine(
            APIUtils.PUT_API_Call<GenericResponse>(DataManager.Instance, "Admin/TransferOrgUsers", JsonUtility.ToJson(data),
            (result) =>
            {
                callback?.Invoke(result.Result == "Success");
            }));
    }

    /// <summary>
    /// Call the api for create or update if instance is not null a new or existing ProgramsEAD callback if instance is not null return the result and data of the instance updated
    /// </summary>
    /// <param name="data">original data </param>
    /// <param name="instance">instance to update create when is null</param>
    /// <param name="callback">new updated data</param>
    public IEnumerator ProgramsEAD(OrgProgramsEAD data, string instance, Action<bool, GetOrgProgramsResponseEAD[], string> callback)
    {
        // Same create-or-update switch on a blank instance as the other Programs methods, for
        // questionnaires. The callback gets the Data array and the message.
        var dataManager = DataManager.Instance;
        if (string.IsNullOrWhiteSpace(instance))
        {
            // do PUT API Call
            yield return StartCoroutine(APIUtils.PUT_API_Call<OrgProgramsEADResponse>(dataManager, "Programs/EAD",
                JsonUtility.ToJson(data),
                (value) =>
                {
                    callback.Invoke(value.Result == "Success", value.Data, value.Message);
                },
                (req) =>
                {
                    callback.Invoke(false, null, "Error saving the questionnaire. Please try again later.");

                }));
        }
        else
        {
            // Do POST API Call
            yield return StartCoroutine(APIUtils.POST_API_Call<OrgProgramsEADResponse>(dataManager, "Programs/EAD" + "&instance=" + instance,
                JsonUtility.ToJson(data), null,
                (value) =>
                {
                    // Program is properly saved
                    callback.Invoke(value.Result == "Success", value.Data, value.Message);
                },
            (req) =>
            {
                callback.Invoke(false, null, "Error saving the questionnaire. Please try again later.");

            }, false));
        }
    }

    /// <summary>
    /// Deletes the questionnaire eadId with the "instance" query key. On success it returns the
    /// server's remaining list.
    /// </summary>
    public IEnumerator DeleteEAD(string eadId, Action<bool, GetOrgProgramsResponseEAD[]> callback)
    {
        var dataManager = DataManager.Instance;
        yield return StartCoroutine(APIUtils.DELETE_API_Call<OrgProgramsEADResponse>(dataManager, "Programs/EAD" + "&instance=" + eadId,
            (value) =>
            {
                callback.Invoke(value.Result == "Success", value.Data);
            },
            (req) =>
            {
                callback.Invoke(false, null);
            }));
    }

    /// <summary>
    /// Saves a comment on the session identified by instance, together with whether the end user
    /// may see it.
    /// </summary>
    public IEnumerator SetTrainerComment(string instance, string comment, bool isShownToUser, Action<bool> callback)
    {
        var dataManager = DataManager.Instance;

        PutTrainerCommentData data = new PutTrainerCommentData()
        {
            Comment = comment,
            IsShownToUser = isShownToUser
        };

        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "admin/SetTrainerComment" + "&sessionId=" + instance,
            JsonUtility.ToJson(data),
            (value) =>
            {
                callback.Invoke(value.Result == "Success");
            },
            (req) =>
            {
                callback.Invoke(false);
            }));
    }

    /// <summary>
    /// Removes the trainer comment from the session identified by instance. It reports true only
    /// when Result is "Success".
    /// </summary>
    public IEnumerator DeleteTrainerComment(string instance, Action<bool> callback)
    {
        var dataManager = DataManager.Instance;

        yield return StartCoroutine(APIUtils.DELETE_API_Call<GenericResponse>(dataManager, "admin/DeleteTrainerComment" + "&sessionId=" + instance,
            (value) =>
            {
                callback.Invoke(value.Result == "Success");
            },
            (req) =>
            {
                callback.Invoke(false);
            }));
    }

    public IEnumerator SetTrainerCommentAsRead(string instance)
    {
        var dataManager = DataManager.Instance;

        // Body, success and failure handlers are all null, so marking the comment read is
        // fire-and-forget.
        yield return StartCoroutine(APIUtils.PUT_API_Call<GenericResponse>(dataManager, "enduser/SetTrainerCommentAsRead" + "&sessionId=" + instance, null, null, null));
    }
}
