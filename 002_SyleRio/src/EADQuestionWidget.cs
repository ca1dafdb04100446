/*
 * Base class for every question widget. Init copies the question's key, optional flag, title and
 * description into the UI and keeps the answer template for subclasses. Subclasses supply input,
 * validation, answer text and autocomplete, and use GetValueFromDictionary to look up saved
 * answers by Instance. ShowError and HideError switch the error label and every answer outline
 * between the error color and the color the first outline had at Init. HideQuestion and
 * ToggleSeparator adjust the layout for sections that hide titles or end a list.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public abstract class EADQuestionWidget : MonoBehaviour
{
    public string Instance { get; protected set; }
    public bool IsOptional { get; private set; }
    [Header("Setup")]
    [SerializeField]
    protected TextMeshProUGUI _titleUI;
    [SerializeField]
    protected TextMeshProUGUI _descriptionUI;
    [SerializeField]
    private GameObject _separator;
    [SerializeField]
    private TextMeshProUGUI _errorMessageUI;
    [SerializeField]
    private Outline[] _answerOutlines;
    [SerializeField] 
    protected Color _errorColor = new Color(0.8235294f, 0.2352941f, 0.2352941f);
    protected Color _defaultAnswerColor;
    protected AnswerTemplateKey _answerTemplate;
    

    public virtual void Init(EADQuestion question, bool isSingle)
    {
        Instance = question.Instance;
        IsOptional = question.IsOptional;
        if (_titleUI != null)
        {
            // Required questions get a red asterisk appended to the title.
            string optionalMarker = IsOptional ? "" : "<color=#D23C3C>*</color>";
            _titleUI.text = question.Title.GetCurrentLangText() + optionalMarker;
        }

        if (_descriptionUI != null)
            _descriptionUI.text = question.Desc.GetCurrentLangText();

        if (_errorMessageUI != null)
            _errorMessageUI.color = _errorColor;

        // The first outline's starting color becomes the default for all outlines when HideError
        // restores them.
        if (_answerOutlines.Length > 0)
            _defaultAnswerColor = _answerOutlines[0].effectColor;

        _answerTemplate = question.AnswerTemplateKey;
        // Started last, so a subclass's RenderSingleMode sees the template already set.
        if (isSingle)
            StartCoroutine(RenderSingleMode());
    }

    public virtual void UpdateValue()
    {
    }

    public abstract Selectable GetSelectableInput();
    public abstract bool IsInputValid();
    public abstract string GetAnswer();
    public abstract void AutocompleteAnswer(Dictionary<string, string> answers);

    protected virtual IEnumerator RenderSingleMode()
    {
        // The default only waits one frame and does nothing else.
        yield return null;
    }

    public virtual void HideQuestion()
    {
        _titleUI.gameObject.SetActive(false);
        RectTransform rectTransform = GetComponent<RectTransform>();
        // Anchors at 0 and 1 with zero offsets make the widget fill its parent rect.
        rectTransform.anchorMin = new Vector2(0f, 0f);
        rectTransform.anchorMax = new Vector2(1f, 1f);
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rectTransform.offsetMin = new Vector2(0f, 0f);
        rectTransform.offsetMax = new Vector2(0f, 0f);
        HorizontalLayoutGroup horizontalLayoutGroup = GetComponent<HorizontalLayoutGroup>();
        if (horizontalLayoutGroup != null)
        {
            horizontalLayoutGroup.childAlignment = TextAnchor.MiddleCenter;
            horizontalLayoutGroup.childControlWidth = true;
        }
    }
    
    public virtual void ToggleSeparator(bool toggle)
    {
        if (_separator)
            _separator.SetActive(toggle);
    }

    protected string GetValueFromDictionary(Dictionary<string, string> answers)
    {
        // Returns an empty string when Instance is blank, null when the key is absent, and
        // otherwise the stored value.
        string value = "";
        if (!string.IsNullOrWhiteSpace(Instance))
            answers.TryGetValue(Instance, out value);
        return value;
    }
    
    protected virtual void ShowError(string errorMessage)
    {
        if (_errorMessageUI != null)
        {
            _errorMessageUI.text = errorMessage;
            _errorMessageUI.gameObject.SetActive(true);
        }
        
        if (_answerOutlines.Length > 0)
        {
            for (int i = 0; i < _answerOutlines.Length; i++)
            {
                _answerOutlines[i].effectColor = _errorColor;
            }
        }
    }

    protected virtual void HideError()
    {
        if (_errorMessageUI != null)
        {
            _errorMessageUI.text = "";
            _errorMessageUI.gameObject.SetActive(false);
        }
        
        if (_answerOutlines.Length > 0)
        {
            for (int i = 0; i < _answerOutlines.Length; i++)
            {
                _answerOutlines[i].effectColor = _defaultAnswerColor;
            }
        }
    }
}
