/*
 * On every text change of the input field, the LayoutElement is switched off and back on to make
 * Unity rebuild the layout.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

[RequireComponent(typeof(TMP_InputField))]
[RequireComponent(typeof(LayoutElement))]
public class InputFieldScaler : MonoBehaviour
{
	void Start()
	{
		var tmp = GetComponent<TMP_InputField>();
		var element = GetComponent<LayoutElement>();

		tmp.onValueChanged.AddListener(_ =>
		{
			element.enabled = false;
			element.enabled = true;
		});
	}
}
