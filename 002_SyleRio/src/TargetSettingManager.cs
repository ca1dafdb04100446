/*
 * Builds a header submenu that lists the user's target setting options plus a fixed "default"
 * entry, and saves whichever option the user turns on. Start fills the items from DataManager and
 * wires SetTargetSetting as their callback. SetTargetSetting stores the value locally and sends it
 * through DataEditManager.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TargetSettingManager : MonoBehaviour
{
    [Header("Trainer Comment")]
    [SerializeField] Toggle _toggle;
    [SerializeField] ToggleGroup _toggleGroup;
    [SerializeField] Transform _subMenuContent;
    [SerializeField] PlayUIAnimation _arrowAnim;
    [SerializeField] PlayUIAnimation _submenuAnim;

    private string selectedOption = "";

    // Start is called before the first frame update
    void Start()
    {
        // With no options, the whole toggle is hidden and no items are built.
        if (Singleton<DataManager>.Instance.AllUserInfo.Data.UserTargetSettingOptions.Count == 0)
        {
            _toggle.gameObject.SetActive(false);
            return;
        }
        _toggle.onValueChanged.AddListener((value) =>
        {
            // Adds one row for the default item and caps the total at 4, so 2 options open 3 rows
            // and 5 options open 4.
            _submenuAnim.PlayOpenHeaderSubmenuCustomOptions(value, Mathf.Min(Singleton<DataManager>.Instance.AllUserInfo.Data.UserTargetSettingOptions.Count + 1, 4));
            _arrowAnim.PlayRotateArrow(value);
        });
        selectedOption = Singleton<DataManager>.Instance.AllUserInfo.Data.UserTargetSetting;
        _subMenuContent.GetChild(0).GetComponent<HeaderTargetSettingItem>().Init("default", "Default", null, selectedOption == "default", true, SetTargetSetting);
        var count = 0;
        foreach (var result in Singleton<DataManager>.Instance.AllUserInfo.Data.UserTargetSettingOptions)
        {
            // Child 0 holds the default item, so option items start at index 1.
            var go = _subMenuContent.PoolFirstChildGameObject(count + 1);
            go.GetComponent<HeaderTargetSettingItem>().Init(result.Instance, result.sTitle.GetCurrentLangText(), result.sIcon,
                result.Instance == selectedOption, count < Singleton<DataManager>.Instance.AllUserInfo.Data.UserTargetSettingOptions.Count - 1,
                SetTargetSetting);
            go.SetActive(true);
            count++;
        }
    }

    private void SetTargetSetting(string instance, bool isOn)
    {
        // Ignores an item's off event while another item in the group is on, so switching options
        // saves only the newly selected one. Turning the last one off saves an empty string.
        if (_toggleGroup.AnyTogglesOn() && !isOn)
        {
            return;
        }

        if (!isOn)
        {
            instance = "";
        }

        selectedOption = instance;
        Singleton<DataManager>.Instance.AllUserInfo.Data.UserTargetSetting = selectedOption;
        Singleton<DataManager>.Instance.RunCoroutine(Singleton<DataEditManager>.Instance.SetTargetSetting(selectedOption));
    }
}
