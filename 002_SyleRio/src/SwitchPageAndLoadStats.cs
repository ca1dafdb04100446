/*
 * Switches to the page at _pageIndexToLoad and selects a given session there, stopping any earlier
 * request before starting a new one.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class SwitchPageAndLoadStats : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] TabSelector _tabSelector;
    [SerializeField] SelectSession _selectSession;
    [SerializeField] GraphBlocker _graphBlocker;
    [SerializeField] PopulateGraphSession _graph;
    [Header("Settings")]
    [SerializeField] int _pageIndexToLoad = 5;
    Coroutine _currentCoroutine;

    public void LoadStats(int sessionNumber)
    {
        if (_currentCoroutine != null)
        {
            StopCoroutine(_currentCoroutine);
        }
        _currentCoroutine = StartCoroutine(LoadPageAndStats(sessionNumber));
    }

    IEnumerator LoadPageAndStats(int sessionNumber)
    {
        // Both calls run synchronously inside StartCoroutine before the first yield, so the page
        // is switched before SelectSessionNumber loads the stats.
        _tabSelector.SwitchPage(_pageIndexToLoad);
        _selectSession.SelectSessionNumber(sessionNumber);
        yield return null;
    }
}
