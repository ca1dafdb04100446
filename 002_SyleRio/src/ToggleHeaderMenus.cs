/*
 * Keeps the header menu toggles mutually exclusive and shows a blocker whenever one of them turns
 * on.
 */
using UnityEngine;
using UnityEngine.UI;

public class ToggleHeaderMenus : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] Toggle[] _toggles;
    [SerializeField] GameObject _blocker;
    // Start is called before the first frame update
    void Awake()
    {
        for (var i = 0; i < _toggles.Length; i++)
        {
            // Copied on each pass so that every listener keeps its own index instead of the shared
            // loop variable.
            var index = i;

            _toggles[i].onValueChanged.AddListener((value) => 
            {
                if (value)
                {
                    ToggleMenus(index);
                }
            });
        }
    }

    void ToggleMenus(int index)
    {
        for (int i = 0; i < _toggles.Length; i++)
        {
            if(i != index && _toggles[i].gameObject.activeInHierarchy)
            {
                // Toggles on inactive objects are left as they are. Turning the others off fires
                // their listeners with false, which those listeners ignore.
                _toggles[i].isOn = false;
            }
        }

        if (_blocker != null)
        {
            _blocker.SetActive(true);
        }
    }
}
