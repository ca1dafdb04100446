/*
 * Styles a dashboard button as either a filled button or a frame outline. When disabled, it greys
 * the button out and makes it non-interactable. Setting IsDisabled or toggling the style reapplies
 * everything through UpdateStyling. UpdateStyling needs an Image and a Button on the object, plus
 * children named "Text" and "Image".
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DashboardButtonStyling : MonoBehaviour
{
	public Color DisabledColor = new Color(.40784314f, .41960785f, .44705883f);

	[SerializeField] private bool isDisabled = false;
	public bool IsDisabled
	{
		get { return isDisabled; }
		set { isDisabled = value; UpdateStyling(); }
	}

	public Sprite FrameButtonSprite;

	/// <summary>
	/// Captured from the Image the first time UpdateStyling runs and reused afterwards, so the
	/// disabled grey never replaces the remembered original colour.
	/// </summary>
	private Color enabledBackgroundColor;
	private bool enabledBackgroundColorStored = false;

	public StylingType ButtonStyling;

	public enum StylingType
	{
		FillButton = 0,
		FrameOnly = 1,
	}

	void Start ()
	{
		UpdateStyling();
	}

	public void ToggleBetweenStyling()
	{
		if (ButtonStyling == StylingType.FillButton)
		{
			ButtonStyling = StylingType.FrameOnly;
		}
		else
		{
			if (ButtonStyling == StylingType.FrameOnly)
			{
				ButtonStyling = StylingType.FillButton;
			}
		}

		UpdateStyling();
	}

	private void UpdateStyling()
	{
		Image background = GetComponent<Image>();
		Button buttonComponent = GetComponent<Button>();
		TextMeshProUGUI menuTextComponent = transform.Find("Text").GetComponent<TextMeshProUGUI>();
		Image menuIconComponent = transform.Find("Image").GetComponent<Image>();

		// Interactivity is set before the colour branches, so it follows isDisabled even when the
		// early return below is taken.
		buttonComponent.interactable = !isDisabled;

		if (!enabledBackgroundColorStored)
		{
			enabledBackgroundColor = background.color;
			enabledBackgroundColorStored = true;
		}

		if (isDisabled)
		{
			background.color = DisabledColor;
			background.sprite = FrameButtonSprite;
			menuIconComponent.color = DisabledColor;
			menuTextComponent.color = DisabledColor;
			return;
		}

		background.color = enabledBackgroundColor;

		switch (ButtonStyling)
		{
			case StylingType.FillButton:
				background.sprite = null;
				menuIconComponent.color = Color.black;
				menuTextComponent.color = Color.black;
				break;

			case StylingType.FrameOnly:
				background.sprite = FrameButtonSprite;
				// In frame mode the icon and text take the background colour so they match the
				// outline sprite.
				menuIconComponent.color = background.color;
				menuTextComponent.color = background.color;
				break;
		}
	}
}
