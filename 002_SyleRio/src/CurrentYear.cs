using System;
using TMPro;
using UnityEngine;

public class CurrentYear : MonoBehaviour
{
    public TMP_Text currentYear;

    private void Start()
    {
        // The end year follows the device clock and is set only once, at Start.
        currentYear.text = $"SyleRio © 2009 - {DateTime.Now.Year}";
    }
}
