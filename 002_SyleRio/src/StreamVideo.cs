/*
 * Plays video from a given source and path into a RawImage, through a VideoPlayer and AudioSource
 * that Awake adds to this object. Awake also hands the player and progress bar to
 * VideoSliderControls. Each PlayVideo overload resets the overlay images and controls, prepares
 * the player, then shows its texture, sizes the AspectRatioFitter, unpauses and calls the
 * callback. ToggleVideoPause keeps isPaused, the play/pause button images and both players in
 * step. When a non-looping video ends, or Hide is called, playback pauses and, if a fade-out
 * duration was given, the image fades to transparent.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class StreamVideo : MonoBehaviour
{
    public Image BGImage;
    public Image BGFadeImage;
    public RawImage RawImage;
    public GameObject LoadingIcon;
    public GameObject Controls;
    public GameObject PauseBtnImage;
    public GameObject PlayBtnImage;
    public Image ProgressBar;
    public VideoSliderControls VideoSliderControls;

    /// <summary>
    /// isPaused mirrors the last ToggleVideoPause call; isLooping decides whether EndReached does
    /// anything.
    /// </summary>
    [HideInInspector]
    public bool isPaused, isLooping;

    /// <summary>
    /// Stored by the latest PlayVideo so EndReached can use it later; the short overload sets it to
    /// 0.
    /// </summary>
    private float fadeOutDuration;
    private VideoPlayer VideoPlayer;
    private AudioSource AudioSource;
    private WaitForSecondsRealtime videoPrepareDelay;

    private void Awake()
    {
        AudioSource = gameObject.AddComponent<AudioSource>();
        VideoPlayer = gameObject.AddComponent<VideoPlayer>();

        VideoPlayer.source = VideoSource.Url;
        VideoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
        VideoPlayer.aspectRatio = VideoAspectRatio.FitInside;
        VideoPlayer.loopPointReached += EndReached;

        VideoPlayer.playOnAwake = false;
        AudioSource.playOnAwake = false;
        // Starts paused, so the play image shows and the pause image is hidden until a video is
        // ready.
        ToggleVideoPause(true);

        this.VideoSliderControls.VideoPlayer = VideoPlayer;
        this.VideoSliderControls.ProgressBar = ProgressBar;
    }

    public IEnumerator PlayVideo(VideoSource source, string path, bool enableControls = true, bool loop = false, bool showLoadingIcon = true, bool showBGImage = true, bool showBGFadeImage = true,
        float fadeInDuration = 0, float fadeOutDuration = 0, Action callback = null)
    {
        // Waits frame by frame until Awake has added the AudioSource, in case this runs first.
        while(!AudioSource)
        {
            yield return 0;
        }

        BGImage.gameObject.SetActive(showBGImage);
        BGFadeImage.gameObject.SetActive(showBGFadeImage);
        Controls.SetActive(enableControls);
        ToggleVideoPause(true);

        // A cleared texture and fully transparent colour hide the previous video while the new one
        // prepares.
        RawImage.texture = null;
        RawImage.color = new Color(0, 0, 0, 0);
        LoadingIcon.SetActive(showLoadingIcon);
        isLooping = loop;
        this.fadeOutDuration = fadeOutDuration;

        VideoPlayer.isLooping = loop;
        VideoPlayer.source = source;
        VideoPlayer.url = path;
        VideoPlayer.SetTargetAudioSource(0, AudioSource);
        AudioSource.mute = false;
        VideoPlayer.Prepare();

        // Polls up to 20 times at 0.2 s of real time, about 4 s in all. Once the player is
        // prepared, the remaining iterations pass without waiting.
        for(int i = 0; i < 20; i++)
        {
            if(!VideoPlayer.isPrepared)
            {
                if(videoPrepareDelay == null) videoPrepareDelay = new WaitForSecondsRealtime(0.2f);
                yield return videoPrepareDelay;
            }
        }

        // If the player is still unprepared or the object was deactivated, the coroutine ends
        // here: the image stays transparent, the loading icon stays as set and the callback is
        // never called.
        if(!VideoPlayer.isPrepared || !VideoPlayer.gameObject.activeSelf) yield break;
        if(fadeInDuration > 0)
        {
            // Starts white at alpha 0; FadeIn raises the alpha while playback below is already
            // unpaused.
            RawImage.color = new Color(1f, 1f, 1f, 0f);
            StartCoroutine(FadeIn(fadeInDuration));
        }
        else RawImage.color = Color.white;

        RawImage.texture = VideoPlayer.texture;
        // For example, a 1920x1080 texture gives an aspectRatio of 1920/1080, about 1.78.
        if(RawImage.texture != null) RawImage.GetComponent<AspectRatioFitter>().aspectRatio = (float)RawImage.texture.width / (float)RawImage.texture.height;
        if(showLoadingIcon) LoadingIcon.SetActive(false);

        ToggleVideoPause(false);
        callback?.Invoke();
    }

    /// <summary>
    /// Short overload: hides the backgrounds, controls and loading icon, can mute audio, uses no
    /// fades, and waits for preparation with no limit.
    /// </summary>
    public IEnumerator PlayVideo(VideoSource source, string path, bool loop = false, bool isEnableAudio = true, Action callback = null)
    {
        BGImage.gameObject.SetActive(false);
        BGFadeImage.gameObject.SetActive(false);
        Controls.SetActive(false);
        ToggleVideoPause(true);

        RawImage.texture = null;
        RawImage.color = new Color(0, 0, 0, 0);
        LoadingIcon.SetActive(false);
        isLooping = loop;
        fadeOutDuration = 0f;

        VideoPlayer.isLooping = loop;
        VideoPlayer.source = source;
        VideoPlayer.url = path;
        VideoPlayer.SetTargetAudioSource(0, AudioSource);
        AudioSource.mute = !isEnableAudio;
        VideoPlayer.Prepare();
        // Has no timeout; if preparation never completes, this coroutine never resumes.
        yield return new WaitUntil(() => VideoPlayer.isPrepared);
        RawImage.color = Color.white;

        RawImage.texture = VideoPlayer.texture;
        if(RawImage.texture != null) RawImage.GetComponent<AspectRatioFitter>().aspectRatio = (float)RawImage.texture.width / (float)RawImage.texture.height;

        ToggleVideoPause(false);
        callback?.Invoke();
    }

    public void Hide()
    {
        // Reuses the end-of-playback path, so Hide does nothing while looping is set.
        EndReached(null);
    }

    private void EndReached(VideoPlayer vPlayer)
    {
        if(isLooping) return;
        if(fadeOutDuration > 0) StartCoroutine(FadeOut(fadeOutDuration));
        ToggleVideoPause(true);
    }

    /// <summary>
    /// Shared by FadeIn and FadeOut as their per-step yield.
    /// </summary>
    YieldInstruction fadeInstruction = new YieldInstruction();

    public void ToggleVideoPause()
    {
        ToggleVideoPause(!isPaused);
    }

    public void ToggleVideoPause(bool paused)
    {
        isPaused = paused;
        PauseBtnImage.SetActive(!paused);
        PlayBtnImage.SetActive(paused);
        if(paused)
        {
            AudioSource.Pause();
            VideoPlayer.Pause();
        }
        else
        {
            AudioSource.Play();
            VideoPlayer.Play();
        }
    }

    private IEnumerator FadeIn(float fadeTime)
    {
        float elapsedTime = 0;
        Color c = RawImage.color;
        while(elapsedTime < fadeTime)
        {
            yield return fadeInstruction;
            // Uses scaled time, unlike the real-time preparation waits.
            elapsedTime += Time.deltaTime;
            // For example, a 0.5 s fade after 0.25 s gives alpha 0.5; the clamp keeps the last
            // step at 1.
            c.a = Mathf.Clamp01(elapsedTime / fadeTime);
            RawImage.color = c;
        }
    }

    private IEnumerator FadeOut(float fadeTime)
    {
        float elapsedTime = 0;
        Color c = RawImage.color;
        while(elapsedTime < fadeTime)
        {
            yield return fadeInstruction;
            elapsedTime += Time.deltaTime;
            // Always starts from alpha 1 whatever the current alpha is. For example, a 0.5 s fade
            // after 0.4 s gives alpha 0.2.
            c.a = 1 - Mathf.Clamp01(elapsedTime / fadeTime);
            RawImage.color = c;
        }
    }

    /// <summary>
    /// Both values are read straight from the VideoPlayer, in seconds.
    /// </summary>
    public double GetTimestamp()
    {
        return VideoPlayer.time;
    }

    public double GetDuration()
    {
        return VideoPlayer.length;
    }
}
