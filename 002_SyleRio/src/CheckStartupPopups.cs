/*
 * Shows the startup popups as a chain when the scene starts: the terms popup first, then the
 * forced password reset popup, each only when its inspector flag and the user data call for it.
 * The container's canvas is raised to sorting order 2500 for the chain and returned to its saved
 * order at the end. Each step either waits for its popup's OnClose callback or moves straight on
 * to the next step, so ResetCanvasOrder runs after the last shown popup closes.
 */
using UnityEngine;

public class CheckStartupPopups : MonoBehaviour
{
    [SerializeField] private bool _checkTermsAndConditions = false;
    [SerializeField] private bool _checkForceReset = false;

    [SerializeField] private Transform _popupContainer = null;
    [SerializeField] private GameObject _termsAndConditionsPopup = null;
    [SerializeField] private GameObject _resetPasswordPopup = null;

    private int _canvasInitialSortingOrder = 0;
    private Canvas _popupParentCanvas;

    private void Start()
    {
        _popupParentCanvas = _popupContainer.GetComponent<Canvas>();
        // Saved before the raise so ResetCanvasOrder can restore it; _popupContainer must carry a
        // Canvas.
        _canvasInitialSortingOrder = _popupParentCanvas.sortingOrder;
        _popupParentCanvas.sortingOrder = 2500;
        CheckTermsAndConditions();
    }

    public void CheckTermsAndConditions()
    {
        bool isTermsAccepted = true;
        DataManager dataManager = DataManager.Instance;
        if(dataManager != null && dataManager.AllUserInfo != null && dataManager.AllUserInfo.Data != null)
        {
            // True when the terms are not yet accepted; it stays true when user data is missing,
            // so the popup can still show.
            isTermsAccepted = !dataManager.AllUserInfo.Data.bAcceptedTerms;
        }

        if (DataManager.Instance.UseConfigType != DataManager.ConfigType.Offline && isTermsAccepted && _checkTermsAndConditions)
        {
            PopupTermsAndConditions popup = Instantiate(_termsAndConditionsPopup, _popupContainer).GetComponent<PopupTermsAndConditions>();
            popup.ShowPopup();
            // The chain moves on only when this popup closes.
            popup.OnClose = CheckForceResetPassword;
        }
        else
        {
            CheckForceResetPassword();
        }
    }

    public void CheckForceResetPassword()
    {
        bool forceResetResult = false;

        DataManager dataManager = DataManager.Instance;
        if (dataManager != null && dataManager.AllUserInfo != null && dataManager.AllUserInfo.Data != null)
        {
            forceResetResult = dataManager.AllUserInfo.Data.ForceChangePassword;
        }

        if (forceResetResult && _checkForceReset)
        {
            PopupForceResetPassword popup = Instantiate(_resetPasswordPopup, _popupContainer).GetComponent<PopupForceResetPassword>();
            popup.ShowPopup();
            popup.OnClose = ResetCanvasOrder;
        }
        else
        {
            ResetCanvasOrder();
        }
    }

    private void ResetCanvasOrder()
    {
        _popupParentCanvas.sortingOrder = _canvasInitialSortingOrder;
    }
}
