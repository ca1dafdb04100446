/*
 * Base for the questionnaire steps: SetValue stores the data manager and calls the subclass's Init
 * only on the first call, so listeners are wired once.
 */
using UnityEngine;

public abstract class PreTrainingGuidedQuestionnaire : MonoBehaviour
{
    protected RecordedDataManager _recordedDataManager;
    
    private bool _isInitialized;

    public virtual void SetValue(string value, RecordedDataManager recordedDataManager)
    {
        _recordedDataManager = recordedDataManager;
        if (!_isInitialized)
        {
            Init();
            _isInitialized = true;
        }
    }

    protected abstract void Init();
    protected abstract string GetValue();
}
