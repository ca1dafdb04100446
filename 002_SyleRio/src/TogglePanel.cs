/*
 * Shows or hides a panel, optionally from a button, registering the panel with a blocker and
 * flipping an arrow.
 */
using UnityEngine;
using UnityEngine.UI;

public class TogglePanel : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] GameObject _panel;

    [Header("Optional")]
    [SerializeField] Button _button;
    [SerializeField] RectTransform _arrow = null;

    void Start()
    {
        if (_button != null)
        {
            _button.onClick.AddListener(() =>
            {
                Toggle(out var isShow);
            });
        }
    }

    public void Toggle(out bool isShow)
    {
        isShow = !_panel.activeSelf;
        DisplayPanel(isShow);
    }

    public void DisplayPanel(bool isShow)
    {
        _panel.AssignBlocker(isShow, DisplayPanel);
        _panel.SetActive(isShow);
        if (_arrow != null)
        {
            // Rotate is relative, so the arrow turns 180 degrees on every call, whatever isShow
            // is.
            _arrow.Rotate(0f, 0f, 180f);
        }
    }
}
