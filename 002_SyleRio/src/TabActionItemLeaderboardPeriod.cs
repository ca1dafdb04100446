/*
 * Styles a leaderboard period tab for its selected and unselected states. Text color comes from
 * the shared TabActionManager, the outline shows only when selected, and the button gradient gets
 * the matching pair of top and bottom colors.
 */
using UnityEngine;
using UnityEngine.UI;

public class TabActionItemLeaderboardPeriod : TabActionItem
{
	[Header("ADditional Setup")]
	[SerializeField] private GameObject _outline;
	[SerializeField] private UIGradient _buttonGradient;

	[Header("Colors")]
	[SerializeField] private Color _topColorSelect;
	[SerializeField] private Color _topColorDeselect;
	[SerializeField] private Color _bottomColorSelect;
	[SerializeField] private Color _bottomColorDeselect;

	public override void ApplyActiveStyling()
	{
		_text.color = TabActionManager.TextColorSelect;
		_outline.gameObject.SetActive(true);
		_buttonGradient.m_color1 = _topColorSelect;
		_buttonGradient.m_color2 = _bottomColorSelect;
		// Called after both gradient colors are set, so they are applied together.
		_buttonGradient.ApplyColors();
	}

	public override void ApplyInactiveStyling()
	{
		_text.color = TabActionManager.TextColorDeselect;
		_outline.gameObject.SetActive(false);
		_buttonGradient.m_color1 = _topColorDeselect;
		_buttonGradient.m_color2 = _bottomColorDeselect;
		_buttonGradient.ApplyColors();
	}
}
