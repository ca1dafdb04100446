/*
 * Checks user-entered fields and a user-import CSV. The field checks return bool, and
 * ValidateBirthDate reuses ValidateBirthYear. ValidateImportUserCSV reads the whole file and
 * reports through one callback whose arguments are success, a line number, a detail string, a user
 * count and a license list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Used by the user management modal to validate entered data.
/// </summary>
public class ValidationUtils : MonoBehaviour
{
    public static bool ValidateEmail(string email)
    {
        var regexEmailValidation = @"^(.+)@(.{2,})\.(.{2,})$";
        return email != null && Regex.IsMatch(email, regexEmailValidation);
    }

    /// <summary>
    /// At least 8 characters, with capital and lowercase letters and either a number or a symbol.
    /// </summary>
    public static bool ValidatePassword(string password)
    {
        // Any non-letter, including a space, counts as the number or symbol: "Password1" passes,
        // "Password" fails.
        return password != null && password.Length >= 8
            && password.Any(char.IsUpper) && password.Any(char.IsLower)
            && password.Any(c => !char.IsLetter(c));
    }

    public static bool ValidateBirthYear(string year)
    {
        int yearInt;
        // Both bounds are exclusive, so only 1901 through 2015 pass; text that is not a number
        // fails.
        return Int32.TryParse(year, out yearInt) && yearInt > 1900 && yearInt < 2016;
    }

    /// <summary>
    /// Accepts only the exact MM/dd/yyyy form, so "03/07/1990" passes and "3/7/1990" fails. A parse
    /// failure, including null input, leaves dateTime as the current time. A year out of range also
    /// returns false, but dateTime then keeps the parsed date.
    /// </summary>
    public static bool ValidateBirthDate(string date, out DateTime dateTime)
    {
        dateTime = DateTime.Now;
        try
        {
            dateTime = DateTime.ParseExact(date, "MM/dd/yyyy", CultureInfo.InvariantCulture);
            if (!ValidateBirthYear(dateTime.Year.ToString()))
            {
                throw new Exception();
            }
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }

    public static bool ValidateDate(string value, out DateTime dateTime)
    {
        // Formats are tried in order and the first match wins, allowing padded or unpadded month
        // and day with slashes or dashes. On failure dateTime is DateTime.MinValue.
        return DateTime.TryParseExact(value, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime)
          || DateTime.TryParseExact(value, "M/d/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime)
          || DateTime.TryParseExact(value, "MM-dd-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime)
          || DateTime.TryParseExact(value, "M-d-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime);
    }

    public static void ValidateImportUserCSV(string path, bool hasUserPackage, Action<bool, int, string, int, List<UserLicenseType>> callback)
    {
        try
        {
            int numUsers = 0;
            List<UserLicenseType> users = new List<UserLicenseType>();

            //Open file to validate
            using (StreamReader sr = new StreamReader(path))
            {
                string header = sr.ReadLine();
                if (header == null)
                {
                    callback(false, 0, "No header found", 0, null);
                    return;
                }

                //Process header
                string[] headers = header.Split(',');
                if (headers.Length == 0)
                {
                    callback(false, 0, "No header found", 0, null);
                    return;
                }
                int headerFirstName = -1;
                int headerLastName = -1;
                int headerPassword = -1;
                int headerEmail = -1;
                int headerStatus = -1;
                int headerUserType = -1;

                // Columns match by case-insensitive substring, and the first matching branch wins,
                // so "Email Status" counts as email. A later column matching the same name
                // replaces the earlier index.
                for (int i = 0; i < headers.Length; i++)
                {
                    var h = headers[i].ToLower();
                    if (h.Contains("first name"))
                    {
                        headerFirstName = i;
                    }
                    else if (h.Contains("last name"))
                    {
                        headerLastName = i;
                    }
                    else if (h.Contains("password"))
                    {
                        headerPassword = i;
                    }
                    else if (h.Contains("email"))
                    {
                        headerEmail = i;
                    }
                    else if (h.Contains("status"))
                    {
                        headerStatus = i;
                    }
                    else if (h.Contains("user type"))
                    {
                        headerUserType = i;
                    }
                }
                // A password column selects the new format, which also needs first and last name
                // columns. Without a password column, the old format needs an email column. Both
                // formats need a status column.
                bool isNewFormat = headerPassword != -1;
                bool isValidNewHeader = isNewFormat && headerFirstName != -1 && headerLastName != -1 && headerPassword != -1;
                bool isOldFormat = !isNewFormat && headerEmail != -1;
                if ((!isValidNewHeader && !isOldFormat) || headerStatus == -1)
                {
                    callback(false, 0, "Invalid header format", 0, null);
                    return;
                }

                //Process users
                int line = 2; //start at 2 because header is 1, and then plus i
                string entry;
                while ((entry = sr.ReadLine()) != null)
                {
                    //Skip empty lines
                    if (entry.Trim().Replace(",", "").Replace(" ", "").Length == 0)
                    {
                        continue;
                    }

                    var tokens = entry.Split(',');
                    var email = headerEmail != -1 ? tokens[headerEmail].Trim() : "";
                    bool isValidNewUser = isNewFormat && tokens[headerFirstName].Trim().Length != 0
                        && tokens[headerLastName].Trim().Length != 0 && tokens[headerPassword].Trim().Length != 0;
                    bool isValidOldUser = isOldFormat && email.Length != 0;

                    // A row missing a required value for its format, or missing a status, fails
                    // with its line and the whole row text.
                    if ((!isValidNewUser && !isValidOldUser) || tokens[headerStatus].Trim().Length == 0)
                    {
                        callback(false, line, entry, 0, null);
                        return;
                    }

                    //Validate email
                    if (!string.IsNullOrWhiteSpace(email) || !isNewFormat)
                    {
                        if (!ValidateEmail(email))
                        {
                            callback(false, line, email, 0, null);
                            return;
                        }
                    }

                    //Validate status
                    if (!tokens[headerStatus].Equals("Active", StringComparison.OrdinalIgnoreCase) &&
                        !tokens[headerStatus].Equals("Inactive", StringComparison.OrdinalIgnoreCase))
                    {
                        callback(false, line, tokens[headerStatus], 0, null);
                        return;
                    }
                    else
                    {
                        // Only Active rows add a license: Baseline when there is a user package
                        // and the user type cell contains "baseline", otherwise Full. Inactive
                        // rows still count in numUsers, so two Active rows and one Inactive row
                        // give a count of 3 and a two-item list.
                        if (tokens[headerStatus].Equals("Active", StringComparison.OrdinalIgnoreCase))
                        {
                            if (hasUserPackage && headerUserType != -1 && tokens[headerUserType].ToLower().Contains("baseline"))
                            {
                                users.Add(UserLicenseType.Baseline);
                            }
                            else
                            {
                                users.Add(UserLicenseType.Full);
                            }
                        }
                    }

                    line++;
                    numUsers++;
                }
                // line is still 2 only when no row was accepted, meaning the file held only a
                // header and blank rows.
                if (line == 2)
                {
                    callback(false, 0, "No entries", 0, null);
                    return;
                }
            }

            //everything is correct
            callback(true, 0, "", numUsers, users);
        }
        catch
        {
            // Any exception while opening or parsing the file, such as the file being locked, ends
            // here and is reported with line -1.
            callback(false, -1, "", 0, null);
            NotificationsManager.ShowNotification(NotificationType.ERROR, "The file is already in use by another application. Please close it and try again.", 8);
        }
    }
}
