/*
 * Asset holding title and info texts for each exercise instance, and a label-input-field prefab
 * for each InputType, which comes through the using static OpenTraining import.
 */
using static OpenTraining;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ExerciseInputFieldData
{
    public string Instance;
    public string Title;
    public string Info;
}

[Serializable]
public class InputFieldTypeData
{
    public InputType InputType;
    public GameObject LabelInputFieldPrefab;
}

[CreateAssetMenu(fileName = "ExerciseInputField", menuName = "ScriptableObjects/ExerciseInputField")]
public class ExerciseInputField : ScriptableObject
{
    public List<ExerciseInputFieldData> Data;
    public List<InputFieldTypeData> InputFieldTypes;
}
