/*
 * Serializable container grouping coach users with coach milestones.
 */
using System;
using UnityEngine;

[Serializable]
public class CoachData
{
    public CoachUser[] Users;
	public CoachMilestone[] Milestones;
}
