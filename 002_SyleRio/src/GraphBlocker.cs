/*
 * Reports whether anything should block graph interaction: an object in _blockersActive that is
 * active in the hierarchy, or a dropdown whose template's parent now has a different child count
 * than it had at Awake. Awake must run before HasBlockers, because it records the baseline counts
 * that HasBlockers compares against.
 */
using UnityEngine;
using UnityEngine.UI;

public class GraphBlocker : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private GameObject[] _blockersActive;
    [SerializeField] private Dropdown[] _blockersDropdown;
    
    private System.Collections.Generic.List<int> _dropdownSiblingCount;
    
    private void Awake()
    {
        _dropdownSiblingCount = new System.Collections.Generic.List<int>();
        for (int i = 0; i < _blockersDropdown.Length; ++i)
        {
            _dropdownSiblingCount.Add(_blockersDropdown[i].template.parent.childCount);
        }
    }
    
    public bool HasBlockers()
    {
        for (int i = 0; i < _blockersActive.Length; ++i)
        {
            if (_blockersActive[i].activeInHierarchy)
            {
                return true;
            }
        }
        
        for (int i = 0; i < _blockersDropdown.Length; ++i)
        {
            // Unity's Dropdown puts its opened list under the template's parent, so a count other
            // than the baseline indicates that a list is showing.
            if (_blockersDropdown[i].template.parent.childCount != _dropdownSiblingCount[i])
            {
                return true;
            }
        }

        return false;
    }
}
