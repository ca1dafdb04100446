/*
 * Holds one calendar cell's date and shows its day number; SetDate is virtual so subclasses can
 * extend cell setup.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using TMPro;

public class CalendarV2Item : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] protected TMP_Text _dateText;
    [SerializeField] protected CalendarV2 _calendar;

    public DateTime Date;

    public virtual void SetDate(DateTime date)
    {
        this.Date = date;
        _dateText.text = date.Day.ToString();
    }
}
