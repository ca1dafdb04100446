/*
 * Adjusts antialiasing and vsync at runtime from the measured frame rate. Start applies
 * QualityLevel, then after StartupOffset seconds Update averages frames over unscaled time and
 * every DelayBetweenChecks seconds moves QualityLevel one step within 0 to 3.
 */
using UnityEngine;

public class GraphicsManager : MonoBehaviour
{
    public int DelayBetweenChecks = 4;
    public int QualityLevel = 3;
    public int FPSThreshold = 45;
    public int StartupOffset = 5;
    public bool IsLogQualityChange = false;

    private float timer = 0;
    private int frames = 0;

    void Start()
    {
        ChangeQualitySettings(QualityLevel);
    }

    void Update()
    {
        // The first StartupOffset seconds are ignored.
        if (Time.realtimeSinceStartup < StartupOffset)
            return;

        timer += Time.unscaledDeltaTime;
        frames++;

        if (timer > (double)DelayBetweenChecks)
        {
            // E.g. 200 frames over 4.02 s is about 49.75 fps; with threshold 45 the band 40 to 50
            // leaves the level unchanged.
            double fps = (double)frames / timer;

            if (IsLogQualityChange)
                Debug.Log("QUALITY: " + fps.ToString());

            AdaptGraphicsBasedOnFPS(fps);

            frames = 0;
            timer = 0;
        }
    }

    private void AdaptGraphicsBasedOnFPS(double fps)
    {
        if (fps < FPSThreshold - 5 && QualityLevel > 0)
        {
            // Pre-decrement updates the field before it is applied.
            ChangeQualitySettings(--QualityLevel);
        }
        else if (fps > FPSThreshold + 5 && QualityLevel < 3)
        {
            ChangeQualitySettings(++QualityLevel);
        }
    }

    private void ChangeQualitySettings(int level)
    {
        if (IsLogQualityChange)
            Debug.Log("QUALITY: Changing quality level to " + level.ToString());

        int vSyncLevel = 0;
        switch (level)
        {
            case 0:
                QualitySettings.antiAliasing = 0;
                vSyncLevel = 0;
                break;
            case 1:
                QualitySettings.antiAliasing = 2;
                vSyncLevel = 1;
                break;
            case 2:
                QualitySettings.antiAliasing = 4;
                vSyncLevel = 1;
                break;
            // Level 3 and anything else use 8x antialiasing.
            default:
                QualitySettings.antiAliasing = 8;
                vSyncLevel = 1;
                break;
        }
        QualitySettings.vSyncCount = vSyncLevel;
    }
}
