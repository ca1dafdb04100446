/*
 * Row selection column. Each row has a toggle whose changes are passed to the Table with the row
 * index, plus an image for the selected state. Every frame, Update raycasts all UI under the
 * mouse. Unless a TableColumnSelectBlocker is hit, it tracks which HoverTransitionImageAlpha is
 * under the pointer and sends enter and exit calls as that changes. A left click while hovering
 * flips the first Toggle found under the hovered element's parent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TableColumnSelect : TableColumn
{
    [SerializeField] Table Table;

    [System.Serializable]
    public class RowSelect
    {
        public Toggle Toggle;
        public Image SelectImage;
    }
    [SerializeField] RowSelect[] _rowSelects;

    PointerEventData _pointerEventData;
    List<RaycastResult> _raycastResultList;
    HoverTransitionImageAlpha _currentHover;

    bool _hasBlocker;
    bool _isHover;

    void Awake()
    {
        // The pointer data is built once and reused every frame, so an EventSystem must exist by
        // the time Awake runs.
        _pointerEventData = new(EventSystem.current);
        _raycastResultList = new();

        for (int i = 0; i < _rowSelects.Length; i++)
        {
            // The loop variable is copied so that each listener captures its own row index rather
            // than the final value of i.
            int index = i;
            _rowSelects[i].Toggle.onValueChanged.RemoveAllListeners();
            _rowSelects[i].Toggle.onValueChanged.AddListener((isOn) =>
            {
                Table.SelectItem(index, isOn);
            });
        }
    }

    void Update()
    {
        _pointerEventData.position = Input.mousePosition;
        // RaycastAll refills the reused result list with everything currently under the mouse
        // position.
        EventSystem.current.RaycastAll(_pointerEventData, _raycastResultList);

        _hasBlocker = false;
        _isHover = false;

        // A blocker anywhere in the hit list suppresses hover, not only when it is the topmost
        // hit.
        for (int i = 0; i < _raycastResultList.Count; i++)
        {
            RaycastResult raycastResult = _raycastResultList[i];
            _hasBlocker = raycastResult.gameObject.TryGetComponent(out TableColumnSelectBlocker hoverElement);
            if (_hasBlocker)
            {
                break;
            }
        }

        if (!_hasBlocker)
        {
            // When several hover elements are hit, each differing one is swapped in turn, so the
            // last one in the list ends up as _currentHover.
            for (int i = 0; i < _raycastResultList.Count; i++)
            {
                RaycastResult raycastResult = _raycastResultList[i];
                if (raycastResult.gameObject.TryGetComponent(out HoverTransitionImageAlpha hoverElement))
                {
                    _isHover = true;
                    if (hoverElement != _currentHover)
                    {
                        if (_currentHover != null)
                        {
                            _currentHover.HandleOnPointerExit();
                        }

                        _currentHover = hoverElement;
                        _currentHover.HandleOnPointerEnter();
                    }
                }
            }
        }

        // This is reached when no hover element was hit or a blocker was hit. The previous element
        // gets its exit call and is forgotten.
        if (!_isHover && _currentHover != null)
        {
            _currentHover.HandleOnPointerExit();
            _currentHover = null;
        }

        // The click is handled by flipping the toggle itself; the toggle's onValueChanged listener
        // then reports the change to Table.
        if (Input.GetKeyDown(KeyCode.Mouse0) && _currentHover != null)
        {
            Toggle toggle = _currentHover.transform.parent.GetComponentInChildren<Toggle>();
            if (toggle != null)
            {
                toggle.isOn = !toggle.isOn;
            }
        }
    }

    public override void Clear(int index)
    {
        _rowSelects[index].Toggle.gameObject.SetActive(false);
        _rowSelects[index].SelectImage.gameObject.SetActive(false);
    }

    public void SetProperty(int index, OrgUser data)
    {
        // Invite rows get no selection controls.
        if (data.IsInvite)
        {
            _rowSelects[index].Toggle.gameObject.SetActive(false);
            _rowSelects[index].SelectImage.gameObject.SetActive(false);
        }
        else
        {
            _rowSelects[index].Toggle.gameObject.SetActive(true);
            _rowSelects[index].SelectImage.gameObject.SetActive(true);
        }
    }
    public void SetProperty(int index)
    {
        _rowSelects[index].Toggle.gameObject.SetActive(true);
        _rowSelects[index].SelectImage.gameObject.SetActive(true);
    }

    public void SetToggleOn(int index, bool isOn)
    {
        // Only visible toggles are updated. Setting isOn fires onValueChanged when the value
        // changes, which calls Table.SelectItem again.
        if (_rowSelects[index].Toggle.gameObject.activeInHierarchy)
        {
            _rowSelects[index].Toggle.isOn = isOn;
            _rowSelects[index].SelectImage.gameObject.SetActive(isOn);
        }
    }
}
