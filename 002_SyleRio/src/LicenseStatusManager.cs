using System;
using SyleRio.Tooltip;
using UnityEngine;

public class LicenseStatusManager : MonoBehaviour
{
    [SerializeField] private GameObject _licenseExpirationMenu;
    [SerializeField] private GameObject _licenseExpirationMenuIcon;
    [SerializeField] private TooltipHoverItem _licenseExpirationHeaderTooltip;
    
    /// <summary>
    /// Show/hide the license expiration notice on the header.
    /// </summary>
    /// <remarks>
    /// Condition to see the header notice:
    ///  1. user account is "Active"
    ///  2. "LicenseTerminationDate" is set
    ///  3. account is not "Auto-Renew"
    /// If the user has 10 days left,show the 'expire' notice and 5 days an icon+warning texts
    /// If the inactive or 'Auto-Renew', then hide the notification
    /// </remarks>
    public void RefreshHeaderExpirationStatus(UserInfo user)
    {
        // Shows the notice only when bCurStatus isn't "1", a termination date is set, and the
        // licence doesn't auto-renew.
        var isUserShouldShowHeaderNotice = user.bCurStatus != "1" && !string.IsNullOrWhiteSpace(user.LicenseTerminationDate) && !user.LicenseIsAutoRenew;
        if (isUserShouldShowHeaderNotice)
        {
            // Clamped at zero, so a date already past counts as expiring today.
            var days = Mathf.Max(0, (Extensions.ToDateTimeAPI((user.LicenseTerminationDate),true) - DateTime.Today).Days);
            
            //if the license is set to expire within 10 days, show the notice
            if (days <=10)
            {
                _licenseExpirationMenu.SetActive(true);
                
                if (days <= 5)
                {
                    //If the license is set to expire within 5 days, show the warning icon and text + icon
                    _licenseExpirationMenuIcon.SetActive(true);
                    _licenseExpirationHeaderTooltip.gameObject.SetActive(true);
                    // Zero and one get their own wording so the text never reads "0 days" or "1
                    // days".
                    if (days == 0)
                        _licenseExpirationHeaderTooltip.Text = $"Your account is set to expire today.";
                    else if (days == 1)
                        _licenseExpirationHeaderTooltip.Text = "Your account is set to expire in 1 day.";
                    else
                        _licenseExpirationHeaderTooltip.Text = $"Your account is set to expire in {days} days.";
                }
            }
        }
        else
        {
            _licenseExpirationMenu.SetActive(false);
            _licenseExpirationHeaderTooltip.gameObject.SetActive(false);
        }
    }
}
