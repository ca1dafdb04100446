/*
 * Shows a news card: title, description, visit text and an optional thumbnail, with a button that
 * opens the article URL. For blog-type articles, Init downloads the listing page and ParseBlog
 * pulls out the first listed post. Other articles display as given. The callback passed to Init
 * runs once display is done: after the thumbnail loads, or at once when there is no image.
 * ParseBlog and FitImageToThumbnail are static and take all their input as arguments.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(OpenURL))]
public class NewsArticle : MonoBehaviour
{
  [SerializeField] private Button _articleButton;
  
  [SerializeField] private TextMeshProUGUI _title;
  [SerializeField] private TextMeshProUGUI _description;
  [SerializeField] private TextMeshProUGUI _visitText;
  [SerializeField] private GameObject _thumbnail;
  [SerializeField] private AspectRatioFitter _aspectRatioFitter;

  private string _articleUrl;
  private Action _callback;

  public void Init(NewsArticleInfo article, Action callback)
  {
    _articleUrl = article.URL;
    _callback = callback;

    if (article.Type.ToLower().Contains("sylerio blog"))
    {
      Singleton<DataManager>.Instance.RunGetCoroutineNonAPI<string>(_articleUrl, (content) =>
      {
        DisplayArticle(ParseBlog(_articleUrl, content));
      });
    }
    else
    {
      DisplayArticle(article);
    }

    Singleton<PointerCursor>.Instance.AssignHoverEvent(_articleButton);
  }

  private void DisplayArticle(NewsArticleInfo article)
  {
    _title.text = article.Title;
    _description.text = article.Description;
    _visitText.text = article.VisitText + " >";

    // Clears earlier listeners so a repeated display doesn't open several URLs per click.
    _articleButton.onClick.RemoveAllListeners();
    _articleButton.onClick.AddListener(() =>
    {
      OpenURL.OpenStatic(article.URL);
    });
    
    if (!string.IsNullOrWhiteSpace(article.MediaURL))
    {
      // The catch only covers starting the image request, so the caller still gets its callback if
      // that throws.
      try
      {
        Singleton<DataManager>.Instance.RunGetCoroutineNonAPI<Texture2D>(article.MediaURL, (response) =>
        {
          FitImageToThumbnail(_thumbnail.GetComponent<Image>(), _thumbnail.transform, _aspectRatioFitter, response);
          _callback();
        });
      }
      catch
      {
        _callback();
      }
    }
    else
    {
      _callback();
    }
  }

  public static void FitImageToThumbnail(
      Image image,
      Transform transform,
      AspectRatioFitter aspectRatioFitter,
      Texture2D texture
      )
  {
    image.sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    transform.localScale = Vector3.one;
    
    // Width over height, e.g. a 1200x600 texture gives 2.
    aspectRatioFitter.aspectRatio = (float)texture.width / (float)texture.height;
  }

  public static NewsArticleInfo ParseBlog(string articleUrl, string content, bool isParseDescription = false)
  {
    var url = articleUrl;
    var title = "SyleRio's Latest Blog Posts";
    var description = "Read the latest blog posts on our website.";
    var mediaURL = "";

    // The content is cut to the span between the first and second list-item markers, so the fields
    // come from the first post only. Both markers must be present.
    var endIndex = content.IndexOf("<div role=\"listitem\"");
    var nextIndex = content.IndexOf("<div role=\"listitem\"", endIndex + 1); // Use Another Div Item
    content = content.Substring(endIndex, nextIndex - endIndex);
    content = WebUtility.HtmlDecode(content);

    // Group 2 because group 1 is the optional " small" class suffix.
    GetContentFromSection("<div class=\"blog-title( small)?\">(.*?)<\\/div>", content, ref title, RegexOptions.Singleline, 2);
    GetContentFromSection("href=\"(.*?)\"", content, ref url, RegexOptions.Singleline);
    GetContentFromSection("image:url\\(\"(.*?)\"", content, ref mediaURL, RegexOptions.Singleline);
    // Unless a description is requested, the default text is kept.
    if (isParseDescription) {
      GetContentFromSection("<p class=\"features-paragraph.*?\">(.*?)<\\/p>", content, ref description, RegexOptions.Singleline);
    }

    if (url.StartsWith("/"))
      url = articleUrl.Substring(0, articleUrl.IndexOf("/", 10)) + url;

    return new NewsArticleInfo
    {
      URL = url, Title = title, Description = description, VisitText = "Read more", MediaURL = mediaURL
    };
  }

  private static void GetContentFromSection(string regexPattern, string input, ref string output,
      RegexOptions regexOptions = RegexOptions.None, int matchGroup = 1) {
    var match = new Regex(regexPattern, regexOptions).Match(input);
    // A failed match has an empty group, so output keeps its default.
    if (match.Groups.Count > 0 && !string.IsNullOrWhiteSpace(match.Groups[matchGroup].ToString())) {
      output = match.Groups[matchGroup].ToString().Trim();
    }
  }
}
