/*
 * Fills one invoice line-item row: name, quantity or "n/a", base amount, discount, total and
 * billing type. Discount is a fraction of the base amount unless DiscountType is "amount", where
 * it is a flat currency value.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InvoiceItemRow : MonoBehaviour {
  [SerializeField] private TextMeshProUGUI _name;
  [SerializeField] private TextMeshProUGUI _type;
  [SerializeField] private TextMeshProUGUI _quantity;
  [SerializeField] private TextMeshProUGUI _amount;
  [SerializeField] private TextMeshProUGUI _discount;
  [SerializeField] private TextMeshProUGUI _total;

  public void Init(InvoiceItem itemInfo, bool isShowDiscount, string currency) {
    _name.text = itemInfo.Name;
    _quantity.text = !string.IsNullOrWhiteSpace(itemInfo.NbOfUsers)
        ? itemInfo.NbOfUsers
        : "n/a";
    _amount.text = itemInfo.BaseAmount.ToCurrency(currency);

    if (itemInfo.DiscountType.ToLower() != "amount") {
      // Fractional discount, e.g. 0.15 shows "15%" and turns a base of 100 into a total of 85.
      _discount.text = itemInfo.Discount != 0
          ? (itemInfo.Discount * 100).ToString("0.##") + "%"
          : "";
      _total.text = (itemInfo.BaseAmount * (1 - itemInfo.Discount)).ToCurrency(currency);
    } else {
      // Flat discount, e.g. 10 off a base of 100 gives a total of 90. Zero shows nothing.
      _discount.text = itemInfo.Discount == 0
          ? ""
          : itemInfo.Discount.ToCurrency(currency);
      _total.text = (itemInfo.BaseAmount - itemInfo.Discount).ToCurrency(currency);
    }

    var typeText = "";
    switch (itemInfo.Type.ToLower()) {
      case "monthly":
        typeText = "Monthly";
        break;
      case "yearly":
        typeText = "Yearly";
        break;
      // Any type other than monthly or yearly is labelled One-Time.
      default:
        typeText = "One-Time";
        break;
    }

    _type.text = typeText;

    if (!isShowDiscount) {
      // Give width from discount to name if discounts are hidden
      var nameLayout   = _name.GetComponent<LayoutElement>();
      var discountSize = _discount.GetComponent<LayoutElement>();
      // The hidden discount column's flexible width goes to the name column so the row keeps its
      // overall layout.
      nameLayout.flexibleWidth += discountSize.flexibleWidth;
      _discount.gameObject.SetActive(false);
    }
  }
}
