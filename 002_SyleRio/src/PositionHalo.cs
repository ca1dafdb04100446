/*
 * Every frame while enabled, places this object offset units past its parent on the line from the
 * main camera. For example, with the parent 10 units away and offset 0.5, it ends up 10.5 units
 * away.
 */
using UnityEngine;

public class PositionHalo : MonoBehaviour
{

    public Camera _camera;

    public float offset = 0.5f;

    void Awake()
    {
        _camera = Camera.main;
    }

    void OnEnable()
    {
        UpdatePosition();
    }

    // Update is called once per frame
    void Update()
    {
        UpdatePosition();
    }

    private void UpdatePosition()
    {
        transform.position = transform.parent.position + (transform.parent.position - _camera.transform.position).normalized * offset;
    }

}
