/*
 * Inspector-edited asset pairing names with sprites; instances come from the
 * ScriptableObjects/AchievementIcon create menu.
 */
using System;
using UnityEngine;

[Serializable]
public class AchievementIconData
{
    public string Name;
    public Sprite Image;
}

[CreateAssetMenu(fileName = "AchievementIcon", menuName = "ScriptableObjects/AchievementIcon")]
public class AchievementIcon : ScriptableObject
{
    public AchievementIconData[] Data;
}
