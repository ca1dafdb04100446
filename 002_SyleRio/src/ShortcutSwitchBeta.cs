/*
 * Watches the keyboard every frame for a four-key chord that creates or deletes a marker file to
 * switch the install between the insider and public channels. When that marker exists, or the app
 * runs in the editor, it also enables F6 time speed-up, F7 debug trigger toggling and F8 jump to a
 * warm-up training scene. Whether the marker exists is read from disk once and kept in static
 * nullable caches, so a channel switch only reports the new state and asks for a restart.
 */
using System.IO;
using SyleRio.Onboarding;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// This class controls keyboard shortcuts for developers if they have the beta file.
/// </summary>
public class ShortcutSwitchBeta : MonoBehaviour {

    #region private members

    [Header("Setup")]
    [SerializeField]
    float _speedMultiplier = 10;

    KeyCode[] shortcutKeycodes;
    /// <summary>
    /// Number of chord keys held on the previous frame, so holding the chord toggles the channel
    /// once rather than every frame.
    /// </summary>
    int previousAmtKeyPress = 0;

    /// <summary>
    /// Null means not yet checked; the properties below fill them on first read and keep that
    /// answer for the rest of the process.
    /// </summary>
    private static bool? _isBetatester, _isBetatesterOrEditor;
    private bool isSpedUp = false;
    #endregion

    #region monobehaviour methods

    void Start()
    {
        // Keeping the object across scene loads lets the shortcuts work in every scene loaded
        // after this one.
        DontDestroyOnLoad(gameObject);
        
        // macOS uses Command in the chord where other platforms use Alt; the other three keys are
        // the same.
        if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
        {
            shortcutKeycodes = new KeyCode[]{KeyCode.LeftCommand, KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.I};
        }
        else
        {
            shortcutKeycodes = new KeyCode[]{KeyCode.LeftAlt, KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.I};
        }
        
    }

    void Update()
    {
        int x = 0;
        
        foreach (var item in shortcutKeycodes)
        {
            x += Input.GetKey(item) ? 1 : 0;
        }
        // Fires only on the frame the count first reaches the full length: with all four keys held
        // for several frames, previousAmtKeyPress is already 4 after the first, so there is no
        // second toggle until a key is released.
        if(x == shortcutKeycodes.Length && previousAmtKeyPress != shortcutKeycodes.Length)
            ToggleBeta();

        previousAmtKeyPress = x;

        // Passing true lets editor sessions use the debug keys without the marker file.
        if (IsBetatester(true))
        {
            if (Input.GetKeyDown(KeyCode.F6))
            {
                // isSpedUp is read before it is flipped, so the first press applies the multiplier
                // and the next one restores 1.
                Time.timeScale = isSpedUp ? 1f : _speedMultiplier;
                isSpedUp = !isSpedUp;
            }
            if (Input.GetKeyDown(KeyCode.F7))
            {
                if (SceneManager.GetActiveScene().name != "LoginScene")
                {
                    Singleton<DebugTrigger>.Instance.SetActive(!Singleton<DebugTrigger>.Instance.IsActive);
                }
            }

            if (Input.GetKeyDown(KeyCode.F8))
            {
                if (SceneManager.GetActiveScene().name != "LoginScene")
                {
                    Singleton<DataManager>.Instance.TrainingSceneType = TrainingSceneType.WarmUp;
                    // The scene load happens inside the response callback, so nothing changes
                    // until the tip request answers.
                    Singleton<DataManager>.Instance.RunCoroutine(
                        APIUtils.GET_API_Call<ExerciseTipInfo>(
                            Singleton<DataManager>.Instance, 
                            "Account/GetTip",
                            value =>
                            {
                                Singleton<DataManager>.Instance.ExerciseTip = value.Data;
                                UnityEngine.SceneManagement.SceneManager.LoadScene("Scenes/TrainingScene");
                            }
                        )
                    );
                }
            }
        }
    }

    #endregion

    #region public methods

    /// <summary>
    /// Toggles the beta file
    /// </summary>
    void ToggleBeta()
    {
        // The marker is a relative file name, so it is created or deleted relative to the
        // process's current working directory.
        if (IsBetatester())     
            File.Delete(GetBetatesterFile());   
        else
            File.Create(GetBetatesterFile()).Dispose();

        // Flips the cached flag so the following IsBetatester() call reports the new state without
        // checking the disk again.
        isBetatester = !isBetatester;

        if (IsBetatester())
            NotificationsManager.ShowNotification(NotificationType.SUCCESS, "You are now on the insider channel. Please restart the application to apply changes.");
        else
            NotificationsManager.ShowNotification(NotificationType.SUCCESS, "You are now on the public channel. Please restart the application to apply changes.");
    }

    /// <summary>
    /// Gets betatester file name
    /// </summary>
    /// <returns>The betatester file name</returns>
    public static string GetBetatesterFile()
    {
        return "betatester.txt";
    }

    /// <summary>
    /// Gets whether or not the user has the beta file
    /// </summary>
    /// <param name="isIncludeEditor">Whether or not to include being in the Unity Editor as a Beta file</param>
    /// <returns>Whether or not the user is a betatester</returns>
    public static bool IsBetatester(bool isIncludeEditor = false)
    {
        return isIncludeEditor ? isBetatesterOrEditor : isBetatester;
    }
    #endregion

    #region private properties

    private static bool isBetatester
    {
        get
        {
            // File.Exists runs once; later reads return the cached value even if the file changes
            // on disk.
            if (!_isBetatester.HasValue)
                _isBetatester = File.Exists(GetBetatesterFile());
            return _isBetatester.Value;
        } 
        set => _isBetatester = value;
    }

    private static bool isBetatesterOrEditor
    {
        get
        {
            // Combines editor mode with the marker result on first read and caches the result.
            if (!_isBetatesterOrEditor.HasValue)
                _isBetatesterOrEditor = Application.isEditor || isBetatester;
            return _isBetatesterOrEditor.Value;
        }
        set => _isBetatesterOrEditor = value;
    }

    #endregion
}
