/*
 * Shows or hides one alert: an icon, an optional count label and extra objects, all driven by a
 * plain on/off state or by a number. Each change updates IsActive first and then calls back the
 * owner that registered through Init, so the owner can read the new state. The whole object is
 * switched on before the callback and switched off only after it.
 */
using System;
using UnityEngine;
using TMPro;

public class AlertChild : MonoBehaviour
{
    /// <summary>
    /// Counts above this are shown clamped, so 1500 displays as "999".
    /// </summary>
    private int _countCap = 999;
    [SerializeField]
    private GameObject _icon;
    [SerializeField]
    private TMP_Text _count;
    [SerializeField]
    private GameObject[] _extraObjects; // these objects get enabled alongside alert icons

    public bool IsActive { get; private set; } = false;
    /// <summary>
    /// Stays null until Init is called, and the null-conditional invoke then skips the
    /// notification.
    /// </summary>
    private Action _onStateChange;

    public void Init(Action onStateChange)
    {
        _onStateChange = onStateChange;
    }

    public void SetState(bool isActive)
    {
        IsActive = isActive;

        // Enabling the object before the children and the callback lets the callback see an active
        // object when the alert turns on.
        if (IsActive)
        {
            gameObject.SetActive(true);
        }

        _icon.SetActive(IsActive);
        for (int i = 0; i < _extraObjects.Length; ++i)
        {
            _extraObjects[i].SetActive(IsActive);
        }
        _onStateChange?.Invoke();

        // Deactivating last keeps the object active while the callback runs.
        if (!IsActive)
        {
            gameObject.SetActive(false);
        }
    }

    public void SetCount(int count)
    {
        // Zero and negative counts both turn the alert off, and they hide the count label too.
        IsActive = count > 0;
        if (IsActive)
        {
            gameObject.SetActive(true);
        }

        _icon.SetActive(IsActive);
        _count.gameObject.SetActive(IsActive);
        _count.text = Math.Min(count, _countCap).ToString();
        for (int i = 0; i < _extraObjects.Length; ++i)
        {
            _extraObjects[i].SetActive(IsActive);
        }
        _onStateChange?.Invoke();

        if (!IsActive)
        {
            gameObject.SetActive(false);
        }
    }
}
