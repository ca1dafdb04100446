/*
 * Fills a create-or-edit form and sends it through DataEditManager. ShowPopup stores the group
 * being edited, clears the form and then fills it, so edit mode shows the group's current name and
 * description. Submit rejects a blank name locally. Otherwise it starts EditGroup or AddGroup as a
 * coroutine, both sharing one callback that reports the outcome, refetches the group and user
 * tables, and closes the popup on success.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Creates a group, or edits the name and description of one (ShowPopup with the group). While
/// editing, the delete button hands the group to its DeleteOrgGroupData.
/// </summary>
public class PopupCreateEditGroup : PopupManager
{
    [Header("Group")]
    public TMP_Text TitleText;
    public InputField NameInput;
    public InputField DescriptionInput;
    public Button DeleteButton;
    public Color ErrorColor = Color.red;

    [Header("Tables")]
    public TableGroups TableGroups;
    public TableUsers TableUsers;

    private OrgGroup _editingGroup;

    /// <summary>
    /// Without a group, the popup creates one.
    /// </summary>
    public override void ShowPopup()
    {
        ShowPopup(null);
    }

    public void ShowPopup(OrgGroup group)
    {
        _editingGroup = group;
        base.ShowPopup();
        // Clearing comes before filling, so the group's values written below are not wiped.
        ResetFields();

        bool isEdit = group != null;
        TitleText.text = isEdit ? "EDIT GROUP" : "CREATE GROUP";
        NameInput.text = isEdit ? group.GroupName : "";
        DescriptionInput.text = isEdit ? (group.Description ?? "") : "";

        if (DeleteButton != null)
        {
            DeleteButton.gameObject.SetActive(isEdit);
            DeleteOrgGroupData deleteGroup = DeleteButton.GetComponent<DeleteOrgGroupData>();
            if (deleteGroup != null)
            {
                // In create mode this sets null, so no group from an earlier edit stays attached
                // to the hidden delete button.
                deleteGroup.GroupToDelete = group;
            }
        }
    }

    public override void Submit()
    {
        string groupName = NameInput.text.Trim();
        if (groupName.Length == 0)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a group name", 8f);
            // The red outline stays until ResetFields removes it on the next show.
            NameInput.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            // The blank-name path also calls PostSubmit, so the form can be submitted again.
            PostSubmit();
            return;
        }

        string description = DescriptionInput.text.Trim();
        // Taken once here, so the callback's messages match the request actually sent.
        bool isEdit = _editingGroup != null;

        System.Action<bool> onDone = (bool isSuccess) =>
        {
            // PostSubmit runs on both outcomes; after a failure the popup stays open with the
            // typed text kept.
            PostSubmit();
            if (isSuccess)
            {
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, isEdit ? "Group has been updated successfully" : "Group has been created successfully", 8f);

                // Users show their group's name, so both lists are refetched.
                if (TableGroups != null)
                {
                    TableGroups.FetchItems();
                }
                if (TableUsers != null)
                {
                    TableUsers.FetchItems();
                }

                HidePopup();
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, isEdit ? "The group could not be updated" : "The group could not be created", 8f);
            }
        };

        if (isEdit)
        {
            // The group is identified by its Instance; name and description are sent already
            // trimmed.
            StartCoroutine(Singleton<DataEditManager>.Instance.EditGroup(_editingGroup.Instance, groupName, description, onDone));
        }
        else
        {
            StartCoroutine(Singleton<DataEditManager>.Instance.AddGroup(groupName, description, onDone));
        }
    }

    public override void ResetFields()
    {
        base.ResetFields();

        NameInput.GetComponent<CustomOutline>().RemoveColorOverride();
        NameInput.text = "";
        DescriptionInput.text = "";
    }
}
