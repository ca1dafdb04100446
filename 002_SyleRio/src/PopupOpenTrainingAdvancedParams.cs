/*
 * Panel of advanced settings for an open-training exercise: index time, feedback time, starting
 * speed and dual-task parameters. The values are filled with defaults on Awake and again by the
 * reset button. Submit starts the exercise.
 */
using UnityEngine;
using UnityEngine.UI;

public class PopupOpenTrainingAdvancedParams : PopupManager
{
    [Header("Setup")]
    [SerializeField] private OpenTraining _openTraining;
    [SerializeField] private Button _resetButton;

    [Header("Left")]
    public InputFieldNumber IndexTime;
    public InputFieldNumber FeedbackTime;    
    public InputFieldNumber StartingSpeed;
    
    [Header("Right")]
    public GameObject RightSide;
    public Transform CustomInputContainer;
    
    public override void Submit()
    {
        _openTraining.StartExercise(true);
    }

    public override void Awake()
    {
        base.Awake();

        ResetToDefault();
        _resetButton.onClick.AddListener(ResetToDefault);
    }

    public void ResetToDefault()
    {
        // Of the three outputs, only the speed is used, as the starting speed.
        Singleton<DataManager>.Instance.GetNTeTargetDurationSpeed(_openTraining.SelectedExercise, out int _, out float _, out float speed);

        IndexTime.SetValue(_openTraining.DefaultIndexTime);
        FeedbackTime.SetValue(_openTraining.DefaultFeedbackTime);
        StartingSpeed.SetValue(speed);

        foreach (var param in _openTraining.DualTaskSelectedParameters)
        {
            // Only parameters that have a label input field are reset.
            if (param.Value.LabelInputField != null)
            {
                param.Value.LabelInputField.SetValue(param.Value.OpenTrainingCustomInput.Default);
            }
        }
    }
}
