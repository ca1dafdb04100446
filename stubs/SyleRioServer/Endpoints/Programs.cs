// Stands in for the SyleRio web service's program builder calls: programs (NTp), phases (NTPPh), session templates (NTe) and questionnaires (EAD) of an organisation.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SyleRioServer.Endpoints
{
    public static class Programs
    {
        public static void Map(WebApplication app)
        {
            app.MapDelete("/api/programs/ArchiveProgram", (HttpContext ctx) => Auth.HandleAdmin(ctx, ArchiveProgram));
            app.MapPut("/api/programs/RestoreProgram", (HttpContext ctx) => Auth.HandleAdmin(ctx, RestoreProgram));
            app.MapPut("/api/Programs/NTe", (HttpContext ctx) => Auth.HandleAdmin(ctx, SaveNTe));
            app.MapPost("/api/Programs/NTe", (HttpContext ctx) => Auth.HandleAdmin(ctx, SaveNTe));
            app.MapDelete("/api/Programs/NTe", (HttpContext ctx) => Auth.HandleAdmin(ctx, DeleteNTe));
            app.MapPut("/api/Programs/NTPPh", (HttpContext ctx) => Auth.HandleAdmin(ctx, SavePhase));
            app.MapPost("/api/Programs/NTPPh", (HttpContext ctx) => Auth.HandleAdmin(ctx, SavePhase));
            app.MapPut("/api/Programs/NTp", (HttpContext ctx) => Auth.HandleAdmin(ctx, SaveProgram));
            app.MapPost("/api/Programs/NTp", (HttpContext ctx) => Auth.HandleAdmin(ctx, SaveProgram));
            app.MapPut("/api/Programs/EditNTpProperties", (HttpContext ctx) => Auth.HandleAdmin(ctx, EditNTpProperties));
            app.MapPut("/api/Programs/UpdateNTpVisibility", (HttpContext ctx) => Auth.HandleAdmin(ctx, c =>
            {
                StoredNTp ntp = OwnProgram(c, Json.Query(ctx, "ntp"));
                if (ntp == null || !c.IsSuperAdmin)
                {
                    return Json.Fail("Program not found.");
                }
                ntp.Item.ExcludedAdmins = string.Join(",", Json.QueryList(ctx, "userIds"));
                return Json.Success();
            }));
            app.MapPut("/api/Programs/EAD", (HttpContext ctx) => Auth.HandleAdmin(ctx, SaveEAD));
            app.MapPost("/api/Programs/EAD", (HttpContext ctx) => Auth.HandleAdmin(ctx, SaveEAD));
            app.MapDelete("/api/Programs/EAD", (HttpContext ctx) => Auth.HandleAdmin(ctx, DeleteEAD));
        }

        /// <summary>
        /// A program of the caller's organisation (not a default one), or null.
        /// </summary>
        private static StoredNTp OwnProgram(Caller c, string instance)
        {
            StoredNTp ntp = c.Store.FindNTp(instance);
            return ntp != null && ntp.OrgId == c.User.OrgId ? ntp : null;
        }

        /// <summary>
        /// The session templates and questionnaires a program's phases use.
        /// </summary>
        private static List<string> UsedBy(Store store, StoredNTp ntp, bool questionnaires)
        {
            List<string> ids = new List<string>();
            foreach (GetOrgProgramsResponseNTPPhGroups g in store.PhasesOfProgram(ntp).SelectMany(p => p.Item.SessionGroups ?? new GetOrgProgramsResponseNTPPhGroups[0]))
            {
                string[] candidates = questionnaires ? new[] { g.sEADIdPre, g.sEADIdPost } : new[] { g.Option1, g.Option2, g.Option3 };
                ids.AddRange(candidates.Where(id => !string.IsNullOrEmpty(id) && !ids.Contains(id)));
            }
            return ids;
        }

        /// <summary>
        /// programs/ArchiveProgram: refused, with the users, while the program is in a user's
        /// queue from their current program on.
        /// </summary>
        private static IResult ArchiveProgram(Caller c)
        {
            StoredNTp ntp = OwnProgram(c, Json.Query(c.Context, "instance"));
            if (ntp == null)
            {
                return Json.Ok(new DeleteResultArchiveProgram { Result = "Fail", Message = "Program not found." });
            }
            List<User> users = c.Store.UsersOf(c.User.OrgId).Where(u => u.Programs.Skip(Math.Max(1, u.iCurNTp) - 1).Contains(ntp.Item.Instance)).ToList();
            if (users.Count > 0)
            {
                return Json.Ok(new DeleteResultArchiveProgram
                {
                    Result = "Fail",
                    Message = "The program is still assigned to users.",
                    Data = new DeleteResultArchiveProgramUser { Users = users.Select(u => new DeleteResultArchiveProgramUserInfo { FullName = u.FullName, Instance = u.Instance }).ToArray() },
                });
            }
            ntp.Item.bDeleted = true;
            return Json.Ok(new DeleteResultArchiveProgram { Result = "Success", Data = new DeleteResultArchiveProgramUser { Users = new DeleteResultArchiveProgramUserInfo[0] } });
        }

        private static IResult RestoreProgram(Caller c)
        {
            StoredNTp ntp = OwnProgram(c, Json.Query(c.Context, "instance"));
            if (ntp == null || !ntp.Item.bDeleted)
            {
                return Json.Ok(new OrgProgramsRestoreResponse { Result = "Fail", Message = "No archived program with this id." });
            }
            ntp.Item.bDeleted = false;
            return Json.Ok(new OrgProgramsRestoreResponse
            {
                Result = "Success",
                Data = new OrgProgramsRestoreResponseData { NTe = UsedBy(c.Store, ntp, false).ToArray(), EAD = UsedBy(c.Store, ntp, true).ToArray() },
            });
        }

        /// <summary>
        /// Programs/NTe (PUT creates, POST &amp;instance= updates): a session template built on the
        /// preset of the same NTeTemplate.
        /// </summary>
        private static IResult SaveNTe(Caller c)
        {
            OrgProgramsNTe body = Json.Body<OrgProgramsNTe>(c.Context);
            string instance = Json.Query(c.Context, "instance");
            if (body == null || string.IsNullOrWhiteSpace(body.name) || string.IsNullOrWhiteSpace(body.NTeTemplate))
            {
                return Json.Ok(new OrgProgramsNTeLatestResponse { Result = "Fail", Message = "The session needs a name and a type." });
            }
            StoredNTe stored;
            if (string.IsNullOrWhiteSpace(instance))
            {
                StoredNTe preset = c.Store.NTesOf(c.User.OrgId).FirstOrDefault(n => n.IsPreset && string.Equals(n.Item.NTeTemplate, body.NTeTemplate, StringComparison.OrdinalIgnoreCase))
                    ?? c.Store.NTes.FirstOrDefault(n => n.IsPreset);
                GetOrgProgramsResponseNTe item = preset != null ? JsonUtility.FromJson<GetOrgProgramsResponseNTe>(JsonUtility.ToJson(preset.Item)) : new GetOrgProgramsResponseNTe();
                item.Instance = Store.NewId();
                item.CreatedOn = Store.Now();
                item.IsDefault = false;
                item.bDeleted = "false";
                item.UsedInNTp = new List<string>();
                stored = new StoredNTe { OrgId = c.User.OrgId, IsPreset = false, Item = item };
                c.Store.NTes.Add(stored);
            }
            else
            {
                stored = c.Store.FindNTe(instance);
                if (stored == null || stored.OrgId != c.User.OrgId)
                {
                    return Json.Ok(new OrgProgramsNTeLatestResponse { Result = "Fail", Message = "Session not found." });
                }
            }
            GetOrgProgramsResponseNTe nte = stored.Item;
            nte.NTeTemplate = body.NTeTemplate;
            nte.sTitle = body.name.Trim();
            nte.sSDesc = body.description ?? "";
            nte.sLDesc = body.description ?? "";
            nte.sDualTask = body.sDualTask ?? "";
            nte.iTargets = body.iTargets > 0 ? body.iTargets : nte.iTargets;
            nte.fTrialDuration = body.fTrialDuration > 0 ? body.fTrialDuration : nte.fTrialDuration;
            nte.fIndexDuration = (float)body.fIndexDuration;
            nte.fAnswerDuration = (float)body.fAnswerDuration;
            nte.fSpeedOverride = (float)body.fSpeedOverride;
            nte.bCanAdjustSpeed = body.IsGuided;
            nte.sTrialMode = body.IsGuided ? "Adaptive" : "Fixed";
            nte.TargetSetting = body.TargetSetting;
            return Json.Ok(new OrgProgramsNTeLatestResponse
            {
                Result = "Success",
                Data = new OrgProgramsNTeLatestResponseData { LatestNTe = nte.Instance, AllNTes = OrgPrograms.Build(c.Store, c.User).NTe },
            });
        }

        private static bool InActiveProgram(Store store, string orgId, string id)
        {
            return store.NTpsOf(orgId).Where(p => !p.Item.bDeleted).Any(p => UsedBy(store, p, false).Contains(id) || UsedBy(store, p, true).Contains(id));
        }

        private static IResult DeleteNTe(Caller c)
        {
            StoredNTe stored = c.Store.FindNTe(Json.Query(c.Context, "instance"));
            if (stored == null || stored.OrgId != c.User.OrgId)
            {
                return Json.Ok(new OrgProgramsNTeResponse { Result = "Fail", Message = "Session not found." });
            }
            if (InActiveProgram(c.Store, c.User.OrgId, stored.Item.Instance))
            {
                return Json.Ok(new OrgProgramsNTeResponse { Result = "Fail", Message = "The session is used in a program." });
            }
            c.Store.NTes.Remove(stored);
            return Json.Ok(new OrgProgramsNTeResponse { Result = "Success", Data = OrgPrograms.Build(c.Store, c.User).NTe });
        }

        /// <summary>
        /// The session groups of a phase request: a JSON array (or an object holding one) of
        /// OrgProgramsNTPPhGroups.
        /// </summary>
        private static List<OrgProgramsNTPPhGroups> ParseGroups(string text)
        {
            JToken token;
            try
            {
                token = JToken.Parse(string.IsNullOrWhiteSpace(text) ? "[]" : text);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return null;
            }
            if (token is JObject)
            {
                token = ((JObject)token).Properties().Select(p => p.Value).FirstOrDefault(v => v is JArray) ?? new JArray();
            }
            return token is JArray
                ? ((JArray)token).OfType<JObject>().Select(o => JsonUtility.FromJson<OrgProgramsNTPPhGroups>(o.ToString())).ToList()
                : null;
        }

        private static IResult SavePhase(Caller c)
        {
            OrgProgramsNTPPh body = Json.Body<OrgProgramsNTPPh>(c.Context);
            List<OrgProgramsNTPPhGroups> groups = body != null ? ParseGroups(body.SessionGroups) : null;
            if (body == null || string.IsNullOrWhiteSpace(body.name) || groups == null)
            {
                return Json.Ok(new OrgProgramsNTPPhResponse { Result = "Fail", Message = "The phase needs a name and its session groups." });
            }
            string instance = Json.Query(c.Context, "instance");
            StoredPhase stored;
            if (string.IsNullOrWhiteSpace(instance))
            {
                stored = new StoredPhase { OrgId = c.User.OrgId, Item = new GetOrgProgramsResponseNTPPh { Instance = Store.NewId() } };
                c.Store.Phases.Add(stored);
            }
            else
            {
                stored = c.Store.FindPhase(instance);
                if (stored == null || stored.OrgId != c.User.OrgId)
                {
                    return Json.Ok(new OrgProgramsNTPPhResponse { Result = "Fail", Message = "Phase not found." });
                }
            }
            stored.Item.sTitle = body.name.Trim();
            stored.Item.sLDesc = body.description ?? "";
            stored.Item.SessionGroups = groups.Select((g, i) => new GetOrgProgramsResponseNTPPhGroups
            {
                Seq = i + 1,
                NumSessions = g.NumSessions,
                Option1 = g.Option1 ?? "",
                Option2 = g.Option2 ?? "",
                Option3 = g.Option3 ?? "",
                sEADIdPre = "",
                sEADIdPost = "",
            }).ToArray();
            return Json.Ok(new OrgProgramsNTPPhResponse { Result = "Success", Data = OrgPrograms.Build(c.Store, c.User).NTPPh });
        }

        /// <summary>
        /// Programs/NTp (PUT creates, POST &amp;instance= updates). NTPPh is the builder's JSON: its
        /// phases with their session groups. On an update, a phase of the organisation named by
        /// Instance is updated; any other phase, and every phase of a new program (a duplicate
        /// sends its source's phases), becomes a new phase of the organisation.
        /// </summary>
        private static IResult SaveProgram(Caller c)
        {
            OrgProgramsNTp body = Json.Body<OrgProgramsNTp>(c.Context);
            ProgramManager.Data phases = null;
            try
            {
                phases = body != null ? JsonUtility.FromJson<ProgramManager.Data>(body.NTPPh) : null;
            }
            catch (ArgumentException)
            {
            }
            if (body == null || string.IsNullOrWhiteSpace(body.name) || phases == null || phases.Phases == null || phases.Phases.Count == 0)
            {
                return Json.Ok(new GetOrgProgramsResponse { Result = "Fail", Message = "The program needs a name and at least one phase." });
            }
            string instance = Json.Query(c.Context, "instance");
            StoredNTp ntp = string.IsNullOrWhiteSpace(instance) ? null : OwnProgram(c, instance);
            if (!string.IsNullOrWhiteSpace(instance) && ntp == null)
            {
                return Json.Ok(new GetOrgProgramsResponse { Result = "Fail", Message = "Program not found." });
            }
            string name = body.name.Trim();
            if (c.Store.NTpsOf(c.User.OrgId).Any(p => p != ntp && !p.Item.bDeleted && string.Equals(p.Item.sTitle, name, StringComparison.OrdinalIgnoreCase)))
            {
                return Json.Ok(new GetOrgProgramsResponse { Result = "Fail", Message = "A program with this name already exists." });
            }
            List<string> usedIds = phases.Phases.SelectMany(p => p.SessionGroups ?? new List<ProgramManager.NTPPhSG>())
                .SelectMany(g => (g.Options ?? new GetOrgProgramsResponseNTe[0]).Where(o => o != null).Select(o => o.Instance)
                    .Concat(new[] { g.sEADIdPre, g.sEADIdPost }))
                .Where(id => !string.IsNullOrEmpty(id)).ToList();
            if (usedIds.Any(id => c.Store.FindNTe(id) == null && c.Store.FindEAD(id) == null))
            {
                return Json.Ok(new GetOrgProgramsResponse { Result = "Fail", Message = "A session or questionnaire of the program was not found." });
            }

            List<string> phaseIds = new List<string>();
            foreach (ProgramManager.NTPPh phase in phases.Phases)
            {
                StoredPhase stored = ntp == null ? null : c.Store.FindPhase(phase.Instance);
                if (stored == null || stored.OrgId != c.User.OrgId)
                {
                    stored = new StoredPhase { OrgId = c.User.OrgId, Item = new GetOrgProgramsResponseNTPPh { Instance = Store.NewId() } };
                    c.Store.Phases.Add(stored);
                }
                stored.Item.sTitle = string.IsNullOrWhiteSpace(phase.Title) ? "Phase " + (phaseIds.Count + 1) : phase.Title.Trim();
                stored.Item.sLDesc = phase.Description ?? "";
                stored.Item.SessionGroups = (phase.SessionGroups ?? new List<ProgramManager.NTPPhSG>()).Select((g, i) =>
                {
                    string[] options = (g.Options ?? new GetOrgProgramsResponseNTe[0]).Where(o => o != null).Select(o => o.Instance).ToArray();
                    return new GetOrgProgramsResponseNTPPhGroups
                    {
                        Seq = i + 1,
                        NumSessions = g.NumSessions,
                        Option1 = options.Length > 0 ? options[0] : "",
                        Option2 = options.Length > 1 ? options[1] : "",
                        Option3 = options.Length > 2 ? options[2] : "",
                        sEADIdPre = g.sEADIdPre ?? "",
                        sEADIdPost = g.sEADIdPost ?? "",
                    };
                }).ToArray();
                phaseIds.Add(stored.Item.Instance);
            }

            if (ntp == null)
            {
                ntp = new StoredNTp
                {
                    OrgId = c.User.OrgId,
                    OwnerId = c.User.Instance,
                    Item = new GetOrgProgramsResponseNTP { Instance = Store.NewId(), CreatedOn = Store.Now(), IsDefault = false, bDeleted = false },
                };
                c.Store.NTps.Add(ntp);
            }
            ApplyProperties(ntp, body);
            ntp.Item.NTPPh = phaseIds.ToArray();

            GetOrgProgramsResponseData data = OrgPrograms.Build(c.Store, c.User);
            data.NewNTpInstance = ntp.Item.Instance;
            return Json.Ok(new GetOrgProgramsResponse { Result = "Success", Data = data });
        }

        private static void ApplyProperties(StoredNTp ntp, OrgProgramsNTp body)
        {
            ntp.Item.sTitle = string.IsNullOrWhiteSpace(body.name) ? ntp.Item.sTitle : body.name.Trim();
            ntp.Item.sLDesc = body.description ?? ntp.Item.sLDesc ?? "";
            ntp.Item.Purpose = body.purpose ?? ntp.Item.Purpose ?? "";
            ntp.Item.Category = body.category ?? ntp.Item.Category ?? "";
            ntp.Item.ExcludedAdmins = body.excludedAdmins ?? ntp.Item.ExcludedAdmins ?? "";
        }

        private static IResult EditNTpProperties(Caller c)
        {
            StoredNTp ntp = OwnProgram(c, Json.Query(c.Context, "instance"));
            OrgProgramsNTp body = Json.Body<OrgProgramsNTp>(c.Context);
            if (ntp == null || body == null)
            {
                return Json.Fail("Program not found.");
            }
            if (!string.IsNullOrWhiteSpace(body.name) && c.Store.NTpsOf(c.User.OrgId).Any(p => p != ntp && !p.Item.bDeleted && string.Equals(p.Item.sTitle, body.name.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                return Json.Fail("A program with this name already exists.");
            }
            ApplyProperties(ntp, body);
            return Json.Success();
        }

        /// <summary>
        /// Programs/EAD (PUT creates, POST &amp;instance= updates): a questionnaire from the builder's
        /// pages; questions without an Instance get one.
        /// </summary>
        private static IResult SaveEAD(Caller c)
        {
            OrgProgramsEAD body = Json.Body<OrgProgramsEAD>(c.Context);
            if (body == null || string.IsNullOrWhiteSpace(body.Title) || body.EADItems == null || body.EADItems.Count == 0)
            {
                return Json.Ok(new OrgProgramsEADResponse { Result = "Fail", Message = "The questionnaire needs a title and at least one page." });
            }
            string instance = Json.Query(c.Context, "instance");
            StoredEAD stored;
            if (string.IsNullOrWhiteSpace(instance))
            {
                stored = new StoredEAD { OrgId = c.User.OrgId, Item = new GetOrgProgramsResponseEAD { Instance = Store.NewId(), CreatedOn = Store.Now() } };
                c.Store.EADs.Add(stored);
            }
            else
            {
                stored = c.Store.FindEAD(instance);
                if (stored == null || stored.OrgId != c.User.OrgId)
                {
                    return Json.Ok(new OrgProgramsEADResponse { Result = "Fail", Message = "Questionnaire not found." });
                }
            }
            foreach (EADQuestion question in body.EADItems.SelectMany(p => p.Items ?? new List<EADSubItem>()).SelectMany(s => s.Items ?? new List<EADQuestion>()))
            {
                if (string.IsNullOrWhiteSpace(question.Instance))
                {
                    question.Instance = Store.NewId();
                }
            }
            stored.Item.Title = new MultiLanguageText(body.Title.Trim());
            stored.Item.Items = body.EADItems;
            return Json.Ok(new OrgProgramsEADResponse { Result = "Success", Data = OrgPrograms.Build(c.Store, c.User).EAD });
        }

        private static IResult DeleteEAD(Caller c)
        {
            StoredEAD stored = c.Store.FindEAD(Json.Query(c.Context, "instance"));
            if (stored == null || stored.OrgId != c.User.OrgId)
            {
                return Json.Ok(new OrgProgramsEADResponse { Result = "Fail", Message = "Questionnaire not found." });
            }
            if (InActiveProgram(c.Store, c.User.OrgId, stored.Item.Instance) || c.Store.NTesOf(c.User.OrgId).Any(n => n.Item.sEADId == stored.Item.Instance))
            {
                return Json.Ok(new OrgProgramsEADResponse { Result = "Fail", Message = "The questionnaire is used in a program." });
            }
            c.Store.EADs.Remove(stored);
            return Json.Ok(new OrgProgramsEADResponse { Result = "Success", Data = OrgPrograms.Build(c.Store, c.User).EAD });
        }
    }
}
