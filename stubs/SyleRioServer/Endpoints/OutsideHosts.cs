// Stands in for the fixed outside hosts the app names (*.example): the PDF report service, the terms file, the ping service, the media storage's upload templates and its public files.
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
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace SyleRioServer.Endpoints
{
    public static class OutsideHosts
    {
        private const int LinesPerPage = 50;
        private const int LineWidth = 95;

        /// <summary>
        /// The columns of each upload template (media storage, /UploadTemplates/&lt;name&gt;.xlsx).
        /// </summary>
        private static readonly Dictionary<string, string[]> Templates = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "InviteUserTemplate", new[] { "First Name", "Last Name", "Email" } },
            { "CreateUserTemplate", new[] { "First Name", "Last Name" } },
            { "InviteUserPackageTemplate", new[] { "First Name", "Last Name", "Email", "Package" } },
            { "CreateUserPackageTemplate", new[] { "First Name", "Last Name", "Package" } },
            { "InviteTrainerTemplate", new[] { "First Name", "Last Name", "Email" } },
        };

        public static void Map(WebApplication app)
        {
            app.MapGet("/", () => Results.Text("pong", "text/plain", Encoding.UTF8));
            app.MapPost("/api/report", (HttpContext ctx) => Report(ctx));
            app.MapGet("/terms.txt", (HttpContext ctx) => Terms(ctx.RequestServices.GetRequiredService<Store>()));
            app.MapGet("/UploadTemplates/{file}", (string file) => UploadTemplate(file));
            app.MapGet("/public/{**path}", (HttpContext ctx, string path) => PublicFile(ctx.RequestServices.GetRequiredService<Store>(), "public/" + path));
        }

        /// <summary>
        /// A file of the storage's public part (org logos, news pages and images), stored under
        /// "public/" in the store's files; no signed link is needed.
        /// </summary>
        private static IResult PublicFile(Store store, string path)
        {
            lock (store.Lock)
            {
                StoredFile file = store.Files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
                if (file == null)
                {
                    return Json.NotFound("The file " + path);
                }
                return Results.Bytes(Convert.FromBase64String(file.Base64 ?? ""), string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType);
            }
        }

        private static IResult Terms(Store store)
        {
            lock (store.Lock)
            {
                return Results.Text(store.TermsText ?? "", "text/plain", Encoding.UTF8);
            }
        }

        /// <summary>
        /// The report service: a PDF listing the values of the JSON payload it is sent, one per line.
        /// </summary>
        private static IResult Report(HttpContext ctx)
        {
            string body = Json.BodyText(ctx);
            JToken payload;
            try
            {
                payload = JToken.Parse(body);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return Json.Error(400, "The report payload is not valid JSON.");
            }
            List<string> lines = new List<string>();
            Flatten(payload, "", lines);
            JToken name = payload.SelectToken("template.name");
            string title = "VELVOLIO report" + (name != null ? ": " + name : "");
            return Results.File(Pdf(title, lines), "application/pdf", "report.pdf");
        }

        private static void Flatten(JToken token, string path, List<string> lines)
        {
            if (token is JObject obj)
            {
                foreach (JProperty property in obj.Properties())
                {
                    Flatten(property.Value, path.Length == 0 ? property.Name : path + "." + property.Name, lines);
                }
            }
            else if (token is JArray array && array.Any(t => t is JObject || t is JArray && t.Any(u => u is JObject)))
            {
                for (int i = 0; i < array.Count; i++)
                {
                    Flatten(array[i], path + "[" + i + "]", lines);
                }
            }
            else
            {
                string value = token is JValue v ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : token.ToString(Newtonsoft.Json.Formatting.None);
                lines.Add(path + ": " + value);
            }
        }

        /// <summary>
        /// A minimal PDF: Helvetica text, LinesPerPage lines a page, long lines wrapped.
        /// </summary>
        private static byte[] Pdf(string title, List<string> lines)
        {
            List<string> wrapped = new List<string> { title, "" };
            foreach (string line in lines)
            {
                string text = new string(line.Select(c => c >= 32 && c < 127 ? c : '?').ToArray());
                for (int i = 0; i < text.Length || i == 0; i += LineWidth)
                {
                    wrapped.Add((i > 0 ? "    " : "") + text.Substring(i, Math.Min(LineWidth, text.Length - i)));
                }
            }
            List<List<string>> pages = new List<List<string>>();
            for (int i = 0; i < wrapped.Count; i += LinesPerPage)
            {
                pages.Add(wrapped.Skip(i).Take(LinesPerPage).ToList());
            }

            // Objects: 1 catalogue, 2 page tree, 3 font, then a page and its content per page.
            List<string> objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            for (int i = 0; i < pages.Count; i++)
            {
                StringBuilder content = new StringBuilder("BT /F1 10 Tf 14 TL 50 750 Td\n");
                foreach (string line in pages[i])
                {
                    content.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
                }
                content.Append("ET");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }

            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>
        /// An upload template: a one-sheet workbook holding the template's header row.
        /// </summary>
        private static IResult UploadTemplate(string file)
        {
            string[] columns;
            if (!file.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || !Templates.TryGetValue(file.Substring(0, file.Length - 5), out columns))
            {
                return Json.NotFound("The template " + file);
            }
            string cells = string.Concat(columns.Select((c, i) => "<c r=\"" + (char)('A' + i) + "1\" t=\"inlineStr\"><is><t>" + SecurityElement.Escape(c) + "</t></is></c>"));
            Dictionary<string, string> parts = new Dictionary<string, string>
            {
                { "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>" },
                { "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>" },
                { "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Users\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>" },
                { "xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>" },
                { "xl/worksheets/sheet1.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\">" + cells + "</row></sheetData></worksheet>" },
            };
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (KeyValuePair<string, string> part in parts)
                    {
                        using (StreamWriter writer = new StreamWriter(zip.CreateEntry(part.Key).Open(), new UTF8Encoding(false)))
                        {
                            writer.Write(part.Value);
                        }
                    }
                }
                return Results.File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", file);
            }
        }
    }
}
