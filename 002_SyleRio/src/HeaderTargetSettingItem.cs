/*
 * Sets up one toggle row showing a name, an optional separator and an optional icon, which is
 * fetched and cached asynchronously through the DataManager's coroutine runner.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HeaderTargetSettingItem : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _label;
    [SerializeField] private Image _image;
    [SerializeField] private Toggle _toggle;
    [SerializeField] private GameObject _checkmark;
    [SerializeField] private GameObject _separator;
    
    public void Init(string instance, string name, string icon, bool isSelected, bool isShowSeparator, Action<string, bool> onClick)
    {
        _label.text = name;
        if (!string.IsNullOrWhiteSpace(icon))
        {
            Singleton<DataManager>.Instance.RunCoroutine(MediaHelper.FetchAndCacheSprite(icon, "/Themes", "/Media/Themes", (sprite) => { _image.sprite = sprite; }));
        }

        _separator.SetActive(isShowSeparator);
        _toggle.isOn = isSelected;
        // isOn is assigned before this listener is added, so the initial state does not invoke
        // onClick; each call to Init adds a further listener.
        _toggle.onValueChanged.AddListener(isOn => onClick.Invoke(instance, isOn));
    }
}
