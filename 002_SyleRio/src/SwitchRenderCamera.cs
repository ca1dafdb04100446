/*
 * Switches the scene between 2D, anaglyph, Active 3D and VR rendering. For Active 3D,
 * SwitchCameraMode moves both canvases into world space in front of the stereo camera; for the
 * other modes it sets them to screen-space overlay. It turns the matching camera objects and the
 * anaglyph effect on, hands the UI manager its cameras, and writes the mode's name into the config
 * data. For anaglyph, it finds the user's preset by shader name and applies it one frame later.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SwitchRenderCamera : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private GameObject _cameraStereoscopic;
    [SerializeField] private CameraUIManager _cameraUIManager;
    [SerializeField] private Canvas _exerciseCanvas;
    [SerializeField] private Canvas _popupCanvas;
    
    [Header("World Space Canvas Transform")]
    [SerializeField] private Vector3 _worldSpaceCanvasPosition = new Vector3(0, 0, 23f);
    [SerializeField] private Vector3 _worldSpaceCanvasRotation = new Vector3(0, 180, 0);
    [SerializeField] private Vector3 _worldSpaceCanvasScale = new Vector3(0.0006f, 0.0006f, 0.0006f);
    [SerializeField] private Vector2 _worldSpaceCanvasPivot = new Vector2(0.5f, 0.5f);
    [SerializeField] private float _worldSpaceExerciseCanvasWidth = 1800;
    [SerializeField] private float _worldSpaceExerciseCanvasHeight = 900;
    [SerializeField] private float _worldSpacePopupCanvasWidth = 1920;
    [SerializeField] private float _worldSpacePopupCanvasHeight = 1080;

    [Header("Cameras")]
    [SerializeField] private Camera _main2DCamera;
    [SerializeField] private Camera _anaglyphCamera;
    [SerializeField] private Camera _noPostCamera;
    [SerializeField] private Camera _stereoscopicMainCamera;
    [SerializeField] private Camera _stereoscopicSecondaryCamera;
    [SerializeField] private GameObject _vrCamera;
    
    [Header("Anaglyph Settings")]
    public List<Shader> AnaglyphShaders;
    public Material TargetMaterial;
    public Material WallMaterial;

    /// <summary>
    /// Effect component on the 2D camera, enabled only in anaglyph mode.
    /// </summary>
    private AnaglyphEffect anaglyphEffect;
    private DataManager _dataManager;
    private RectTransform _exerciseCanvasRectTransform;
    private RectTransform _popupCanvasRectTransform;

    public RenderingMode CurrentRenderingMode { get; private set; }

    /// <summary>
    /// Caches components once; the 2D camera must carry an AnaglyphEffect and each canvas a
    /// RectTransform.
    /// </summary>
    void Awake()
    {
        _dataManager = Singleton<DataManager>.Instance;
        anaglyphEffect = _main2DCamera.GetComponent<AnaglyphEffect>();
        _exerciseCanvasRectTransform = _exerciseCanvas.GetComponent<RectTransform>();
        _popupCanvasRectTransform = _popupCanvas.GetComponent<RectTransform>();
    }

    /// <summary>
    /// Repeating the current mode does nothing, and CurrentRenderingMode starts at the enum's
    /// default value, so a first call with that value applies no settings.
    /// </summary>
    public void SwitchCameraMode(RenderingMode renderingMode)
    {
        if (CurrentRenderingMode == renderingMode) return;

        SetCanvasRender(_exerciseCanvas, _exerciseCanvasRectTransform, renderingMode, _worldSpaceExerciseCanvasWidth, _worldSpaceExerciseCanvasHeight);
        SetCanvasRender(_popupCanvas, _popupCanvasRectTransform, renderingMode, _worldSpacePopupCanvasWidth, _worldSpacePopupCanvasHeight);

        if (renderingMode == RenderingMode.Active3D) // Active 3D
        {
            _dataManager.ConfigData.RenderingMode = "Active 3D";
            _vrCamera.gameObject.SetActive(false);
            _main2DCamera.gameObject.SetActive(false);
            _cameraStereoscopic.SetActive(true);
            anaglyphEffect.enabled = false;
            // Active 3D gives the UI manager both stereo cameras; 2D and anaglyph use the no-post
            // camera alone, and VR leaves the UI manager's cameras as they were.
            _cameraUIManager.SetRenderPrimaryCamera(_stereoscopicMainCamera);
            _cameraUIManager.SetRenderSecondaryCamera(_stereoscopicSecondaryCamera);
        }
        else if (renderingMode == RenderingMode.Anaglyph) // Anaglyph
        {
            _dataManager.ConfigData.RenderingMode = "Anaglyph";
            _vrCamera.gameObject.SetActive(false);
            _main2DCamera.gameObject.SetActive(true);
            _cameraStereoscopic.SetActive(false);
            anaglyphEffect.enabled = true;
            _cameraUIManager.SetRenderPrimaryCamera(_noPostCamera);
            _cameraUIManager.SetRenderSecondaryCamera(null);
            // Default preset name, replaced by the user's saved preset when user info is loaded.
            string anaglyphMode = "VELVOLIO Anaglyph";
            if(_dataManager.AllUserInfo != null) 
            {
                anaglyphMode = _dataManager.AllUserInfo.Data.AnaglyphPreset;
            }
            ChangeAnaglyphMode(anaglyphMode);
        }
        else if (renderingMode == RenderingMode.VR) // VR
        {
            _dataManager.ConfigData.RenderingMode = "VR";
            _vrCamera.gameObject.SetActive(true);
            _main2DCamera.gameObject.SetActive(false);
            _cameraStereoscopic.SetActive(false);
            anaglyphEffect.enabled = false;
        }
        else // 2D
        {
            _dataManager.ConfigData.RenderingMode = "2D";
            _vrCamera.gameObject.SetActive(false);
            _main2DCamera.gameObject.SetActive(true);
            _cameraStereoscopic.SetActive(false);
            anaglyphEffect.enabled = false;
            _cameraUIManager.SetRenderPrimaryCamera(_noPostCamera);
            _cameraUIManager.SetRenderSecondaryCamera(null);
        }
        // Stored after every branch, so the guard above compares against the mode actually
        // applied.
        CurrentRenderingMode = renderingMode;
    }

    /// <summary>
    /// Only Active 3D changes the rect transform; the other modes just switch the render mode and
    /// leave layout to the overlay canvas.
    /// </summary>
    private void SetCanvasRender(Canvas canvas, RectTransform rectTransform, RenderingMode renderingMode, float width, float height)
    {
        if (renderingMode == RenderingMode.Active3D)
        {
            canvas.renderMode = RenderMode.WorldSpace;
            // The stereo main camera becomes the event camera for the world-space canvas.
            canvas.worldCamera = _stereoscopicMainCamera;
            rectTransform.position = _worldSpaceCanvasPosition;
            rectTransform.rotation = Quaternion.Euler(_worldSpaceCanvasRotation);
            rectTransform.localScale = _worldSpaceCanvasScale;
            rectTransform.pivot = _worldSpaceCanvasPivot;
            rectTransform.sizeDelta = new Vector2(width, height);
        } 
        else if (renderingMode == RenderingMode.Anaglyph)
        {
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        }
        else if (renderingMode == RenderingMode.VR)
        {
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        }
        else
        {
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        }
    }

    /// <summary>
    /// Changes the AnaglyphFx shader to the one indexed
    /// </summary>
    /// <param name="index">The index in AnaglyphShaders to change for</param>
    public void ChangeAnaglyphMode(int index)
    {
        // Index must lie within AnaglyphShaders.
        anaglyphEffect.fxShader = AnaglyphShaders[index];
        // These two lines ensure the material update due to the shader driven material (in which case they're identical, therefore replacing our target material with it).
        // Could be done in the update, however nothing should change during the game so it's not preferable.
        anaglyphEffect.enabled = false;
        anaglyphEffect.enabled = true;
    }

    /// <summary>
    /// Changes the AnaglyphFx shader to the one with the given name.
    /// The shader name should be the same as it appears on the shader list without the part before the /
    /// </summary>
    /// <param name="anaglyphMode">The anaglyphMode to use.</param>
    public void ChangeAnaglyphMode(string anaglyphMode)
    {
        // Falls back to the first shader when no name matches, and the first match wins; e.g. a
        // shader named "Group/Mode" matches "Mode".
        int index = 0;
        for(int i = 0; i < AnaglyphShaders.Count; i++)
        {
            string[] splittedName = AnaglyphShaders[i].name.Split('/');
            if(splittedName[splittedName.Length-1] == anaglyphMode)
            {
                index = i;
                break;
            }
        }

        // The swap lands on the next frame, so fxShader still holds the old shader when this call
        // returns; the component must be active for the coroutine to run.
        StartCoroutine(ChangeAnaglyphModeDelay(index));
    }

    private IEnumerator ChangeAnaglyphModeDelay(int index)
    {
        // Yielding 0 waits one frame before applying.
        yield return 0;
        ChangeAnaglyphMode(index);
    }

}
