/*
 * Adds a file name field to the base popup and clears it whenever the base resets fields, for
 * example on hide.
 */
using UnityEngine;
using UnityEngine.UI;

public class PopupExportSessionData : PopupManager
{
    public InputField FileNameInput;

    public override void Awake()
    {
        base.Awake();
    }

    public override void ShowPopup()
    {
        base.ShowPopup();
    }

        public override void ResetFields()
    {
        base.ResetFields();
        FileNameInput.text = "";
    }

}
