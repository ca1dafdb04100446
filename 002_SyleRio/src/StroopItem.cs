/*
 * Asset of Stroop items by Key, each with a display color and alternate words; Text is hidden in
 * the inspector.
 */
using System;
using UnityEngine;

[Serializable]
public class StroopItemData
{
    public string Key;
    [HideInInspector]
    public string Text;
    public Color Color;
    public string[] AlternateWords;
}

[CreateAssetMenu(fileName = "StroopItem", menuName = "ScriptableObjects/StroopItem")]
public class StroopItem : ScriptableObject
{
    public StroopItemData[] Data;
}
