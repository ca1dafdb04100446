/*
 * Asset of session templates, each with texts, minimum and maximum duration and target bounds, and
 * flags for adaptive use and lives.
 */
using System;
using UnityEngine;

[Serializable]
public class SessionTemplateData
{
    public string Instance;
    public string Title;
    public string Description;
    public float DurationMin;
    public float DurationMax;
    public float TargetMin;
    public float TargetMax;
    public bool CanBeAdaptive;
    public bool IsUseLives;
}

[CreateAssetMenu(fileName = "SessionTemplate", menuName = "ScriptableObjects/SessionTemplate")]
public class SessionTemplate : ScriptableObject
{
    public SessionTemplateData[] Data;
}
