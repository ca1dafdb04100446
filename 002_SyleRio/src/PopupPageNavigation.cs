/*
 * Asks for a page number limited to the given min and max, starting at the current page. Submit
 * parses the field text, passes the number to the callback, then closes via CancelFlow, which
 * resets fields.
 */
using UnityEngine;

public class PopupPageNavigation : PopupManager
{
    [SerializeField] private InputFieldNumber _input;
    private System.Action<int> _onSubmit;

    public void ShowPopup(int min, int max, int current, System.Action<int> onSubmit)
    {
        _onSubmit = onSubmit;
        _input.SetMin(min);
        _input.SetMax(max);
        _input.SetValue(current);

        base.ShowPopup();
    }

    public override void Submit()
    {
        base.Submit();
        _onSubmit?.Invoke(int.Parse(_input.Answer.text));
        CancelFlow();
    }
}
