/*
 * Defines an open-training response holding default and custom NTe exercise arrays plus
 * organisation-level custom input definitions.
 */
using System;

[Serializable]
public class OpenTrainingInfo
{
    public OpenTrainingData Data;
    public string Result;
    public string Message;
}

[Serializable]
public class OpenTrainingData
{
    public NTe[] DefaultExercises;
    public NTe[] CustomExercises;
    public OpenTrainingCustomInput[] Organization;
}
