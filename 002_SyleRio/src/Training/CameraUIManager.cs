// Stands in for the project's missing CameraUIManager, rebuilt from SwitchRenderCamera's calls.
using UnityEngine;

/// <summary>
/// Points the exercise UI at the cameras that render the scene. The primary camera's UI always
/// shows; the secondary one, the second eye of active 3D, shows only while a camera is given.
/// </summary>
public class CameraUIManager : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private CameraUI _primaryCameraUI;
    [SerializeField] private CameraUI _secondaryCameraUI;

    public void SetRenderPrimaryCamera(Camera renderCamera)
    {
        _primaryCameraUI.Canvas.worldCamera = renderCamera;
    }

    public void SetRenderSecondaryCamera(Camera renderCamera)
    {
        _secondaryCameraUI.Canvas.worldCamera = renderCamera;
        _secondaryCameraUI.gameObject.SetActive(renderCamera != null);
    }
}
