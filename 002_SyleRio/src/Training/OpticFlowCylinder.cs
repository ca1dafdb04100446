// Stands in for the project's missing OpticFlowCylinder, rebuilt from OpticFlowTest's call.
using UnityEngine;

/// <summary>
/// The moving background of the optic-flow task: a cylinder around the cube that swings back and
/// forth about its axis. The oscillation speed is in swings per second; 0 holds it still.
/// </summary>
public class OpticFlowCylinder : MonoBehaviour
{
    [SerializeField] private float _oscillationAngle = 15f;
    [SerializeField] private Vector3 _oscillationAxis = Vector3.forward;

    private float _oscillationSpeed;
    private float _phase;
    private Quaternion _startRotation;

    private void Awake()
    {
        _startRotation = transform.localRotation;
    }

    public void SetOscillationSpeed(float speed)
    {
        _oscillationSpeed = speed;
    }

    private void Update()
    {
        // One full swing, out and back, per 1/speed seconds.
        _phase += Time.deltaTime * _oscillationSpeed * 2f * Mathf.PI;
        transform.localRotation = _startRotation * Quaternion.AngleAxis(Mathf.Sin(_phase) * _oscillationAngle, _oscillationAxis);
    }
}
