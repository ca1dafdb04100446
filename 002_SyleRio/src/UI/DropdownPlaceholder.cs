using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A dropdown that shows a placeholder until an option is chosen. value is -1 while nothing is
/// chosen; once an option is, the "Label" child shows its text and the "Placeholder" child hides,
/// so callers can test the Label's active state. A click, or Tab reaching it, opens the list;
/// the list's content keeps its item template as child 0.
/// </summary>
public class DropdownPlaceholder : Selectable, IPointerClickHandler
{
    [Serializable]
    public class OptionData
    {
        public string text;

        public OptionData()
        {
        }

        public OptionData(string text)
        {
            this.text = text;
        }
    }

    [Header("Setup")]
    [SerializeField] private GameObject _list;
    [SerializeField] private Transform _listContent;
    [SerializeField] private List<OptionData> m_Options = new List<OptionData>();

    public UnityEvent<int> onValueChanged = new UnityEvent<int>();

    private int m_Value = -1;

    /// <summary>
    /// Setting a new list keeps the chosen index if it still exists.
    /// </summary>
    public List<OptionData> options
    {
        get { return m_Options; }
        set
        {
            m_Options = value;
            RefreshShownValue();
        }
    }

    /// <summary>
    /// Setting it to another index raises onValueChanged; it is kept between -1 and the last
    /// option.
    /// </summary>
    public int value
    {
        get { return m_Value; }
        set
        {
            int newValue = Mathf.Clamp(value, -1, m_Options.Count - 1);
            bool isChanged = newValue != m_Value;
            m_Value = newValue;
            RefreshShownValue();

            if (isChanged)
            {
                onValueChanged.Invoke(m_Value);
            }
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!interactable)
        {
            return;
        }

        if (_list.activeSelf)
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    /// <summary>
    /// Tab moved the focus here: the list opens.
    /// </summary>
    public void TabEnter()
    {
        if (interactable)
        {
            Show();
        }
    }

    /// <summary>
    /// Tab moves the focus away: the list closes.
    /// </summary>
    public void TabHide()
    {
        Hide();
    }

    private void Show()
    {
        for (int i = 0; i < m_Options.Count; i++)
        {
            int index = i;
            GameObject item = (i + 1 < _listContent.childCount) ? _listContent.GetChild(i + 1).gameObject : Instantiate(_listContent.GetChild(0).gameObject, _listContent);
            SetText(item, m_Options[i].text);
            item.SetActive(true);

            Button button = item.GetComponentInChildren<Button>(true);
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                this.value = index;
                Hide();
            });
        }

        _listContent.GetChild(0).gameObject.SetActive(false);
        for (int i = m_Options.Count + 1; i < _listContent.childCount; i++)
        {
            _listContent.GetChild(i).gameObject.SetActive(false);
        }

        _list.SetActive(true);
    }

    private void Hide()
    {
        if (_list != null)
        {
            _list.SetActive(false);
        }
    }

    private void RefreshShownValue()
    {
        if (m_Value >= m_Options.Count)
        {
            m_Value = m_Options.Count - 1;
        }

        bool hasValue = m_Value >= 0;

        Transform label = transform.Find("Label");
        if (label != null)
        {
            label.gameObject.SetActive(hasValue);
            if (hasValue)
            {
                SetText(label.gameObject, m_Options[m_Value].text);
            }
        }

        Transform placeholder = transform.Find("Placeholder");
        if (placeholder != null)
        {
            placeholder.gameObject.SetActive(!hasValue);
        }
    }

    private void SetText(GameObject target, string text)
    {
        TMP_Text tmpText = target.GetComponentInChildren<TMP_Text>(true);
        if (tmpText != null)
        {
            tmpText.text = text;
            return;
        }

        Text legacyText = target.GetComponentInChildren<Text>(true);
        if (legacyText != null)
        {
            legacyText.text = text;
        }
    }
}
