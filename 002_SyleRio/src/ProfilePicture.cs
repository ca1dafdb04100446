/*
 * Lets the user pick a gallery image and shows an image from a path in the frame and, if set, in a
 * header picture. The button raises OnImageSelected with the path and the file's bytes, leaving
 * the listener to decide what to do with them. SetImage loads the path as a texture through
 * UnityWebRequest and sizes each RawImage so the image's shorter side matches the size captured in
 * Start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class ProfilePicture : MonoBehaviour
{
    public Image Frame;
    public Button Button;
    public Mask Mask;
    public RawImage Image;
    public ImageUpload ImageUpload;
    public RawImage HeaderProfilePic;

    public ImageSelectedEvent OnImageSelected;

    /// <summary>
    /// Sizes recorded in Start before any image is applied; DisplayImage always scales against
    /// them, so repeated loads don't compound.
    /// </summary>
    private Vector2 defaultSize;
    private Vector2 defaultSizeHeaderPic;
    public ProfilePicture()
    {
        OnImageSelected = new ImageSelectedEvent();
    }

    // Start is called before the first frame update
    void Start()
    {
        if (Button != null)
        {
            Button.onClick.AddListener(BrowseImages);
        }
        else
        {
            Debug.LogWarning("Button is not set");
        }

        if(Image != null)
        {
            defaultSize = Image.GetComponent<RectTransform>().sizeDelta;
        }
        else
        {
            Debug.LogWarning("Image is not set");
        }

        if(HeaderProfilePic != null)
        {
            defaultSizeHeaderPic = HeaderProfilePic.GetComponent<RectTransform>().sizeDelta;
        }
        else
        {
            Debug.LogWarning("HeaderProfilePic is not set");
        }
    }

    private void BrowseImages()
    {
        var path = ImageUpload.GetImageFromGallery();

        // A null path means nothing was chosen, so no event is raised.
        if (path != null)
        {
            OnImageSelected.Invoke(path, ImageUpload.GetBytesFromPath(path));
        }
    }

    public void SetImage(string path)
    {
        Mask.gameObject.SetActive(true);
        StartCoroutine(DisplayImage(new Uri(path).AbsoluteUri));
    }

    private IEnumerator DisplayImage(string path)
    {
        var request = UnityWebRequestTexture.GetTexture(path);
        yield return request.SendWebRequest();
        var tex = ((DownloadHandlerTexture)request.downloadHandler).texture;
        if (request.isNetworkError || request.isHttpError)
        {
            Debug.LogError(request.error);
        }
        else
        {
            // e.g. a 200x400 texture with a 100x100 default size: width is shorter, ratio 0.5,
            // giving 100x200, so the width fills the frame and the mask crops the extra height.
            float ratio = 1;
            if(tex.width < tex.height)
            {
                ratio = defaultSize.x / tex.width;
            }
            else
            {
                ratio = defaultSize.y / tex.height;
            }

            Image.GetComponent<RectTransform>().sizeDelta = new Vector2(tex.width * ratio, tex.height * ratio);

            Image.texture = tex;

            if(HeaderProfilePic != null)
            {
                if (tex.width < tex.height)
                {
                    ratio = defaultSizeHeaderPic.x / tex.width;
                }
                else
                {
                    ratio = defaultSizeHeaderPic.y / tex.height;
                }

                HeaderProfilePic.GetComponent<RectTransform>().sizeDelta = new Vector2(tex.width * ratio, tex.height * ratio);

                HeaderProfilePic.texture = tex;
                // The header picture's parent is shown only once an image has loaded.
                HeaderProfilePic.transform.parent.gameObject.SetActive(true);
            }
        }
    }

    public class ImageSelectedEvent : UnityEngine.Events.UnityEvent<string, byte[]> { }
}
