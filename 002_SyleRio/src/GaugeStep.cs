/*
 * One UI gauge segment whose image color and local z rotation are set by outside callers.
 */
using UnityEngine;
using UnityEngine.UI;

public class GaugeStep : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] Image _image;
    /// <summary>
    /// Cached in Awake, so SetRotation fails if called before Awake has run.
    /// </summary>
    private Transform _transform;

    private void Awake()
    {
        _transform = transform;
    }

    public void SetRotation(float zRotation)
    {
        _transform.localRotation = Quaternion.Euler(_transform.localRotation.x, _transform.localRotation.y, zRotation);
    }

    public void SetColor(Color color)
    {
        _image.color = color;
    }
}
