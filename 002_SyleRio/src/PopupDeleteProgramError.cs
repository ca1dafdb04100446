/*
 * Shows why a program could not be deleted, listing each user whose queue still holds it by full
 * name and instance; Submit only closes the popup.
 */
using TMPro;

public class PopupDeleteProgramError : PopupManager
{
	public TextMeshProUGUI Message;
	public TextMeshProUGUI UsersText;

	public override void Awake()
	{
		base.Awake();
	}

	public override void Submit()
	{
		HidePopup(true);
	}

	public void ShowPopup(DeleteResultArchiveProgramUser result, string programName)
	{
		string userList = "";
		for (int i = 0; i < result.Users.Length; i++)
		{
			userList += $"- {result.Users[i].FullName} ({result.Users[i].Instance})\n";
		}
		// The message switches between singular and plural wording and, for several users,
		// includes their count.
		if (result.Users.Length == 1)
		{
			Message.text = $"Could not delete {programName}. Remove the program from this user's queue first.";
		}
		else
		{
			Message.text = $"Could not delete {programName}. Remove the program from these {result.Users.Length} users' queue first.";
		}
		UsersText.text = userList.Trim();
		ShowPopup();
	}
}
