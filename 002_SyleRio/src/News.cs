/*
 * Defines a news response: Result and Message wrap a list of articles, each with a sequence
 * number, type, link, title, description, media link and visit text.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class NewsArticleData
{
    public NewsArticleList Data;
    public string Result;
    public string Message;
}

[Serializable]
public class NewsArticleList
{
    public List<NewsArticleInfo> Articles;
}

[Serializable]
public class NewsArticleInfo
{
    public int Seq;
    public string Type;
    public string URL;
    public string Title;
    public string Description;
    public string MediaURL;
    public string VisitText;
}
