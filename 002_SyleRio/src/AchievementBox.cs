/*
 * Fills an achievement card from Achievement data and switches it between a shown and a dimmed
 * state. Show sets the texts and icon and then turns the card on. Hide hides the title,
 * description and icon, and only recolors the background.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AchievementBox : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _title;
    [SerializeField] private TMP_Text _description;
    [SerializeField] private Image _icon;
    [SerializeField] private Image _background;
    [SerializeField] private GameObject _iconContainer;
    [SerializeField] private Color _activeColor = new Color(0, 0, 0, 0.3f);
    [SerializeField] private Color _disableColor = new Color(0, 0, 0, 0.1f);
    [SerializeField] private AchievementIcon _achievementIcons;

    public void Show(Achievement data)
    {
        _title.text = data.Name;
        _description.text = data.Description;

        // The icon is looked up by name in the AchievementIcon list. When no entry matches, the
        // first entry's image is used, so that list needs at least one entry.
        var selectedIcon = _achievementIcons.Data.FirstOrDefault(s => s.Name == data.Icon);
        _icon.sprite = selectedIcon != null ? selectedIcon.Image : _achievementIcons.Data[0].Image;

        SetActive(true);
    }

    public void Hide()
    {
        SetActive(false);
    }

    private void SetActive(bool value)
    {
        _title.gameObject.SetActive(value);
        _description.gameObject.SetActive(value);

        _iconContainer.SetActive(value);

        // The background stays visible in both states, and only its alpha-tinted color changes.
        _background.color = value ? _activeColor : _disableColor;
    }
}
