/*
 * Serializable question type: key, dropdown label, preview sprite and content object.
 */
using UnityEngine;

[System.Serializable]
public class EADQuestionType
{
    public string Instance;
    public string Label;
    public Sprite PreviewImage;
    public GameObject Content;
}
