/*
 * Decides whether the organization has enough licenses for a requested list of user license types.
 * If it does, callback runs; if not, a warning appears on the given PopupConfirm and dismissing it
 * leads to callbackCancel. The requested types are tallied first. Any requested type whose license
 * payment type is outside an allowed list is rejected. The tallies are then subtracted from each
 * license's Quantity, and all shortfalls are reported in one sentence. License data is read from
 * DataManager's Licenses at the time of the call.
 */
using System.Collections.Generic;
using UnityEngine;

public static class HelperPopupUserLicense
{
    public static void CheckForRemainingUserLicense(PopupConfirm popupConfirm
        , List<UserLicenseType> licensesType
        , System.Action callback
        , System.Action callbackCancel)
    {

        LicenseInfo fullLicense = Singleton<DataManager>.Instance.Licenses.Full;
        LicenseInfo externalLicense = Singleton<DataManager>.Instance.Licenses.External;
        LicenseInfo baselineLicense = Singleton<DataManager>.Instance.Licenses.Baseline;
        LicenseInfo adminLicense = Singleton<DataManager>.Instance.Licenses.Admin;
        LicenseInfo enduserLicense = Singleton<DataManager>.Instance.Licenses.Enduser;

        // Only these payment types are accepted. Any other value on a license that is actually
        // requested produces the invalid-license warning.
        List<string> limitedPaymentTypes = new List<string>() { "upfront", "pay-as-you-go", "concurrent", "restriction-small", "restriction-mid", "restriction-enterprise" };

        // Admin requests are counted in numTrainer and External requests in numRemote, matching
        // the wording of the shortfall message. Types other than these five are not counted.
        int numFull = 0, numRemote = 0, numBaseline = 0, numTrainer = 0, numUser = 0;

        for (int i = 0; i < licensesType.Count; i++)
        {
            if (licensesType[i] == UserLicenseType.Full)
            {
                numFull++;
            }
            else if (licensesType[i] == UserLicenseType.External)
            {
                numRemote++;
            }
            else if (licensesType[i] == UserLicenseType.Baseline)
            {
                numBaseline++;
            }
            else if (licensesType[i] == UserLicenseType.Admin)
            {
                numTrainer++;
            }
            else if (licensesType[i] == UserLicenseType.Enduser)
            {
                numUser++;
            }
        }

        // check if payment valid
        if (((numFull > 0 || numTrainer > 0 || numUser > 0) && !limitedPaymentTypes.Contains(fullLicense.PaymentType))
            || (numRemote > 0 && !limitedPaymentTypes.Contains(externalLicense.PaymentType))
            || ((numBaseline > 0) && !limitedPaymentTypes.Contains(baselineLicense.PaymentType)))
        {
            // Full, Admin and Enduser requests are all checked against the Full license's payment
            // type, while External and Baseline use their own. A type with zero requests is not
            // checked at all.
            ShowErrorPopup(popupConfirm, callbackCancel, "Invalid license. Please contact support@vendor.example to know more.");
            return;
        }

        // A negative remainder is the shortfall: a Quantity of 5 with 7 Full requests gives -2,
        // which is reported as 2 full license(s).
        int remainingFull = fullLicense.Quantity - numFull;
        int remainingExternal = externalLicense.Quantity - numRemote;
        int remainingBaseline = baselineLicense.Quantity - numBaseline;
        int remainingTrainer = adminLicense.Quantity - numTrainer;
        int remainingUser = enduserLicense.Quantity - numUser;

        // check full payment type
        bool showErrorFull = numFull > 0 && remainingFull < 0 && (fullLicense.PaymentType == "upfront" || fullLicense.PaymentType == "concurrent");

        // check external payment type
        bool showErrorRemote = numRemote > 0 && remainingExternal < 0 && externalLicense.PaymentType == "upfront";

        // check baseline payment type
        bool showErrorBaseline = numBaseline > 0 && remainingBaseline < 0 && baselineLicense.PaymentType == "upfront";

        // check admin payment type (from B2C)
        bool showErrorTrainer = adminLicense.Total > 0 && numTrainer > 0 && remainingTrainer < 0;
		// Admin and Enduser shortfalls ignore the payment type and count only when the license's
		// Total is above zero. Full errors only for upfront or concurrent, and External and
		// Baseline only for upfront, so the other allowed payment types may go negative without a
		// warning.
		bool showErrorUser = enduserLicense.Total > 0 && numUser > 0 && remainingUser < 0;

        if (showErrorFull || showErrorRemote || showErrorBaseline || showErrorTrainer || showErrorUser)
        {
            string message = "Your organization is missing";
            List<string> diffs = new List<string>();
            if (showErrorFull) diffs.Add(-remainingFull + " full license(s)");
            if (showErrorRemote) diffs.Add(-remainingExternal + " remote license(s)");
            if (showErrorBaseline) diffs.Add(-remainingBaseline + " baseline license(s)");
            if (showErrorTrainer) diffs.Add(-remainingTrainer + " trainer license(s)");
            if (showErrorUser) diffs.Add(-remainingUser + " user license(s)");

            // Joins the parts into a sentence. The first follows a space, the last of two or more
            // follows "and", and the rest follow commas, so three shortfalls read "missing 2 full
            // license(s), 1 remote license(s) and 3 user license(s)".
            for (int i = 0; i < diffs.Count; i++)
            {
                if (i == 0)
                {
                    message = message + " " + diffs[i];
                }
                else if (diffs.Count >= 2 && i == diffs.Count - 1)
                {
                    message = message + " and " + diffs[i];
                }
                else
                {
                    message = message + ", " + diffs[i];
                }
            }

            ShowErrorPopup(popupConfirm, callbackCancel, message + ". Please contact support@vendor.example to go over your current limit.");
            return;
        }

        callback();
    }

    /// <summary>
    /// Listeners are cleared before new ones are added, so handlers from an earlier use of this
    /// PopupConfirm cannot fire. Both the continue and the cancel button lead to callbackCancel, so
    /// the caller's success callback never runs after a warning.
    /// </summary>
    private static void ShowErrorPopup(PopupConfirm popupConfirm, System.Action callbackCancel, string message)
    {
        popupConfirm.ShowPopup(message, WarningColor.Yellow, "OK", "No", true, true, null, true);

        popupConfirm.OnCancel.RemoveAllListeners();
        popupConfirm.OnCancel.AddListener(() =>
        {
            callbackCancel();
        });

        popupConfirm.OnContinue.RemoveAllListeners();
        popupConfirm.OnContinue.AddListener(() =>
        {
            callbackCancel();
        });
    }
}
