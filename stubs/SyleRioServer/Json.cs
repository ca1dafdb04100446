// Stands in for the SyleRio web service's reply and request handling: JSON with Unity's JsonUtility rules, as the app reads and writes it.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using UnityEngine;

namespace SyleRioServer
{
    public static class Json
    {
        private const string BodyKey = "SyleRioServer.Body";

        /// <summary>
        /// Middleware: reads the request body (and form) before the endpoint runs, so handlers can
        /// read it synchronously inside the store's lock.
        /// </summary>
        public static async Task BufferBody(HttpContext ctx, Func<Task> next)
        {
            if (ctx.Request.HasFormContentType)
            {
                await ctx.Request.ReadFormAsync();
            }
            else
            {
                using (StreamReader reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
                {
                    ctx.Items[BodyKey] = await reader.ReadToEndAsync();
                }
            }
            await next();
        }

        /// <summary>
        /// 200 with obj written by JsonUtility.
        /// </summary>
        public static IResult Ok(object obj)
        {
            return Results.Text(JsonUtility.ToJson(obj), "application/json", Encoding.UTF8, 200);
        }

        public static IResult Success(string data = null, string message = null)
        {
            return Ok(new GenericResponse { Result = "Success", Data = data, Message = message });
        }

        /// <summary>
        /// A refused request the app reads in its success callback: 200 with Result "Fail".
        /// </summary>
        public static IResult Fail(string message, string data = null)
        {
            return Ok(new GenericResponse { Result = "Fail", Message = message, Data = data });
        }

        /// <summary>
        /// An HTTP error with the body the app reads on errors (HttpErrorHandler).
        /// </summary>
        public static IResult Error(int status, string message)
        {
            HttpErrorHandler body = new HttpErrorHandler { Message = message, ExceptionMessage = message };
            return Results.Text(JsonUtility.ToJson(body), "application/json", Encoding.UTF8, status);
        }

        public static IResult Unauthorized()
        {
            return Error(401, "Authorization has been denied for this request.");
        }

        public static IResult Forbidden()
        {
            return Error(403, "You are not allowed to do this.");
        }

        public static IResult NotFound(string what)
        {
            return Error(404, what + " was not found.");
        }

        public static string BodyText(HttpContext ctx)
        {
            object text;
            return ctx.Items.TryGetValue(BodyKey, out text) ? (string)text : "";
        }

        /// <summary>
        /// The JSON body read into the app's class T, or null when it is empty or not an object.
        /// </summary>
        public static T Body<T>(HttpContext ctx) where T : class
        {
            try
            {
                return JsonUtility.FromJson<T>(BodyText(ctx));
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }

        public static string Form(HttpContext ctx, string name)
        {
            return ctx.Request.HasFormContentType ? ctx.Request.Form[name].ToString() : null;
        }

        /// <summary>
        /// A query value (names match case-insensitively), or null when absent.
        /// </summary>
        public static string Query(HttpContext ctx, string name)
        {
            return ctx.Request.Query.ContainsKey(name) ? ctx.Request.Query[name].ToString() : null;
        }

        public static bool QueryBool(HttpContext ctx, string name)
        {
            bool value;
            return bool.TryParse(Query(ctx, name), out value) && value;
        }

        public static int QueryInt(HttpContext ctx, string name, int fallback)
        {
            int value;
            return int.TryParse(Query(ctx, name), out value) ? value : fallback;
        }

        /// <summary>
        /// A comma-separated query value as its non-empty parts.
        /// </summary>
        public static string[] QueryList(HttpContext ctx, string name)
        {
            string text = Query(ctx, name);
            if (string.IsNullOrWhiteSpace(text))
            {
                return new string[0];
            }
            return text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }
    }
}
