/*
 * Styles tab buttons by recoloring this object's child transforms, in place of the base class's
 * highlight, hover and outline arrays. The children must be in the same order as TabGameObjects,
 * because tabID indexes both. Each child is expected to have an Image, and optionally a Shadow
 * object plus a label and icon under Graphics. Hidden tabs get the darker colors and show their
 * shadow, while the selected tab gets the lighter colors and hides it.
 */
using UnityEngine;
using UnityEngine.UI;

public class TabSelectorSection : TabSelector
{
	/// <summary>
	/// Each color is given as 0–255 channel values divided by 255 to fit Unity's 0–1 range.
	/// </summary>
	public Color SelectedPanelColor = new Color(71 / 255f, 73 / 255f, 79 / 255f);
	public Color HiddenPanelColor = new Color(56 / 255f, 58 / 255f, 65 / 255f);
	public Color SelectedLabelColor = new Color(213 / 255f, 189 / 255f, 153 / 255f);
	public Color HiddenLabelColor = new Color(160 / 255f, 133 / 255f, 92 / 255f);
	
	[Header("Optional")]
	public PopupScrollScaler PopupScrollScaler;
	
	
	public override void HideTab(GameObject tab, int tabID)
	{
		// The tab argument is ignored. The page is taken from TabGameObjects[tabID] instead.
		if (TabGameObjects == null) return;
		
		TabGameObjects[tabID].SetActive(false);
		
		var currentTabTransform = transform.GetChild(tabID);
		currentTabTransform.GetComponent<Image>().color = HiddenPanelColor;

		var shadowTransform = currentTabTransform.transform.Find("Shadow");
		var labelTransform = currentTabTransform.transform.Find($"Graphics/Label");
		var imageTransform = currentTabTransform.transform.Find($"Graphics/Image");
		if (imageTransform == null)
		{
			// The icon may sit directly under Graphics or nested inside Label. Both paths are
			// tried.
			imageTransform = currentTabTransform.transform.Find($"Graphics/Label/Image");
		}

		if (shadowTransform != null)
		{
			shadowTransform.gameObject.SetActive(true);
		}

		if (labelTransform != null)
		{
			var label = labelTransform.GetComponent<Text>();
			if (label != null)
			{
				label.color = HiddenLabelColor;
			}
			else
			{
				// If the label has no legacy Text, it must have a TextMeshProUGUI.
				var text = labelTransform.GetComponent<TMPro.TextMeshProUGUI>();
				text.color = HiddenLabelColor;
			}
		}

		if (imageTransform != null)
		{
			imageTransform.GetComponent<Image>().color = HiddenLabelColor;
		}
	}

	public override void ShowTab(GameObject tab, int tabID)
	{
		if (TabGameObjects == null) return;
		
		TabGameObjects[tabID].SetActive(true);
		
		var currentTabTransform = transform.GetChild(tabID);
		currentTabTransform.GetComponent<Image>().color = SelectedPanelColor;
		
		var shadowTransform = currentTabTransform.transform.Find("Shadow");
		var labelTransform = currentTabTransform.transform.Find($"Graphics/Label");
		var imageTransform = currentTabTransform.transform.Find($"Graphics/Image");
		if (imageTransform == null)
		{
			imageTransform = currentTabTransform.transform.Find($"Graphics/Label/Image");
		}

		if (shadowTransform != null)
		{
			shadowTransform.gameObject.SetActive(false);
		}

		if (labelTransform != null)
		{
			var label = labelTransform.GetComponent<Text>();
			if (label != null)
			{
				label.color = SelectedLabelColor;
			}
			else
			{
				var text = labelTransform.GetComponent<TMPro.TextMeshProUGUI>();
				text.color = SelectedLabelColor;
			}
		}

		if (imageTransform != null)
		{
			imageTransform.GetComponent<Image>().color = SelectedLabelColor;
		}

		// Runs after the page is activated so the popup can resize to the new content.
		PopupScrollScaler?.RefreshPopupScrollSize();
	}
	
	/// <summary>
	/// Hides only the tab button, not its page. When the last child is hidden, its sprite is copied
	/// to the child before it, so the new last visible tab takes on the last tab's sprite.
	/// </summary>
	public void DisableTab(int tabID)
	{
		var tabToDisable = transform.GetChild(tabID);
		tabToDisable.gameObject.SetActive(false);
		
		if (tabID == transform.childCount - 1)
		{
			var bSprite = tabToDisable.GetComponent<Image>().sprite;
			transform.GetChild(tabID - 1).GetComponent<Image>().sprite = bSprite;
		}
	}
}
