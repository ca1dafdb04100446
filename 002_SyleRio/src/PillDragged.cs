/*
 * Holds the single dragged pill. Init stores its type and payload, copies sprite, size and color
 * onto a visual pill and places it at the mouse; UpdatePosition moves it again, and Clear drops
 * the payload and hides it. Drop slots read DataType and Data, treating a null Data as no drag in
 * progress.
 */
using UnityEngine;
using UnityEngine.UI;

public class PillDragged : Singleton<PillDragged>
{
    public ProgramManager.PillDataType DataType { get; private set; }
    public object Data { get; private set; }
    
    [SerializeField]
    private AudioClip _audioClip;

    public void Play()
    {
        PersistentAudioHelper.PlayAudio(_audioClip, 0.333f, 1f);
    }
    
    [Header("Setup")]
    [SerializeField]
    private Canvas _canvas;
    [SerializeField]
    private GameObject _pill;
    [SerializeField]
    private Image _image;
    [SerializeField]
    private Image _imageOutline;
    [SerializeField]
    private RectTransform _outerImageTransform;
    [SerializeField]
    private RectTransform _innerImageTransform;
    
    /// <summary>
    /// Subtracted from the outer size to get the inner image size: with the default, 100 by 40
    /// becomes 96 by 36.
    /// </summary>
    [SerializeField]
    private Vector2 _innerImageSizeOffset = new Vector2(4, 4);
    /// <summary>
    /// Screen-pixel offset added to the mouse position, by default 10 left and 10 up.
    /// </summary>
    [SerializeField]
    private Vector2 _imageOffset = new Vector2(-10, 10);
    
    private RectTransform _rectTransform;
    private Camera _camera;

    private void Awake()
    {
        _rectTransform = GetComponent<RectTransform>();
        _camera = Camera.main;
    }

    public void Init(ProgramManager.PillDataType dataType, object data, Sprite sprite, Color color, float width, float height, float pixelsPerUnit)
    {
        DataType = dataType;
        Data = data;

        SetColor(color);
        
        _image.sprite = sprite;
        _imageOutline.sprite = sprite;
        
        _image.pixelsPerUnitMultiplier = pixelsPerUnit;
        _imageOutline.pixelsPerUnitMultiplier = pixelsPerUnit;

        _outerImageTransform.sizeDelta = new Vector2(width, height);
        _innerImageTransform.sizeDelta = new Vector2(width - _innerImageSizeOffset.x, height - _innerImageSizeOffset.y);

        _pill.SetActive(true);
        
        // The z passed to ScreenToWorldPoint is the canvas's world z.
        _rectTransform.position = _camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x + _imageOffset.x, Input.mousePosition.y + _imageOffset.y, _canvas.transform.position.z));
    }

    public void Clear()
    {
        // DataType is kept; only Data signals whether a pill is held.
        Data = null;
        _pill.SetActive(false);
    }

    public void UpdatePosition()
    {
        _rectTransform.position = _camera.ScreenToWorldPoint(new Vector3(Input.mousePosition.x + _imageOffset.x, Input.mousePosition.y + _imageOffset.y, _canvas.transform.position.z));
    }

    private void SetColor(Color color)
    {
        _image.color = color;
        // The outline divides each channel by three, so (0.9, 0.6, 0.3) gives (0.3, 0.2, 0.1),
        // with alpha 1.
        _imageOutline.color = new Color(color.r / 3, color.g/ 3, color.b/3);
    }
}
