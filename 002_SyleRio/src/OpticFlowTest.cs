/*
 * Turns the shared cube into an optic-flow backdrop while this test is loaded. Init hides every
 * side mesh and gives every edge line a dedicated material, saving the previous state per
 * renderer; Unload restores those states and clears the maps. Setup passes the speed to the
 * cylinder before the shared trial setup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class OpticFlowTest : DualTaskTest
{
    /// <summary>
    /// Init must not run again before Unload clears these, since Dictionary.Add throws on a
    /// repeated key.
    /// </summary>
    private Dictionary<MeshRenderer, bool> originalSidesMeshStates = new Dictionary<MeshRenderer, bool>();
    private Dictionary<LineRenderer, Material> originalLineRendererMaterials = new Dictionary<LineRenderer, Material>();

    [Header("Setup")] [SerializeField] private OpticFlowCylinder _opticFlow;
    [SerializeField] private Material _opticFlowLinesMaterial; 
    /// <summary>
    /// Serializable so Unity can show and edit it in the inspector.
    /// </summary>
    [Serializable]
    public class SpawnLocation
    {
        public Vector2 Position;
        public float RotationZ;
    }

    /// <summary>
    /// Setup trial information on initialization
    /// </summary>
    /// <param name="executeProtocol"></param>
    public override void Init(ExecuteProtocol executeProtocol)
    {
        base.Init(executeProtocol);

        foreach (Transform child in _executeProtocol.CubeSides.transform)
        {
            var mr = child.gameObject.GetComponent<MeshRenderer>();
            originalSidesMeshStates.Add(mr, mr.enabled);
            mr.enabled = false;
        }

        foreach (Transform child in _executeProtocol.CubeLines.transform)
        {
            var mr = child.gameObject.GetComponent<LineRenderer>();
            originalLineRendererMaterials.Add(mr, mr.material);
            mr.material = _opticFlowLinesMaterial;
        }
    }

    /// <summary>
    /// Cleanup on unload
    /// </summary>
    public override void Unload()
    {
        // An inactive object skips cleanup, leaving the saved states in place.
        if (!gameObject.activeSelf)
            return;

        base.Unload();

        // Revert sides and edges back to normal
        foreach (var kvp in originalSidesMeshStates)
            kvp.Key.enabled = kvp.Value;
        originalSidesMeshStates.Clear();

        foreach (var kvp in originalLineRendererMaterials)
            kvp.Key.material = kvp.Value;
       // Clearing allows a later Init to save states again.
       originalLineRendererMaterials.Clear();
    }

    /// <summary>
    /// Setup trial information before execution
    /// </summary>
    /// <param name="speed">Speed setting</param>
    /// <param name="trialDuration">Duration in seconds</param>
    public void Setup(float speed, float trialDuration)
    {
        // Set before the base setup so the speed applies from the trial's start.
        _opticFlow.SetOscillationSpeed(speed);

        base.Setup(trialDuration);
    }
}
