/*
 * Asset listing distraction types by key, each flagging whether it requires transparent walls;
 * Text is hidden in the inspector.
 */
using System;
using UnityEngine;

[Serializable]
public class DistractionTypeData
{
    public string Key;
    [HideInInspector]
    public string Text;
    public bool IsRequireTransparentWalls;
}

[CreateAssetMenu(fileName = "DistractionType", menuName = "ScriptableObjects/DistractionType")]
public class DistractionType : ScriptableObject
{
    public DistractionTypeData[] Data;
}
