/*
 * Shows a tax line as its name with the rate as a percentage, e.g. rate 0.2 gives "(20%)", plus
 * the formatted amount.
 */
using TMPro;
using UnityEngine;

public class InvoiceTaxItem : MonoBehaviour {
  [SerializeField] private TextMeshProUGUI _label;
  [SerializeField] private TextMeshProUGUI _value;

  public void Init(string name, double rate, float value, string currency) {
    _label.text = $"{name} ({rate * 100:0.###}%)";
    _value.text = value.ToCurrency(currency);
  }
}
