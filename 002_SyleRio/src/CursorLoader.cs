/*
 * Plays an animated loading cursor that survives scene loads: while the loader is active,
 * FixedUpdate steps through the texture sequence, and turning it off sets the post-load cursor or
 * the default one.
 */
using UnityEngine;

public class CursorLoader : Singleton<CursorLoader>
{
    [SerializeField] private Vector2 _defaultCursorHotspot = new Vector2(6f, 1f);

    [SerializeField] private Texture2D[] _loaderCursorSequence = null;
    [SerializeField] private Vector2 _loaderCursorHotspot = new Vector2(0f, 0f);
    [SerializeField] private int _loaderCursorFramerate = 30;

    public Texture2D PostLoadCursorTexture { get; set; }
    public Vector2 PostLoadCursorHotspot { get; set; }

    private float _currentSequenceIndex = 0;
    private bool _isLoaderActive = false;

    void Awake()
    {
        DontDestroyOnLoad(gameObject);
    }

    private void FixedUpdate()
    {
        if (_isLoaderActive && _loaderCursorSequence.Length > 0)
        {
            // Advances by frames per second times elapsed time; at 30 and a 0.02 s step it gains
            // 0.6 per step, and truncating it picks the frame.
            _currentSequenceIndex += _loaderCursorFramerate * Time.deltaTime;
            // Wraps to 0 and drops any remainder.
            if (_currentSequenceIndex >= _loaderCursorSequence.Length) _currentSequenceIndex = 0;

            Cursor.SetCursor(_loaderCursorSequence[(int)_currentSequenceIndex], _loaderCursorHotspot, CursorMode.Auto);
        }
    }

    public void SetLoaderActive(bool isActive)
    {
        _isLoaderActive = isActive;

        if (isActive == false)
        {
            if (PostLoadCursorTexture != null)
            {
                Cursor.SetCursor(PostLoadCursorTexture, PostLoadCursorHotspot, CursorMode.Auto);
            }
            else
            {
                // A null texture restores the default cursor.
                Cursor.SetCursor(null, _defaultCursorHotspot, CursorMode.Auto);
            }
        }
    }
}
