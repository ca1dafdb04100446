/*
 * Shows one invoice row in a billing table. FillInfo writes the month, the currency-formatted
 * amount and the user count, clears the selected and loading states, and replaces the preview and
 * download events with fresh ones holding the given callbacks. SetSelected highlights the row and
 * disables its preview button. ClickPreview and ClickDownload raise those events, passing the row
 * itself so a listener can read its InvoiceID.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class BillingTableInvoice : MonoBehaviour {
  [System.Serializable]
  public class ClickEvent : UnityEvent<BillingTableInvoice> { }


  [Header("UI")] public TextMeshProUGUI Month;
  public                TextMeshProUGUI Amount;
  public                TextMeshProUGUI NumberOfUsers;

  public Button     PreviewButton;
  public GameObject SelectedBackground;
  public GameObject Loader;

  public Color NormalTextColor;
  public Color SelectedTextColor;

  [HideInInspector] public string InvoiceID;

  public ClickEvent OnClickPreview;
  public ClickEvent OnClickDownload;

  public void FillInfo(string month, float amount, int users, string invoiceID, string currency,
      UnityAction<BillingTableInvoice> downloadAction, UnityAction<BillingTableInvoice> previewAction, bool isEnduser) {
    Month.text    = month;
    Amount.text   = amount.ToCurrency(currency);

    InvoiceID = invoiceID;
    SetSelected(false);
    SetLoaderActive(false);

    // New event objects on every fill, so a reused row drops the listeners from its previous fill
    // instead of stacking them.
    OnClickPreview = new ClickEvent();
    OnClickPreview.AddListener(previewAction);

    OnClickDownload = new ClickEvent();
    OnClickDownload.AddListener(downloadAction);

    // End-user view leaves the user column blank.
    if (isEnduser) {
      NumberOfUsers.text = "";
    } else {
      // A count of zero or less shows "/".
      NumberOfUsers.text = users > 0 ? users.ToString() : "/";
    }
  }

  public void SetSelected(bool selected) {
    SelectedBackground.SetActive(selected);
    var currentColor = selected ? SelectedTextColor : NormalTextColor;
    Month.color         = currentColor;
    Amount.color        = currentColor;
    NumberOfUsers.color = currentColor;
    PreviewButton.interactable = !selected;
  }

  public void SetLoaderActive(bool active) {
    Loader.SetActive(active);
  }

  public void ClickPreview() {
    OnClickPreview.Invoke(this);
  }

  public void ClickDownload() {
    OnClickDownload.Invoke(this);
  }
}
