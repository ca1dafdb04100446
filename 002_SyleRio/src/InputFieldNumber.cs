/*
 * Numeric input with step buttons, scrolling and press-and-hold repeat, which clamps every value
 * to a min–max range. Every change passes through SetValue(double). It clamps the value, truncates
 * it to an integer if the type requires, updates the step buttons' interactable state, writes the
 * formatted text and raises the field's onEndEdit. UpdateValue re-parses the typed text, and the
 * _ignoreEvent flag makes it skip once after each SetValue.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InputFieldNumber : InputFieldBase
{
    [Header("Setup")] 
    public TMP_InputField Answer;
    [SerializeField] private Button _decreaseBtn;

    [SerializeField] private Button _increaseBtn;
    [SerializeField] private CustomOutline _outline;
    
    [Header("Properties")]
    [SerializeField] private double _step = 1;

    [SerializeField] private double _min = 0;
    [SerializeField] private double _max = 255;

    [SerializeField] private int _decimalPlaces = 2;

    [SerializeField] private NumberType _numberType;

    private double _answerValue = 0.0;
    private bool _ignoreEvent;
    private bool _isInteractable = true;
    /// <summary>
    /// 0 when no button is held; otherwise the sign passed to PointerDown, which is multiplied into
    /// the step.
    /// </summary>
    private int _btnHeldDownDirection;
    private float _btnHeldDownStartTime;
    /// <summary>
    /// Holds the Time.time of the last repeat, not a duration; it is reset to 0 on release.
    /// </summary>
    private float _timeSinceLastHeldDownIncrease;

    private void Start()
    {
        if (_min > _max)
        {
            _min = _max;
            Debug.LogWarning("The minimum value is greater than the maximum. Setting min to the same as max");
        }
    }

    public void SetStep(double value)
    {
        _step = value;
    }

    public void DecreaseValue()
    {
        SetValue(_answerValue - _step);
    }

    public void IncreaseValue()
    {
        SetValue(_answerValue + _step);
    }

    public void PointerDown(int direction)
    {
        if (!_isInteractable)
        {
            return;
        }
        _btnHeldDownDirection = direction;
        _btnHeldDownStartTime = Time.time;
        // The first step happens at once on press; Update handles the repeats.
        SetValue(_answerValue + _step * direction);
    }

    public void OnScroll(BaseEventData data)
    {
        if (!_isInteractable)
        {
            return;
        }

        var pData = (PointerEventData)data;
        // Scrolling up adds one step; any other delta, including zero, subtracts one.
        SetValue(_answerValue + _step * (pData.scrollDelta.y > 0 ? 1 : -1));
    }

    public void PointerUp()
    {
        _btnHeldDownDirection = 0;
        _timeSinceLastHeldDownIncrease = 0;
    }

    private void Update()
    {
        if (_btnHeldDownDirection != 0 && _isInteractable)
        {
            // Example: a button pressed at t = 5 s repeats nothing until t passes 5.6 s. Because
            // the last-repeat time is 0 after release, the first repeat fires at once, then one
            // step follows every 0.08 s.
            if (Time.time - _btnHeldDownStartTime <= 0.6f)
            {
                return;
            }

            if (Time.time - _timeSinceLastHeldDownIncrease < 0.08f)
            {
                return;
            }
            SetValue(_answerValue + (_step * _btnHeldDownDirection));
            _timeSinceLastHeldDownIncrease = Time.time;
        }
    }

    public void SetNumberType(NumberType numberType)
    {
        _numberType = numberType;
    }

    public override void SetValue(string value)
    {
        // Text that cannot be parsed becomes 0, which is then clamped into range.
        double.TryParse(value, out double parseResult);
        SetValue(parseResult);
    }

    public void SetValue(double value)
    {
        _answerValue = ValidateValue(value);
        if (_numberType == NumberType.Numeric)
        {
            Answer.text = _answerValue.ToDecimalFormat(_decimalPlaces);
        }
        else
        {
            Answer.text = _answerValue.ToString("0");
        }

        var Rt = Answer.textComponent.GetComponent<RectTransform>();
        
        Rt.offsetMin = new Vector2(0f, 0f);
        Rt.offsetMax = new Vector2(0f, 0f);

        _ignoreEvent = true;
        // The flag set before onEndEdit is invoked makes the next UpdateValue return without
        // re-parsing the text just written.
        Answer.onEndEdit.Invoke(Answer.text);
    }
    
    public void SetDelta(double delta)
    {
        SetValue(_answerValue + delta);
    }

    public double GetValueDouble()
    {
        return _answerValue;
    }

    public override string GetValue()
    {
        return _answerValue.ToString();
    }

    private double ValidateValue(double value)
    {
        if (value < _min)
        {
            value = _min;
        }

        if (value > _max)
        {
            value = _max;
        }

        _decreaseBtn.interactable = value > _min;
        _increaseBtn.interactable = value < _max;

        if (_numberType == NumberType.Integer)
        {
            // The cast truncates toward zero after clamping, so 3.7 becomes 3 and -2.5 becomes -2.
            value = (int)value;
        }

        return value;
    }

    /// <summary>
    /// Re-parsing the current text also re-clamps it, which is why SetMin and SetMax call this.
    /// </summary>
    public void UpdateValue()
    {
        if (_ignoreEvent)
        {
            _ignoreEvent = false;
            return;
        }

        SetValue(Answer.text);
    }

    public void SetMin(double value)
    {
        _min = value;
        UpdateValue();
    }

    public void SetMax(double value)
    {
        _max = value;
        UpdateValue();
    }

    public void SetInteractable(bool value)
    {
        _isInteractable = value;
        Answer.interactable = _isInteractable;
        if (_outline != null)
        {
            _outline.SetDisabled(!value);
        }

        if (_isInteractable)
        {
            _decreaseBtn.interactable = _answerValue > _min;
            _increaseBtn.interactable = _answerValue < _max;
        }
        else
        {
            _decreaseBtn.interactable = false;
            _increaseBtn.interactable =  false;
        }
    }
}
