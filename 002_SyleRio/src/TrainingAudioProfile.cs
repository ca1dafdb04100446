/*
 * Asset holding the training sound clips, plus 61 spoken-speed clips covering 0.0 to 6.0 in steps
 * of 0.1. GetSpeedAudio rounds a speed to the nearest tenth and returns the matching clip, or null
 * outside that range. It is created from the Audio Profiles asset menu, so several profiles can
 * exist with different clips.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "TrainingAudioProfile", menuName = "Audio Profiles/Training Audio Profile")]
public class TrainingAudioProfile : ScriptableObject
{
    public AudioClip hover;
    public AudioClip select;
    public AudioClip[] selectTarget;
    public AudioClip selectInvalid;
    public AudioClip deselect;
    public AudioClip trialSuccess;
    public AudioClip trialNeutral;
    public AudioClip trialFailure;
    public AudioClip trackingStart;
    public AudioClip countdown;
    public AudioClip countdownEnd;
    public AudioClip hint;
    public AudioClip speedUp;
    public AudioClip speedDown;

    /// <summary>
    /// One clip per tenth: the digits in the field name are the whole part and the tenths, e.g.
    /// speed_2_5 is for 2.5.
    /// </summary>
    public AudioClip speed_0_0;
    public AudioClip speed_0_1;
    public AudioClip speed_0_2;
    public AudioClip speed_0_3;
    public AudioClip speed_0_4;
    public AudioClip speed_0_5;
    public AudioClip speed_0_6;
    public AudioClip speed_0_7;
    public AudioClip speed_0_8;
    public AudioClip speed_0_9;
    public AudioClip speed_1_0;
    public AudioClip speed_1_1;
    public AudioClip speed_1_2;
    public AudioClip speed_1_3;
    public AudioClip speed_1_4;
    public AudioClip speed_1_5;
    public AudioClip speed_1_6;
    public AudioClip speed_1_7;
    public AudioClip speed_1_8;
    public AudioClip speed_1_9;
    public AudioClip speed_2_0;
    public AudioClip speed_2_1;
    public AudioClip speed_2_2;
    public AudioClip speed_2_3;
    public AudioClip speed_2_4;
    public AudioClip speed_2_5;
    public AudioClip speed_2_6;
    public AudioClip speed_2_7;
    public AudioClip speed_2_8;
    public AudioClip speed_2_9;
    public AudioClip speed_3_0;
    public AudioClip speed_3_1;
    public AudioClip speed_3_2;
    public AudioClip speed_3_3;
    public AudioClip speed_3_4;
    public AudioClip speed_3_5;
    public AudioClip speed_3_6;
    public AudioClip speed_3_7;
    public AudioClip speed_3_8;
    public AudioClip speed_3_9;
    public AudioClip speed_4_0;
    public AudioClip speed_4_1;
    public AudioClip speed_4_2;
    public AudioClip speed_4_3;
    public AudioClip speed_4_4;
    public AudioClip speed_4_5;
    public AudioClip speed_4_6;
    public AudioClip speed_4_7;
    public AudioClip speed_4_8;
    public AudioClip speed_4_9;
    public AudioClip speed_5_0;
    public AudioClip speed_5_1;
    public AudioClip speed_5_2;
    public AudioClip speed_5_3;
    public AudioClip speed_5_4;
    public AudioClip speed_5_5;
    public AudioClip speed_5_6;
    public AudioClip speed_5_7;
    public AudioClip speed_5_8;
    public AudioClip speed_5_9;
    public AudioClip speed_6_0;

    public AudioClip GetSpeedAudio(float speed)
    {
        // Scaling by 10 turns tenths into the integer keys used by the private overload, e.g. 2.5
        // becomes 25.
        speed *= 10f;
        // Halves round away from zero, so 1.25 becomes 12.5 and then 13 (speed_1_3), where
        // banker's rounding would give 12. Float multiplication is inexact, so a value meant as an
        // exact half may land just below it and round down. Speeds from just above -0.05 up to
        // just below 6.05 map to clips.
        int rounded = (int) System.Math.Round(speed, System.MidpointRounding.AwayFromZero);
        return GetSpeedAudio(rounded);
    }

    /// <summary>
    /// Maps an integer n in 0..60 to the clip for n/10 and n%10, e.g. 37 gives speed_3_7.
    /// </summary>
    private AudioClip GetSpeedAudio(int speed)
    {
        switch (speed)
        {
            case 0:
                return speed_0_0;
            case 1:
                return speed_0_1;
            case 2:
                return speed_0_2;
            case 3:
                return speed_0_3;
            case 4:
                return speed_0_4;
            case 5:
                return speed_0_5;
            case 6:
                return speed_0_6;
            case 7:
                return speed_0_7;
            case 8:
                return speed_0_8;
            case 9:
                return speed_0_9;
            case 10:
                return speed_1_0;
            case 11:
                return speed_1_1;
            case 12:
                return speed_1_2;
            case 13:
                return speed_1_3;
            case 14:
                return speed_1_4;
            case 15:
                return speed_1_5;
            case 16:
                return speed_1_6;
            case 17:
                return speed_1_7;
            case 18:
                return speed_1_8;
            case 19:
                return speed_1_9;
            case 20:
                return speed_2_0;
            case 21:
                return speed_2_1;
            case 22:
                return speed_2_2;
            case 23:
                return speed_2_3;
            case 24:
                return speed_2_4;
            case 25:
                return speed_2_5;
            case 26:
                return speed_2_6;
            case 27:
                return speed_2_7;
            case 28:
                return speed_2_8;
            case 29:
                return speed_2_9;
            case 30:
                return speed_3_0;
            case 31:
                return speed_3_1;
            case 32:
                return speed_3_2;
            case 33:
                return speed_3_3;
            case 34:
                return speed_3_4;
            case 35:
                return speed_3_5;
            case 36:
                return speed_3_6;
            case 37:
                return speed_3_7;
            case 38:
                return speed_3_8;
            case 39:
                return speed_3_9;
            case 40:
                return speed_4_0;
            case 41:
                return speed_4_1;
            case 42:
                return speed_4_2;
            case 43:
                return speed_4_3;
            case 44:
                return speed_4_4;
            case 45:
                return speed_4_5;
            case 46:
                return speed_4_6;
            case 47:
                return speed_4_7;
            case 48:
                return speed_4_8;
            case 49:
                return speed_4_9;
            case 50:
                return speed_5_0;
            case 51:
                return speed_5_1;
            case 52:
                return speed_5_2;
            case 53:
                return speed_5_3;
            case 54:
                return speed_5_4;
            case 55:
                return speed_5_5;
            case 56:
                return speed_5_6;
            case 57:
                return speed_5_7;
            case 58:
                return speed_5_8;
            case 59:
                return speed_5_9;
            case 60:
                return speed_6_0;
        }

        // Any integer outside 0..60, negative or above 6.0 once scaled, gets no clip.
        return null;
    }
}
