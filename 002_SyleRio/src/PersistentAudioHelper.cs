/*
 * Keeps one audio source alive across scenes for UI sounds and manages a global audio level that
 * is saved to a text file. Level 2 keeps the listener at full volume; other levels mute it outside
 * exercises, and any level above 0 unmutes it during one. Level 1 selects the classic training
 * clips and every other value the digital ones. Start reads the stored level and applies it
 * without writing the file back; SetAppAudioLevel applies and saves it, and each scene load
 * reapplies the volume.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PersistentAudioHelper : Singleton<PersistentAudioHelper>
{
    public AudioSource Source;

    /// <summary>
    /// Starts at 2 until a saved value is read in Start.
    /// </summary>
    public static int AudioLevel = 2;

    private static string audioLevelFilePath;

    private void Start()
    {
        DontDestroyOnLoad(gameObject);

        SceneManager.sceneLoaded += OnSceneLoaded;
        // The default level is applied before the file is read, and a valid saved value then
        // overrides it.
        SetTrainingAudio(AudioLevel);

        // The path is only assigned here, so saving depends on Start having run.
        audioLevelFilePath = Application.persistentDataPath + "/AudioLevel.txt";
        Debug.Log(audioLevelFilePath);
        try
        {
            if (File.Exists(audioLevelFilePath))
            {
                //read AudioLevel value
                var text = File.ReadAllText(audioLevelFilePath).Trim();

                // Any integer is accepted without a range check; unparsable content deletes the
                // file so the default stays in effect.
                if (int.TryParse(text, out int value))
                {
                    SetAppAudioLevel(value, false);
                }
                else
                {
                    //invalid content
                    File.Delete(audioLevelFilePath);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Audio File Settings Exception: " + ex.Message);
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        ApplyAudioLevelSettings(scene);
    }

    public static void OnExerciseStart()
    {
        // Example: level 1 gives volume 1 here and 0 again at OnExerciseStop.
        AudioListener.volume = AudioLevel > 0 ? 1 : 0;
    }

    public static void OnExerciseStop()
    {
        AudioListener.volume = AudioLevel == 2 ? 1 : 0;
    }

    /// <summary>
    /// Every call replaces the clip on the single shared source, so a new sound cuts off the one
    /// playing.
    /// </summary>
    public static void PlayAudio(AudioClip clip, float volume = 0.333f, float pitch = 1.0f)
    {
        Instance.Source.clip = clip;
        Instance.Source.volume = volume;
        Instance.Source.pitch = pitch;
        Instance.Source.Play();
    }

    public static void SetAppAudioLevel(int level, bool saveValue = true)
    {
        AudioLevel = level;
        SetTrainingAudio(AudioLevel);

        ApplyAudioLevelSettings(SceneManager.GetActiveScene());

        if(saveValue)
        {
            try
            {
                File.WriteAllText(audioLevelFilePath, level.ToString());
            }
            catch (Exception ex)
            {
                Debug.LogError("AudioLevel File  Write Exception: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Set audio level from the current audio level setting
    /// </summary>
    private static void ApplyAudioLevelSettings(Scene scene)
    {
        // The scene argument is not used; this is the same rule as OnExerciseStop, so a scene load
        // mutes level 1 even mid-exercise.
        AudioListener.volume = AudioLevel == 2 ? 1 : 0;
    }

    private static void SetTrainingAudio(int level)
    {
        // Any level other than 1, including 0 and 2, selects the digital set.
        if (level == 1)
        {
            DataManager.Instance.TrainingAudio = DataManager.Instance.TrainingAudioClassic;
        }
        else
        {
            DataManager.Instance.TrainingAudio = DataManager.Instance.TrainingAudioDigital;
        }
    }
}
