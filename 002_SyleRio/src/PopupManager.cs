/*
 * Base popup behaviour. ShowPopup wires the submit and cancel buttons and activates the parent and
 * the popup. Submitting, by button or by Enter, goes through SubmitFlow: it disables the buttons
 * that are interactable at that moment and then calls Submit. Subclasses call PostSubmit when
 * their work finishes. HidePopup re-enables the buttons, runs OnClose, deactivates the popup,
 * deactivates the parent when too few siblings remain active, and optionally resets fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PopupManager : MonoBehaviour
{
    [Header("Optional")]
    public PopupScrollScaler _popupScrollScaler;

    [Header("Setup")]
    public Button SubmitButton;
    public Button CancelButton;
    public GameObject PopupParent;
    public Action OnClose;
    public bool DisableEnterToSubmit;

    protected bool _isHideParentAfterClose;

    private List<Button> _buttons;

    public virtual void Awake()
    {
        if (_popupScrollScaler==null)
        {
            _popupScrollScaler = GetComponent<PopupScrollScaler>();
        }
    }

    public virtual void Start()
    {
        Singleton<PointerCursor>.Instance.AssignHoverEventsToChildren(transform);
    }

    public virtual void Update()
    {
        if (!DisableEnterToSubmit)
        {
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                if (!TabNavigation.IsMultilineFieldSelected() && !TabNavigation.IsDropdownFieldSelected())
                {
                    // Enter is ignored while Submit is disabled, including while a submit is in
                    // progress.
                    if (SubmitButton == null || !SubmitButton.interactable) return;

                    // Only the active popup with the highest sibling index handles Enter, so
                    // stacked popups don't all submit together.
                    PopupManager[] popupObjects = (PopupManager[])FindObjectsOfType(typeof(PopupManager));
                    popupObjects = popupObjects.OrderBy(m => m.transform.GetSiblingIndex()).ToArray();
                    if (this == popupObjects[popupObjects.Length - 1])
                    {
                        SubmitFlow();
                    }
                }
            }
        }
    }

    public virtual void ShowPopup()
    {
        if (SubmitButton != null)
        {
            // Listeners are cleared first so that reopening a popup never adds a second handler.
            SubmitButton.onClick.RemoveAllListeners();
            SubmitButton.onClick.AddListener(SubmitFlow);
        }

        if (CancelButton != null)
        {
            CancelButton.onClick.RemoveAllListeners();
            CancelButton.onClick.AddListener(() => { CancelFlow(); });
        }

        if (PopupParent == null)
        {
            // Falls back to the popup's transform parent when no parent is assigned.
            PopupParent = transform.parent.gameObject;
        }

        if (PopupParent != null)
        {
            PopupParent.SetActive(true);
        }

        _isHideParentAfterClose = true;
        this.gameObject.SetActive(true);
    }

        private void SubmitFlow()
    {
        ToggleButtons(false);

        Submit();

    }

    public virtual void Submit()
    {

    }

    public void PostSubmit()
    {
        ToggleButtons(true);
    }


    public virtual void CancelFlow(bool isResetFields = true)
    {
        HidePopup(isResetFields);
    }

    public virtual void HidePopup(bool isResetFields = true)
    {
        PostSubmit();
        
        if (OnClose != null)
        {
            OnClose();
        }

        gameObject.SetActive(false);

        if (PopupParent != null)
        {
            // The popup was deactivated above, so it isn't counted here. The parent stays active
            // only when at least two other children are still active. For example, 2 active
            // children keep it shown, and 1 hides it.
            int activeChildren = 0;
            foreach (Transform siblingPopup in PopupParent.transform)
            {
                if (siblingPopup.gameObject.activeSelf)
                {
                    activeChildren++;
                }
            }

            if (_isHideParentAfterClose)
            {
                PopupParent.SetActive(activeChildren > 1);
            }
        }

        if (isResetFields)
        {
            ResetFields();
        }
    }

    public virtual void ResetFields()
    {

    }

    private void ToggleButtons(bool isInteractable)
    {
        if (!isInteractable)
        {
            // Only buttons that are interactable at this moment are recorded, so re-enabling
            // restores just those and leaves buttons that were already disabled untouched. A call
            // with true before any call with false does nothing.
            _buttons = new List<Button>();

            // Passing false skips buttons on inactive objects.
            Button[] AllButtons = transform.GetComponentsInChildren<Button>(false);
            for (int i = 0; i < AllButtons.Length; i++)
            {
                if (AllButtons[i].interactable)
                {
                    _buttons.Add(AllButtons[i]);
                }
            }
        }

        if (_buttons != null)
        {
            for (int i = 0; i < _buttons.Count; i++)
            {
                _buttons[i].interactable = isInteractable;
            }
        }
    }
}
