// Stands in for the SyleRio web service's billing calls: licences, card, addresses, invoices and the subscription; nothing is charged and an account stays unpaid unless a test sets it paid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SyleRioServer.Endpoints
{
    public static class Billing
    {
        private const string Unpaid = "This account has no paid subscription.";

        public static void Map(WebApplication app)
        {
            app.MapGet("/api/admin/GetDetailedLicensingInfo", (HttpContext ctx) => Auth.HandleAdmin(ctx, GetDetailedLicensingInfo));
            // An end user's billing page reads it too (403 would log them out): no invoices or
            // addresses of the organisation's for them.
            app.MapGet("/api/Admin/GetInvoiceList", (HttpContext ctx) => Auth.Handle(ctx, c => Json.Ok(new InvoiceList
            {
                Result = "Success",
                Data = !c.IsAdmin ? new InvoiceListData { List = new InvoiceListInfo[0], ShippingAddress = new InvoiceAddress(), BillingAddress = new InvoiceAddress(), TaxNumbers = new TaxNumbers() } : new InvoiceListData
                {
                    List = c.Org.Invoices.ToArray(),
                    ShippingAddress = c.Org.ShippingAddress ?? new InvoiceAddress(),
                    BillingAddress = c.Org.IsBillingSameAsShipping ? c.Org.ShippingAddress ?? new InvoiceAddress() : c.Org.BillingAddress ?? new InvoiceAddress(),
                    IsBillingSameAsShipping = c.Org.IsBillingSameAsShipping,
                    TaxNumbers = c.Org.TaxNumbers ?? new TaxNumbers(),
                },
            })));
            app.MapGet("/api/Account/GetPaymentInfo", (HttpContext ctx) => Auth.Handle(ctx, c => Json.Ok(new PaymentInfoData { Result = "Success", Data = PaymentOf(c.Org) })));
            app.MapGet("/api/Admin/GeneratePDFInvoice", (HttpContext ctx) => Auth.HandleAdmin(ctx, GeneratePDFInvoice));
            app.MapGet("/api/Account/GetLicenseStatus", (HttpContext ctx) => Auth.Handle(ctx, c => LicenseStatusOf(c)));
            app.MapPost("/api/Account/ReactivateSubscription", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                if (c.Org == null || !c.Org.IsPaid)
                {
                    return Json.Ok(new LicenseStatus { Result = "Fail", Message = Unpaid });
                }
                c.User.IsAutoRenew = true;
                c.User.LicenseTerminationDate = "";
                // A new period starts today.
                c.User.LicenseExpirationDate = Store.ToApiDate(c.Org.PlanFrequency == "Yearly" ? DateTime.UtcNow.AddYears(1) : DateTime.UtcNow.AddMonths(1));
                return LicenseStatusOf(c);
            }));
            app.MapPut("/api/admin/UpdatePaymentInfo", (HttpContext ctx) => Auth.HandleAdmin(ctx, UpdatePaymentInfo));
            app.MapPut("/api/admin/UpdateBillingShippingAddresses", (HttpContext ctx) => Auth.HandleAdmin(ctx, c =>
            {
                PutUpdateAddresses body = Json.Body<PutUpdateAddresses>(c.Context);
                if (body == null || body.ShippingAddress == null || (!body.IsBillingSameAsShipping && body.BillingAddress == null))
                {
                    return Json.Fail("The addresses are missing.");
                }
                c.Org.ShippingAddress = body.ShippingAddress;
                c.Org.BillingAddress = body.IsBillingSameAsShipping ? body.ShippingAddress : body.BillingAddress;
                c.Org.IsBillingSameAsShipping = body.IsBillingSameAsShipping;
                return Json.Success();
            }));
            app.MapPost("/api/Admin/UpgradeOrgLicenseTier", (HttpContext ctx) => Auth.HandleAdmin(ctx, c =>
            {
                int needed = Json.QueryInt(ctx, "neededLicenses", 0);
                if (needed <= 0)
                {
                    return Json.Fail("The number of licences is missing.");
                }
                if (!c.Org.IsPaid)
                {
                    return Json.Fail(Unpaid + " The licence tier cannot be upgraded.");
                }
                LicencePool pool = c.Store.FindLicence(c.Org, "Full");
                if (pool == null)
                {
                    pool = new LicencePool { Type = "Full", PaymentType = "upfront" };
                    c.Org.Licences.Add(pool);
                }
                pool.Total += needed;
                return Json.Success(pool.Total.ToString(CultureInfo.InvariantCulture));
            }));
        }

        private static PaymentInfo PaymentOf(Org org)
        {
            return new PaymentInfo
            {
                FusebillId = org != null ? org.FusebillId ?? "" : "",
                MaskedCardNumber = org != null ? org.MaskedCardNumber ?? "" : "",
                ExpirationMonth = org != null ? org.CardExpirationMonth : 0,
                ExpirationYear = org != null ? org.CardExpirationYear : 0,
                Currency = org != null ? org.Currency ?? "CAD" : "CAD",
            };
        }

        private static IResult GetDetailedLicensingInfo(Caller c)
        {
            Store store = c.Store;
            Org org = c.Org;
            List<User> endUsers = store.UsersOf(org.Instance).Where(u => u.Role == "END_USER").ToList();
            LicencePool baseline = store.FindLicence(org, "Baseline");
            DateTime now = DateTime.UtcNow;
            return Json.Ok(new LicenseDetailedInfoData
            {
                Result = "Success",
                Data = new OrgLicenseDetailed
                {
                    CurrentPeriodDate = Store.ToApiDate(new DateTime(now.Year, now.Month, 1)),
                    PendingInvitations = endUsers.Count(u => u.IsInvite),
                    RemainingBaselineLicenses = store.LicencesLeft(org, "Baseline") == int.MaxValue ? 0 : store.LicencesLeft(org, "Baseline"),
                    TotalBaselineLicenses = baseline != null ? baseline.Total : 0,
                    LicensesSetToRenew = endUsers.Count(u => !u.IsInvite && u.CurStatus == "0" && u.IsAutoRenew),
                    PreviousPeriodDate = "",
                    // Nothing was ever charged, so there is no previous billing period.
                    PAYGNoPreviousPeriod = !org.IsPaid || org.Invoices.Count == 0,
                    PAYGPreviousPeriodRenewedLicenses = 0,
                    PAYGCurrentPeriodRenewedLicenses = org.IsPaid ? endUsers.Count(u => !u.IsInvite && u.CurStatus == "0" && u.IsAutoRenew) : 0,
                    PlanFrequency = org.PlanFrequency ?? "",
                    ExternalLicensesUserPaid = 0,
                },
            });
        }

        /// <summary>
        /// The signed-in user's subscription; an unpaid account has none.
        /// </summary>
        private static IResult LicenseStatusOf(Caller c)
        {
            if (c.Org == null || !c.Org.IsPaid)
            {
                return Json.Ok(new LicenseStatus { Result = "Fail", Message = Unpaid });
            }
            bool yearly = c.Org.PlanFrequency == "Yearly";
            DateTime? expiry = Store.ParseDate(c.User.LicenseExpirationDate);
            DateTime next = expiry ?? (yearly ? DateTime.UtcNow.AddYears(1) : DateTime.UtcNow.AddMonths(1));
            return Json.Ok(new LicenseStatus
            {
                Result = "Success",
                Data = new LicenseStatusData
                {
                    Status = expiry.HasValue && expiry.Value < DateTime.UtcNow ? "expired" : "active",
                    RemainingInterval = c.User.IsAutoRenew ? -1 : 0,
                    ProductName = "VELVOLIO " + (c.Org.PlanFrequency ?? ""),
                    NextRechargeDate = Store.ToApiDate(next),
                    IsTaxIncluded = false,
                    Amount = 0f,
                    Frequency = c.Org.PlanFrequency ?? "Monthly",
                    FrequencyCount = 1,
                },
            });
        }

        /// <summary>
        /// admin/UpdatePaymentInfo: keeps the card masked (its last four digits); no charge is made.
        /// </summary>
        private static IResult UpdatePaymentInfo(Caller c)
        {
            PutUpdatePaymentInfo body = Json.Body<PutUpdatePaymentInfo>(c.Context);
            string digits = new string((body?.CardNumber ?? "").Where(char.IsDigit).ToArray());
            int month;
            int year;
            if (body == null || digits.Length < 12 || digits.Length > 19 || !Luhn(digits)
                || !int.TryParse(body.ExpirationMonth, out month) || month < 1 || month > 12
                || !int.TryParse(body.ExpirationYear, out year) || (body.CVV ?? "").Length < 3)
            {
                return Json.Ok(new UpdatePaymentInfoResponse { Result = "Fail", Message = "The card details are not valid." });
            }
            year = year < 100 ? 2000 + year : year;
            if (new DateTime(year, month, 1).AddMonths(1) <= DateTime.UtcNow)
            {
                return Json.Ok(new UpdatePaymentInfoResponse { Result = "Fail", Message = "The card has expired." });
            }
            Org org = c.Org;
            org.CardFirstName = body.FirstName;
            org.CardLastName = body.LastName;
            org.MaskedCardNumber = new string('*', digits.Length - 4) + digits.Substring(digits.Length - 4);
            org.CardExpirationMonth = month;
            org.CardExpirationYear = year % 100;
            org.FusebillId = string.IsNullOrEmpty(org.FusebillId) ? Store.NewId() : org.FusebillId;
            return Json.Ok(new UpdatePaymentInfoResponse { Result = "Success", Data = PaymentOf(org) });
        }

        private static bool Luhn(string digits)
        {
            int sum = 0;
            for (int i = 0; i < digits.Length; i++)
            {
                int d = digits[digits.Length - 1 - i] - '0';
                if (i % 2 == 1)
                {
                    d = d * 2 > 9 ? d * 2 - 9 : d * 2;
                }
                sum += d;
            }
            return sum % 10 == 0;
        }

        /// <summary>
        /// Admin/GeneratePDFInvoice&amp;invoiceId=: the invoice as a PDF, in base64.
        /// </summary>
        private static IResult GeneratePDFInvoice(Caller c)
        {
            InvoiceListInfo invoice = c.Org.Invoices.FirstOrDefault(i => i.InvoiceNumber == Json.Query(c.Context, "invoiceId"));
            if (invoice == null)
            {
                return Json.Fail("Invoice not found.");
            }
            List<string> lines = new List<string>
            {
                "Organisation: " + c.Org.Name,
                "Invoice number: " + invoice.InvoiceNumber,
                "Date: " + invoice.InvoiceDate,
            };
            foreach (InvoiceItem item in invoice.Items ?? new InvoiceItem[0])
            {
                lines.Add(item.Name + " (" + item.Type + "): " + item.NbOfUsers + " users, " + item.BaseAmount.ToString("0.00", CultureInfo.InvariantCulture) + " less " + item.Discount.ToString("0.00", CultureInfo.InvariantCulture));
            }
            lines.Add("Subtotal: " + invoice.InvoiceSubtotal.ToString("0.00", CultureInfo.InvariantCulture) + " " + invoice.InvoiceCurrency);
            foreach (InvoiceTax tax in invoice.Taxes ?? new InvoiceTax[0])
            {
                lines.Add(tax.Name + " (" + tax.Rate.ToString(CultureInfo.InvariantCulture) + "%): " + tax.Value.ToString("0.00", CultureInfo.InvariantCulture));
            }
            lines.Add("Total: " + invoice.InvoiceAmount.ToString("0.00", CultureInfo.InvariantCulture) + " " + invoice.InvoiceCurrency);
            return Json.Success(Convert.ToBase64String(PdfWriter("Invoice " + invoice.InvoiceNumber, lines)));
        }

        /// <summary>
        /// The hand-written PDF of the report service stand-in (OutsideHosts.Pdf), shared.
        /// </summary>
        private static byte[] PdfWriter(string title, List<string> lines)
        {
            MethodInfo pdf = typeof(OutsideHosts).GetMethod("Pdf", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            return (byte[])pdf.Invoke(null, new object[] { title, lines });
        }
    }
}
