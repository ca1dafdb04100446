/*
 * Serializable milestone with id, type, value and a list of users.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class CoachMilestone
{
    public string Id;
    public string Type;
	public string Value;

	public List<CoachMilestoneUser> Users = new List<CoachMilestoneUser>();
}
