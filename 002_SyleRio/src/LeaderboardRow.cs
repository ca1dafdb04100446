using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// A single row in the leaderboard.
/// Handles tooltip visibility on hover.
/// </summary>
public class LeaderboardRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	[Header("Base Info")]

	[SerializeField] private TMP_Text _user;
	[SerializeField] private TMP_Text _score;
	[SerializeField] private TMP_Text _difficulty;

	[Header("Hover Info")]

	[SerializeField] private GameObject _hoverGO;
	[SerializeField] private TMP_Text _sessionName;
	[SerializeField] private TMP_Text _date;

	[Header("Self Row")]

	public GameObject _selfRow;
	public GameObject _selfRowShadowTop;
	public GameObject _selfRowShadowBottom;

	private bool isHoverDetails;

	/// <summary>
	/// Only a non-blank date turns hover details on. Placeholder rows pass none, so hovering them
	/// shows nothing.
	/// </summary>
	public void Init(bool isSelfRow, bool isFirstRow, bool isLastRow,
		string user, string score = "", string difficulty = "", string sessioName = "", string date = "")
	{
		_user.text = user;
		_score.text = score;
		_difficulty.text = difficulty;

		// Cannot just set visually empty, as labels are aligned right and default parent anchor for text is center
		// Leading to diffent center label alignment with and without values.
		_difficulty.gameObject.SetActive(!string.IsNullOrWhiteSpace(difficulty));

		// No hover message when no stats or name
		isHoverDetails = !string.IsNullOrWhiteSpace(date);
		// Texts are not cleared when details are off, but the hover object can no longer be shown,
		// so stale text never appears.
		if (isHoverDetails)
		{
			_sessionName.text = sessioName;
			_date.text = "•  " + date.ToDateStringPretty();
		}

		_selfRow.SetActive(isSelfRow);
		// A row with the highlight at the top or bottom of the table drops that edge's shadow.
		_selfRowShadowTop.SetActive(!isFirstRow);
		_selfRowShadowBottom.SetActive(!isLastRow);
	}

	// Specific to typical leaderboard rows use case that extends a whole element width, highlights parent with hover area
	public void OnPointerEnter(PointerEventData eventData)
	{
		if (isHoverDetails)
		{
			_hoverGO.SetActive(true);
		}
	}

	// Exit hover only to update click area in similar implementations
	public void OnPointerExit(PointerEventData eventData)
	{
		// Hides unconditionally, so a row rebuilt without details while hovered still closes its
		// tooltip.
		_hoverGO.SetActive(false);
	}
}
