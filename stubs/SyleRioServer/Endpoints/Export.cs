// Stands in for the SyleRio web service's data export: the selected users' details, sessions and questionnaire answers as an xlsx workbook.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace SyleRioServer.Endpoints
{
    public static class Export
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/api/Admin/GetOrgEADs", (HttpContext ctx) => Auth.HandleAdmin(ctx, c => Json.Ok(new EADListResponse
            {
                Result = "Success",
                Data = c.Store.EADsOf(c.User.OrgId).Where(e => !e.Item.bDeleted)
                    .Select(e => new EADListResponseData { Instance = e.Item.Instance, Title = e.Item.Title }).ToArray(),
            })));
            app.MapPost("/api/admin/Export{tableType}", (HttpContext ctx, string tableType) => Auth.HandleAdmin(ctx, c => ExportTable(c, tableType)));
        }

        /// <summary>
        /// admin/ExportUsers|ExportAdmins|ExportGroups&amp;Order=: the rows picked (Items, or with
        /// Exclude every row the filters match but Items), and for their end users the sessions
        /// and the chosen questionnaires' answers between DateFrom and DateTo. Data is the xlsx in
        /// base64.
        /// </summary>
        private static IResult ExportTable(Caller c, string tableType)
        {
            PostExportData body = Json.Body<PostExportData>(c.Context);
            if (body == null)
            {
                return Json.Fail("Nothing to export.");
            }
            string[] items = (body.Items ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            Store store = c.Store;
            List<User> users;
            switch (tableType.ToLowerInvariant())
            {
                case "users":
                    users = PickUsers(c, items, body.Exclude, false);
                    break;
                case "admins":
                    List<User> trainers = PickUsers(c, items, body.Exclude, true);
                    users = trainers.Concat(store.UsersOf(c.User.OrgId).Where(u => u.Role == "END_USER" && trainers.Any(t => t.Instance == u.AdminId))).ToList();
                    break;
                case "groups":
                    List<Group> groups = Tables.FilterGroups(c).Where(g => body.Exclude != items.Contains(g.Instance)).ToList();
                    users = store.UsersOf(c.User.OrgId).Where(u => u.Role == "END_USER" && groups.Any(g => g.Instance == u.GroupId) && Tables.CanManage(c, u)).ToList();
                    break;
                default:
                    return Json.Fail("Unknown table.");
            }
            if (users.Count == 0)
            {
                return Json.Fail("Nothing to export.");
            }

            List<OrgUser> rows = Tables.Sort(c.Context, users.Select(u => Tables.UserRow(store, u)).ToList());
            Dictionary<string, List<string[]>> sheets = new Dictionary<string, List<string[]>>();
            List<string[]> userSheet = new List<string[]> { new[] { "Id", "First name", "Last name", "E-mail", "Role", "Trainer", "Group", "Status", "User type", "Sessions", "Last session", "Initial baseline", "Final baseline" } };
            userSheet.AddRange(rows.Select(r => new[]
            {
                r.Instance, r.FirstName, r.LastName, r.Email, r.Role, r.AdminName, r.GroupName, r.CurStatus, r.UserType,
                Math.Max(0, r.SessionNumber - 1).ToString(CultureInfo.InvariantCulture), r.LastSessionDate,
                store.InitialBaseline(r.Instance).ToString("0.###", CultureInfo.InvariantCulture), store.FinalBaseline(r.Instance).ToString("0.###", CultureInfo.InvariantCulture),
            }));
            sheets["Users"] = userSheet;

            DateTime from = Store.ParseDate(body.DateFrom) ?? DateTime.MinValue;
            DateTime to = Store.ParseDate(body.DateTo) ?? DateTime.MaxValue;
            Func<string, bool> inRange = date =>
            {
                DateTime? d = Store.ParseDate(date);
                return d.HasValue && d.Value >= from && d.Value <= to;
            };
            if (body.ExportSessions)
            {
                List<string[]> sessions = new List<string[]> { new[] { "User id", "First name", "Last name", "Session", "Date", "Program", "Phase", "Session type", "Targets", "Trials", "Score", "fNormAt4", "Dual task", "Open training" } };
                foreach (OrgUser r in rows)
                {
                    sessions.AddRange(store.SessionsOf(r.Instance).Select(s => s.Data).Where(s => inRange(s.dDateRun)).Select(s => new[]
                    {
                        r.Instance, r.FirstName, r.LastName, (s.SessionNumber + 1).ToString(CultureInfo.InvariantCulture), s.dDateRun, s.sNTPTitle, s.sNTPPhTitle, s.sNTeTitle,
                        s.iTargets.ToString(CultureInfo.InvariantCulture), s.iTrials.ToString(CultureInfo.InvariantCulture),
                        s.fScore.ToString("0.###", CultureInfo.InvariantCulture), s.fNormAt4.ToString("0.###", CultureInfo.InvariantCulture), s.sDualTask, s.bOpenTraining ? "yes" : "no",
                    }));
                }
                sheets["Sessions"] = sessions;
            }
            if (body.ExportQuestionnaire)
            {
                string[] chosen = (body.Questionnaires ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                List<string[]> answers = new List<string[]> { new[] { "User id", "First name", "Last name", "Questionnaire", "Date", "Session", "Question", "Answer" } };
                foreach (OrgUser r in rows)
                {
                    foreach (StoredEadResult result in store.EadResults.Where(e => e.UserId == r.Instance && (chosen.Length == 0 || chosen.Contains(e.Data.Instance)) && inRange(e.Data.Date)))
                    {
                        JObject parsed;
                        try
                        {
                            parsed = JObject.Parse(string.IsNullOrEmpty(result.Data.Answers) ? "{}" : result.Data.Answers);
                        }
                        catch (Newtonsoft.Json.JsonException)
                        {
                            continue;
                        }
                        answers.AddRange(parsed.Properties().Select(p => new[] { r.Instance, r.FirstName, r.LastName, result.Data.Title, result.Data.Date, result.Data.SessionId, p.Name, p.Value.ToString() }));
                    }
                }
                sheets["Questionnaires"] = answers;
            }
            return Json.Success(Convert.ToBase64String(Xlsx(sheets)));
        }

        private static List<User> PickUsers(Caller c, string[] items, bool exclude, bool admins)
        {
            return exclude
                ? Tables.FilterUsers(c, admins).Where(u => !items.Contains(u.Instance)).ToList()
                : c.Store.UsersOf(c.User.OrgId).Where(u => items.Contains(u.Instance) && Tables.CanManage(c, u)).ToList();
        }

        /// <summary>
        /// A minimal xlsx workbook: one worksheet per entry, cells as inline strings.
        /// </summary>
        private static byte[] Xlsx(Dictionary<string, List<string[]>> sheets)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    List<string> names = sheets.Keys.ToList();
                    Action<string, string> add = (path, text) =>
                    {
                        using (StreamWriter writer = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false)))
                        {
                            writer.Write(text);
                        }
                    };
                    const string header = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
                    add("[Content_Types].xml", header + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                        + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                        + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                        + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                        + string.Concat(names.Select((n, i) => "<Override PartName=\"/xl/worksheets/sheet" + (i + 1) + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"))
                        + "</Types>");
                    add("_rels/.rels", header + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                        + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                    add("xl/workbook.xml", header + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
                        + string.Concat(names.Select((n, i) => "<sheet name=\"" + SecurityElement.Escape(n) + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>"))
                        + "</sheets></workbook>");
                    add("xl/_rels/workbook.xml.rels", header + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                        + string.Concat(names.Select((n, i) => "<Relationship Id=\"rId" + (i + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + (i + 1) + ".xml\"/>"))
                        + "</Relationships>");
                    for (int i = 0; i < names.Count; i++)
                    {
                        StringBuilder sheet = new StringBuilder(header + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
                        foreach (string[] row in sheets[names[i]])
                        {
                            sheet.Append("<row>");
                            foreach (string cell in row)
                            {
                                sheet.Append("<c t=\"inlineStr\"><is><t>").Append(SecurityElement.Escape(cell ?? "")).Append("</t></is></c>");
                            }
                            sheet.Append("</row>");
                        }
                        add("xl/worksheets/sheet" + (i + 1) + ".xml", sheet.Append("</sheetData></worksheet>").ToString());
                    }
                }
                return stream.ToArray();
            }
        }
    }
}
