/*
 * Asset listing arithmetic items, each with two integer operands, an operator string and its
 * answer.
 */
using System;
using UnityEngine;

[Serializable]
public class MathOpItemData
{
    public int Left;
    public int Right;
    public string Operator;
    public int Answer;
}

[CreateAssetMenu(fileName = "MathOpItem", menuName = "ScriptableObjects/MathOpItem")]
public class MathOpItem : ScriptableObject
{
    public MathOpItemData[] Data;
}
