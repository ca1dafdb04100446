/*
 * Styles one weekly goal option as selected or not. SetActive switches the button's normal,
 * highlighted and pressed colors, the text colors, and the toggle's color and sprite between an
 * active set and a default set. The defaults are editable in the inspector.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SyleRio.WeeklyGoal
{
    public class WeeklyGoalOption : MonoBehaviour
    {
        [Header("Setup")]
        public Button Button;
        [SerializeField] private TMP_Text _title;
        [SerializeField] private TMP_Text _subtitle;
        [SerializeField] private TMP_Text _description;
        [SerializeField] private Image _toggle;

        [Header("Colors")]
        [SerializeField] private Color _buttonDefaultColorNormal = new Color(.89f, .91f, .93f);
        [SerializeField] private Color _buttonDefaultColorHighlighted = new Color(.99f, .99f, 1f);
        [SerializeField] private Color _buttonDefaultColorPressed = new Color(.81f, .83f, .87f);
        [SerializeField] private Color _titleDefaultColor = new Color(.15f, .22f, .32f);
        [SerializeField] private Color _descriptionDefaultColor = new Color(.31f, .46f, .67f);
        [SerializeField] private Color _buttonColorActive = new Color(.31f, .46f, .67f);
        [SerializeField] private Color _contentColorActive = new Color(1f, 1f, 1f);

        [Header("Sprites")]
        [SerializeField] private Sprite _toggleSpriteActive;
        [SerializeField] private Sprite _toggleSpriteInactive;

        /// <summary>
        /// Changes only colors and sprites, not the GameObject's active state. ColorBlock is a
        /// struct, so it is copied, edited and assigned back. When active, all three button states
        /// share one color, so hover and press show no change. The subtitle and toggle reuse the
        /// title's default color.
        /// </summary>
        public void SetActive(bool value)
        {
            ColorBlock colors = Button.colors;
            colors.normalColor = value ? _buttonColorActive : _buttonDefaultColorNormal;
            colors.highlightedColor = value ? _buttonColorActive : _buttonDefaultColorHighlighted;
            colors.pressedColor = value ? _buttonColorActive : _buttonDefaultColorPressed;
            Button.colors = colors;

            _title.color = value ? _contentColorActive : _titleDefaultColor;
            _subtitle.color = value ? _contentColorActive : _titleDefaultColor;
            _description.color = value ? _contentColorActive : _descriptionDefaultColor;
            _toggle.color = value ? _contentColorActive : _titleDefaultColor;
            _toggle.sprite = value ? _toggleSpriteActive : _toggleSpriteInactive;
        }
    }
}
