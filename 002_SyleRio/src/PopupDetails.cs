/*
 * Fills a popup's header, body title and description, shows it, then resizes its scroll area to
 * the new text; submitting just cancels the flow.
 */
using TMPro;
using UnityEngine;

public class PopupDetails : PopupManager
{
    [SerializeField] private TextMeshProUGUI _headerTitle;
    [SerializeField] private TextMeshProUGUI _bodyTitle;
    [SerializeField] private TextMeshProUGUI _bodyDescription;

    public void ShowPopup(string headerTitle, string bodyTitle, string bodyDescription)
    {
        _headerTitle.text = headerTitle;
        _bodyTitle.text = bodyTitle;
        _bodyDescription.text = bodyDescription;

        ShowPopup();

        _popupScrollScaler.RefreshPopupScrollSize();
    }

    public override void Submit()
    {
        CancelFlow();
    }
}
