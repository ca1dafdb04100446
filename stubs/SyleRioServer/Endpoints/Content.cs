// Stands in for the SyleRio web service's onboarding sequences, event log, support form, transfer requests and protected media storage (signed file links).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using SyleRio.Onboarding;

namespace SyleRioServer.Endpoints
{
    public static class Content
    {
        /// <summary>
        /// How long a signed file link stays valid.
        /// </summary>
        private static readonly TimeSpan FileLinkLifetime = TimeSpan.FromHours(2);

        public static void Map(WebApplication app)
        {
            app.Services.GetRequiredService<Store>().LoadContentSeed(Path.Combine(AppContext.BaseDirectory, "seed.content.json"));

            app.MapPost("/api/Account/LogEvent", (HttpContext ctx) => Auth.Handle(ctx, LogEvent));
            app.MapPost("/api/Account/SubmitContactForm", (HttpContext ctx) => Auth.Handle(ctx, SubmitContactForm));
            app.MapPost("/api/Account/GetOnboardingSequence", (HttpContext ctx) => Auth.Handle(ctx, GetOnboardingSequence));
            app.MapGet("/api/admin/GetOrgUserTransfers", (HttpContext ctx) => Auth.HandleAdmin(ctx, GetOrgUserTransfers));
            app.MapGet("/api/EndUser/GetS3File", (HttpContext ctx) => Auth.Handle(ctx, GetS3File));
            app.MapGet("/media/{**path}", (HttpContext ctx, string path) => SignedFile(ctx, path));
        }

        /// <summary>
        /// Logs an analytics event (&amp;type, the body as sent).
        /// </summary>
        private static IResult LogEvent(Caller caller)
        {
            string type = Json.Query(caller.Context, "type");
            if (string.IsNullOrWhiteSpace(type))
            {
                return Json.Fail("The event has no type.");
            }
            caller.Store.LoggedEvents.Add(new LoggedEvent { UserId = caller.User.Instance, Type = type, Data = Json.BodyText(caller.Context), Date = Store.Now() });
            return Json.Success();
        }

        private static IResult SubmitContactForm(Caller caller)
        {
            ContactRequest form = Json.Body<ContactRequest>(caller.Context);
            if (form == null || string.IsNullOrWhiteSpace(form.Email) || string.IsNullOrWhiteSpace(form.Description) || string.IsNullOrWhiteSpace(form.Type))
            {
                return Json.Fail("The e-mail, the inquiry type and the description are required.");
            }
            form.UserId = caller.User.Instance;
            form.Date = Store.Now();
            caller.Store.ContactRequests.Add(form);
            return Json.Success();
        }

        /// <summary>
        /// The onboarding sequences for &amp;trigger that answer the body's "name" parameter and the
        /// caller's side (admin or end user), leaving out those the caller has seen unless
        /// &amp;isBypassCount=True.
        /// </summary>
        private static IResult GetOnboardingSequence(Caller caller)
        {
            string trigger = Json.Query(caller.Context, "trigger") ?? "";
            bool bypass = Json.QueryBool(caller.Context, "isBypassCount");
            string name = "";
            try
            {
                JObject parameters = JToken.Parse(string.IsNullOrWhiteSpace(Json.BodyText(caller.Context)) ? "null" : Json.BodyText(caller.Context)) as JObject;
                name = parameters != null && parameters["name"] != null ? parameters["name"].ToString() : "";
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return Json.Ok(new OnboardingData { Result = "Fail", Message = "The parameters are not valid JSON." });
            }
            string audience = caller.IsAdmin ? "admin" : "enduser";

            Sequence[] sequences = caller.Store.OnboardingSequences
                .Where(e => string.Equals(e.Trigger, trigger, StringComparison.OrdinalIgnoreCase))
                .Where(e => string.IsNullOrEmpty(e.Name) || string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                .Where(e => string.IsNullOrEmpty(e.Audience) || e.Audience == audience)
                .Where(e => bypass || !caller.User.SeenSequences.Contains(e.Sequence.Instance))
                .Select(e => e.Sequence).ToArray();
            return Json.Ok(new OnboardingData { Result = "Success", Data = new OnboardingSequences { Sequences = sequences } });
        }

        private static IResult GetOrgUserTransfers(Caller caller)
        {
            List<B2B2CRequestUser> users = caller.Org != null ? caller.Org.TransferRequests.ToList() : new List<B2B2CRequestUser>();
            return Json.Ok(new B2B2CRequestData { Result = "Success", Data = new B2B2CRequestUsers { Users = users } });
        }

        private static StoredFile FindFile(Store store, string path)
        {
            string key = (path ?? "").Trim().TrimStart('/');
            return store.Files.FirstOrDefault(f => string.Equals(f.Path, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A signed link, valid for two hours, to the stored file at &amp;path.
        /// </summary>
        private static IResult GetS3File(Caller caller)
        {
            StoredFile file = FindFile(caller.Store, Json.Query(caller.Context, "path"));
            if (file == null)
            {
                return Json.Fail("File not found.");
            }
            string token = Guid.NewGuid().ToString("N");
            caller.Store.FileGrants[token] = new FileGrant { Path = file.Path, Expires = DateTime.UtcNow.Add(FileLinkLifetime) };
            HttpRequest request = caller.Context.Request;
            string url = request.Scheme + "://" + request.Host + "/media/" + Uri.EscapeDataString(file.Path).Replace("%2F", "/") + "?token=" + token;
            return Json.Success(url);
        }

        /// <summary>
        /// The bytes of a stored file, for a signed link that is still valid.
        /// </summary>
        private static IResult SignedFile(HttpContext ctx, string path)
        {
            Store store = ctx.RequestServices.GetRequiredService<Store>();
            lock (store.Lock)
            {
                FileGrant grant;
                string token = Json.Query(ctx, "token") ?? "";
                StoredFile file = FindFile(store, path);
                if (file == null || !store.FileGrants.TryGetValue(token, out grant) || grant.Expires < DateTime.UtcNow || grant.Path != file.Path)
                {
                    return Json.Forbidden();
                }
                return Results.Bytes(Convert.FromBase64String(file.Base64 ?? ""), string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType);
            }
        }
    }
}
