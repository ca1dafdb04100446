/*
 * Switches a legacy Dropdown between showing its placeholder and its label. A value counts as
 * selected only while the label is active, whatever Dropdown.value holds.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DropdownHelper : MonoBehaviour
{
	[SerializeField] private GameObject Label;
	[SerializeField] private GameObject Placeholder;
	[SerializeField] public Dropdown Dropdown;

	public void ResetPlaceholder(bool reset = true)
	{
		Label.SetActive(!reset);
		Placeholder.SetActive(reset);
		Dropdown.value = 0;
	}

	public bool IsValueSelected()
	{
		return Label.activeSelf;
	}

	public string GetTextValue()
	{
		return Dropdown.options[Dropdown.value].text;
	}
}
