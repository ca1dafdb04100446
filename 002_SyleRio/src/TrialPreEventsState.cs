/*
 * Picks the targets for the next trial, then moves to presentation in the same UpdateState.
 * SetTargets clears the target flags, draws random object indices through GenerateUniqueTargets,
 * and fills SelectedTargetsList. The BlueTargets setting decides the colors. With "distribute",
 * the objects keep their current blue/red flags and the picks follow a red/blue quota. Otherwise
 * every object is set to red, and with "selective" the objects are repainted red and the first
 * pick becomes blue.
 */
using System.Collections.Generic;

/// <summary>
/// Selects the targets for the next trial, then moves on to the presentation state.
/// </summary>
public class TrialPreEventsState : IProtocolTrialStates
{
    private readonly ExecuteProtocol _protocol;

    public TrialPreEventsState(ExecuteProtocol protocol)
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

    public void ToTrialIdentificationState()
    {
    }

    public void ToTrialMovementState()
    {
    }

    public void ToTrialPresentationState()
    {
        _protocol.CurrentState = _protocol.PresentationState;
    }

    public void UpdateState()
    {
        SetTargets();
        ToTrialPresentationState();
    }

    public void SetTargets()
    {
        List<int> localRandomList = new List<int>();

        // The list is replaced rather than cleared, so every trial starts with a new empty
        // selection.
        _protocol.SelectedTargetsList = new List<Target>();
        
        for (int i = 0; i < _protocol.Targets.Length; i++)
        {
            _protocol.Targets[i].IsTarget = false;
            if (_protocol.BlueTargets != "distribute")
            {
                _protocol.Targets[i].IsBlue = false;
                _protocol.Targets[i].IsRed = true;

                if (_protocol.BlueTargets == "selective")
                {
                    _protocol.Targets[i].SetColor(Target.TargetColor.Red);
                }
            }
        }
        
        if (_protocol.BlueTargets == "distribute")
        {
           // Draws NumberOfObjects indices, which is the full shuffled order, so later picks can
           // be skipped while the quotas are filled.
           GenerateUniqueTargets(localRandomList, _protocol.NumberOfObjects);

            int _localNumberOfTargets = _protocol.NumberOfTargets;
            // Red gets the larger half; for example, 5 targets give 3 red and 2 blue.
            int _targetsRed = (int) UnityEngine.Mathf.Ceil(_localNumberOfTargets / 2f);
            int _targetsBlue = _localNumberOfTargets / 2;
            
            for (int i = 0; i < localRandomList.Count; i++)
            {
                if (_localNumberOfTargets <= 0)
                    break;

                var _newTarget =
                    _protocol.Targets[
                        localRandomList[i]];

                // Skips an object whose color quota is already used. An object flagged neither
                // blue nor red is never skipped and counts as red. If too few objects of a color
                // exist, fewer targets than NumberOfTargets are selected.
                if (_newTarget.IsBlue && _targetsBlue == 0 || _newTarget.IsRed && _targetsRed == 0)
                    continue;

                _localNumberOfTargets--;

                if (_newTarget.IsBlue)
                    _targetsBlue--;
                else
                    _targetsRed--;

                _protocol.SelectedTargetsList.Add(_newTarget);
                _newTarget.IsTarget = true;
            }
        }
        else
        {
            // Passing -1 draws exactly NumberOfTargets indices, and the loop below takes them all.
            // NumberOfTargets must not exceed NumberOfObjects, or the indexing throws.
            GenerateUniqueTargets(localRandomList, -1);
            
            for (int i = 0; i < _protocol.NumberOfTargets; i++)
            {
                _protocol.SelectedTargetsList.Add(_protocol.Targets[localRandomList[i]]);
                _protocol.Targets[localRandomList[i]].IsTarget = true;
                if (_protocol.BlueTargets == "selective")
                {
                    // In selective mode the first pick becomes blue and the rest stay red. For
                    // example, with 3 targets one is blue and two are red.
                    _protocol.Targets[localRandomList[i]].IsBlue = (i == 0);
                    _protocol.Targets[localRandomList[i]].IsRed = (i > 0);
                }
            }  
        }
    }

    /// <summary>
    /// Appends the first amount entries of the list 0…NumberOfObjects-1 after it has been reordered
    /// by Shuffle. An amount of -1 means NumberOfTargets. The indices are distinct, and amount must
    /// not exceed NumberOfObjects.
    /// </summary>
    private void GenerateUniqueTargets(List<int> _uniqeRandomList, int amount = -1)
    {
        int _localNo = amount == -1 ? _protocol.NumberOfTargets : amount;

        List<int> tempList = new List<int>();
        for (int i = 0; i < _protocol.NumberOfObjects; i++)
        {
            tempList.Add(i);
        }

        tempList.Shuffle();
        for (int i = 0; i < _localNo; i++)
        {
            _uniqeRandomList.Add(tempList[i]);
        }
    }
}
