/*
 * Lock overlay that also carries a tooltip. SetContent(true) unlocks: listed images and texts get
 * their enabled colors, selectables and hover stylings become usable, listed objects are shown,
 * and this object is deactivated. SetContent(false) dims, disables and hides them and keeps the
 * lock object active, so its inherited tooltip can still respond to the pointer.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SyleRio.Tooltip
{
    public class TooltipHoverLock : TooltipHoverItem
    {
        [Header("Images")]
        [SerializeField] private Image[] _images;

        [SerializeField] private Color _imageColorEnabled = new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// The disabled colors keep the RGB and only lower alpha: 0.25 for images, and 0.3 for
        /// texts below.
        /// </summary>
        [SerializeField] private Color _imageColorDisabled = new Color(1f, 1f, 1f, .25f);

        [Header("Texts")]
        [SerializeField] private TMP_Text[] _texts;

        [SerializeField] private Color _textColorEnabled = new Color(0f, 0f, 0f, 1f);
        [SerializeField] private Color _textColorDisabled = new Color(0f, 0f, 0f, 0.3f);

        [Header("Selectables")]
        [SerializeField] private Selectable[] _selectables;

        [Header("Hover Styling")]
        [SerializeField] private HoverStyling[] _hoverStylings;

        [Header("Disable Objects")]
        [SerializeField] private GameObject[] _gameObjects;

        /// <summary>
        /// The same status drives every setter; passing false also sets this object active again,
        /// so one call reverses an earlier unlock.
        /// </summary>
        public void SetContent(bool status)
        {
            SetImagesColor(status);
            SetTextsColor(status);
            SetButtons(status);
            SetHoverStylings(status);
            SetObjects(status);
            // Disable this component and re-enable it when we want the lock to happen again
            this.gameObject.SetActive(!status);
        }

        private void SetImagesColor(bool status)
        {
            if(status)
            {
                for (int i = 0; i < _images.Length; i++)
                {
                    _images[i].color = _imageColorEnabled;
                }
            }
            else
            {
                for (int i = 0; i < _images.Length; i++)
                {
                    _images[i].color = _imageColorDisabled;
                }
            }
        }

        private void SetTextsColor(bool status)
        {
            if (status)
            {
                for (int i = 0; i < _texts.Length; i++)
                {
                    _texts[i].color = _textColorEnabled;
                }
            }
            else
            {
                for (int i = 0; i < _texts.Length; i++)
                {
                    _texts[i].color = _textColorDisabled;
                }
            }
        }

        private void SetButtons(bool status)
        {
            for (int i = 0; i < _selectables.Length; i++)
            {
                _selectables[i].interactable = status;

                // Also toggles any HoverStyling on the selectable's own GameObject, separately
                // from the _hoverStylings list.
                HoverStyling styler = _selectables[i].GetComponent<HoverStyling>();
                if (styler != null)
                {
                    styler.IsDisabled = !status;
                }
            }
        }

        private void SetHoverStylings(bool status)
        {
            for (int i = 0; i < _hoverStylings.Length; i++)
            {
                _hoverStylings[i].IsDisabled = !status;
            }
        }

        private void SetObjects(bool status)
        {
            for (int i = 0; i < _gameObjects.Length; i++)
            {
                // Listed objects are shown only when unlocked.
                _gameObjects[i].SetActive(status);
            }
        }
    }
}
