/*
 * Controls one exercise target: its motion, its selection by the player, and its look. Awake finds
 * the scene's ExecuteProtocol and ExerciseManager, whose state gates collisions, clicks and
 * selection. AddInitialForce ramps the rigidbody's velocity up in a short coroutine, and
 * collisions reflect the direction while the protocol is in its movement state. Select toggles the
 * halo and keeps the protocol's ClickCounter and UserTargetChoicesList in step. Colours, textures,
 * dimming and darkening act on per-target material copies, and each fade or rotation runs as a
 * coroutine that replaces any running one of the same kind.
 */
using System.Collections;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// Defines a target of an exercise
/// </summary>
public class Target : MonoBehaviour
{
    public enum TargetColor
    {
        Normal,
        Blue,
        Red,
        White
    }

    public enum InputType
    {
        Mouse,
        Keyboard,
        Voice
    }

    [SerializeField]
    private Color _targetColorDefault = new Color(1.0f, 1.0f, 0.0f, 1.0f);

    [SerializeField]
    private Color _blueColor = new Color(0.0f, 0.0f, 1.0f, 1.0f);

    [SerializeField]
    private Color _redColor = new Color(1.0f, 0.0f, 0.0f, 1.0f);

    [SerializeField]
    private float _haloIntensityDefault = 1.5f;

    [SerializeField]
    private float _haloIntensityDim = 0.5f;

    [SerializeField]
    private float _darkenTargetDuration = 0.1f;
    [SerializeField]
    private float _dimTargetDuration = 0.1f;

    [SerializeField]
    private float _targetDimMultiplier = 0.31f;
    [SerializeField]
    private float _labelDimMultiplier = 0.50f;

    /// <summary>
    /// These hold the fraction of the last metallic and albedo fades that finished, and they are
    /// kept between runs. A new fade's duration is scaled by this value, so interrupting a 0.1 s
    /// dim at 0.4 makes the reverse fade last 0.04 s. Both reset to 1 when a fade completes.
    /// </summary>
    private float _metalicFadeAnimationProgress = 1.0f;
    private float _albedoFadeAnimationProgress = 1.0f;

    public Vector3 Direction { get; set; }
    public float Speed { get; set; }

    public bool IsBlue { get; set; }
    public bool IsRed { get; set; }
    public bool IsSelected { get; private set; }

    /// <summary>
    /// Factor from 0 to 1 applied to the protocol speed while the start-up ramp runs; it is 1 once
    /// the ramp ends.
    /// </summary>
    public float InitialAcceleration { get; private set; }
    public int Id { get; private set; }

    public Rigidbody RigBody;

    public Animation Animation;

    [SerializeField]
    private MeshRenderer _renderer;

    [SerializeField]
    private TextMeshPro _numberLabel;

    [SerializeField]
    private Material _materialBlue;

    [SerializeField]
    private Material _materialRed;

    [SerializeField]
    private Material _materialDefault;

    public InputType Input { get; private set; }
    public float ResponseTime { get; private set; }
    public bool IsTarget { get; set; }

    private ExecuteProtocol _protocol;
    private ExerciseManager _exerciseMananger;

    [SerializeField]
    private Light _halo;
    private Color _defaultHaloColor;

    [SerializeField]
    private GameObject _haloSolid;

    IEnumerator _accelerationCoroutine;
    IEnumerator _darkenTargetCoroutine;
    IEnumerator _dimTargetCoroutine;
    /// <summary>
    /// Seconds over which AddInitialForce ramps the target up to full speed.
    /// </summary>
    const float ACCELERATION_TIMER_LIMIT = 0.3f;

    /// <summary>
    /// The solid halo is shown alongside the light halo only in optic flow mode.
    /// </summary>
    private bool _isUsingSolidHalo => _protocol.OpticFlow;

    private void Awake()
    {
        _protocol = FindObjectOfType<ExecuteProtocol>();
        _exerciseMananger = FindObjectOfType<ExerciseManager>();
        _renderer.material = _materialDefault;
        // Captured before any SetNumberColor call, so the label's authored colour is the starting
        // default for dimming.
        _defaultNumberColor = _numberLabel.color;
    }

    void Start()
    {
        RigBody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        // The body stays kinematic until other code releases it; the autoplay spin in Rotate runs
        // only while it is not kinematic.
        RigBody.isKinematic = true;
        // Saved so that GetColor can return the authored halo colour for Normal.
        _defaultHaloColor = _halo.color;

        InitializeMaterials();
    }

    public void Show() => _renderer.gameObject.SetActive(true);
    public void Hide() => _renderer.gameObject.SetActive(false);

    private void InitializeMaterials()
    {
        // The copies are built once and lazily, so GetMaterial, SetTexture and SetTextureColor can
        // run before Start. new Material copies the asset, so edits made to one target leave the
        // shared assets untouched.
        if (_defaultMaterialInstance != null)
            return;

        _defaultMaterialInstance = new Material(_materialDefault);
        _blueMaterialInstance = new Material(_materialBlue);
        _redMaterialInstance = new Material(_materialRed);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (_protocol.CurrentState == _protocol.MovementState)
        {
            // Bounces off the normal at the first contact point and keeps the current ramp factor,
            // so a hit during start-up does not jump to full speed. Outside the movement state,
            // collisions leave the velocity alone.
            Direction = Vector3.Reflect(Direction, collision.contacts[0].normal).normalized;
            RigBody.velocity = Direction * InitialAcceleration * _protocol.Speed * Globals.FtToM;
        }
    }

    private void OnMouseDown()
    {
        // Clicks count only in the answer state and only while the NTTA popup is closed.
        if (_protocol.CurrentState == _protocol.AnswerState && !_exerciseMananger.NTTAManager.IsInNTTAPopup)
        {
            Select(InputType.Mouse);
        }
    }

    private void OnMouseOver()
    {
        if (_protocol.CurrentState == _protocol.AnswerState)
        {
            _protocol.AnswerState.OnTargetHoverOver();
        }
    }

    private void OnMouseExit()
    {
        if (_protocol.CurrentState == _protocol.AnswerState)
        {
            _protocol.AnswerState.OnTargetHoverExit();
        }
    }

    /// <summary>
    /// Whether this selects or deselects depends on whether the halo is active, not on IsSelected.
    /// Nothing happens while the exercise is paused. Otherwise the OnTargetSelection event fires at
    /// the end, including after a refused selection.
    /// </summary>
    public void Select(InputType inputType)
    {
        if (_exerciseMananger.IsPaused) return;

        //Selection
        if (!_halo.gameObject.activeInHierarchy)
        {
            // Selection is refused with an error sound once ClickCounter reaches NumberOfTargets.
            // Below that limit, selection n (counting from 0) plays selectTarget[n] if that clip
            // exists, and otherwise the generic select clip.
            if (_protocol.ClickCounter < _protocol.NumberOfTargets)
            {
                //select sound
                PersistentAudioHelper.PlayAudio(Singleton<DataManager>.Instance.TrainingAudio.selectTarget.Length > _protocol.ClickCounter ? Singleton<DataManager>.Instance.TrainingAudio.selectTarget[_protocol.ClickCounter] : Singleton<DataManager>.Instance.TrainingAudio.select, 0.33f, 1f);

                IsSelected = true;

                //selective mode
                if (_protocol.BlueTargets == "selective")
                {
                    // In selective mode the first pick gets a blue halo and later picks get white;
                    // optic flow mode then overrides this with blue.
                    SetHaloColor(_protocol.ClickCounter == 0 ? TargetColor.Blue : TargetColor.White);
                }

                //optic flow mode
                if (_protocol.OpticFlow)
                {
                    SetHaloColor(Target.TargetColor.Blue);
                }

                _halo.gameObject.SetActive(true);

                if (_isUsingSolidHalo)
                {
                    _haloSolid.SetActive(true);
                }

                // The counter and the choice list change together, and the deselect branch
                // reverses both so they stay in step.
                _protocol.ClickCounter++;

                Input = inputType;
                // Seconds from the answer state's start timestamp to this click.
                ResponseTime = Time.time - _protocol.TimeSinceAnswerStateEnter;

                _protocol.UserTargetChoicesList.Add(this);
            }
            else
            {
                //error
                PersistentAudioHelper.PlayAudio(Singleton<DataManager>.Instance.TrainingAudio.selectInvalid, 0.33f, 1f);
            }
        }
        //Deselection
        else
        {
            //deselect sound
            PersistentAudioHelper.PlayAudio(Singleton<DataManager>.Instance.TrainingAudio.deselect, 0.33f, 1f);

            IsSelected = false;

            _halo.gameObject.SetActive(false);

            if (_isUsingSolidHalo)
            {
                _haloSolid.SetActive(false);
            }

            _protocol.ClickCounter--;

            _protocol.UserTargetChoicesList.Remove(this);
        }

        VELVOLIOEventManager.TriggerEvent("OnTargetSelection");
    }

    public void AddInitialForce(float initialSpeed)
    {
        // The factor stays small but nonzero until the ramp coroutine's first frame. Any earlier
        // ramp is stopped so that two ramps never compete over the velocity.
        InitialAcceleration = 0.1f;

        if (_accelerationCoroutine != null)
            StopCoroutine(_accelerationCoroutine);

        // The direction comes from the protocol; the ramp multiplies it by the protocol's current
        // speed on every frame.
        Direction = _protocol.GetRandomBallDirection();
        Vector3 targetVelocity = Direction * initialSpeed * Globals.FtToM;
        _accelerationCoroutine = TargetAcceleration(ACCELERATION_TIMER_LIMIT, targetVelocity);
        StartCoroutine(_accelerationCoroutine);
    }

    IEnumerator TargetAcceleration(float duration, Vector3 targetVelocity)
    {
        float timer = 0;
        while (timer <= duration)
        {
            timer += Time.deltaTime;
            // Mathf.Lerp clamps its fraction, so the factor stops at 1 even when the last frame
            // pushes the timer past the duration. With 0.1 s frames it goes about 0.33, 0.67, then
            // 1.
            InitialAcceleration = Mathf.Lerp(0, 1, timer / duration);
            RigBody.velocity = Direction * InitialAcceleration * _protocol.Speed * Globals.FtToM;
            yield return null;
        }
        RigBody.velocity = targetVelocity;
        InitialAcceleration = 1;
        RigBody.velocity = Direction * InitialAcceleration * _protocol.Speed * Globals.FtToM;
    }

    public void Pulse()
    {
        Animation.Play("TargetPulse");
    }

    /// <summary>
    /// For Normal, the halo and the body have separate defaults, chosen by forHalo; White has a
    /// fixed colour and no material of its own.
    /// </summary>
    private Color GetColor(TargetColor color, bool forHalo = false)
    {
        switch (color)
        {
            case TargetColor.Blue:
                return _blueColor;
            case TargetColor.Red:
                return _redColor;
            case TargetColor.White:
                return Color.white;
            default:
                if (forHalo)
                    return _defaultHaloColor;
                else
                    return _targetColorDefault;
        }
    }

    private TargetColor GetColorEnum(Color color)
    {
        // Normal is tested first, so a colour equal to either default wins over red, blue or
        // white; colours that match nothing also map to Normal.
        if (color == _defaultHaloColor || color == _targetColorDefault)    
            return TargetColor.Normal;

        if (color == Color.white)
            return TargetColor.White;

        if (color == _redColor) 
            return TargetColor.Red;

        if (color == _blueColor)
            return TargetColor.Blue;

        return TargetColor.Normal;
    }

    //targetMaterials
    private Material _blueMaterialInstance;
    private Material _redMaterialInstance;
    private Material _defaultMaterialInstance;
    private Color _defaultNumberColor;

    private Material GetMaterial(TargetColor color)
    {
        InitializeMaterials();

        // White and Normal both fall through to the default material copy.
        switch (color)
        {
            case TargetColor.Blue:
                return _blueMaterialInstance;
            case TargetColor.Red:
                return _redMaterialInstance;
            default:
                return _defaultMaterialInstance;
        }
    }

    public void SetColor(TargetColor color)
    {
        // Remembered so that SetTexture can reapply the right material after swapping textures.
        _currentColor = color;
        _renderer.material = GetMaterial(_currentColor);
    }

    public void SetHaloColor(TargetColor color)
    {
        _halo.color = GetColor(color, true);
    }

    public Color GetColor() => _renderer.material.color;
    public void SetColor(Color color) => _renderer.material.color = color;
    public void SetHaloColor(Color color) => _halo.color = color;

    public void SetHaloActive(bool value) => _halo.gameObject.SetActive(value);

    public void AssignNumber(int number, bool isEnabled)
    {
        Id = number;
        _numberLabel.text = number.ToString();
        _numberLabel.gameObject.SetActive(isEnabled);
    }

    /// <summary>
    /// Restarts the metallic fade from the current value and replaces any fade still running.
    /// </summary>
    public void DarkenTarget(float targetMetallic)
    {
        if (_darkenTargetCoroutine != null)
            StopCoroutine(_darkenTargetCoroutine);

        _darkenTargetCoroutine = SetTargetMetallicFade(targetMetallic);
        StartCoroutine(_darkenTargetCoroutine);
    }

    public void DimTarget(bool isDim)
    {
        if (_dimTargetCoroutine != null)
            StopCoroutine(_dimTargetCoroutine);

        _dimTargetCoroutine = DimTargetAlbedoFade(isDim);
        StartCoroutine(_dimTargetCoroutine);
    }

    public IEnumerator SetTargetMetallicFade(float targetMetallic)
    {
        // A target of 0 or less skips the animation and sets the value at once.
        if (targetMetallic > 0)
        {
            float initialMetallic = _renderer.material.GetFloat("_Metallic");
            // The duration shrinks by how far the previous fade got. If that fade was stopped at
            // progress 0, the duration is 0, the loop is skipped and the value snaps to the
            // target.
            float animationDuration = _darkenTargetDuration * _metalicFadeAnimationProgress;
            float elapsedTime = 0;
            
            while (elapsedTime < animationDuration)
            {
                _metalicFadeAnimationProgress = elapsedTime / animationDuration;
                _renderer.material.SetFloat("_Metallic", Mathf.Lerp(initialMetallic, targetMetallic, _metalicFadeAnimationProgress));

                elapsedTime += Time.deltaTime;
                yield return null;
            }
        }

        _metalicFadeAnimationProgress = 1.0f;
        _renderer.material.SetFloat("_Metallic", targetMetallic);
    }

    public IEnumerator DimTargetAlbedoFade(bool isDim)
    {

        // The fade always starts from the undimmed colour for the target's role, with blue checked
        // before red, not from the colour shown now.
        Color initialColor = _targetColorDefault;
        if (IsBlue)
            initialColor = _blueColor;
        else if (IsRed)
            initialColor = _redColor;

        // Multiplying a Unity colour by a float scales alpha too: the default yellow (1,1,0,1)
        // dimmed by 0.31 becomes (0.31,0.31,0,0.31).
        Color targetColor = isDim ? initialColor * _targetDimMultiplier : initialColor;
        Color targetNumberColor = isDim ? _defaultNumberColor * _labelDimMultiplier : _defaultNumberColor;
        float animationDuration = _dimTargetDuration * _albedoFadeAnimationProgress;
        
        float elapsedTime = 0;

        while (elapsedTime < animationDuration)
        {
            _albedoFadeAnimationProgress = elapsedTime / animationDuration;
            _renderer.material.color = Color.Lerp(initialColor, targetColor, _albedoFadeAnimationProgress);
            _numberLabel.color = Color.Lerp(_defaultNumberColor, targetNumberColor, _albedoFadeAnimationProgress);

            elapsedTime += Time.deltaTime;
            yield return null;
        }

        _albedoFadeAnimationProgress = 1.0f;
        _renderer.material.color = targetColor;
        _numberLabel.color = targetNumberColor;
    }

    public void ShowHalo(bool isShow)
    {
        _halo.gameObject.SetActive(isShow);

        if (_isUsingSolidHalo)
        {
            _haloSolid.SetActive(isShow);
        }

        // Hiding clears IsSelected but leaves ClickCounter and UserTargetChoicesList untouched.
        if ( ! isShow )
        {
            IsSelected = false;
        }
    }

    public void SetTexture(Texture2D texture)
    {
        InitializeMaterials();

        // All three copies take the texture, so later colour changes keep it.
        _blueMaterialInstance.mainTexture = texture;
        _redMaterialInstance.mainTexture = texture;
        _defaultMaterialInstance.mainTexture = texture;

        _renderer.material = GetMaterial(_currentColor);
    }

    public void SetTextureColor(Color color)
    {
        InitializeMaterials();

        // Only the red and default copies and colours change; the blue material keeps its own
        // colour. The stored colours also feed later GetColor calls and dim fades.
        _redMaterialInstance.color = color;
        _defaultMaterialInstance.color = color;

        _targetColorDefault = color;
        _redColor = color;

        // Reapplies the material for the target's role, with red taking precedence over blue.
        if (IsRed)
        {
            SetColor(TargetColor.Red);
        }
        else if (IsBlue)
        {
            SetColor(TargetColor.Blue);
        }
        else
        {
            SetColor(TargetColor.Normal);
        }
    }

    public void SetNumberColor(Color color)
    {
        // This becomes the undimmed label colour that DimTargetAlbedoFade uses.
        _defaultNumberColor = color;
        _numberLabel.color = _defaultNumberColor;
    }

    [HeaderAttribute("Rotation")]
    [SerializeField] private Transform _modelTransform;
    private Vector3 _rotationCurrent;
    private Vector3 _rotationStart;
    private Vector3 _rotationEnd;
    [SerializeField] private AnimationCurve _curve;
    [SerializeField] private float _rotationsPerSecond;
    private Coroutine _rotationCoroutine;
    private TargetColor _currentColor;

    public void SetTargetRotation(TargetSetting.Rotation rotation)
    {
        _rotationsPerSecond = rotation.RotationsPerSecond;
        _rotationCurrent = rotation.Start;
        _rotationStart = rotation.Start;
        _rotationEnd = rotation.End;
        // Snaps the model to the start angles at once.
        _modelTransform.localEulerAngles = _rotationCurrent;
    }

    public void AddRotation(float duration)
    {
        // With a rate of 0 no coroutine starts, and the previous handle is kept.
        if (_rotationsPerSecond != 0)
            _rotationCoroutine = StartCoroutine(Rotate(duration));
    }

    private IEnumerator Rotate(float totalDuration)
    {
        float timer = 0;
        var initialRotation = _rotationCurrent;
        // This equals initial + (end − initial) × duration × rate: starting at 0 with end (0,90,0)
        // and 1 rotation per second over 2 s, it gives (0,180,0).
        var finalRotation = (_rotationEnd - initialRotation) * (totalDuration * _rotationsPerSecond - 1) + _rotationEnd;

        if (totalDuration > 0)
        {
            while (timer <= totalDuration)
            {
                timer += Time.deltaTime;
                // The curve shapes the progress; on the last frame the fraction can slightly
                // exceed 1.
                _rotationCurrent = Vector3.Lerp(initialRotation, finalRotation, _curve.Evaluate(timer / totalDuration));
                _modelTransform.localEulerAngles = _rotationCurrent;
                yield return null;
            }
        }

        else if (_protocol.IsAutoplay)
        {
            // With no duration, autoplay spins by a constant step each frame until the body turns
            // kinematic.
            while (!RigBody.isKinematic)
            {
                _rotationCurrent += (_rotationEnd - initialRotation) * Time.deltaTime * _rotationsPerSecond;
                _modelTransform.localEulerAngles = _rotationCurrent;
                yield return null;
            }
        }

        // The rotation ends on the wrapped final angles. For a duration of 0 these equal the
        // starting angles, so an autoplay spin snaps back to where it began. C# % keeps the sign
        // of negative angles.
        _rotationCurrent = new Vector3(finalRotation.x % 360, finalRotation.y % 360, finalRotation.z % 360);
        _modelTransform.localEulerAngles = _rotationCurrent;
    }

    public void ResetRotation()
    {
        // This only acts if a rotation was ever started; it then stops that rotation and restores
        // the start angles.
        if (_rotationCoroutine != null)
        {
            StopCoroutine(_rotationCoroutine);
            _modelTransform.localEulerAngles = _rotationStart;
        }
    }
}
