/*
 * Asset listing user activities, each given as a text with a sprite and a color.
 */
using System;
using UnityEngine;

[Serializable]
public class UserActivityData
{
    public string Text;
    public Sprite Image;
    public Color Color;
}

[CreateAssetMenu(fileName = "UserActivity", menuName = "ScriptableObjects/UserActivity")]
public class UserActivity : ScriptableObject
{
    public UserActivityData[] Data;
}
