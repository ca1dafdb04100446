/*
 * Adjusts a speed after each trial result by a fixed fraction, up for "success" and down for
 * "fail": 12%, or 24% in assessment mode until two reversals are counted. Calculate reads only the
 * last two results, so it runs once per appended result. Reversal speeds feed GeometricMean and
 * hint speeds feed calculateSustainScore; both pop their stacks, and calculateSustainScore also
 * stores its result back in Speed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class StaireCaseMini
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
    /// The results list is shared by reference, while the speed is copied, so the caller's float is
    /// not changed by later calculations.
    /// </summary>
    public StaireCaseMini(ref List<string> successList, ref float speed, bool isAssessment = false)
    {
        this._reversalsStack = new Stack<float>();
        this._reversalsTracker = new Stack<bool>();
        this._hintSpeeds = new Stack<float>();
        this.SuccessList = successList;
        this.Speed = speed;
        this._isAssessment = isAssessment;
    }
    
    /// <summary>
    /// E.g. assessment, one reversal, fail at 3.00: 3.00 − 0.72 = 2.28; outside assessment, success
    /// at 3.00 gives 3.36. Other status strings only round the speed.
    /// </summary>
    private float adjustSpeed(float speed, string _trial_result_status, int numberOfReversals)
    {
        float currentSpeed = speed;

        if (this._isAssessment)
        {
            if (numberOfReversals < 2) {
                this._accelerationPercentage = 0.24F;
            } else {
                this._accelerationPercentage = 0.12F;
            }
        }
        else
        {
            this._accelerationPercentage = 0.12F;
        }
        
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
    /// Counts a reversal when the newest two results differ and stacks the pre-adjustment speed;
    /// each call with at least two results pushes one flag.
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
    /// SuccessList must be non-empty; its last entry picks the direction.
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
    /// Pops up to the four newest reversal speeds and returns their geometric mean; 1, 2 and 4 give
    /// ∛8 = 2.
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
    /// If the newest result was not a reversal, the current speed is stacked as a final sample; the
    /// flag is removed either way.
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
    /// Hints 1, 3, 4, 6: the newest two average 5 and the older two 2, so Speed becomes 3.5 and the
    /// stack empties. With one hint, Speed 2 and hint 4 give 3; with zero or two hints Speed stays.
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
            this.Speed = (lastHintSpeeds + firstHintSpeeds) / 2;
            return this.Speed;
        }
        else if (this._hintSpeeds.Count == 1)
        {
            this.Speed = (this.Speed + this._hintSpeeds.Pop()) / 2f;
            return this.Speed;
        }
        else
        {
            return this.Speed;
        }
    }
    
}
