/*
 * Runs an adaptive staircase on a speed: each trial result raises it after "success" and lowers it
 * after "fail", with smaller steps as reversals between the two accumulate. Calculate compares
 * only the last two entries of SuccessList, so it should run once after each result is appended.
 * Reversal speeds are stacked for GeometricMean and hint speeds for calculateSustainScore, and
 * both methods pop what they read, so repeated calls see fewer values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class StaireCase
{
    public List<string> SuccessList { get; set; }
    public float Speed { get; set; }
     
    private int _numberOfReversals = 0;
    private Stack<float> _reversalsStack;
    private Stack<bool> _reversalsTracker;
    private int _numberOfHints = 0;
    private Stack<float> _hintSpeeds;
    private float _accelerationPercentage;
    private bool _isAssessment;
    
    /// <summary>
    /// The list is shared by reference, so later additions are seen here; the float is copied into
    /// Speed, so Calculate never updates the caller's variable.
    /// </summary>
    public StaireCase(ref List<string> successList, ref float speed, bool isAssessment = false)
    {
        this._reversalsStack = new Stack<float>();
        this._reversalsTracker = new Stack<bool>();
        this._hintSpeeds = new Stack<float>();
        this.SuccessList = successList;
        this.Speed = speed;
        this._isAssessment = isAssessment;
    }
    
    /// <summary>
    /// The step is a fraction of the speed chosen by reversal count and result: below maxReversals
    /// (2 in assessment, 3 otherwise) 58% or 37%, up to 4 reversals 26% or 21%, then 12% or 11%.
    /// E.g. 2.00 with no reversals: success gives 3.16, fail gives 1.26.
    /// </summary>
    private float adjustSpeed(float speed, string _trial_result_status, int numberOfReversals)
    {
        float currentSpeed = speed;
        int maxReversals = (this._isAssessment) ? 2 : 3;

        if (numberOfReversals < maxReversals)
        {
            if (_trial_result_status == "success"){
                this._accelerationPercentage = 0.58F;
            }
            else{
                this._accelerationPercentage = 0.37F;
            }
        }
        else if (numberOfReversals >= maxReversals && numberOfReversals < 5)
        {
            if (_trial_result_status == "success"){
                this._accelerationPercentage = 0.26F;
            }
            else{
                this._accelerationPercentage = 0.21F;
            }
        }
        else
        {
            if (_trial_result_status == "success"){
                this._accelerationPercentage = 0.12F;
            }
            else{
                this._accelerationPercentage = 0.11F;
            }
        }

        // Any status other than "success" or "fail" leaves the speed unchanged apart from rounding
        // to two decimals.
        switch (_trial_result_status)
        {
            case "success":
                currentSpeed += speed * this._accelerationPercentage;
                break;
            case "fail":
                currentSpeed -= speed * this._accelerationPercentage;
                break;
        }
        
        return (float)Math.Round(currentSpeed, 2);
    }

    /// <summary>
    /// A reversal is counted when the two newest results differ, pushing the speed in effect before
    /// this trial's adjustment; every call with two or more results pushes one flag for
    /// predictLastReversal.
    /// </summary>
    private int CalculateReversals(List<string> resultList)
    {
        if (resultList.Count > 1)
        {
            if (resultList[resultList.Count - 1] != resultList[resultList.Count - 2])
            {
                this._numberOfReversals++;
                this._reversalsStack.Push(this.Speed);
                this._reversalsTracker.Push(true);
            }
            else
            {
                this._reversalsTracker.Push(false);
            }

        }

        return this._numberOfReversals;
    }

    /// <summary>
    /// SuccessList must hold at least one entry, since its last item sets the direction.
    /// </summary>
    public float Calculate()
    {
        this._numberOfReversals = CalculateReversals(SuccessList);
        this.Speed = adjustSpeed(
            this.Speed,
            SuccessList[SuccessList.Count - 1],
            this._numberOfReversals
        );
        return this.Speed;
    }
    /// <summary>
    /// Geometric mean of up to the four newest reversal speeds, which are removed; reversals 2 and
    /// 4 give √8 ≈ 2.83.
    /// </summary>
    public float GeometricMean()
    {
        float multResult = 1f;
        int size = 0; 
        if (this._reversalsStack.Count > 4) {
            size = 4;
        } else {
            size = this._reversalsStack.Count;
        }
        for (int i = 0; i < size; i++) {
            multResult *= this._reversalsStack.Pop();    
        }
        return Mathf.Pow(multResult, 1f/size);
    }

    /// <summary>
    /// Consumes the newest flag; if that result was not a reversal, the current speed is pushed as
    /// one more sample.
    /// </summary>
    public void predictLastReversal()
    {
        if (this._reversalsTracker.Count > 0 && !this._reversalsTracker.Pop())
        {
            this._reversalsStack.Push(this.Speed);
        }
    }

    public void handleHint(float hintSpeed)
    {
        this._hintSpeeds.Push(hintSpeed);
        this._numberOfHints++;
    }

    /// <summary>
    /// With three or more hints, the mean of the two newest is averaged with the mean of the older
    /// ones and the stack empties: hints 1, 2, 3, 5 give (4 + 1.5) / 2 = 2.75. One hint is averaged
    /// with Speed; with none or two, Speed is returned and the stack is kept.
    /// </summary>
    public float calculateSustainScore()
    {
        if (this._hintSpeeds.Count > 2)
        {
            float lastHintSpeeds = 0f; 
            float firstHintSpeeds = 0f;
            float firstHintSpeedsSize = 0f;
            
            for (int i = 0; i < 2; i++)
            {
                lastHintSpeeds += this._hintSpeeds.Pop();
            }

            while (this._hintSpeeds.Count > 0)
            {
                firstHintSpeeds += this._hintSpeeds.Pop();
                firstHintSpeedsSize++;
            }

            lastHintSpeeds = lastHintSpeeds / 2f;
            firstHintSpeeds = firstHintSpeeds / firstHintSpeedsSize;
            return (lastHintSpeeds + firstHintSpeeds) / 2;
        }
        else if (this._hintSpeeds.Count == 1)
        {
            return (this.Speed + this._hintSpeeds.Pop()) / 2f;
        }
        else
        {
            return this.Speed;
        }
    }
    
}
