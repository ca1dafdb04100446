/*
 * Shows one achievement in a small UI box. Show stores the name, description and near flag in
 * fields the pointer handlers read later. Near entries show their description and a marker and
 * ignore hover, while others show their title and icon and switch to the description on hover.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class AchievementBoxSmall : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _label;
    [SerializeField] private Image _icon;
    [SerializeField] private GameObject _nearIcon;
    [SerializeField] private AchievementIcon _achievementIcons;
    [SerializeField] private UIGradient _backgroundGradient;
    [SerializeField] private Color _backgroundColorDefault = new Color(0, 0, 0, 0.25f);
    [SerializeField] private Color _backgroundColorHover = new Color(0, 0, 0, 0.5f);

    private string _title = "";
    private string _description = "";
    private bool _isNear;

    public void Show(Achievement data)
    {
        _title = data.Name;
        _description = data.Description;
        _isNear = data.IsNear;
        _nearIcon.SetActive(_isNear);
        _icon.gameObject.SetActive(!_isNear);
        _label.text = _isNear ? _description : _title;

        var t = _backgroundGradient.transform;
        // Only the Z angle is chosen: 180 for near entries and 0 otherwise, which flips the
        // gradient's direction.
        t.localRotation = Quaternion.Euler(t.localRotation.x, t.localRotation.y, _isNear ? 180 : 0);

        if (!_isNear)
        {
            // The icon is matched by name, and the first entry of Data is used when no name
            // matches.
            var icon = _achievementIcons.Data.FirstOrDefault(s => s.Name == data.Icon);
            _icon.sprite = icon != null ? icon.Image : _achievementIcons.Data[0].Image;
        }

        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Near entries already show their description, so hover leaves them unchanged.
        if (!_isNear)
        {
            _label.text = _description;
            _backgroundGradient.m_color1 = _backgroundColorHover;
            _backgroundGradient.ApplyColors();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (!_isNear)
        {
            // Puts back the title and the default background color.
            _label.text = _title;
            _backgroundGradient.m_color1 = _backgroundColorDefault;
            _backgroundGradient.ApplyColors();
        }
    }
}
