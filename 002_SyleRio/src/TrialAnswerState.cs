/*
 * Runs the answer phase of a trial. Each UpdateState applies the play mode, adds frame time to the
 * response time, checks whether the answer is complete, handles mouse dragging of the container
 * and forwards key presses. The state moves to identification once the click count equals the
 * target count and either a confirm input arrives or the 3 s threshold passes. CubeRotation is a
 * coroutine that loops the container through a set of rotations. It shares its drag fields with
 * CheckDragCamera: it pauses during long drags and, after a drag, resumes toward a quadrant-based
 * waypoint with eased speed. The hover callbacks track the pointer over a target so that drag
 * cursors do not replace the target cursor.
 */
using UnityEngine;

public class TrialAnswerState : IProtocolTrialStates
{
    private readonly ExecuteProtocol _protocol;

    /// <summary>
    /// Seconds to wait after the last needed click before the answer is taken automatically.
    /// </summary>
    private float _answerThreshold = 3f;
    private float _answerTimer;
    /// <summary>
    /// Accumulates across frames and is reset only when the state advances, so it spans the whole
    /// answer phase.
    /// </summary>
    private float responseTime;

    public TrialAnswerState(ExecuteProtocol protocol)
    {
        _protocol = protocol;
    }

    public void ToPostEvents()
    {
    }

    public void ToPreEvents()
    {
    }

    public void ToTrialAnswerState()
    {
    }

    public void ToTrialCorrectionState()
    {
    }

    /// <summary>
    /// Restores the scene cursor for the current rendering mode, because dragging may have left a
    /// hand cursor in place.
    /// </summary>
    public void ToTrialIdentificationState()
    {
        if (Singleton<DataManager>.Instance.ConfigData.RenderingMode == "Anaglyph")
        {
            Singleton<PointerCursor>.Instance.SetCursorForScene("Exercise3D");
        }
        else
        {
            Singleton<PointerCursor>.Instance.SetCursorForScene("Exercise");
        }
        
        VELVOLIOEventManager.TriggerEvent("OnAnswerExit");
        _protocol.CurrentState = _protocol.IdentificationState;
    }

    public void ToTrialMovementState()
    {
    }

    /// <summary>
    /// Leaves for the presentation state without going through identification, raising the same
    /// exit event.
    /// </summary>
    public void ToTrialPresentationState()
    {
        VELVOLIOEventManager.TriggerEvent("OnAnswerExit");
        _protocol.CurrentState = _protocol.PresentationState;
    }

    public void UpdateState()
    {
        _protocol.SetMode(_protocol.PlayMode);

        // Time is added before CheckAnswer so that the frame on which the answer completes is
        // counted in the captured value.
        UpdateResponseTime();
        //If user is able to see the number exactly after movement/modyfication stage, then pick it as a answer
        CheckAnswer(false);

        CheckDragCamera();

        if (Input.anyKeyDown)
        {
            _protocol.KeyBoardInput();
        }
    }

    /// <summary>
    /// Parameter where user pressed EnterKey and ToTrialIdentificationState was called.
    /// </summary>
    public void CheckAnswer(bool isFromUserInput)
    {
        if (_protocol.ClickCounter == _protocol.NumberOfTargets)
        {
            // Written on every frame the counts match, so the recorded value includes any waiting
            // time. For example, if all clicks are done at 4.0 s and no confirm is pressed, the
            // state leaves near 7.0 s and about 7.0 is recorded.
            CaptureResponseTime();

            // Enter, keypad Enter and right click confirm at once. With zero targets the count of
            // 0 matches immediately, so the phase ends on its first frame.
            if (Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Return) || Input.GetMouseButtonDown(1) || _protocol.NumberOfTargets == 0)
            {
                _answerTimer = _answerThreshold;
            }
            else
            {
                _answerTimer += Time.deltaTime;
            }

            if (_answerTimer >= _answerThreshold || isFromUserInput)
            {
                // Clears the accumulator before leaving so that the next answer phase starts
                // timing from zero.
                responseTime = 0;
                ToTrialIdentificationState();
            }
        }
        else
        {
            _answerTimer = 0;
        }
    }

    private void UpdateResponseTime()
    {
        responseTime += UnityEngine.Time.deltaTime;
    }

    private void CaptureResponseTime()
    {
        _protocol.DataToRecord.fResponseTime = responseTime;
    }

    /// <summary>
    /// These drag fields are shared between CheckDragCamera, which writes them each frame, and the
    /// CubeRotation coroutine, which reads them to pause or re-aim.
    /// </summary>
    private Vector3 dragOrigin;
    private Vector3 dragTargetRotation;
    private bool isDragging;
    private bool justStoppedDragging;
    private float lastPressTime;
    /// <summary>
    /// Loops forever through rot, easing from the current rotation to rot[i] as timer goes from 0
    /// to 1. Each step advances timer by deltaTime·speed, so a segment lasts 1/speed seconds; for
    /// example, speed 0.5 gives 2 s. Because FindNextClockwiseCubeRotation returns 0 to 3, rot
    /// needs at least four entries. The drag fields are cleared on entry, which discards any drag
    /// already in progress.
    /// </summary>
    public System.Collections.IEnumerator CubeRotation(Quaternion[] rot, float speed)
    {
        dragOrigin = Vector3.zero;
        dragTargetRotation = Vector3.zero;
        isDragging = false;
        justStoppedDragging = false;
        lastPressTime = 0f;
        isHoveringTarget = false;
        float smoothAccelerationModifier = 1f;
        float timeElapsedSinceDragStop = 1;
        bool smoothAcceleration = false;
        
        
        int i = 0;

        while (true)
        {
            Quaternion startRot = _protocol.ContainerTransform.rotation;
            float timer = 0.0f;
            float distanceFactor = 1f;

            while (timer <= 1.0f)
            {
                // Wait for user to release mouse button
                while (isDragging && Time.realtimeSinceStartup - lastPressTime > 0.3f)
                {
                    yield return new WaitForSeconds(0.8f);
                }

                if (justStoppedDragging)
                {
                    // After a drag the old segment no longer applies, so the segment restarts from
                    // the dragged rotation toward the waypoint chosen by quadrant.
                    justStoppedDragging = false;
                    timer = 0.0f;
                    startRot = _protocol.ContainerTransform.rotation;
                    i = FindNextClockwiseCubeRotation();

                    // Compensate for inconsistent speed after user input
                    float distanceNext = Quaternion.Angle(rot[i - 1 < 0 ? rot.Length - 1 : i - 1], rot[i]);
                    float distanceCurrent = Quaternion.Angle(startRot, rot[i]);

                    if (distanceCurrent == 0)
                    {
                        // Already on the waypoint, so the inner loop ends and the coroutine moves
                        // on to the next index. This also avoids dividing by zero.
                        timer = 1f;
                    }
                    else
                    {
                        timer = 0f;
                        smoothAccelerationModifier = 0;
                        timeElapsedSinceDragStop = 0;
                        distanceFactor = distanceNext / distanceCurrent;
                        smoothAcceleration = true; 
                    }
                }

                
                // For 1 s after a drag ends, the rate multiplier ramps linearly from 0 to 1, so
                // the rotation starts again smoothly instead of jumping to full speed.
                if (smoothAcceleration && timeElapsedSinceDragStop < 1)
                {
                    smoothAccelerationModifier = Mathf.Lerp(0, 1, timeElapsedSinceDragStop / 1);
                    timeElapsedSinceDragStop += Time.deltaTime;
                    
                }
                else
                {
                    smoothAccelerationModifier = 1;
                    smoothAcceleration = false;
                }

                timer += Time.deltaTime * speed * smoothAccelerationModifier * distanceFactor;
                // timer can pass 1 on the last step, but Quaternion.Lerp clamps t, and the loop
                // exit snaps exactly to rot[i].
                var current = Quaternion.Lerp(startRot, rot[i], timer);
                _protocol.ContainerTransform.rotation = current;
                yield return new WaitForEndOfFrame();
            }

            _protocol.ContainerTransform.rotation = rot[i];
            startRot = rot[i];
            // Wraps the index so the rotations repeat; for example, with four entries the order is
            // 3 → 0.
            i = (i + 1) % rot.Length;
        }
    }

    /// <summary>
    /// Turns left-mouse drags into a clamped tilt of the container, easing toward
    /// dragTargetRotation each frame. It also sets the isDragging and justStoppedDragging flags
    /// that CubeRotation reacts to. Nothing happens while the exercise is paused.
    /// </summary>
    private void CheckDragCamera()
    {
        if(_protocol.ExerciseManager.IsPaused )
            return;
        
        if (Input.GetMouseButtonDown(0))
        {
            dragOrigin = Input.mousePosition;
            // Euler angles come in 0–360, so values above 180 are mapped to negatives (for
            // example, 350 becomes -10). This lets the clamps below work around zero.
            dragTargetRotation = _protocol.ContainerTransform.rotation.eulerAngles;

            if (dragTargetRotation.x > 180) dragTargetRotation.x = -360 + dragTargetRotation.x;
            if (dragTargetRotation.y > 180) dragTargetRotation.y = -360 + dragTargetRotation.y;
            isDragging = true;
            lastPressTime = Time.realtimeSinceStartup;

            if (!isHoveringTarget)
            {
                Singleton<PointerCursor>.Instance.SetCursor(PointerCursor.Type.HandDrag);
            }
            // Returns on the press frame, so offsets start being measured on the next frame.
            return;
        }
        else if (Input.GetMouseButtonUp(0))
        {
            
            if (!isHoveringTarget)
            {
                Singleton<PointerCursor>.Instance.SetCursor(PointerCursor.Type.HandHold);
            }
        }

        // A release within 0.3 s counts as a click: the drag ends without flagging
        // justStoppedDragging, so the coroutine keeps its current segment.
        if (isDragging && !Input.GetMouseButton(0) && Time.realtimeSinceStartup - lastPressTime < 0.3f)
        {
            isDragging = false;
        }
        else if (isDragging && !Input.GetMouseButton(0) && Quaternion.Angle(_protocol.ContainerTransform.rotation, Quaternion.Euler(dragTargetRotation)) < 0.5f)
        {
            isDragging = false;
            justStoppedDragging = true;
        }
        else if (isDragging)
        {
            Vector3 offset = Vector3.zero;

            if (Input.GetMouseButton(0))
            {
                offset = Input.mousePosition - dragOrigin;
            }
            
            dragOrigin = Input.mousePosition;

            // Moving more than 2 px marks this as a real drag, so its release is no longer treated
            // as a quick click and the coroutine pauses at once.
            if (offset.magnitude > 2) lastPressTime = 0;

            // Every 10 px of mouse movement gives 1° of rotation; vertical movement tilts x and
            // horizontal movement turns y. For example, 50 px to the right lowers y by 5°.
            offset = offset / 10;
            dragTargetRotation.x -= offset.y;
            dragTargetRotation.y -= offset.x;

            dragTargetRotation.x = Mathf.Clamp(dragTargetRotation.x, -12.5f, 12.5f);
            dragTargetRotation.y = Mathf.Clamp(dragTargetRotation.y, -20, 20);
            dragTargetRotation.z = 0;
            // Easing with factor deltaTime·6 closes about 10% of the remaining angle per frame at
            // 60 fps.
            _protocol.ContainerTransform.rotation = Quaternion.Lerp(_protocol.ContainerTransform.rotation, Quaternion.Euler(dragTargetRotation), Time.deltaTime * 6);
        }
    }

    /// <summary>
    /// Maps the current tilt quadrant to a waypoint index. Positive y with positive x gives 0,
    /// positive y with negative x gives 1, and negative y with negative x gives 2. Every other
    /// case, including zero angles and negative y with positive x, gives 3; for example, x=5 and
    /// y=-10 gives 3.
    /// </summary>
    private int FindNextClockwiseCubeRotation()
    {
        Vector3 currentAngles = _protocol.ContainerTransform.rotation.eulerAngles;
        
        if (currentAngles.x > 180) currentAngles.x = -360 + currentAngles.x;
        if (currentAngles.y > 180) currentAngles.y = -360 + currentAngles.y;

        if (currentAngles.y > 0 && currentAngles.x > 0)
            return 0;
        if (currentAngles.y > 0 && currentAngles.x < 0)
            return 1;
        if (currentAngles.y < 0 && currentAngles.x < 0)
            return 2;
        return 3;
    }

    private bool isHoveringTarget;
    /// <summary>
    /// Marks the pointer as over a target so that drag press and release do not replace the target
    /// cursor, then sets the scene cursor for the rendering mode.
    /// </summary>
    public void OnTargetHoverOver()
    {
        if (_protocol.ExerciseManager.IsPaused)
            return;

        isHoveringTarget = true;

        if (Singleton<DataManager>.Instance.ConfigData.RenderingMode == "Anaglyph")
        {
            Singleton<PointerCursor>.Instance.SetCursorForScene("Exercise3D");
        }
        else
        {
            Singleton<PointerCursor>.Instance.SetCursorForScene("Exercise");
        }

       
    }

    /// <summary>
    /// On leaving a target, shows the drag hand if the left button is still held and the hold hand
    /// otherwise.
    /// </summary>
    public void OnTargetHoverExit()
    {
        if (_protocol.ExerciseManager.IsPaused)
            return;
        
        isHoveringTarget = false;
        
        if (Input.GetMouseButton(0))
        {
            Singleton<PointerCursor>.Instance.SetCursor(PointerCursor.Type.HandDrag);
        }
        else
        {
            Singleton<PointerCursor>.Instance.SetCursor(PointerCursor.Type.HandHold);
        }
    }
}
