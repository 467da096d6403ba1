/*
 * Extension methods that turn stored entities and Microsoft Graph objects into group names,
 * localized status text, alerts, spreadsheets and activation requests. Group names are built in
 * layers: RemoveSpecialCharacters cleans raw names, BuildLocationGroupNamePrefix turns a location
 * short code into the prefix that each location group method appends to, and
 * GetTokenPrefixForGroupName supplies the token segment of app install and remove group names.
 * Status and summary methods read text from an optional IStringLocalizer and fall back to built-in
 * English. Each alert source pairs a BuildAlertEntity, which keys the new alert by BuildIssueId,
 * with an UpdateAlert that refreshes an existing alert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Lumagate.Data.TableStorage;
using Lumagate.Internal.Activation.Models;
using Lumagate.StringHelpers;
using Microsoft.Extensions.Localization;
using Microsoft.Graph.Models;
using DorneNo.Common.Entities;
using OfficeOpenXml;
using OfficeOpenXml.Table;

namespace DorneNo.Common;

/// <summary>
/// Holds no fields, so no method depends on an earlier call. Results depend only on the arguments,
/// the current thread culture and, for alerts, issue ids and activation counts, the current UTC
/// time.
/// </summary>
public static class GeneralExtensions
    {
        /// <summary>
        /// Creates an Excel stream containing a table of devices from the `deviceList` and their associated locations from `locationList`.
        /// </summary>
        /// <param name="deviceList">List of DeviceEntity.</param>
        /// <param name="locationList">List of LocationEntity.</param>
        /// <param name="timeZoneId">TimeZoneId (optional) for the time conversion of the LastSync time. TimeZoneInfo.Utc.Id is used if none is provided.</param>
        /// <returns>An excel sheet in byte array format containing list of all devices</returns>
        public static byte[] ToExportByteArray(this IEnumerable<DeviceEntity> deviceList, IEnumerable<LocationEntity> locationList, string timeZoneId = null)
        {
            // Both lists are required. An empty location list is allowed and leaves the two
            // location columns blank on every row.
            ArgumentNullException.ThrowIfNull(deviceList, nameof(deviceList));
            ArgumentNullException.ThrowIfNull(locationList, nameof(locationList));

            // An empty string is treated like null, so a blank setting can be passed straight
            // through and still gives UTC times.
            if (string.IsNullOrEmpty(timeZoneId))
            {
                timeZoneId = TimeZoneInfo.Utc.Id;
            }

            // The package is built on a memory stream, and the finished workbook is read back from
            // that stream as a byte array. Both are disposed when the method returns, so only the
            // returned array outlives the call.
            using (var memoryStream = new MemoryStream())
            using (var excelPackage = new ExcelPackage(memoryStream))
            {
                // Add worksheet to Excel document
                var worksheet = excelPackage.Workbook.Worksheets.Add("DorneNo Devices");

                // Add properties
                worksheet.TabColor = System.Drawing.Color.Black;
                // Data rows fall back to a 12-point height. Only the header row is set taller
                // below.
                worksheet.DefaultRowHeight = 12;

                // Configure headers
                worksheet.Row(1).Height = 20;
                worksheet.Row(1).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
                worksheet.Row(1).Style.Font.Bold = true;
                // The twelve header cells fix the column order that the loop below fills by
                // number. A new column needs a header here, a matching cell index in the loop, and
                // a wider table range at the end.
                worksheet.Cells[1, 1].Value = "Location Code";
                worksheet.Cells[1, 2].Value = "Location Name";
                worksheet.Cells[1, 3].Value = "Room Number";
                worksheet.Cells[1, 4].Value = "Serial Number";
                worksheet.Cells[1, 5].Value = "Model";
                worksheet.Cells[1, 6].Value = "Description";
                worksheet.Cells[1, 7].Value = "Device Name";
                worksheet.Cells[1, 8].Value = "Management Name";
                worksheet.Cells[1, 9].Value = "Last Synced";
                worksheet.Cells[1, 10].Value = "OS";
                worksheet.Cells[1, 11].Value = "Asset Tag";
                worksheet.Cells[1, 12].Value = "Notes";

                // Data starts under the header. After the loop, row is one past the last written
                // row, so row - 1 is the last used row. With no devices it stays 2, and the table
                // range below then covers only the header row.
                var row = 2;

                foreach (DeviceEntity device in deviceList)
                {
                    // Locate the location entity for this device and get reference to its short code and name
                    if (!string.IsNullOrEmpty(device.LocationRowKey))
                    {
                        // Matched by RowKey with a linear scan of locationList for every device,
                        // so the cost grows with devices times locations. When row keys repeat,
                        // the first match in list order wins.
                        LocationEntity location = locationList.FirstOrDefault(i => i.RowKey == device.LocationRowKey);
                        // A device whose LocationRowKey is set but not found keeps both location
                        // cells empty, just like a device with no key at all.
                        if (location != null)
                        {
                            worksheet.Cells[row, 1].Value = location.ShortCode;
                            worksheet.Cells[row, 2].Value = location.DisplayName;
                        }
                    }

                    // Columns 3 to 8 are copied as they are. A null property leaves its cell
                    // empty.
                    worksheet.Cells[row, 3].Value = device.AssignedRoom;
                    worksheet.Cells[row, 4].Value = device.SerialNumber;
                    worksheet.Cells[row, 5].Value = device.Model;
                    worksheet.Cells[row, 6].Value = device.DepDeviceDescription;
                    worksheet.Cells[row, 7].Value = device.DisplayName;
                    worksheet.Cells[row, 8].Value = device.ManagementName;

                    if (device.LastSynced.HasValue)
                    {
                        // Sync times are shifted into the requested zone and written with the "s"
                        // sortable pattern. Devices never synced leave the cell blank.
                        worksheet.Cells[row, 9].Value = device.LastSynced.Value.GetDateTimeOffsetForTimeZoneId(timeZoneId).ToString("s");
                    }

                    worksheet.Cells[row, 10].Value = device.Platform;
                    worksheet.Cells[row, 11].Value = device.AssetTag;
                    worksheet.Cells[row, 12].Value = device.ManagementNotes;

                    // Advanced for every device, whether or not its location matched, so each
                    // device gets exactly one row in input order.
                    row++;
                }

                // Each column is sized to its content, bounded between 0 and 70 width units, so
                // long descriptions or notes cannot make a column wider than 70.
                worksheet.Cells.AutoFitColumns(0, 70);

                // Add table to excel worksheet
                var devicesAddress = worksheet.Cells[1, 1, row - 1, 12];

                // Configure an Excel table
                var devicesTable = worksheet.Tables.Add(devicesAddress, "Devices");
                // ShowHeader makes row 1 the table's header row, which is why the table range must
                // start at row 1.
                devicesTable.TableStyle = TableStyles.Medium2;
                devicesTable.ShowHeader = true;
                // MemoryStream.ToArray copies the whole stream contents regardless of the current
                // position, so the array holds everything SaveAs wrote.
                excelPackage.SaveAs(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Creates an Excel stream containing a table of apps from `apps` and their associated app tokens from `appTokens`.
        /// </summary>
        /// <param name="apps">List of apps.</param>
        /// <param name="appTokens">List of app tokens.</param>
        /// <param name="timeZoneId">TimeZoneId (optional) for the time conversion of the LastSync time. TimeZoneInfo.Utc.Id is used if none is provided.</param>
        /// <returns>An excel sheet in byte array format containing list of all apps</returns>
        public static byte[] ToExportByteArray(this IEnumerable<AppEntity> apps, IEnumerable<AppTokenEntity> appTokens, string timeZoneId = null)
        {
            // Both inputs must be non-null. An empty token list only leaves the Token Name column
            // blank.
            ArgumentNullException.ThrowIfNull(apps, nameof(apps));
            ArgumentNullException.ThrowIfNull(appTokens, nameof(appTokens));

            if (string.IsNullOrEmpty(timeZoneId))
            {
                timeZoneId = TimeZoneInfo.Utc.Id;
            }

            // Same stream and package lifetime as the device export: the workbook lives in memory,
            // and only the returned bytes outlive the call.
            using (var memoryStream = new MemoryStream())
            using (var excelPackage = new ExcelPackage(memoryStream))
            {
                // Add worksheet to Excel document
                var worksheet = excelPackage.Workbook.Worksheets.Add("DorneNo Apps");

                // Add properties
                worksheet.TabColor = System.Drawing.Color.Black;
                worksheet.DefaultRowHeight = 12;

                // Configure headers
                worksheet.Row(1).Height = 20;
                worksheet.Row(1).Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
                worksheet.Row(1).Style.Font.Bold = true;
                // Header order here must match the column numbers the loop writes. Column 11 is
                // computed rather than read from the app.
                worksheet.Cells[1, 1].Value = "App Name";
                worksheet.Cells[1, 2].Value = "Price";
                worksheet.Cells[1, 3].Value = "Description";
                worksheet.Cells[1, 4].Value = "Bundle ID";
                worksheet.Cells[1, 5].Value = "Requires Approval";
                worksheet.Cells[1, 6].Value = "Requires Billing Code";
                worksheet.Cells[1, 7].Value = "Is Hidden";
                worksheet.Cells[1, 8].Value = "Token Name";
                worksheet.Cells[1, 9].Value = "License Total";
                worksheet.Cells[1, 10].Value = "Licenses Used";
                worksheet.Cells[1, 11].Value = "Licenses Available";
                worksheet.Cells[1, 12].Value = "URL";

                // Rows start at 2. After the loop, row - 1 is the last data row, or the header row
                // alone when apps is empty.
                var row = 2;

                foreach (AppEntity app in apps)
                {
                    worksheet.Cells[row, 1].Value = app.DisplayName;

                    // Price is nullable. An app with no price leaves the cell empty instead of
                    // showing 0, so a stored price of 0 and a missing price look different.
                    if (app.Price.HasValue)
                    {
                        worksheet.Cells[row, 2].Value = app.Price.Value;
                    }

                    worksheet.Cells[row, 3].Value = app.Description;
                    worksheet.Cells[row, 4].Value = app.BundleId;
                    // The three flags are written as booleans, so the sheet holds them as
                    // true/false values rather than text.
                    worksheet.Cells[row, 5].Value = app.RequiresApproval;
                    worksheet.Cells[row, 6].Value = app.RequiresBillingCode;
                    worksheet.Cells[row, 7].Value = app.IsHidden;

                    // Locate the app token entity for this app and get reference to its name
                    if (!string.IsNullOrEmpty(app.AppTokenRowKey))
                    {
                        // Looked up by AppTokenRowKey with a scan of appTokens for each app. The
                        // first token with that RowKey supplies the name, and an unmatched key
                        // leaves column 8 empty.
                        AppTokenEntity appToken = appTokens.FirstOrDefault(i => i.RowKey == app.AppTokenRowKey);
                        if (appToken != null)
                        {
                            worksheet.Cells[row, 8].Value = appToken.DisplayName;
                        }
                    }

                    worksheet.Cells[row, 9].Value = app.LicenseCount;
                    worksheet.Cells[row, 10].Value = app.LicenseCountUsed;
                    // Available licenses are total minus used; for example, 50 total and 45 used
                    // gives 5. A used count above the total gives a negative number: 10 total and
                    // 12 used gives -2.
                    worksheet.Cells[row, 11].Value = app.LicenseCount - app.LicenseCountUsed;
                    worksheet.Cells[row, 12].Value = app.Url;

                    // One row per app in input order, whether or not its token was found.
                    row++;
                }

                // Same width bounds as the device sheet: fitted to content but capped at 70.
                worksheet.Cells.AutoFitColumns(0, 70);

                // Add table to excel worksheet
                var appsAddress = worksheet.Cells[1, 1, row - 1, 12];

                // Configure an Excel table
                var appsTable = worksheet.Tables.Add(appsAddress, "Apps");
                // The table is named Apps and spans columns 1 to 12, from the header to the last
                // written row.
                appsTable.TableStyle = TableStyles.Medium2;
                appsTable.ShowHeader = true;
                // The returned array is the full saved workbook, copied out of the memory stream
                // before the stream is disposed.
                excelPackage.SaveAs(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Returns a mapping object with the provided location and generated device group names from DorneNo configuration.
        /// </summary>
        /// <param name="location">Location to map</param>
        /// <param name="configuration">DorneNo configuration</param>
        public static LocationDynamicGroupMapping ToDynamicGroupMapping(this LocationEntity location, ConfigurationEntity configuration)
        {
            // Only location is checked here. Configuration goes to the LocationDynamicGroupMapping
            // constructor as given, null included.
            ArgumentNullException.ThrowIfNull(location, nameof(location));

            return new LocationDynamicGroupMapping(location, configuration);
        }

        /// <summary>
        /// Returns the text that location group names start with; any non-empty result ends in a
        /// dash. It is the trimmed, upper-cased groupNamePrefix followed by the cleaned,
        /// upper-cased short code. Example: prefix "z-dg" and short code " Ab.1 " give "Z-DG-AB1-".
        /// </summary>
        public static string BuildLocationGroupNamePrefix(this LocationEntity location, string groupNamePrefix = "Z-DG")
        {
            ArgumentNullException.ThrowIfNull(location, nameof(location));

            var shortCode = string.Empty;
            var groupName = string.Empty;

            // A null or empty short code is an error rather than a default, so every location
            // group name either carries a code or uses the all-location form below.
            if (!string.IsNullOrEmpty(location.ShortCode))
            {
                // A whitespace-only code passes the check above but is empty after Trim. The same
                // happens to a code made only of removed characters, such as "..". In both cases
                // the code segment is left out of the name.
                shortCode = RemoveSpecialCharacters(location.ShortCode.Trim()) ?? string.Empty;
            }
            else
            {
                throw new ElronoException("Location short code is empty!");
            }

            // A null or empty groupNamePrefix leaves the prefix part out, so the result starts
            // directly with the short code, for example "AB1-".
            if (!string.IsNullOrEmpty(groupNamePrefix))
            {
                groupName = $"{groupNamePrefix.Trim().ToUpper(CultureInfo.CurrentCulture)}-";
            }

            // Short codes beginning with "all" in any case are left out. A location coded "ALL" or
            // "Allen" therefore yields just "Z-DG-", and its group names carry no code segment.
            if (!string.IsNullOrEmpty(shortCode) && !shortCode.StartsWith("all", StringComparison.OrdinalIgnoreCase))
            {
                groupName = $"{groupName}{shortCode.ToUpper(CultureInfo.CurrentCulture)}-";
            }

            return groupName;
        }

        /// <summary>
        /// Returns a list of top level grade level device group names from DorneNo configuration.
        /// </summary>
        /// <param name="configuration">DorneNo configuration</param>
        public static IEnumerable<string> GetTopLevelGradeLevelDeviceGroupNameList(this ConfigurationEntity configuration)
        {
            ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));

            // Default used when the configuration has no prefix. A configured prefix is
            // upper-cased with the current culture but not trimmed, unlike
            // BuildLocationGroupNamePrefix, which trims first.
            var groupPrefix = "Z-DG";

            if (!string.IsNullOrEmpty(configuration.DeviceGroupNamePrefix))
            {
                groupPrefix = configuration.DeviceGroupNamePrefix.ToUpper(CultureInfo.CurrentCulture);
            }

            // Thirteen names, kindergarten then grades 1 to 12, each built as prefix, dash, "All",
            // grade text and "Devices". With prefix "z-dg" the third entry is "Z-DG-All Grade 2
            // Devices".
            return new List<string>
            {
                $"{groupPrefix}-All Kindergarten Devices",
                $"{groupPrefix}-All Grade 1 Devices",
                $"{groupPrefix}-All Grade 2 Devices",
                $"{groupPrefix}-All Grade 3 Devices",
                $"{groupPrefix}-All Grade 4 Devices",
                $"{groupPrefix}-All Grade 5 Devices",
                $"{groupPrefix}-All Grade 6 Devices",
                $"{groupPrefix}-All Grade 7 Devices",
                $"{groupPrefix}-All Grade 8 Devices",
                $"{groupPrefix}-All Grade 9 Devices",
                $"{groupPrefix}-All Grade 10 Devices",
                $"{groupPrefix}-All Grade 11 Devices",
                $"{groupPrefix}-All Grade 12 Devices",
            };
        }

        /// <summary>
        /// Returns a list of all grade level device group names from DorneNo configuration, along with keys to activate them
        /// </summary>
        /// <param name="configuration">DorneNo configuration</param>
        /// <param name="enableExtendedGroups">Whether or not extended groups are enabled. Default is false.</param>
        public static Dictionary<string, string> GetTopLevelGradeLevelDeviceGroupNameMappings(this ConfigurationEntity configuration, bool enableExtendedGroups = false)
        {
            ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));

            var groupPrefix = "Z-DG";

            if (!string.IsNullOrEmpty(configuration.DeviceGroupNamePrefix))
            {
                groupPrefix = configuration.DeviceGroupNamePrefix.ToUpper(CultureInfo.CurrentCulture);
            }

            // Keys are the grade labels, and the values are the same names
            // GetTopLevelGradeLevelDeviceGroupNameList builds. The two methods agree only as long
            // as both keep the same prefix logic.
            var dictionary = new Dictionary<string, string>()
            {
                { $"Kindergarten", $"{groupPrefix}-All Kindergarten Devices" },
                { $"Grade 1", $"{groupPrefix}-All Grade 1 Devices" },
                { $"Grade 2", $"{groupPrefix}-All Grade 2 Devices" },
                { $"Grade 3", $"{groupPrefix}-All Grade 3 Devices" },
                { $"Grade 4", $"{groupPrefix}-All Grade 4 Devices" },
                { $"Grade 5", $"{groupPrefix}-All Grade 5 Devices" },
                { $"Grade 6", $"{groupPrefix}-All Grade 6 Devices" },
                { $"Grade 7", $"{groupPrefix}-All Grade 7 Devices" },
                { $"Grade 8", $"{groupPrefix}-All Grade 8 Devices" },
                { $"Grade 9", $"{groupPrefix}-All Grade 9 Devices" },
                { $"Grade 10", $"{groupPrefix}-All Grade 10 Devices" },
                { $"Grade 11", $"{groupPrefix}-All Grade 11 Devices" },
                { $"Grade 12", $"{groupPrefix}-All Grade 12 Devices" },
            };

            // The extended groups add four more keys, 17 in all. They follow the same
            // prefix-dash-All pattern as the grades.
            if (enableExtendedGroups)
            {
                dictionary.Add("Early Year", $"{groupPrefix}-All Early Year Devices");
                dictionary.Add("Middle Year", $"{groupPrefix}-All Middle Year Devices");
                dictionary.Add("Senior Year", $"{groupPrefix}-All Senior Year Devices");
                dictionary.Add("Makerspace", $"{groupPrefix}-All Makerspace Devices");
            }

            return dictionary;
        }

        /// <summary>
        /// Returns a list of device group names from DorneNo for specified location, along with keys to activate them
        /// </summary>
        /// <param name="location">Location to provide  </param>
        /// <param name="groupNamePrefix">Provided from the u/x that runs the program</param>
        /// <param name="enableExtendedGroups">Whether or not extended groups are enabled. Default is false.</param>
        public static Dictionary<string, string> GetLocationGradeLevelDeviceGroupNameMappings(this LocationEntity location, string groupNamePrefix = "Z-DG", bool enableExtendedGroups = false)
        {
            ArgumentNullException.ThrowIfNull(location, nameof(location));
            // Every name here starts with the location prefix, which already ends in a dash, so no
            // dash is added before the grade text. This call throws when the location has no short
            // code.
            var groupPrefixName = location.BuildLocationGroupNamePrefix(groupNamePrefix);

            // Grade entries have no "All" word, for example "Z-DG-AB1-Grade 3 Devices", while the
            // extended entries below do, for example "Z-DG-AB1-All Makerspace Devices". For a
            // location whose code starts with "all", the grade entries become "Z-DG-Grade 3
            // Devices", which differ from the top-level "Z-DG-All Grade 3 Devices".
            var dictionary = new Dictionary<string, string>()
            {
                { "Kindergarten", $"{groupPrefixName}Kindergarten Devices" },
                { "Grade 1", $"{groupPrefixName}Grade 1 Devices" },
                { "Grade 2", $"{groupPrefixName}Grade 2 Devices" },
                { "Grade 3", $"{groupPrefixName}Grade 3 Devices" },
                { "Grade 4", $"{groupPrefixName}Grade 4 Devices" },
                { "Grade 5", $"{groupPrefixName}Grade 5 Devices" },
                { "Grade 6", $"{groupPrefixName}Grade 6 Devices" },
                { "Grade 7", $"{groupPrefixName}Grade 7 Devices" },
                { "Grade 8", $"{groupPrefixName}Grade 8 Devices" },
                { "Grade 9", $"{groupPrefixName}Grade 9 Devices" },
                { "Grade 10", $"{groupPrefixName}Grade 10 Devices" },
                { "Grade 11", $"{groupPrefixName}Grade 11 Devices" },
                { "Grade 12", $"{groupPrefixName}Grade 12 Devices" },
            };

            // Adds the same four extended keys as the top-level mapping, so both dictionaries
            // share key names and a grade label can be looked up in either.
            if (enableExtendedGroups)
            {
                dictionary.Add("Early Year", $"{groupPrefixName}All Early Year Devices");
                dictionary.Add("Middle Year", $"{groupPrefixName}All Middle Year Devices");
                dictionary.Add("Senior Year", $"{groupPrefixName}All Senior Year Devices");
                dictionary.Add("Makerspace", $"{groupPrefixName}All Makerspace Devices");
            }

            return dictionary;
        }

        /// <summary>
        /// List form of the grade entries from GetLocationGradeLevelDeviceGroupNameMappings, in the
        /// same order, with no extended groups.
        /// </summary>
        public static IEnumerable<string> GetLocationGradeLevelDeviceGroupNameList(this LocationEntity location, string groupNamePrefix = "Z-DG")
        {
            ArgumentNullException.ThrowIfNull(location, nameof(location));
            var groupPrefixName = location.BuildLocationGroupNamePrefix(groupNamePrefix);

            return new List<string>
            {
                $"{groupPrefixName}Kindergarten Devices",
                $"{groupPrefixName}Grade 1 Devices",
                $"{groupPrefixName}Grade 2 Devices",
                $"{groupPrefixName}Grade 3 Devices",
                $"{groupPrefixName}Grade 4 Devices",
                $"{groupPrefixName}Grade 5 Devices",
                $"{groupPrefixName}Grade 6 Devices",
                $"{groupPrefixName}Grade 7 Devices",
                $"{groupPrefixName}Grade 8 Devices",
                $"{groupPrefixName}Grade 9 Devices",
                $"{groupPrefixName}Grade 10 Devices",
                $"{groupPrefixName}Grade 11 Devices",
                $"{groupPrefixName}Grade 12 Devices",
            };
        }

        /// <summary>
        /// Returns the special device group name for iOS devices at the specified `Z-DG-{locationShortCode}-All iOS Devices`
        /// </summary>
        /// <param name="groupNamePrefix">Provided from the u/x that runs the program</param>
        public static string GetIosDeviceGroupName(this LocationEntity location, string groupNamePrefix = "Z-DG")
        {
            ArgumentNullException.ThrowIfNull(location, nameof(location));
            // The suffix is appended straight after the prefix's trailing dash. For the
            // all-location form this gives "Z-DG-All iOS Devices".
            var groupName = location.BuildLocationGroupNamePrefix(groupNamePrefix);

            groupName += "All iOS Devices";

            return groupName;
        }

        /// <summary>
        /// AutoPilot counterpart of GetIosDeviceGroupName: the location prefix plus "All AutoPilot
        /// Devices", for example "Z-DG-AB1-All AutoPilot Devices".
        /// </summary>
        public static string GetAutoPilotDeviceGroupName(this LocationEntity location, string groupNamePrefix = "Z-DG")
        {
            ArgumentNullException.ThrowIfNull(location, nameof(location));
            var groupName = location.BuildLocationGroupNamePrefix(groupNamePrefix);

            groupName += "All AutoPilot Devices";

            return groupName;
        }

        /// <summary>
        /// Returns the special device group name for Mac devices at the specified `Z-DG-{locationShortCode}-All Mac Devices`
        /// </summary>
        /// <param name="groupNamePrefix">Provided from the u/x that runs the program</param>
        public static string GetMacDeviceGroupName(this LocationEntity location, string groupNamePrefix = "Z-DG")
        {
            ArgumentNullException.ThrowIfNull(location, nameof(location));
            // With groupNamePrefix null or empty, the result starts with the short code, for
            // example "AB1-All Mac Devices".
            var groupName = location.BuildLocationGroupNamePrefix(groupNamePrefix);

            groupName += "All Mac Devices";

            return groupName;
        }

        /// <summary>
        /// Builds a user group name rather than a device one, with "Z-SG" as the default prefix,
        /// for example "Z-SG-AB1-Self Service Users".
        /// </summary>
        public static string GetSelfServiceGroupName(this LocationEntity location, string groupNamePrefix = "Z-SG")
        {
            ArgumentNullException.ThrowIfNull(location, nameof(location));
            var groupName = location.BuildLocationGroupNamePrefix(groupNamePrefix);

            groupName += "Self Service Users";

            return groupName;
        }

        /// <summary>
        /// Same shape as GetSelfServiceGroupName with the "Field Tech Users" suffix, for example
        /// "Z-SG-AB1-Field Tech Users".
        /// </summary>
        public static string GetFieldTechGroupName(this LocationEntity location, string groupNamePrefix = "Z-SG")
        {
            ArgumentNullException.ThrowIfNull(location, nameof(location));
            var groupName = location.BuildLocationGroupNamePrefix(groupNamePrefix);

            groupName += "Field Tech Users";

            return groupName;
        }

        /// <summary>
        /// Picks the shortest name segment that tells this app's token apart from the other tokens.
        /// It tries the first word of the token's display name, then the first two words joined by
        /// a dash, then those words plus the token's creation time. Example: with tokens "North
        /// Campus" and "South", the first gives "North". With tokens "North" and "North Hall", the
        /// first gives "North-" plus its creation time, because it has only one word.
        /// </summary>
        public static string GetTokenPrefixForGroupName(this AppEntity app, IEnumerable<AppTokenEntity> appTokens)
        {
            ArgumentNullException.ThrowIfNull(app, nameof(app));
            ArgumentNullException.ThrowIfNull(appTokens, nameof(appTokens));

            string tokenPrefix = string.Empty;

            // Either identifier may point at the token. If both are empty the method throws, so no
            // group name can be built for an app without a token reference.
            if (!string.IsNullOrEmpty(app.AppTokenRowKey) || !string.IsNullOrEmpty(app.VppTokenId))
            {
                // Materialized once because the list is scanned several times below.
                var tokenList = appTokens.ToList();

                // The first token in list order whose RowKey equals either id wins. When
                // AppTokenRowKey and VppTokenId name different tokens, the one listed first is
                // used.
                var token = tokenList.FirstOrDefault(appToken => appToken.RowKey == app.AppTokenRowKey || appToken.RowKey == app.VppTokenId );

                // A token with an empty display name is treated like a missing token and throws
                // below, since the prefix is taken from that name.
                if (token != null && !string.IsNullOrEmpty(token.DisplayName))
                {
                    // Spaces and dashes both count as word breaks. Empty parts are kept: a name
                    // starting with a space has an empty first word and throws below, and "North
                    // Campus" with two spaces has an empty second word, giving "North-".
                    char[] charsOnWhichToSplit = { ' ', '-' };
                    tokenPrefix = token.DisplayName.Split(charsOnWhichToSplit).First();

                    if (!string.IsNullOrEmpty(tokenPrefix))
                    {
                        // Counts the tokens, this one included, whose first word is exactly the
                        // same, with case mattering. A count of 1 means the first word alone is
                        // unique and is returned as is.
                        var similarTokens = tokenList.Where(i => !string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.Split(charsOnWhichToSplit).First() == tokenPrefix).ToList();

                        if (similarTokens.Count > 1)
                        {
                            // A second word is available, so it is joined to the first with a
                            // dash.
                            if (token.DisplayName.Split(charsOnWhichToSplit).Length > 1)
                            {
                                tokenPrefix = $"{tokenPrefix}-{token.DisplayName.Split(charsOnWhichToSplit).ElementAt(1)}";
                                // Looks for names that start with the dash-joined prefix, ignoring
                                // case. Because the prefix is compared with a dash, names written
                                // with a space there, such as "North Campus A", are not counted.
                                // "North-Campus-A" and "North-Campus-B" are counted, and both
                                // would then get the time suffix.
                                var duplicateSimilarTokens = tokenList.Where(i => !string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.StartsWith(tokenPrefix, StringComparison.OrdinalIgnoreCase)).ToList();

                                if (duplicateSimilarTokens.Count > 1)
                                {
                                    // The creation time in the sortable "s" pattern has its T and
                                    // colons turned into dashes. The prefix then ends in
                                    // year-month-day-hour-minute-second, made only of digits and
                                    // dashes.
                                    tokenPrefix = $"{tokenPrefix}-{token.DateCreatedUtc.ToString("s", CultureInfo.CurrentCulture).Replace("T", "-", StringComparison.OrdinalIgnoreCase).Replace(":", "-", StringComparison.OrdinalIgnoreCase)}";
                                }
                            }
                            else
                            {
                                // A one-word name shared with another token cannot be extended
                                // with a second word, so it goes straight to the creation-time
                                // suffix.
                                tokenPrefix = $"{tokenPrefix}-{token.DateCreatedUtc.ToString("s", CultureInfo.CurrentCulture).Replace("T", "-", StringComparison.OrdinalIgnoreCase).Replace(":", "-", StringComparison.OrdinalIgnoreCase)}";
                            }
                        }
                    }
                    else
                    {
                        // Reached when the name's first part is empty, for example a name starting
                        // with a space or a dash.
                        throw new ElronoException($"Unable to get app token display name for token {app.AppTokenRowKey}! Can't generate token prefix");
                    }
                }
                else
                {
                    throw new ElronoException($"Unable to get app token for {app.DisplayName}! Can't generate token prefix");
                }
            }
            else
            {
                throw new ElronoException($"No token identifier for {app.DisplayName}! Can't generate token prefix");
            }

            // Case is kept as stored; the group name methods upper-case the prefix.
            return tokenPrefix;
        }

        /// <summary>
        /// Same selection rules as the AppEntity overload, but the token is found only through
        /// VppTokenId.
        /// </summary>
        public static string GetTokenPrefixForGroupName(this Microsoft.Graph.Beta.Models.MacOsVppApp app, IEnumerable<AppTokenEntity> appTokens)
        {
            ArgumentNullException.ThrowIfNull(app, nameof(app));
            ArgumentNullException.ThrowIfNull(appTokens, nameof(appTokens));

            string tokenPrefix = string.Empty;

            // Without a VppTokenId there is no lookup, and the method throws.
            if (!string.IsNullOrEmpty(app.VppTokenId))
            {
                var tokenList = appTokens.ToList();

                // The first token whose RowKey equals VppTokenId is used; later tokens with the
                // same key are ignored.
                var token = tokenList.FirstOrDefault(appToken => appToken.RowKey == app.VppTokenId);

                if (token != null && !string.IsNullOrEmpty(token.DisplayName))
                {
                    char[] charsOnWhichToSplit = { ' ', '-' };
                    tokenPrefix = token.DisplayName.Split(charsOnWhichToSplit).First();

                    if (!string.IsNullOrEmpty(tokenPrefix))
                    {
                        var similarTokens = tokenList.Where(i => !string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.Split(charsOnWhichToSplit).First() == tokenPrefix).ToList();

                        if (similarTokens.Count > 1)
                        {
                            if (token.DisplayName.Split(charsOnWhichToSplit).Length > 1)
                            {
                                tokenPrefix = $"{tokenPrefix}-{token.DisplayName.Split(charsOnWhichToSplit).ElementAt(1)}";
                                var duplicateSimilarTokens = tokenList.Where(i => !string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.StartsWith(tokenPrefix, StringComparison.OrdinalIgnoreCase)).ToList();

                                if (duplicateSimilarTokens.Count > 1)
                                {
                                    // The same "s" pattern as for AppEntity, so a Graph VPP app
                                    // gets the same token prefix, and group names, as its app
                                    // entity.
                                    tokenPrefix = $"{tokenPrefix}-{token.DateCreatedUtc.ToString("s", CultureInfo.CurrentCulture).Replace("T", "-", StringComparison.OrdinalIgnoreCase).Replace(":", "-", StringComparison.OrdinalIgnoreCase)}";
                                }
                            }
                            else
                            {
                                // Same "s" suffix as above, for a single-word
                                // token name that shares its first word with another token.
                                tokenPrefix = $"{tokenPrefix}-{token.DateCreatedUtc.ToString("s", CultureInfo.CurrentCulture).Replace("T", "-", StringComparison.OrdinalIgnoreCase).Replace(":", "-", StringComparison.OrdinalIgnoreCase)}";
                            }
                        }
                    }
                    else
                    {
                        // The message reports VppTokenId, the only id this overload reads.
                        throw new ElronoException($"Unable to get app token display name for token {app.VppTokenId}! Can't generate token prefix");
                    }
                }
                else
                {
                    throw new ElronoException($"Unable to get app token for {app.DisplayName}! Can't generate token prefix");
                }
            }
            else
            {
                throw new ElronoException($"No token identifier for {app.DisplayName}! Can't generate token prefix");
            }

            return tokenPrefix;
        }

        /// <summary>
        /// Copy of the macOS overload for iOS VPP apps: lookup by VppTokenId only, then the same
        /// first-word, second-word and time-suffix steps.
        /// </summary>
        public static string GetTokenPrefixForGroupName(this Microsoft.Graph.Beta.Models.IosVppApp app, IEnumerable<AppTokenEntity> appTokens)
        {
            ArgumentNullException.ThrowIfNull(app, nameof(app));
            ArgumentNullException.ThrowIfNull(appTokens, nameof(appTokens));

            string tokenPrefix = string.Empty;

            if (!string.IsNullOrEmpty(app.VppTokenId))
            {
                var tokenList = appTokens.ToList();

                // The first token whose RowKey equals VppTokenId is used; later tokens with the
                // same key are ignored.
                var token = tokenList.FirstOrDefault(appToken => appToken.RowKey == app.VppTokenId);

                if (token != null && !string.IsNullOrEmpty(token.DisplayName))
                {
                    char[] charsOnWhichToSplit = { ' ', '-' };
                    tokenPrefix = token.DisplayName.Split(charsOnWhichToSplit).First();

                    if (!string.IsNullOrEmpty(tokenPrefix))
                    {
                        var similarTokens = tokenList.Where(i => !string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.Split(charsOnWhichToSplit).First() == tokenPrefix).ToList();

                        if (similarTokens.Count > 1)
                        {
                            if (token.DisplayName.Split(charsOnWhichToSplit).Length > 1)
                            {
                                tokenPrefix = $"{tokenPrefix}-{token.DisplayName.Split(charsOnWhichToSplit).ElementAt(1)}";
                                var duplicateSimilarTokens = tokenList.Where(i => !string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.StartsWith(tokenPrefix, StringComparison.OrdinalIgnoreCase)).ToList();

                                if (duplicateSimilarTokens.Count > 1)
                                {
                                    // Same "s" suffix as the macOS overload.
                                    tokenPrefix = $"{tokenPrefix}-{token.DateCreatedUtc.ToString("s", CultureInfo.CurrentCulture).Replace("T", "-", StringComparison.OrdinalIgnoreCase).Replace(":", "-", StringComparison.OrdinalIgnoreCase)}";
                                }
                            }
                            else
                            {
                                // Single-word token names fall back to the same date suffix.
                                tokenPrefix = $"{tokenPrefix}-{token.DateCreatedUtc.ToString("s", CultureInfo.CurrentCulture).Replace("T", "-", StringComparison.OrdinalIgnoreCase).Replace(":", "-", StringComparison.OrdinalIgnoreCase)}";
                            }
                        }
                    }
                    else
                    {
                        throw new ElronoException($"Unable to get app token display name for token {app.VppTokenId}! Can't generate token prefix");
                    }
                }
                else
                {
                    throw new ElronoException($"Unable to get app token for {app.DisplayName}! Can't generate token prefix");
                }
            }
            else
            {
                throw new ElronoException($"No token identifier for {app.DisplayName}! Can't generate token prefix");
            }

            return tokenPrefix;
        }

        /// <summary>
        /// Builds "prefix-TOKEN-platform-Install-name". Example: prefix "Z-AG", token prefix
        /// "North" and an iOS app named "Maps+ Pro" give "Z-AG-NORTH-iOS-Install-Maps Pro".
        /// </summary>
        public static string GetInstallGroupName(this AppEntity app, IEnumerable<AppTokenEntity> appTokens, string groupNamePrefix = "Z-AG")
        {
            ArgumentNullException.ThrowIfNull(app, nameof(app));
            ArgumentNullException.ThrowIfNull(appTokens, nameof(appTokens));
            // groupNamePrefix must not be null here, unlike in the location methods. An empty
            // prefix is accepted and makes the name start with a dash.
            ArgumentNullException.ThrowIfNull(groupNamePrefix, nameof(groupNamePrefix));

            // Cleaned before use so the name carries no commas, colons, trademark signs and
            // similar characters. A null display name becomes an empty segment.
            var appDisplayName = RemoveSpecialCharacters(app.DisplayName) ?? string.Empty;
            // This throws a ElronoException when no token prefix can be derived, so no group name is
            // produced for an app without a resolvable token.
            var tokenPrefix = app.GetTokenPrefixForGroupName(appTokens);
            // iOS is the default. It stays when Platform is empty, equals iOS in any case, or
            // matches none of the prefixes below, so a value such as "tvOS" also yields "iOS".
            var platform = "iOS";

            if (!string.IsNullOrEmpty(app.Platform) && !app.Platform.Equals("iOS", StringComparison.OrdinalIgnoreCase))
            {
                // Matched by prefix, ignoring case, so "macOS" and "MacOSX" both map to Mac, and
                // "Windows10" maps to Win.
                if (app.Platform.StartsWith("mac", StringComparison.OrdinalIgnoreCase))
                {
                    platform = "Mac";
                }
                else if (app.Platform.StartsWith("windows", StringComparison.OrdinalIgnoreCase))
                {
                    platform = "Win";
                }
                else if (app.Platform.StartsWith("android", StringComparison.OrdinalIgnoreCase))
                {
                    platform = "Android";
                }
            }

            // The token prefix is upper-cased with the current culture, while the app name keeps
            // its case.
            var groupName = $"{groupNamePrefix}-{tokenPrefix.ToUpper(CultureInfo.CurrentCulture)}-{platform}-Install-{appDisplayName}";

            // With prefix "Z-AG" and token "NORTH", the fixed part "Z-AG-NORTH-iOS-Install-" is 23
            // characters, so an app name longer than 97 characters pushes the total past 120.
            if (groupName.Length > 120)
            {
                // The first fallback keeps the app name only up to its first colon.
                appDisplayName = appDisplayName.Split(':').First();
                groupName = $"{groupNamePrefix}-{tokenPrefix.ToUpper(CultureInfo.CurrentCulture)}-{platform}-Install-{appDisplayName}";
                if (groupName.Length > 120)
                {
                    // As a last resort the name keeps its first 116 characters, which can cut the
                    // app name mid-word. With the 23-character fixed part above, 93 characters of
                    // the app name remain.
                    groupName = groupName.Substring(0, 116);
                }
            }

            return groupName;
        }

        /// <summary>
        /// Same as GetInstallGroupName with "Remove" in place of "Install". The two names differ
        /// only in that segment, for example "Z-AG-NORTH-iOS-Remove-Maps Pro".
        /// </summary>
        public static string GetRemoveGroupName(this AppEntity app, IEnumerable<AppTokenEntity> appTokens, string groupNamePrefix = "Z-AG")
        {
            ArgumentNullException.ThrowIfNull(app, nameof(app));
            ArgumentNullException.ThrowIfNull(appTokens, nameof(appTokens));
            ArgumentNullException.ThrowIfNull(groupNamePrefix, nameof(groupNamePrefix));

            // RemoveSpecialCharacters returns string.Empty for null or empty input, so a null
            // display name gives an empty name segment.
            var appDisplayName = RemoveSpecialCharacters(app.DisplayName);
            // Throws when the app has no resolvable token, exactly as for the install name.
            var tokenPrefix = app.GetTokenPrefixForGroupName(appTokens);
            var platform = "iOS";

            if (!string.IsNullOrEmpty(app.Platform) && !app.Platform.Equals("iOS", StringComparison.OrdinalIgnoreCase))
            {
                if (app.Platform.StartsWith("mac", StringComparison.OrdinalIgnoreCase))
                {
                    platform = "Mac";
                }
                else if (app.Platform.StartsWith("windows", StringComparison.OrdinalIgnoreCase))
                {
                    platform = "Win";
                }
                else if (app.Platform.StartsWith("android", StringComparison.OrdinalIgnoreCase))
                {
                    platform = "Android";
                }
            }

            // The fixed part "Z-AG-NORTH-iOS-Remove-" is 22 characters, one shorter than the
            // install form, so the app name may run to 98 characters before the cap applies.
            var groupName = $"{groupNamePrefix}-{tokenPrefix.ToUpper(CultureInfo.CurrentCulture)}-{platform}-Remove-{appDisplayName}";

            if (groupName.Length > 120)
            {
                appDisplayName = appDisplayName.Split(':').First();
                groupName = $"{groupNamePrefix}-{tokenPrefix.ToUpper(CultureInfo.CurrentCulture)}-{platform}-Remove-{appDisplayName}";
                if (groupName.Length > 120)
                {
                    // Cut to 116 characters when still too long, the same limit as the install
                    // name.
                    groupName = groupName.Substring(0, 116);
                }
            }

            return groupName;
        }

        /// <summary>
        /// The platform segment is always "Mac" for this Graph type, for example
        /// "Z-AG-NORTH-Mac-Install-Maps Pro". The token prefix comes from the VppTokenId-only
        /// overload.
        /// </summary>
        public static string GetInstallGroupName(this Microsoft.Graph.Beta.Models.MacOsVppApp app, IEnumerable<AppTokenEntity> appTokens, string groupNamePrefix = "Z-AG")
        {
            ArgumentNullException.ThrowIfNull(app, nameof(app));
            ArgumentNullException.ThrowIfNull(appTokens, nameof(appTokens));
            ArgumentNullException.ThrowIfNull(groupNamePrefix, nameof(groupNamePrefix));

            var appDisplayName = RemoveSpecialCharacters(app.DisplayName);
            var tokenPrefix = app.GetTokenPrefixForGroupName(appTokens);

            var groupName = $"{groupNamePrefix}-{tokenPrefix.ToUpper(CultureInfo.CurrentCulture)}-Mac-Install-{appDisplayName}";

            if (groupName.Length > 120)
            {
                // FirstOrDefault behaves like First here, since splitting a string always yields
                // at least one element.
                appDisplayName = appDisplayName.Split(':').FirstOrDefault();
                groupName = $"{groupNamePrefix}-{tokenPrefix.ToUpper(CultureInfo.CurrentCulture)}-Mac-Install-{appDisplayName}";
                if (groupName.Length > 120)
                {
                    groupName = groupName.Substring(0, 116);
                }
            }

            return groupName;
        }

        /// <summary>
        /// Remove counterpart for macOS VPP apps, for example "Z-AG-NORTH-Mac-Remove-Maps Pro".
        /// </summary>
        public static string GetRemoveGroupName(this Microsoft.Graph.Beta.Models.MacOsVppApp app, IEnumerable<AppTokenEntity> appTokens, string groupNamePrefix = "Z-AG")
        {
            ArgumentNullException.ThrowIfNull(app, nameof(app));
            ArgumentNullException.ThrowIfNull(appTokens, nameof(appTokens));
            ArgumentNullException.ThrowIfNull(groupNamePrefix, nameof(groupNamePrefix));

            var appDisplayName = RemoveSpecialCharacters(app.DisplayName);
            var tokenPrefix = app.GetTokenPrefixForGroupName(appTokens);

            var groupName = $"{groupNamePrefix}-{tokenPrefix.ToUpper(CultureInfo.CurrentCulture)}-Mac-Remove-{appDisplayName}";

            if (groupName.Length > 120)
            {
                appDisplayName = appDisplayName.Split(':').FirstOrDefault();
                groupName = $"{groupNamePrefix}-{tokenPrefix.ToUpper(CultureInfo.CurrentCulture)}-Mac-Remove-{appDisplayName}";
                if (groupName.Length > 120)
                {
                    groupName = groupName.Substring(0, 116);
                }
            }

            return groupName;
        }

        /// <summary>
        /// iOS Graph counterpart with the platform segment fixed to "iOS". When it resolves the
        /// same token and display name as an AppEntity whose Platform is iOS, it gives the same
        /// name.
        /// </summary>
        public static string GetInstallGroupName(this Microsoft.Graph.Beta.Models.IosVppApp app, IEnumerable<AppTokenEntity> appTokens, string groupNamePrefix = "Z-AG")
        {
            ArgumentNullException.ThrowIfNull(app, nameof(app));
            ArgumentNullException.ThrowIfNull(appTokens, nameof(appTokens));
            ArgumentNullException.ThrowIfNull(groupNamePrefix, nameof(groupNamePrefix));

            var appDisplayName = RemoveSpecialCharacters(app.DisplayName);
            var tokenPrefix = app.GetTokenPrefixForGroupName(appTokens);

            var groupName = $"{groupNamePrefix}-{tokenPrefix.ToUpper(CultureInfo.CurrentCulture)}-iOS-Install-{appDisplayName}";

            if (groupName.Length > 120)
            {
                appDisplayName = appDisplayName.Split(':').FirstOrDefault();
                groupName = $"{groupNamePrefix}-{tokenPrefix.ToUpper(CultureInfo.CurrentCulture)}-iOS-Install-{appDisplayName}";
                if (groupName.Length > 120)
                {
                    groupName = groupName.Substring(0, 116);
                }
            }

            return groupName;
        }

        /// <summary>
        /// Remove counterpart for iOS VPP apps, with the same length rules as the other remove
        /// names.
        /// </summary>
        public static string GetRemoveGroupName(this Microsoft.Graph.Beta.Models.IosVppApp app, IEnumerable<AppTokenEntity> appTokens, string groupNamePrefix = "Z-AG")
        {
            ArgumentNullException.ThrowIfNull(app, nameof(app));
            ArgumentNullException.ThrowIfNull(appTokens, nameof(appTokens));
            ArgumentNullException.ThrowIfNull(groupNamePrefix, nameof(groupNamePrefix));

            var appDisplayName = RemoveSpecialCharacters(app.DisplayName);
            var tokenPrefix = app.GetTokenPrefixForGroupName(appTokens);

            var groupName = $"{groupNamePrefix}-{tokenPrefix.ToUpper(CultureInfo.CurrentCulture)}-iOS-Remove-{appDisplayName}";

            if (groupName.Length > 120)
            {
                appDisplayName = appDisplayName.Split(':').FirstOrDefault();
                groupName = $"{groupNamePrefix}-{tokenPrefix.ToUpper(CultureInfo.CurrentCulture)}-iOS-Remove-{appDisplayName}";
                if (groupName.Length > 120)
                {
                    groupName = groupName.Substring(0, 116);
                }
            }

            return groupName;
        }

        /// <summary>
        /// Returns one sentence summarizing a purchase request for its requester. It is formatted
        /// in the current culture with the app name and request.ProcurementQuantity.
        /// </summary>
        public static string GetLocalizedSummaryForCurrentUser(this PurchaseRequestEntity request, AppEntity app, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            ArgumentNullException.ThrowIfNull(app, nameof(app));

            // The French display name replaces the default only when the thread culture is exactly
            // fr-CA and a French name is stored. Other French cultures, such as fr-FR, keep the
            // default name.
            var appName = app.DisplayName;

            if (Thread.CurrentThread.CurrentCulture.Name == "fr-CA")
            {
                if (!string.IsNullOrEmpty(app.DisplayNameFr))
                {
                    appName = app.DisplayNameFr;
                }
            }

            // The English text is used when no localizer is passed. Placeholder {0} receives the
            // app name and {1} the procurement quantity.
            var summary = localizer?["PurchaseRequestSummaryText"].Value ?? "You asked to add {0} app(s) ({1} license(s) per app) to the catalog.";

            var summaryFormat = string.Format(CultureInfo.CurrentCulture, summary, appName, request.ProcurementQuantity);

            // Collapses every three-character sequence of double quote, backslash, double quote
            // into one double quote.
            summaryFormat = summaryFormat.Replace("\"\\\"", "\"", StringComparison.OrdinalIgnoreCase);

            return summaryFormat;
        }

        /// <summary>
        /// Summary for the requester of a deployment. appCount and deviceCount default to -1 and
        /// must both be supplied.
        /// </summary>
        public static string GetLocalizedSummaryForCurrentUser(this DeployRequestEntity request, IStringLocalizer localizer, int appCount = -1, int deviceCount = -1)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            // -1 marks a count the caller did not pass and raises ArgumentNullException naming
            // that parameter. Zero and every other value, negatives included, are formatted as
            // given.
            if (appCount == -1)
            {
                throw new System.ArgumentNullException(nameof(appCount));
            }

            if (deviceCount == -1)
            {
                throw new System.ArgumentNullException(nameof(deviceCount));
            }

            var summary = localizer?["RequestSummaryText"].Value ?? "You asked to deploy {0} apps to {1} device(s).";

            // Install wording is the default and covers an empty Action or one starting with
            // "install" in any case. Any other Action, such as "Remove" or "Uninstall", selects
            // the removal text.
            if (!string.IsNullOrEmpty(request.Action) && !request.Action.StartsWith("install", StringComparison.OrdinalIgnoreCase))
            {
                summary = localizer?["RequestSummaryRemoveText"].Value ?? "You asked to remove {0} apps from {1} device(s).";
            }

            // {0} is the app count and {1} the device count. With the built-in text, 3 and 25 give
            // "You asked to deploy 3 apps to 25 device(s)."
            var summaryFormat = string.Format(CultureInfo.CurrentCulture, summary, appCount, deviceCount);
            summaryFormat = summaryFormat.Replace("\"\\\"", "\"", StringComparison.OrdinalIgnoreCase);

            return summaryFormat;
        }

        /// <summary>
        /// Builds the approval request sentence. It names the requester, the action, whether the
        /// app is paid or free, the app and the device count, as markdown or, with returnHtml, as
        /// HTML-escaped text.
        /// </summary>
        public static string GetLocalizedSummary(this DeployRequestEntity request, AppEntity app, UserEntity requestor, int deviceCount, IStringLocalizer localizer, bool returnHtml = false)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            ArgumentNullException.ThrowIfNull(app, nameof(app));
            ArgumentNullException.ThrowIfNull(requestor, nameof(requestor));

            var appName = app.DisplayName;

            // Same fr-CA rule as the purchase summary.
            if (Thread.CurrentThread.CurrentCulture.Name == "fr-CA")
            {
                if (!string.IsNullOrEmpty(app.DisplayNameFr))
                {
                    appName = app.DisplayNameFr;
                }
            }

            var appType = string.Empty;

            // Paid means a stored price other than zero. An app with no price or a price of 0
            // counts as free.
            if (app.Price.HasValue && app.Price.Value != 0d)
            {
                // With no localizer, appType and requestType stay null. string.Format renders null
                // arguments as empty text, so the built-in sentence then has gaps where these
                // words go.
                appType = localizer?["PriceTypePaid"].Value;
            }
            else
            {
                appType = localizer?["PriceTypeFree"].Value;
            }

            var requestType = localizer?["DeployTypeInstall"].Value;

            // Same install/remove rule as the requester summary: an empty or install-prefixed
            // Action keeps the install word.
            if (!string.IsNullOrEmpty(request.Action) && !request.Action.StartsWith("install", StringComparison.OrdinalIgnoreCase))
            {
                requestType = localizer?["DeployTypeRemove"].Value;
            }

            // Placeholders: {0} requester display name, {1} requester UPN for the mail link, {2}
            // action word, {3} paid or free, {4} app name, {5} device count.
            var summary = localizer?["ApprovalRequestSummaryText"].Value ?? "[{0}](mailto:{1}) is requesting to {2} {3} app {4}, targeting {5} device(s).";

            if (returnHtml)
            {
                // The HTML form writes the anchor tags as &lt; and &gt; entities rather than raw
                // angle brackets.
                summary = localizer?["ApprovalRequestSummaryTextHtml"].Value ?? "&lt;a href=\"mailto:{1}\"&gt;{0}&lt;/a&gt; is requesting to {2} {3} app {4}, targeting {5} device(s).";
            }

            var summaryFormat = string.Format(CultureInfo.CurrentCulture, summary, requestor.DisplayName, requestor.Upn, requestType, appType, appName, deviceCount);

            summaryFormat = summaryFormat.Replace("\"\\\"", "\"", StringComparison.OrdinalIgnoreCase);

            return summaryFormat;
        }

        /// <summary>
        /// Maps a deployment request's Status to one of four texts: in progress, completed,
        /// completed with exceptions or unavailable.
        /// </summary>
        public static string GetLocalizedStatus(this DeployRequestEntity request, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            var statusText = string.Empty;

            // Comparisons are exact and case-sensitive. All six values, including the
            // plain-English "In Progress" and "Partially Completed", read as in progress.
            if (request.Status == "DeploymentInProgress"
                || request.Status == "DeploymentSubmitted"
                || request.Status == "Submitted"
                || request.Status == "Being Processed"
                || request.Status == "In Progress"
                || request.Status == "Partially Completed")
            {
                statusText = localizer?["InProgressText"].Value ?? "In Progress";
            }
            else if (request.Status == "Completed" || request.Status == "DeploymentCompleted")
            {
                statusText = localizer?["CompletedText"].Value ?? "Completed";
            }
            else if (request.Status == "DeploymentCompletedWithExceptions")
            {
                statusText = localizer?["CompletedWithExceptionsText"].Value ?? "Completed with Exceptions";
            }
            else
            {
                // Every other value becomes unavailable, including null, empty or a known value in
                // different case.
                statusText = localizer?["UnavailableText"].Value ?? "Unavailable";
            }

            return statusText;
        }

        /// <summary>
        /// Purchase counterpart with its own status names; only the four PurchaseRequest values are
        /// recognized.
        /// </summary>
        public static string GetLocalizedStatus(this PurchaseRequestEntity request, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            var statusText = string.Empty;

            if (request.Status == "PurchaseRequestInProgress" || request.Status == "PurchaseRequestSubmitted")
            {
                statusText = localizer?["InProgressText"].Value ?? "In Progress";
            }
            else if (request.Status == "PurchaseRequestCompleted")
            {
                statusText = localizer?["CompletedText"].Value ?? "Completed";
            }
            else if (request.Status == "PurchaseRequestCompletedWithExceptions")
            {
                statusText = localizer?["CompletedWithExceptionsText"].Value ?? "Completed with Exceptions";
            }
            else
            {
                // Deployment status names such as "Completed" are not recognized here and read as
                // unavailable.
                statusText = localizer?["UnavailableText"].Value ?? "Unavailable";
            }

            return statusText;
        }

        /// <summary>
        /// Older form with fixed English and French texts instead of a localizer. The status
        /// mapping is the same as in the localizer overload.
        /// </summary>
        [Obsolete("Use override with localizer")]
        public static string GetLocalizedStatus(this DeployRequestEntity request, bool useFrench = false)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            // useFrench picks the French text for all four outcomes; no other language is
            // available in this form.
            var failureText = useFrench ? "Indisponible" : "Unavailable";
            var successText = useFrench ? "Terminé" : "Completed";
            var exceptionsText = useFrench ? "Terminé avec des exceptions" : "Completed with Exceptions";
            var progressText = useFrench ? "En cours" : "In Progress";

            var statusText = string.Empty;

            if (request.Status == "DeploymentInProgress"
                || request.Status == "DeploymentSubmitted"
                || request.Status == "Submitted"
                || request.Status == "Being Processed"
                || request.Status == "In Progress"
                || request.Status == "Partially Completed")
            {
                statusText = progressText;
            }
            else if (request.Status == "Completed" || request.Status == "DeploymentCompleted")
            {
                statusText = successText;
            }
            else if (request.Status == "DeploymentCompletedWithExceptions")
            {
                statusText = exceptionsText;
            }
            else
            {
                statusText = failureText;
            }

            return statusText;
        }

        /// <summary>
        /// Fixed-text form of the purchase status mapping, with the same four outcomes as the
        /// localizer overload.
        /// </summary>
        [Obsolete("Use override with localizer")]
        public static string GetLocalizedStatus(this PurchaseRequestEntity request, bool useFrench = false)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            var failureText = useFrench ? "Indisponible" : "Unavailable";
            var successText = useFrench ? "Terminé" : "Completed";
            var exceptionsText = useFrench ? "Terminé avec des exceptions" : "Completed with Exceptions";
            var progressText = useFrench ? "En cours" : "In Progress";

            var statusText = string.Empty;

            if (request.Status == "PurchaseRequestInProgress" || request.Status == "PurchaseRequestSubmitted")
            {
                statusText = progressText;
            }
            else if (request.Status == "PurchaseRequestCompleted")
            {
                statusText = successText;
            }
            else if (request.Status == "PurchaseRequestCompletedWithExceptions")
            {
                statusText = exceptionsText;
            }
            else
            {
                statusText = failureText;
            }

            return statusText;
        }

        /// <summary>
        /// Gives the status of one app within a purchase request. The approval status outranks the
        /// app's own status.
        /// </summary>
        public static string GetLocalizedAppPurchaseStatus(this PurchaseRequestAppStatusEntity appStatus, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(appStatus, nameof(appStatus));

            // Starts from the raw AppStatus, which is returned unchanged when no rule below
            // matches, for example an unrecognized AppStatus with no approval status.
            var statusText = appStatus.AppStatus;

            // An empty AppStatus always reads as in progress, even when ApprovalStatus is set,
            // because the approval checks sit inside this branch.
            if (!string.IsNullOrEmpty(appStatus.AppStatus))
            {
                if (appStatus.ApprovalStatus == "PurchaseApprovalPending")
                {
                    statusText = localizer?["AppStatusSubmittedForPurchaseApprovalText"].Value ?? "Submitted for Purchase Approval";
                }
                else if (appStatus.ApprovalStatus == "PurchaseApprovalApproved")
                {
                    statusText = localizer?["AppStatusPurchaseApprovedText"].Value ?? "Purchase approved";
                }
                else if (appStatus.ApprovalStatus == "PurchaseApprovalRejected")
                {
                    statusText = localizer?["AppStatusPurchaseRejectedText"].Value ?? "Purchase rejected";
                }
                else if (appStatus.AppStatus == "Pending" || appStatus.AppStatus == "PurchaseRequestInProgress" || appStatus.AppStatus == "PurchaseRequestSubmitted")
                {
                    statusText = localizer?["InProgressText"].Value ?? "In Progress";
                }
            }
            else
            {
                statusText = localizer?["InProgressText"].Value ?? "In Progress";
            }

            return statusText;
        }

        /// <summary>
        /// Returns the license shortfall sentence for one app in a purchase request, or an empty
        /// string when no rule below matches.
        /// </summary>
        public static string GetLocalizedAppApprovalStatus(this PurchaseRequestAppStatusEntity appStatus, IStringLocalizer localizer, RequestedAppEntity app = null, UserEntity approver = null, int deviceCount = 0, bool returnHtml = false)
        {
            ArgumentNullException.ThrowIfNull(appStatus, nameof(appStatus));

            var detailText = string.Empty;

            if (appStatus.ApprovalStatus != null)
            {
                detailText = string.Empty;
            }

            var detailFormat = string.Empty;
            // Available licenses default to 0, so without an app the shortfall equals deviceCount.
            var licenseCount = 0;

            if (app != null)
            {
                // Free licenses are total minus used. Example: 50 total and 45 used give 5; with
                // deviceCount 30, the sentences below report 25 more licenses for 30 devices.
                licenseCount = app.LicenseCount - app.LicenseCountUsed;
            }

            if (!string.IsNullOrEmpty(appStatus.ApprovalStatus))
            {
                if (appStatus.ApprovalStatus == "PurchaseApprovalPending")
                {
                    detailText = localizer?["LicenseExhaustionText"].Value ?? "There are not enough licenses available! Once your administrator acquires {0} more licenses your app can be deployed to {1} devices.";
                    // {0} is deviceCount minus the free licenses and {1} is deviceCount. With more
                    // free licenses than devices, {0} comes out negative.
                    detailFormat = string.Format(CultureInfo.CurrentCulture, detailText, (deviceCount - licenseCount), deviceCount);
                    if (!string.IsNullOrEmpty(appStatus.ApprovalComments))
                    {
                        // Approver comments are appended in double quotes after a spaced dash, for
                        // example ending in - "Budget approved".
                        detailFormat = detailFormat + " - \"" + appStatus.ApprovalComments + "\"";
                    }
                }
                else if (appStatus.ApprovalStatus == "PurchaseApprovalApproved")
                {
                    detailText = localizer?["LicenseExhaustionPurchaseApprovedText"].Value ?? "Your administrator has agreed to purchase {0} more licenses so that your app can be deployed to {1} devices.";
                    detailFormat = string.Format(CultureInfo.CurrentCulture, detailText, (deviceCount - licenseCount), deviceCount);
                    if (!string.IsNullOrEmpty(appStatus.ApprovalComments))
                    {
                        detailFormat = detailFormat + " - \"" + appStatus.ApprovalComments + "\"";
                    }
                }
                else if (appStatus.ApprovalStatus == "PurchaseApprovalRejected")
                {
                    detailText = localizer?["LicenseExhaustionPurchaseRejectedText"].Value ?? "Your administrator has declined to purchase {0} more licenses so that your app can be deployed to {1} devices.";
                    detailFormat = string.Format(CultureInfo.CurrentCulture, detailText, (deviceCount - licenseCount), deviceCount);
                    if (!string.IsNullOrEmpty(appStatus.ApprovalComments))
                    {
                        detailFormat = detailFormat + " - \"" + appStatus.ApprovalComments + "\"";
                    }
                }
            }
            else if (!string.IsNullOrEmpty(appStatus.DelegatedApprovalStatus))
            {
                // Delegated statuses are read only when ApprovalStatus is empty; a set
                // ApprovalStatus always takes precedence.
                if (appStatus.DelegatedApprovalStatus == "PurchaseDelegatedApprovalPending")
                {
                    // Pending and approved delegated purchases both read as in progress.
                    detailText = localizer?["InProgressText"].Value ?? "In Progress";
                    detailFormat = detailText;
                }
                else if (appStatus.DelegatedApprovalStatus == "PurchaseDelegatedApprovalApproved")
                {
                    detailText = localizer?["InProgressText"].Value ?? "In Progress";
                    detailFormat = detailText;
                }
                else if (appStatus.DelegatedApprovalStatus == "PurchaseDelegatedApprovalRejected")
                {
                    // A delegated rejection reuses the administrator rejection sentence but
                    // appends the delegated approver's comments.
                    detailText = localizer?["LicenseExhaustionPurchaseRejectedText"].Value ?? "Your administrator has declined to purchase {0} more licenses so that your app can be deployed to {1} devices.";
                    detailFormat = string.Format(CultureInfo.CurrentCulture, detailText, (deviceCount - licenseCount), deviceCount);
                    if (!string.IsNullOrEmpty(appStatus.DelegatedApprovalComments))
                    {
                        detailFormat = detailFormat + " - \"" + appStatus.DelegatedApprovalComments + "\"";
                    }
                }
            }

            // Empty when neither status field holds a recognized value.
            return detailFormat;
        }

        /// <summary>
        /// Status line for one app in a deployment request. It is chosen from ApprovalStatus first
        /// and AppStatus second, with install or removal wording taken from the request's Action.
        /// </summary>
        public static string GetLocalizedAppDeploymentStatus(this DeployRequestAppStatusEntity appStatus, DeployRequestEntity deployRequestEntity, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(appStatus, nameof(appStatus));
            ArgumentNullException.ThrowIfNull(deployRequestEntity, nameof(deployRequestEntity));

            var statusText = appStatus.AppStatus;
            // Only an Action of exactly "Remove" or "Uninstall" counts as removal. Null, empty,
            // any other value, or a different case such as "remove", counts as install.
            var requestTypeIsInstall = deployRequestEntity.Action != "Remove" && deployRequestEntity.Action != "Uninstall";

            // As with purchases, an empty AppStatus reads as in progress whatever the approval
            // status.
            if (!string.IsNullOrEmpty(appStatus.AppStatus))
            {
                if (appStatus.ApprovalStatus == "DeploymentApprovalPending")
                {
                    statusText = localizer?["AppStatusSubmittedForApprovalText"].Value ?? "Submitted for Approval";
                }
                else if (appStatus.ApprovalStatus == "DeploymentApprovalNotRequired")
                {
                    // Without an approval step, the text goes straight to the assigned or
                    // marked-for-removal wording, depending on the request type.
                    if (requestTypeIsInstall)
                    {
                        statusText = localizer?["AppStatusAssignedText"].Value ?? "Assigned to device(s)";
                    }
                    else
                    {
                        statusText = localizer?["CompletedRemovalText"].Value ?? "Marked for Removal";
                    }
                }
                else if (appStatus.ApprovalStatus == "DeploymentApprovalApproved")
                {
                    // Approval alone is not enough: the assigned wording needs AppStatus
                    // "Assigned", otherwise the app still reads as in progress.
                    if (appStatus.AppStatus == "Assigned")
                    {
                        if (requestTypeIsInstall)
                        {
                            statusText = localizer?["AppStatusAssignedText"].Value ?? "Assigned to device(s)";
                        }
                        else
                        {
                            statusText = localizer?["CompletedRemovalText"].Value ?? "Marked for Removal";
                        }
                    }
                    else
                    {
                        statusText = localizer?["InProgressText"].Value ?? "In Progress";
                    }
                }
                else if (appStatus.ApprovalStatus == "DeploymentApprovalRejected")
                {
                    if (appStatus.AppStatus == "NotAssigned")
                    {
                        // This branch has no built-in English, so with no localizer the result is
                        // null.
                        statusText = localizer?["NotAssignedText"].Value;
                    }
                    else
                    {
                        statusText = localizer?["InProgressText"].Value ?? "In Progress";
                    }
                }
                else if (appStatus.ApprovalStatus == "PurchaseApprovalPending")
                {
                    // Purchase approval values can also appear on deployment app statuses. They
                    // map to the same texts as in GetLocalizedAppPurchaseStatus.
                    statusText = localizer?["AppStatusSubmittedForPurchaseApprovalText"].Value ?? "Submitted for Purchase Approval";
                }
                else if (appStatus.ApprovalStatus == "PurchaseApprovalApproved")
                {
                    statusText = localizer?["AppStatusPurchaseApprovedText"].Value ?? "Purchase approved";
                }
                else if (appStatus.ApprovalStatus == "PurchaseApprovalRejected")
                {
                    statusText = localizer?["AppStatusPurchaseRejectedText"].Value ?? "Purchase rejected";
                }
                else if (appStatus.AppStatus == "Pending")
                {
                    // Reached only for an empty or unrecognized ApprovalStatus. Any AppStatus
                    // other than Pending then falls through and is returned raw.
                    statusText = localizer?["InProgressText"].Value ?? "In Progress";
                }
            }
            else
            {
                statusText = localizer?["InProgressText"].Value ?? "In Progress";
            }

            return statusText;
        }

        /// <summary>
        /// Detail line under a deployment app's status: who approved or denied it, with their
        /// comments, or a license shortfall sentence. It is empty for remove requests and whenever
        /// no rule matches.
        /// </summary>
        public static string GetLocalizedAppApprovalStatus(this DeployRequestAppStatusEntity appStatus, DeployRequestEntity deployRequestEntity, IStringLocalizer localizer, AppEntity app = null, UserEntity approver = null, int deviceCount = 0, bool returnHtml = false)
        {
            ArgumentNullException.ThrowIfNull(appStatus, nameof(appStatus));
            ArgumentNullException.ThrowIfNull(deployRequestEntity, nameof(deployRequestEntity));

            // Same exact, case-sensitive Action test as GetLocalizedAppDeploymentStatus.
            var requestTypeIsInstall = deployRequestEntity.Action != "Remove" && deployRequestEntity.Action != "Uninstall";

            if (!requestTypeIsInstall)
            {
                return string.Empty;
            }

            var detailText = string.Empty;

            if (appStatus.ApprovalStatus != null)
            {
                detailText = string.Empty;
            }

            var detailFormat = string.Empty;
            var licenseCount = 0;

            if (app != null)
            {
                // Free licenses as in the purchase overload: total minus used, or 0 when no app is
                // passed.
                licenseCount = app.LicenseCount - app.LicenseCountUsed;
            }

            if (!string.IsNullOrEmpty(appStatus.ApprovalStatus))
            {
                if (appStatus.ApprovalStatus == "DeploymentApprovalApproved")
                {
                    // An approved request that is not yet Assigned gets no detail text.
                    if (appStatus.AppStatus == "Assigned")
                    {
                        // In this method the built-in English is used only when localizer is null.
                        var statusWord = localizer != null ? localizer["ApprovalStatusValueApproved"].Value : "approved";
                        var listFormat = localizer != null ? localizer["ApprovalStatus"].Value : "Request marked as {0}";
                        // With the built-in text this yields "Request marked as approved".
                        detailText = string.Format(CultureInfo.CurrentCulture, listFormat, statusWord);

                        // The "by" suffix is added only when the passed approver's RowKey matches
                        // the recorded ApproverId. A mismatched or missing approver leaves the
                        // sentence without a name.
                        if (approver != null && approver.RowKey == appStatus.ApproverId)
                        {
                            // Markdown link by default, or the HTML-escaped anchor with
                            // returnHtml. {0} is the approver's display name and {1} the e-mail
                            // used in the mailto link.
                            var suffixFormat = !returnHtml ?
                            localizer != null ? localizer["ApprovalStatusSuffix"].Value : " by [{0}](mailto:{1})" :
                            localizer != null ? localizer["ApprovalStatusSuffixHtml"].Value : " by &lt;a href=\"mailto:{1}\"&gt;{0}&lt;/a&gt;";

                            // With the built-in texts, approver A with e-mail E turns the sentence
                            // into "Request marked as approved by [A](mailto:E)".
                            detailText += string.Format(CultureInfo.CurrentCulture, suffixFormat, approver.DisplayName, approver.Email);
                        }

                        if (!string.IsNullOrEmpty(appStatus.ApprovalComments))
                        {
                            detailText = detailText + " - \"" + appStatus.ApprovalComments + "\"";
                        }
                    }
                }
                else if (appStatus.ApprovalStatus == "DeploymentApprovalNotRequired")
                {
                    // No approval step, so no detail line.
                    detailText = string.Empty;
                }
                else if (appStatus.ApprovalStatus == "DeploymentApprovalPending")
                {
                    detailText = localizer?["InProgressText"].Value ?? "In Progress";
                }
                else if (appStatus.ApprovalStatus == "DeploymentApprovalRejected")
                {
                    // Denials use the same layout as approvals with the word denied, but only once
                    // AppStatus is NotAssigned.
                    if (appStatus.AppStatus == "NotAssigned")
                    {
                        var statusWord = localizer != null ? localizer["ApprovalStatusValueDenied"].Value : "denied";
                        var listFormat = localizer != null ? localizer["ApprovalStatus"].Value : "Request marked as {0}";
                        detailText = string.Format(CultureInfo.CurrentCulture, listFormat, statusWord);
                        if (approver != null && approver.RowKey == appStatus.ApproverId)
                        {
                            var suffixFormat = !returnHtml ?
                            localizer != null ? localizer["ApprovalStatusSuffix"].Value : " by [{0}](mailto:{1})" :
                            localizer != null ? localizer["ApprovalStatusSuffixHtml"].Value : " by &lt;a href=\"mailto:{1}\"&gt;{0}&lt;/a&gt;";

                            detailText += string.Format(CultureInfo.CurrentCulture, suffixFormat, approver.DisplayName, approver.Email);
                        }

                        if (!string.IsNullOrEmpty(appStatus.ApprovalComments))
                        {
                            detailText = detailText + " - \"" + appStatus.ApprovalComments + "\"";
                        }
                    }
                }
                else if (appStatus.ApprovalStatus == "PurchaseApprovalPending")
                {
                    // Purchase approval values produce the license shortfall sentence, using
                    // deviceCount minus free licenses as in the purchase overload.
                    detailFormat = localizer?["LicenseExhaustionText"].Value ?? "There are not enough licenses available! Once your administrator acquires {0} more licenses your app can be deployed to {1} devices.";
                    detailText = string.Format(CultureInfo.CurrentCulture, detailFormat, (deviceCount - licenseCount), deviceCount);
                    if (!string.IsNullOrEmpty(appStatus.ApprovalComments))
                    {
                        detailText = detailText + " - \"" + appStatus.ApprovalComments + "\"";
                    }
                }
                else if (appStatus.ApprovalStatus == "PurchaseApprovalApproved")
                {
                    detailFormat = localizer?["LicenseExhaustionPurchaseApprovedText"].Value ?? "Your administrator has agreed to purchase {0} more licenses so that your app can be deployed to {1} devices.";
                    detailText = string.Format(CultureInfo.CurrentCulture, detailFormat, (deviceCount - licenseCount), deviceCount);
                    if (!string.IsNullOrEmpty(appStatus.ApprovalComments))
                    {
                        detailText = detailText + " - \"" + appStatus.ApprovalComments + "\"";
                    }
                }
                else if (appStatus.ApprovalStatus == "PurchaseApprovalRejected")
                {
                    detailFormat = localizer?["LicenseExhaustionPurchaseRejectedText"].Value ?? "Your administrator has declined to purchase {0} more licenses so that your app can be deployed to {1} devices.";
                    detailText = string.Format(CultureInfo.CurrentCulture, detailFormat, (deviceCount - licenseCount), deviceCount);
                    if (!string.IsNullOrEmpty(appStatus.ApprovalComments))
                    {
                        detailText = detailText + " - \"" + appStatus.ApprovalComments + "\"";
                    }
                }
            }
            else if (!string.IsNullOrEmpty(appStatus.DelegatedApprovalStatus))
            {
                // Delegated statuses are consulted only when ApprovalStatus is empty.
                if (appStatus.DelegatedApprovalStatus == "DeploymentDelegatedApprovalPending")
                {
                    detailText = localizer?["InProgressText"].Value ?? "In Progress";
                }
                else if (appStatus.DelegatedApprovalStatus == "DeploymentDelegatedApprovalApproved")
                {
                    if (appStatus.AppStatus == "Assigned")
                    {
                        var statusWord = localizer != null ? localizer["ApprovalStatusValueApproved"].Value : "approved";
                        var listFormat = localizer != null ? localizer["ApprovalStatus"].Value : "Request marked as {0}";
                        detailText = string.Format(CultureInfo.CurrentCulture, listFormat, statusWord);

                        // For delegated decisions, the name suffix needs the approver to match
                        // DelegatedApproverId, and DelegatedApprovalComments are appended instead
                        // of ApprovalComments.
                        if (approver != null && approver.RowKey == appStatus.DelegatedApproverId)
                        {
                            var suffixFormat = !returnHtml ?
                            localizer != null ? localizer["ApprovalStatusSuffix"].Value : " by [{0}](mailto:{1})" :
                            localizer != null ? localizer["ApprovalStatusSuffixHtml"].Value : " by &lt;a href=\"mailto:{1}\"&gt;{0}&lt;/a&gt;";

                            detailText += string.Format(CultureInfo.CurrentCulture, suffixFormat, approver.DisplayName, approver.Email);
                        }

                        if (!string.IsNullOrEmpty(appStatus.DelegatedApprovalComments))
                        {
                            detailText = detailText + " - \"" + appStatus.DelegatedApprovalComments + "\"";
                        }
                    }
                    else
                    {
                        // A delegated approval whose app is not yet Assigned reads as in progress,
                        // whereas the administrator approval in that state gives no text.
                        detailText = localizer?["InProgressText"].Value ?? "In Progress";
                    }
                }
                else if (appStatus.DelegatedApprovalStatus == "PurchaseDelegatedApprovalPending")
                {
                    detailText = localizer?["InProgressText"].Value ?? "In Progress";
                }
                else if (appStatus.DelegatedApprovalStatus == "PurchaseDelegatedApprovalApproved")
                {
                    detailText = localizer?["InProgressText"].Value ?? "In Progress";
                }
                else if (appStatus.DelegatedApprovalStatus == "DeploymentDelegatedApprovalRejected")
                {
                    if (appStatus.AppStatus == "NotAssigned")
                    {
                        var statusWord = localizer != null ? localizer["ApprovalStatusValueDenied"].Value : "denied";
                        var listFormat = localizer != null ? localizer["ApprovalStatus"].Value : "Request marked as {0}";
                        detailText = string.Format(CultureInfo.CurrentCulture, listFormat, statusWord);

                        if (approver != null && approver.RowKey == appStatus.DelegatedApproverId)
                        {
                            var suffixFormat = !returnHtml ?
                            localizer != null ? localizer["ApprovalStatusSuffix"].Value : " by [{0}](mailto:{1})" :
                            localizer != null ? localizer["ApprovalStatusSuffixHtml"].Value : " by &lt;a href=\"mailto:{1}\"&gt;{0}&lt;/a&gt;";

                            detailText += string.Format(CultureInfo.CurrentCulture, suffixFormat, approver.DisplayName, approver.Email);
                        }

                        if (!string.IsNullOrEmpty(appStatus.DelegatedApprovalComments))
                        {
                            detailText = detailText + " - \"" + appStatus.DelegatedApprovalComments + "\"";
                        }
                    }
                }
                else if (appStatus.DelegatedApprovalStatus == "PurchaseDelegatedApprovalRejected")
                {
                    // A rejected delegated purchase reports the shortfall sentence with the
                    // delegated approver's comments.
                    detailFormat = localizer?["LicenseExhaustionPurchaseRejectedText"].Value ?? "Your administrator has declined to purchase {0} more licenses so that your app can be deployed to {1} devices.";
                    detailText = string.Format(CultureInfo.CurrentCulture, detailFormat, (deviceCount - licenseCount), deviceCount);
                    if (!string.IsNullOrEmpty(appStatus.DelegatedApprovalComments))
                    {
                        detailText = detailText + " - \"" + appStatus.DelegatedApprovalComments + "\"";
                    }
                }
            }

            // Empty string when no branch set any text.
            return detailText;
        }

        /// <summary>
        /// Creates an alert for an APNs certificate. Identity fields come from the certificate, and
        /// the title and message depend on how many whole days remain before ExpirationDateTime.
        /// </summary>
        public static AlertEntity BuildAlertEntity(this Microsoft.Graph.Beta.Models.ApplePushNotificationCertificate apnsCert, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(apnsCert, nameof(apnsCert));

            // IssueId embeds the expiry date, so after renewal the same certificate produces a new
            // IssueId while SourceItemId stays the certificate id. SourceItemType is the runtime
            // type name of apnsCert.
            var alert = new AlertEntity
            {
                IssueId = apnsCert.BuildIssueId(),
                SourceItemId = apnsCert.Id,
                SourceItemType = apnsCert.GetType().Name,
                StartDateTime = DateTimeOffset.UtcNow,
            };

            // TimeSpan.Days keeps whole days and drops the rest toward zero: 36 hours left gives 1
            // and 20 hours left gives 0. A missing expiry date becomes DateTimeOffset.MinValue and
            // gives a large negative count.
            var daysFromAlert = (apnsCert.ExpirationDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;
            // Only a positive count uses the expiring text, so a certificate with under a day
            // left, or with no date, is reported as expired.
            if (daysFromAlert > 0)
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringApnsCertTitle"].Value : "Apple MDM Push Certificate is expiring in {0} day(s)", daysFromAlert);
                // The expiry date is written as full month name, two-digit day and four-digit
                // year, so the month name follows the current culture.
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringApnsCertMessage"].Value : "Apple MDM Push Certificate with serial number {0} is expiring in {1} day(s) ({2}). Please step through the Configure MDM Push Certificate wizard in Intune under iOS Enrollment to renew the token.", apnsCert.CertificateSerialNumber, daysFromAlert, apnsCert.ExpirationDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }
            else
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredApnsCertTitle"].Value : "Apple MDM Push Certificate is expired");
                // {0} is the certificate serial number and {1} the formatted expiry date.
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredApnsCertMessage"].Value : "Apple MDM Push Certificate with serial number {0} is expired as of ({1}). Please step through the Configure MDM Push Certificate wizard in Intune under iOS Enrollment to renew the token.", apnsCert.CertificateSerialNumber, apnsCert.ExpirationDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }

            return alert;
        }

        /// <summary>
        /// Refreshes an existing alert in place and returns it. Only Title and Message are
        /// rewritten, so IssueId, SourceItemId, SourceItemType and StartDateTime keep the values
        /// set when the alert was built.
        /// </summary>
        public static AlertEntity UpdateAlert(this AlertEntity alert, IStringLocalizer localizer, Microsoft.Graph.Beta.Models.ApplePushNotificationCertificate apnsCert)
        {
            ArgumentNullException.ThrowIfNull(alert, nameof(alert));
            ArgumentNullException.ThrowIfNull(apnsCert, nameof(apnsCert));

            // Same whole-day count as BuildAlertEntity, recomputed from the current time, so the
            // day count in the title drops as the expiry approaches.
            var daysFromAlert = (apnsCert.ExpirationDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;
            if (daysFromAlert > 0)
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringApnsCertTitle"].Value : "Apple MDM Push Certificate is expiring in {0} day(s)", daysFromAlert);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringApnsCertMessage"].Value : "Apple MDM Push Certificate with serial number {0} is expiring in {1} day(s) ({2}). Please step through the Configure MDM Push Certificate wizard in Intune under iOS Enrollment to renew the token.", apnsCert.CertificateSerialNumber, daysFromAlert, apnsCert.ExpirationDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }
            else
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredApnsCertTitle"].Value : "Apple MDM Push Certificate is expired");
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredApnsCertMessage"].Value : "Apple MDM Push Certificate with serial number {0} is expired as of ({1}). Please step through the Configure MDM Push Certificate wizard in Intune under iOS Enrollment to renew the token.", apnsCert.CertificateSerialNumber, apnsCert.ExpirationDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }

            return alert;
        }

        /// <summary>
        /// DEP token alert. It uses the same day-count rule as the APNs alert, plus a portal
        /// address chosen by token type.
        /// </summary>
        public static AlertEntity BuildAlertEntity(this Microsoft.Graph.Beta.Models.DepOnboardingSetting depToken, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(depToken, nameof(depToken));

            // SourceItemId is the token id, and IssueId embeds the token's expiry date.
            var alert = new AlertEntity
            {
                IssueId = depToken.BuildIssueId(),
                SourceItemId = depToken.Id,
                SourceItemType = depToken.GetType().Name,
                StartDateTime = DateTimeOffset.UtcNow,
            };

            // A missing TokenExpirationDateTime counts as DateTimeOffset.MinValue, so such a token
            // takes the expired branch.
            var daysFromAlert = (depToken.TokenExpirationDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;

            // Tokens of type Dep get the business portal address and any other type gets the
            // school one. A missing type is compared as the enum's default value.
            var portalSite = depToken.TokenType.GetValueOrDefault() == Microsoft.Graph.Beta.Models.DepTokenType.Dep ? "https://business.apple.com" : "https://school.apple.com";

            if (daysFromAlert > 0)
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringDepTokenTitle"].Value : "DEP Token {0} is expiring in {1} day(s)", depToken.TokenName, daysFromAlert);
                // Placeholders: {0} and {5} token name, {1} days left, {2} formatted expiry date,
                // {3} portal address, {4} AppleIdentifier.
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringDepTokenMessage"].Value : "DEP Token {0} is expiring in {1} day(s) ({2}). Please sign into Apple's portal ({3}) with Apple ID {4} and regenerate the token, then update the token {5} in Intune under iOS Enrollment.", depToken.TokenName, daysFromAlert, depToken.TokenExpirationDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture), portalSite, depToken.AppleIdentifier, depToken.TokenName);
            }
            else
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredDepTokenTitle"].Value : "DEP Token {0} is expired", depToken.TokenName);
                // The expired message drops the day count, so its placeholders shift: {1} is the
                // date, {2} the portal and {3} the AppleIdentifier.
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredDepTokenMessage"].Value : "DEP Token {0} is expired as of {1}. Please sign into Apple's portal ({2}) with Apple ID {3} and regenerate the token, then update the token {4} in Intune under iOS Enrollment.", depToken.TokenName, depToken.TokenExpirationDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture), portalSite, depToken.AppleIdentifier, depToken.TokenName);
            }

            return alert;
        }

        /// <summary>
        /// Rewrites only Title and Message of an existing DEP alert; the identity fields stay as
        /// built.
        /// </summary>
        public static AlertEntity UpdateAlert(this AlertEntity alert, IStringLocalizer localizer, Microsoft.Graph.Beta.Models.DepOnboardingSetting depToken)
        {
            ArgumentNullException.ThrowIfNull(alert, nameof(alert));
            ArgumentNullException.ThrowIfNull(depToken, nameof(depToken));

            var daysFromAlert = (depToken.TokenExpirationDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;
            var portalSite = depToken.TokenType.GetValueOrDefault() == Microsoft.Graph.Beta.Models.DepTokenType.Dep ? "https://business.apple.com" : "https://school.apple.com";

            if (daysFromAlert > 0)
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringDepTokenTitle"].Value : "DEP Token {0} is expiring in {1} day(s)", depToken.TokenName, daysFromAlert);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringDepTokenMessage"].Value : "DEP Token {0} is expiring in {1} day(s) ({2}). Please sign into Apple's portal ({3}) with Apple ID {4} and regenerate the token, then update the token {5} in Intune under iOS Enrollment.", depToken.TokenName, daysFromAlert, depToken.TokenExpirationDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture), portalSite, depToken.AppleIdentifier, depToken.TokenName);
            }
            else
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredDepTokenTitle"].Value : "DEP Token {0} is expired", depToken.TokenName);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredDepTokenMessage"].Value : "DEP Token {0} is expired as of {1}. Please sign into Apple's portal ({2}) with Apple ID {3} and regenerate the token, then update the token {4} in Intune under iOS Enrollment.", depToken.TokenName, depToken.TokenExpirationDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture), portalSite, depToken.AppleIdentifier, depToken.TokenName);
            }

            return alert;
        }

        /// <summary>
        /// VPP token alert. An invalid token state outranks expiry, so an invalid token gets the
        /// invalid text whatever its expiry date.
        /// </summary>
        public static AlertEntity BuildAlertEntity(this Microsoft.Graph.Beta.Models.VppToken vppToken, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(vppToken, nameof(vppToken));

            // IssueId differs by state: invalid tokens get an id that includes the current UTC
            // date, and valid ones get an id based on their expiry date.
            var alert = new AlertEntity
            {
                IssueId = vppToken.BuildIssueId(),
                SourceItemId = vppToken.Id,
                SourceItemType = vppToken.GetType().Name,
                StartDateTime = DateTimeOffset.UtcNow,
            };

            // Business account tokens point to the business portal and any other value to the
            // school one. A missing account type is compared as the enum's default value.
            var portalSite = vppToken.VppTokenAccountType.GetValueOrDefault() == Microsoft.Graph.Beta.Models.VppTokenAccountType.Business ? "https://business.apple.com" : "https://school.apple.com";

            // A missing State is read as the enum's default value, and anything other than Valid
            // takes the invalid branch.
            if (vppToken.State.GetValueOrDefault() != Microsoft.Graph.Beta.Models.VppTokenState.Valid)
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["InvalidAppTokenTitle"].Value : "App Token {0} is Invalid", vppToken.DisplayName);
                // When State has no value, State.ToString() gives an empty string, so the message
                // then shows empty parentheses.
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["InvalidAppTokenMessage"].Value : "App Token {0} for location {1} is in an invalid state ({2}). Please sign into Apple's portal ({3}) with Apple ID {4} and redownload the token for location {5}, then update the token {6} in Intune under 'Basics'.", vppToken.DisplayName, vppToken.LocationName, vppToken.State.ToString(), portalSite, vppToken.AppleId, vppToken.LocationName, vppToken.DisplayName);
            }
            else
            {
                // Expiry is checked only for valid tokens, with the same whole-day and
                // missing-date rules as the other alerts.
                var daysFromAlert = (vppToken.ExpirationDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;
                if (daysFromAlert > 0)
                {
                    alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppTokenTitle"].Value : "App Token {0} is expiring in {1} day(s)", vppToken.DisplayName, daysFromAlert);
                    // The expiring text also reports the state, which is Valid on this path.
                    alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppTokenMessage"].Value : "App Token {0} (state: {1}) for location {2} is expiring in {3} day(s) ({4}). Please sign into Apple's portal ({5}) with Apple ID {6} and redownload the token for location {7}, then update the token {8} in Intune under 'Basics'.", vppToken.DisplayName, vppToken.State.ToString(), vppToken.LocationName, daysFromAlert, vppToken.ExpirationDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture), portalSite, vppToken.AppleId, vppToken.LocationName, vppToken.DisplayName);
                }
                else
                {
                    alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppTokenTitle"].Value : "App Token {0} is expired", vppToken.DisplayName);
                    alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppTokenMessage"].Value : "App Token {0} (state: {1}) for location {2} is expired as of {3}. Please sign into Apple's portal ({4}) with Apple ID {5} and redownload the token for location {6}, then update the token {7} in Intune under 'Basics'.", vppToken.DisplayName, vppToken.State.ToString(), vppToken.LocationName, vppToken.ExpirationDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture), portalSite, vppToken.AppleId, vppToken.LocationName, vppToken.DisplayName);
                }
            }

            return alert;
        }

        /// <summary>
        /// Refresh form with the same state and expiry rules. It rewrites Title and Message only,
        /// leaving the alert's IssueId unchanged even if the token has changed state since.
        /// </summary>
        public static AlertEntity UpdateAlert(this AlertEntity alert, IStringLocalizer localizer, Microsoft.Graph.Beta.Models.VppToken vppToken)
        {
            ArgumentNullException.ThrowIfNull(alert, nameof(alert));
            ArgumentNullException.ThrowIfNull(vppToken, nameof(vppToken));

            var portalSite = vppToken.VppTokenAccountType.GetValueOrDefault() == Microsoft.Graph.Beta.Models.VppTokenAccountType.Business ? "https://business.apple.com" : "https://school.apple.com";

            if (vppToken.State.GetValueOrDefault() != Microsoft.Graph.Beta.Models.VppTokenState.Valid)
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["InvalidAppTokenTitle"].Value : "App Token {0} is Invalid", vppToken.DisplayName);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["InvalidAppTokenMessage"].Value : "App Token {0} for location {1} is in an invalid state ({2}). Please sign into Apple's portal ({3}) with Apple ID {4} and redownload the token for location {5}, then update the token {6} in Intune under 'Basics'.", vppToken.DisplayName, vppToken.LocationName, vppToken.State.ToString(), portalSite, vppToken.AppleId, vppToken.LocationName, vppToken.DisplayName);
            }
            else
            {
                var daysFromAlert = (vppToken.ExpirationDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;
                if (daysFromAlert > 0)
                {
                    alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppTokenTitle"].Value : "App Token {0} is expiring in {1} day(s)", vppToken.DisplayName, daysFromAlert);
                    alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppTokenMessage"].Value : "App Token {0} (state: {1}) for location {2} is expiring in {3} day(s) ({4}). Please sign into Apple's portal ({5}) with Apple ID {6} and redownload the token for location {7}, then update the token {8} in Intune under 'Basics'.", vppToken.DisplayName, vppToken.State.ToString(), vppToken.LocationName, daysFromAlert, vppToken.ExpirationDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture), portalSite, vppToken.AppleId, vppToken.LocationName, vppToken.DisplayName);
                }
                else
                {
                    alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppTokenTitle"].Value : "App Token {0} is expired", vppToken.DisplayName);
                    alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppTokenMessage"].Value : "App Token {0} (state: {1}) for location {2} is expired as of {3}. Please sign into Apple's portal ({4}) with Apple ID {5} and redownload the token for location {6}, then update the token {7} in Intune under 'Basics'.", vppToken.DisplayName, vppToken.State.ToString(), vppToken.LocationName, vppToken.ExpirationDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture), portalSite, vppToken.AppleId, vppToken.LocationName, vppToken.DisplayName);
                }
            }

            return alert;
        }

        /// <summary>
        /// Alert for an application certificate credential using the non-Beta Graph models.
        /// SourceItemId joins the application id and the credential KeyId with an underscore.
        /// </summary>
        public static AlertEntity BuildAlertEntity(this KeyCredential keyCredential, Application application, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(keyCredential, nameof(keyCredential));
            ArgumentNullException.ThrowIfNull(application, nameof(application));

            // IssueId uses only the KeyId and end date, not the application id, while SourceItemId
            // pairs both.
            var alert = new AlertEntity
            {
                IssueId = keyCredential.BuildIssueId(),
                SourceItemId = application.Id + "_" + keyCredential.KeyId.ToString(),
                SourceItemType = keyCredential.GetType().Name,
                StartDateTime = DateTimeOffset.UtcNow,
            };

            // Days until EndDateTime, with the same truncation and missing-date rules as the other
            // alerts.
            var daysFromAlert = (keyCredential.EndDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;

            // Shown as "name (keyId)" when the credential has a display name, otherwise as the
            // KeyId alone.
            var credentialDisplayName = !string.IsNullOrEmpty(keyCredential.DisplayName) ? $"{keyCredential.DisplayName} ({keyCredential.KeyId})" : $"{keyCredential.KeyId}";

            if (daysFromAlert > 0)
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppKeyTitle"].Value : "App Certificate for {0} is expiring in {1} day(s)", application.DisplayName, daysFromAlert);
                // Placeholders: {0} credential label, {1} application name, {2} AppId, {3} days
                // left, {4} formatted end date.
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppKeyMessage"].Value : "App Certificate {0} for {1} (App ID {2}) is expiring in {3} day(s) ({4}). Please generate a new certificate and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, daysFromAlert, keyCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }
            else
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppKeyTitle"].Value : "App Certificate for {0} is expired", application.DisplayName);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppKeyMessage"].Value : "App Certificate {0} for {1} (App ID {2}) is expired as of {3}. Please generate a new certificate and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, keyCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }

            return alert;
        }

        /// <summary>
        /// Refresh form for application certificate alerts; only Title and Message change.
        /// </summary>
        public static AlertEntity UpdateAlert(this AlertEntity alert, IStringLocalizer localizer, KeyCredential keyCredential, Application application)
        {
            ArgumentNullException.ThrowIfNull(alert, nameof(alert));
            ArgumentNullException.ThrowIfNull(keyCredential, nameof(keyCredential));
            ArgumentNullException.ThrowIfNull(application, nameof(application));

            var daysFromAlert = (keyCredential.EndDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;
            var credentialDisplayName = !string.IsNullOrEmpty(keyCredential.DisplayName) ? $"{keyCredential.DisplayName} ({keyCredential.KeyId})" : $"{keyCredential.KeyId}";
            if (daysFromAlert > 0)
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppKeyTitle"].Value : "App Certificate for {0} is expiring in {1} day(s)", application.DisplayName, daysFromAlert);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppKeyMessage"].Value : "App Certificate {0} for {1} (App ID {2}) is expiring in {3} day(s) ({4}). Please generate a new certificate and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, daysFromAlert, keyCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }
            else
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppKeyTitle"].Value : "App Certificate for {0} is expired", application.DisplayName);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppKeyMessage"].Value : "App Certificate {0} for {1} (App ID {2}) is expired as of {3}. Please generate a new certificate and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, keyCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }

            return alert;
        }

        /// <summary>
        /// Beta model version of the application certificate alert, with the same ids and texts as
        /// the overload above, so both model families give matching alerts for the same credential.
        /// </summary>
        public static AlertEntity BuildAlertEntity(this Microsoft.Graph.Beta.Models.KeyCredential keyCredential, Microsoft.Graph.Beta.Models.Application application, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(keyCredential, nameof(keyCredential));
            ArgumentNullException.ThrowIfNull(application, nameof(application));

            var alert = new AlertEntity
            {
                IssueId = keyCredential.BuildIssueId(),
                SourceItemId = application.Id + "_" + keyCredential.KeyId.ToString(),
                SourceItemType = keyCredential.GetType().Name,
                StartDateTime = DateTimeOffset.UtcNow,
            };

            var daysFromAlert = (keyCredential.EndDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;

            var credentialDisplayName = !string.IsNullOrEmpty(keyCredential.DisplayName) ? $"{keyCredential.DisplayName} ({keyCredential.KeyId})" : $"{keyCredential.KeyId}";

            if (daysFromAlert > 0)
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppKeyTitle"].Value : "App Certificate for {0} is expiring in {1} day(s)", application.DisplayName, daysFromAlert);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppKeyMessage"].Value : "App Certificate {0} for {1} (App ID {2}) is expiring in {3} day(s) ({4}). Please generate a new certificate and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, daysFromAlert, keyCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }
            else
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppKeyTitle"].Value : "App Certificate for {0} is expired", application.DisplayName);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppKeyMessage"].Value : "App Certificate {0} for {1} (App ID {2}) is expired as of {3}. Please generate a new certificate and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, keyCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }

            return alert;
        }

        /// <summary>
        /// Beta refresh counterpart; only Title and Message change.
        /// </summary>
        public static AlertEntity UpdateAlert(this AlertEntity alert, IStringLocalizer localizer, Microsoft.Graph.Beta.Models.KeyCredential keyCredential, Microsoft.Graph.Beta.Models.Application application)
        {
            ArgumentNullException.ThrowIfNull(alert, nameof(alert));
            ArgumentNullException.ThrowIfNull(keyCredential, nameof(keyCredential));
            ArgumentNullException.ThrowIfNull(application, nameof(application));

            var daysFromAlert = (keyCredential.EndDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;
            var credentialDisplayName = !string.IsNullOrEmpty(keyCredential.DisplayName) ? $"{keyCredential.DisplayName} ({keyCredential.KeyId})" : $"{keyCredential.KeyId}";
            if (daysFromAlert > 0)
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppKeyTitle"].Value : "App Certificate for {0} is expiring in {1} day(s)", application.DisplayName, daysFromAlert);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppKeyMessage"].Value : "App Certificate {0} for {1} (App ID {2}) is expiring in {3} day(s) ({4}). Please generate a new certificate and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, daysFromAlert, keyCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }
            else
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppKeyTitle"].Value : "App Certificate for {0} is expired", application.DisplayName);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppKeyMessage"].Value : "App Certificate {0} for {1} (App ID {2}) is expired as of {3}. Please generate a new certificate and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, keyCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }

            return alert;
        }

        /// <summary>
        /// Alert for an application secret credential. The ids and day-count rules match the
        /// certificate alert, with PWD in place of KEY in the issue id and password wording in the
        /// texts.
        /// </summary>
        public static AlertEntity BuildAlertEntity(this PasswordCredential pwdCredential, Application application, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(pwdCredential, nameof(pwdCredential));
            ArgumentNullException.ThrowIfNull(application, nameof(application));

            var alert = new AlertEntity
            {
                IssueId = pwdCredential.BuildIssueId(),
                SourceItemId = application.Id + "_" + pwdCredential.KeyId.ToString(),
                SourceItemType = pwdCredential.GetType().Name,
                StartDateTime = DateTimeOffset.UtcNow,
            };

            // Same whole-day count and missing-date handling as the certificate alert.
            var daysFromAlert = (pwdCredential.EndDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;

            var credentialDisplayName = !string.IsNullOrEmpty(pwdCredential.DisplayName) ? $"{pwdCredential.DisplayName} ({pwdCredential.KeyId})" : $"{pwdCredential.KeyId}";

            if (daysFromAlert > 0)
            {
                // Placeholders in the title are {0} application name and {1} days left.
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppPwdTitle"].Value : "App Password for {0} is expiring in {1} days", application.DisplayName, daysFromAlert);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppPwdMessage"].Value : "App Password {0} for {1} (App ID {2}) is expiring in {3} day(s) ({4}). Please generate a new secret / app password and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, daysFromAlert, pwdCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }
            else
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppPwdTitle"].Value : "App Password for {0} is expired", application.DisplayName);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppPwdMessage"].Value : "App Password {0} for {1} (App ID {2}) is expired as of {3}. Please generate a new secret / app password and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, pwdCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }

            return alert;
        }

        /// <summary>
        /// Refresh form for application secret alerts; only Title and Message change.
        /// </summary>
        public static AlertEntity UpdateAlert(this AlertEntity alert, IStringLocalizer localizer, PasswordCredential pwdCredential, Application application)
        {
            ArgumentNullException.ThrowIfNull(alert, nameof(alert));
            ArgumentNullException.ThrowIfNull(pwdCredential, nameof(pwdCredential));
            ArgumentNullException.ThrowIfNull(application, nameof(application));

            var daysFromAlert = (pwdCredential.EndDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;
            var credentialDisplayName = !string.IsNullOrEmpty(pwdCredential.DisplayName) ? $"{pwdCredential.DisplayName} ({pwdCredential.KeyId})" : $"{pwdCredential.KeyId}";
            if (daysFromAlert > 0)
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppPwdTitle"].Value : "App Password for {0} is expiring in {1} days", application.DisplayName, daysFromAlert);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppPwdMessage"].Value : "App Password {0} for {1} (App ID {2}) is expiring in {3} day(s) ({4}). Please generate a new secret / app password and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, daysFromAlert, pwdCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }
            else
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppPwdTitle"].Value : "App Password for {0} is expired", application.DisplayName);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppPwdMessage"].Value : "App Password {0} for {1} (App ID {2}) is expired as of {3}. Please generate a new secret / app password and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, pwdCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }

            return alert;
        }

        /// <summary>
        /// Beta model version of the secret alert, with identical ids and texts.
        /// </summary>
        public static AlertEntity BuildAlertEntity(this Microsoft.Graph.Beta.Models.PasswordCredential pwdCredential, Microsoft.Graph.Beta.Models.Application application, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(pwdCredential, nameof(pwdCredential));
            ArgumentNullException.ThrowIfNull(application, nameof(application));

            var alert = new AlertEntity
            {
                IssueId = pwdCredential.BuildIssueId(),
                SourceItemId = application.Id + "_" + pwdCredential.KeyId.ToString(),
                SourceItemType = pwdCredential.GetType().Name,
                StartDateTime = DateTimeOffset.UtcNow,
            };

            var daysFromAlert = (pwdCredential.EndDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;

            var credentialDisplayName = !string.IsNullOrEmpty(pwdCredential.DisplayName) ? $"{pwdCredential.DisplayName} ({pwdCredential.KeyId})" : $"{pwdCredential.KeyId}";

            if (daysFromAlert > 0)
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppPwdTitle"].Value : "App Password for {0} is expiring in {1} days", application.DisplayName, daysFromAlert);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppPwdMessage"].Value : "App Password {0} for {1} (App ID {2}) is expiring in {3} day(s) ({4}). Please generate a new secret / app password and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, daysFromAlert, pwdCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }
            else
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppPwdTitle"].Value : "App Password for {0} is expired", application.DisplayName);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppPwdMessage"].Value : "App Password {0} for {1} (App ID {2}) is expired as of {3}. Please generate a new secret / app password and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, pwdCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }

            return alert;
        }

        /// <summary>
        /// Beta refresh counterpart for secrets; only Title and Message change.
        /// </summary>
        public static AlertEntity UpdateAlert(this AlertEntity alert, IStringLocalizer localizer, Microsoft.Graph.Beta.Models.PasswordCredential pwdCredential, Microsoft.Graph.Beta.Models.Application application)
        {
            ArgumentNullException.ThrowIfNull(alert, nameof(alert));
            ArgumentNullException.ThrowIfNull(pwdCredential, nameof(pwdCredential));
            ArgumentNullException.ThrowIfNull(application, nameof(application));

            var daysFromAlert = (pwdCredential.EndDateTime.GetValueOrDefault() - DateTimeOffset.UtcNow).Days;
            var credentialDisplayName = !string.IsNullOrEmpty(pwdCredential.DisplayName) ? $"{pwdCredential.DisplayName} ({pwdCredential.KeyId})" : $"{pwdCredential.KeyId}";
            if (daysFromAlert > 0)
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppPwdTitle"].Value : "App Password for {0} is expiring in {1} days", application.DisplayName, daysFromAlert);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiringAppPwdMessage"].Value : "App Password {0} for {1} (App ID {2}) is expiring in {3} day(s) ({4}). Please generate a new secret / app password and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, daysFromAlert, pwdCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }
            else
            {
                alert.Title = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppPwdTitle"].Value : "App Password for {0} is expired", application.DisplayName);
                alert.Message = string.Format(CultureInfo.CurrentCulture, localizer != null ? localizer["ExpiredAppPwdMessage"].Value : "App Password {0} for {1} (App ID {2}) is expired as of {3}. Please generate a new secret / app password and update your custom applications.", credentialDisplayName, application.DisplayName, application.AppId, pwdCredential.EndDateTime.GetValueOrDefault().ToString("MMMM dd, yyyy", CultureInfo.CurrentCulture));
            }

            return alert;
        }

        /// <summary>
        /// Copies a service health issue into a new alert field by field. Unlike the expiry alerts,
        /// title and message come straight from the issue, so no text is generated here.
        /// </summary>
        public static AlertEntity BuildAlertEntity(this ServiceHealthIssue issue, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(issue, nameof(issue));

            // IssueId is the issue id itself, so IssueId and SourceItemId hold the same value. A
            // missing IsResolved is stored as false.
            var alert = new AlertEntity
            {
                Title = issue.Title,
                StartDateTime = issue.StartDateTime,
                LastUpdatedDateTime = issue.LastModifiedDateTime,
                EndDateTime = issue.EndDateTime,
                Message = issue.ImpactDescription,
                Feature = issue.Feature,
                Service = issue.Service,
                IssueId = issue.BuildIssueId(),
                SourceItemId = issue.Id,
                SourceItemType = issue.GetType().Name,
                IsResolved = issue.IsResolved.GetValueOrDefault(),
            };

            return alert;
        }

        /// <summary>
        /// Unlike the expiry refresh methods, this one rewrites every field BuildAlertEntity sets,
        /// identity fields included, so the alert mirrors the latest issue.
        /// </summary>
        public static AlertEntity UpdateAlert(this AlertEntity alert, IStringLocalizer localizer, ServiceHealthIssue issue)
        {
            ArgumentNullException.ThrowIfNull(alert, nameof(alert));
            ArgumentNullException.ThrowIfNull(issue, nameof(issue));

            alert.Title = issue.Title;
            alert.StartDateTime = issue.StartDateTime;
            alert.LastUpdatedDateTime = issue.LastModifiedDateTime;
            alert.EndDateTime = issue.EndDateTime;
            alert.Message = issue.ImpactDescription;
            alert.Feature = issue.Feature;
            alert.Service = issue.Service;
            alert.IssueId = issue.BuildIssueId();
            alert.SourceItemId = issue.Id;
            alert.SourceItemType = issue.GetType().Name;
            alert.IsResolved = issue.IsResolved.GetValueOrDefault();
            return alert;
        }

        /// <summary>
        /// Beta model version of the service health alert, with the same field mapping.
        /// </summary>
        public static AlertEntity BuildAlertEntity(this Microsoft.Graph.Beta.Models.ServiceHealthIssue issue, IStringLocalizer localizer)
        {
            ArgumentNullException.ThrowIfNull(issue, nameof(issue));

            var alert = new AlertEntity
            {
                Title = issue.Title,
                StartDateTime = issue.StartDateTime,
                LastUpdatedDateTime = issue.LastModifiedDateTime,
                EndDateTime = issue.EndDateTime,
                Message = issue.ImpactDescription,
                Feature = issue.Feature,
                Service = issue.Service,
                IssueId = issue.BuildIssueId(),
                SourceItemId = issue.Id,
                SourceItemType = issue.GetType().Name,
                IsResolved = issue.IsResolved.GetValueOrDefault(),
            };

            return alert;
        }

        /// <summary>
        /// Beta refresh counterpart; overwrites the same fields.
        /// </summary>
        public static AlertEntity UpdateAlert(this AlertEntity alert, IStringLocalizer localizer, Microsoft.Graph.Beta.Models.ServiceHealthIssue issue)
        {
            ArgumentNullException.ThrowIfNull(alert, nameof(alert));
            ArgumentNullException.ThrowIfNull(issue, nameof(issue));

            alert.Title = issue.Title;
            alert.StartDateTime = issue.StartDateTime;
            alert.LastUpdatedDateTime = issue.LastModifiedDateTime;
            alert.EndDateTime = issue.EndDateTime;
            alert.Message = issue.ImpactDescription;
            alert.Feature = issue.Feature;
            alert.Service = issue.Service;
            alert.IssueId = issue.BuildIssueId();
            alert.SourceItemId = issue.Id;
            alert.SourceItemType = issue.GetType().Name;
            alert.IsResolved = issue.IsResolved.GetValueOrDefault();
            return alert;
        }

        /// <summary>
        /// The issue's own id is used unchanged as the issue id.
        /// </summary>
        public static string BuildIssueId(this ServiceHealthIssue issue)
        {
            ArgumentNullException.ThrowIfNull(issue, nameof(issue));
            return issue.Id;
        }

        public static string BuildIssueId(this Microsoft.Graph.Beta.Models.ServiceHealthIssue issue)
        {
            ArgumentNullException.ThrowIfNull(issue, nameof(issue));
            return issue.Id;
        }

        /// <summary>
        /// Issue id "APNSEXP_{Id}_{expiry as yyyy-MM-dd}", so renewing a certificate yields a new
        /// id. With no expiry, the id ends in the underscore.
        /// </summary>
        public static string BuildIssueId(this ApplePushNotificationCertificate apnsCert)
        {
            ArgumentNullException.ThrowIfNull(apnsCert, nameof(apnsCert));

            var expirationString = apnsCert.ExpirationDateTime.HasValue ? apnsCert.ExpirationDateTime.Value.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) : string.Empty;

            return $"APNSEXP_" + apnsCert.Id + "_" + expirationString;
        }

        /// <summary>
        /// Beta counterpart with the same format, used by the APNs alert methods above.
        /// </summary>
        public static string BuildIssueId(this Microsoft.Graph.Beta.Models.ApplePushNotificationCertificate apnsCert)
        {
            ArgumentNullException.ThrowIfNull(apnsCert, nameof(apnsCert));

            var expirationString = apnsCert.ExpirationDateTime.HasValue ? apnsCert.ExpirationDateTime.Value.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) : string.Empty;

            return $"APNSEXP_" + apnsCert.Id + "_" + expirationString;
        }

        /// <summary>
        /// Issue id "DEPEXP_{Id}_{expiry as yyyy-MM-dd}". A renewed token gets a new id, and a
        /// missing expiry leaves nothing after the last underscore.
        /// </summary>
        public static string BuildIssueId(this Microsoft.Graph.Beta.Models.DepOnboardingSetting depToken)
        {
            ArgumentNullException.ThrowIfNull(depToken, nameof(depToken));

            var expirationString = depToken.TokenExpirationDateTime.HasValue ? depToken.TokenExpirationDateTime.Value.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) : string.Empty;

            return $"DEPEXP_" + depToken.Id + "_" + expirationString;
        }

        /// <summary>
        /// Two forms, chosen by token state in the same way as the VPP alert text.
        /// </summary>
        public static string BuildIssueId(this Microsoft.Graph.Beta.Models.VppToken vppToken)
        {
            ArgumentNullException.ThrowIfNull(vppToken, nameof(vppToken));

            if (vppToken.State.GetValueOrDefault() != Microsoft.Graph.Beta.Models.VppTokenState.Valid)
            {
                // Invalid tokens get "VPPINVALID_{Id}_{State}_{today as yyyy-MM-dd}" in UTC. The
                // same invalid token therefore yields a different id on each UTC day, and a change
                // of state also changes it.
                return $"VPPINVALID_" + vppToken.Id + "_" + vppToken.State.GetValueOrDefault().ToString() + "_" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture);
            }
            else
            {
                // Valid tokens use "VPPEXP_{Id}_{expiry as yyyy-MM-dd}", like the DEP form.
                var expirationString = vppToken.ExpirationDateTime.HasValue ? vppToken.ExpirationDateTime.Value.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) : string.Empty;
                return $"VPPEXP_" + vppToken.Id + "_" + expirationString;
            }
        }

        /// <summary>
        /// Issue id "KEYEXP_{KeyId}_{end date as yyyy-MM-dd}"; the application id is not part of
        /// it.
        /// </summary>
        public static string BuildIssueId(this KeyCredential keyCredential)
        {
            ArgumentNullException.ThrowIfNull(keyCredential, nameof(keyCredential));

            var expirationString = keyCredential.EndDateTime.HasValue ? keyCredential.EndDateTime.Value.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) : string.Empty;

            return $"KEYEXP_{keyCredential.KeyId}_{expirationString}";
        }

        /// <summary>
        /// Beta counterpart with the same KEYEXP format.
        /// </summary>
        public static string BuildIssueId(this Microsoft.Graph.Beta.Models.KeyCredential keyCredential)
        {
            ArgumentNullException.ThrowIfNull(keyCredential, nameof(keyCredential));

            var expirationString = keyCredential.EndDateTime.HasValue ? keyCredential.EndDateTime.Value.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) : string.Empty;

            return $"KEYEXP_{keyCredential.KeyId}_{expirationString}";
        }

        /// <summary>
        /// Issue id "PWDEXP_{KeyId}_{end date as yyyy-MM-dd}", the secret counterpart of the KEYEXP
        /// form.
        /// </summary>
        public static string BuildIssueId(this PasswordCredential pwdCredential)
        {
            ArgumentNullException.ThrowIfNull(pwdCredential, nameof(pwdCredential));

            var expirationString = pwdCredential.EndDateTime.HasValue ? pwdCredential.EndDateTime.Value.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) : string.Empty;

            return $"PWDEXP_{pwdCredential.KeyId}_{expirationString}";
        }

        /// <summary>
        /// Beta counterpart with the same PWDEXP format.
        /// </summary>
        public static string BuildIssueId(this Microsoft.Graph.Beta.Models.PasswordCredential pwdCredential)
        {
            ArgumentNullException.ThrowIfNull(pwdCredential, nameof(pwdCredential));

            var expirationString = pwdCredential.EndDateTime.HasValue ? pwdCredential.EndDateTime.Value.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) : string.Empty;

            return $"PWDEXP_{pwdCredential.KeyId}_{expirationString}";
        }

        /// <summary>
        /// Starts a notification record for a stored entity and picks the next notification type it
        /// still needs, by checking which notification id fields are still empty.
        /// </summary>
        public static SentNotificationEntity BuildNewNotificationEntity(this BaseTableEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity, nameof(entity));

            // Records the entity's runtime type name, partition key and row key.
            var notification = new SentNotificationEntity
            {
                SourceEntityType = entity.GetType().Name,
                SourcePartitionKey = entity.PartitionKey,
                SourceRowKey = entity.RowKey,
            };

            // Type patterns are tried in this order. An entity matching none of them gets a
            // notification with no NotificationType set.
            if (entity is DeployRequestEntity deployRequest)
            {
                // Acknowledgement comes first: until AcknowledgementNotificationId is set the type
                // is acknowledgement, and after that it is completion until
                // CompletionNotificationId is set. With both set, NotificationType stays unset.
                if (string.IsNullOrEmpty(deployRequest.AcknowledgementNotificationId))
                {
                    notification.NotificationType = NotificationType.DeploymentAcknowledgement.ToString();
                }
                else if (string.IsNullOrEmpty(deployRequest.CompletionNotificationId))
                {
                    notification.NotificationType = NotificationType.DeploymentCompletion.ToString();
                }
            }
            else if (entity is DeployRequestAppStatusEntity appStatus)
            {
                // Delegated approval is asked for before administrator approval, following the
                // same empty-id order; with both ids set, no type is chosen.
                if (string.IsNullOrEmpty(appStatus.DelegatedApprovalNotificationId))
                {
                    notification.NotificationType = NotificationType.DelegatedDeploymentApproval.ToString();
                }
                else if (string.IsNullOrEmpty(appStatus.AdminApprovalNotificationId))
                {
                    notification.NotificationType = NotificationType.DeploymentApproval.ToString();
                }
            }
            else if (entity is PurchaseRequestEntity purchaseRequest)
            {
                // Purchase requests follow the acknowledgement-then-completion order of deployment
                // requests.
                if (string.IsNullOrEmpty(purchaseRequest.AcknowledgementNotificationId))
                {
                    notification.NotificationType = NotificationType.PurchaseAcknowledgement.ToString();
                }
                else if (string.IsNullOrEmpty(purchaseRequest.CompletionNotificationId))
                {
                    notification.NotificationType = NotificationType.PurchaseCompletion.ToString();
                }
            }
            else if (entity is PurchaseRequestAppStatusEntity purchaseAppStatus)
            {
                // Purchase app statuses follow the delegated-then-administrator order.
                if (string.IsNullOrEmpty(purchaseAppStatus.DelegatedApprovalNotificationId))
                {
                    notification.NotificationType = NotificationType.DelegatedPurchaseApproval.ToString();
                }
                else if (string.IsNullOrEmpty(purchaseAppStatus.AdminApprovalNotificationId))
                {
                    notification.NotificationType = NotificationType.PurchaseApproval.ToString();
                }
            }
            else if (entity is AlertEntity)
            {
                // Alerts are not checked against any notification id, so every alert entity gets
                // the Alert type.
                notification.NotificationType = NotificationType.Alert.ToString();
            }

            return notification;
        }

        /// <summary>
        /// Strips punctuation and symbols from names used in group names and maps a few accented
        /// letters to plain ones. Returns string.Empty, never null, for null or empty input.
        /// </summary>
        public static string RemoveSpecialCharacters(this string stringToUpdate)
        {
            if (!string.IsNullOrEmpty(stringToUpdate))
            {
                // Trim runs first, so a space next to a removed symbol at either end stays: "Maps
                // ® " ends as "Maps " with a trailing space. The accent replacements ignore case,
                // so "École" becomes "ecole" with a lower-case e. The final space step is a single
                // pass over pairs: "A + B" becomes "A  B" and then "A B", but three spaces become
                // two.
                string updatedString = stringToUpdate.Trim()
                    .Replace(",", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("®", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("|", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("+", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace(":", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("%", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("'", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("™", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("–", string.Empty, StringComparison.OrdinalIgnoreCase) // En Dash
                    .Replace(".", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("(", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace(")", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("#", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("$", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("!", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("~", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("&", string.Empty, StringComparison.OrdinalIgnoreCase)

                    // Apostrophe to be addressed separately for ’, removed from above for ‘
                    .Replace("’", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("™", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("—", string.Empty, StringComparison.OrdinalIgnoreCase) // Em Dash

                    // Accents to be addressed partially, unless they can be safely removed
                    .Replace("ç", "c", StringComparison.OrdinalIgnoreCase)
                    .Replace("é", "e", StringComparison.OrdinalIgnoreCase)

                    // Add special character cleanup as app display names are blocked at the end of the deploy item pipeline where special characters can have a powershell script impact, these were observed in real world ones.
                    .Replace("•", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("∙", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("′", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("▻", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("子", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("绳", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("割", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("◇", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("›", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("›", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("：", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("‘", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("‧", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("►", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("－", string.Empty, StringComparison.OrdinalIgnoreCase)

                    // Two spaces to one should be last
                    .Replace("  ", " ", StringComparison.OrdinalIgnoreCase);

                return updatedString;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Helper to set an object's property based on its string value.
        /// </summary>
        /// <param name="obj">Object type whose property needs to be assigned.</param>
        /// <param name="propertyName">Name property to assign the value.</param>
        /// <param name="propertyValue">Value of the property.</param>
        public static bool SetPropertyByName(this object obj, string propertyName, object propertyValue)
        {
            // A null object or an empty name gives false instead of throwing.
            if (obj == null || string.IsNullOrEmpty(propertyName))
            {
                return false;
            }

            // Only public instance properties are considered, and the name must match exactly,
            // case included.
            System.Reflection.PropertyInfo propInfo = obj.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            // A missing or read-only property returns false without any change.
            if (propInfo == null || !propInfo.CanWrite)
            {
                return false;
            }

            // The value is assigned as given, with no conversion. A value of the wrong type, such
            // as a string for an int property, makes SetValue throw ArgumentException rather than
            // return false.
            propInfo.SetValue(obj, propertyValue, null);

            return true;
        }

        /// <summary>
        /// Given an input list of devices, identify duplicates based on device name.
        /// </summary>
        /// <param name="sourceList">Device list to confirm for duplicates.</param>
        /// <returns>Group of items with duplicated device name, keyed by name.</returns>
        public static IEnumerable<IGrouping<string, Microsoft.Graph.Models.Device>> GetDuplicateDevicesByName(this IEnumerable<Microsoft.Graph.Models.Device> sourceList)
        {
            ArgumentNullException.ThrowIfNull(sourceList, nameof(sourceList));

            // Names are compared with the default case-sensitive comparer, so "Lab-01" and
            // "LAB-01" land in different groups. Devices with no name are skipped, and the query
            // runs again over sourceList each time the result is enumerated.
            return sourceList.Where(i => !string.IsNullOrEmpty(i.DisplayName)).GroupBy(device => device.DisplayName).Where(group => group.Count() > 1 && !string.IsNullOrEmpty(group.Key));
        }

        /// <summary>
        /// Given an input list of devices, identify duplicates based on physicalIds.
        /// </summary>
        /// <param name="sourceList">Device list to confirm for duplicates.</param>
        /// <returns>Group of items with duplicated physicalIds, keyed by String (1 or more from PhysicalIds).</returns>
        public static IEnumerable<IGrouping<string, Microsoft.Graph.Models.Device>> GetDuplicateDevicesByPhysicalIds(this IEnumerable<Microsoft.Graph.Models.Device> sourceList)
        {
            // The [HWID] prefix test ignores case, but the tagged ID itself is the group key. Two
            // devices are therefore grouped only when their first tagged physical IDs are
            // identical strings.
            ArgumentNullException.ThrowIfNull(sourceList, nameof(sourceList));

            // The group key is the first physical ID that starts with "[HWID]"; devices without
            // that tag get no key and are left out.
            return sourceList.Where(device => device.PhysicalIds != null && device.PhysicalIds.Count > 0).GroupBy(device => device.PhysicalIds.Where(physicalId => !string.IsNullOrEmpty(physicalId) && physicalId.StartsWith("[HWID]", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()).Where(group => group != null && group.Count() > 1 && !string.IsNullOrEmpty(group.Key));
        }

        /// <summary>
        /// Creates an ActivationRequest object from DorneNo entities.
        /// </summary>
        /// <param name="configuration">DorneNoConfiguration object.</param>
        /// <param name="organization">Organization object.</param>
        /// <param name="devices">Device entity list.</param>
        /// <param name="apps">App entity list.</param>
        /// <param name="users">Elrono user entity list.</param>
        /// <param name="locations">Location entity list.</param>
        /// <param name="deployRequests">Deployment Request entity list.</param>
        /// <param name="purchaseRequests">Purchase Request entity list.</param>
        /// <returns>ActivationRequest object</returns>
        public static ActivationRequest BuildActivationRequestForDorneNo(this ConfigurationEntity configuration, Organization organization, IEnumerable<DeviceEntity> devices, IEnumerable<AppEntity> apps, IEnumerable<UserEntity> users, IEnumerable<LocationEntity> locations, IEnumerable<DeployRequestEntity> deployRequests, IEnumerable<PurchaseRequestEntity> purchaseRequests)
        {
            // Only configuration and organization are checked here. The six sequences are turned
            // into lists right away, and ToList throws for a null sequence.
            ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));
            ArgumentNullException.ThrowIfNull(organization, nameof(organization));

            // Each sequence is enumerated once here, so all counts below come from the same
            // snapshot even when the sources are lazy queries.
            var appList = apps.ToList();
            var deviceList = devices.ToList();
            var userList = users.ToList();
            var locationList = locations.ToList();
            var deployRequestList = deployRequests.ToList();
            var purchaseRequestList = purchaseRequests.ToList();

            // CustomerId and SubscriptionId come from the configuration; TenantId is the
            // organization id.
            var activationRequest = new ActivationRequest()
            {
                ProductName = "DorneNo",
                CustomerId = configuration.CustomerId,
                SubscriptionId = configuration.SubscriptionId,
                TenantId = organization.Id,
            };

            var rootDomainName = string.Empty;

            if (organization.VerifiedDomains != null)
            {
                // The root domain is the verified domain flagged as initial. When there is none,
                // rootDomainName becomes null rather than empty.
                rootDomainName = organization.VerifiedDomains.Where(i => i.IsInitial == true).Select(i => i.Name).FirstOrDefault();
            }

            var contactPhone = string.Empty;
            if (organization.BusinessPhones != null)
            {
                // Only the first business phone is used, and it goes through FormatPhoneNumber
                // only when it is not empty.
                contactPhone = organization.BusinessPhones.FirstOrDefault();
                if (!string.IsNullOrEmpty(contactPhone))
                {
                    contactPhone = contactPhone.FormatPhoneNumber();
                }
            }

            // Country falls back to the letter code when the full country name is empty.
            var contactDetails = new ContactDetails
            {
                Street = organization.Street,
                City = organization.City,
                State = organization.State,
                Country = !string.IsNullOrEmpty(organization.Country) ? organization.Country : organization.CountryLetterCode,
                PostalCode = organization.PostalCode,
                RootDomain = rootDomainName,
                OrganizationName = organization.DisplayName,
                EmailAddress = !string.IsNullOrEmpty(configuration.BillingNotificationEmail) ? configuration.BillingNotificationEmail : configuration.DeploymentApproverEmail,
                ContactPhone = contactPhone,
            };

            // E-mail fallback order: billing notification address, then deployment approver, then
            // procurement approver, then the organization's first technical notification mail. It
            // stays empty or null when all of these are missing.
            if (string.IsNullOrEmpty(contactDetails.EmailAddress))
            {
                if (!string.IsNullOrEmpty(configuration.ProcurementApproverEmail))
                {
                    contactDetails.EmailAddress = configuration.ProcurementApproverEmail;
                }
                else if (organization.TechnicalNotificationMails != null && organization.TechnicalNotificationMails.Count > 0)
                {
                    contactDetails.EmailAddress = organization.TechnicalNotificationMails.First();
                }
            }

            activationRequest.ContactDetails = contactDetails;

            // Both TotalDeviceCount and TotalActiveDeviceCount below report this stored
            // configuration count, not a count of deviceList.
            var configuredDeviceCount = configuration.LatestTotalDeviceRecordCount;
            var totalAppCount = appList != null ? appList.Count : 0;
            var userCount = userList != null ? userList.Count : 0;
            var deployRequestCount = deployRequestList != null ? deployRequestList.Count : 0;
            var purchaseRequestCount = purchaseRequestList != null ? purchaseRequestList.Count : 0;
            var totalLocationCount = locationList != null ? locationList.Count : 0;

            var totalDepIosDeviceCount = 0;
            var totalDepIosSharedDeviceCount = 0;
            var totalDepMacDeviceCount = 0;
            var totalAutoPilotDeviceCount = 0;
            var totalActiveDepIosDeviceCount = 0;
            var totalActiveDepIosSharedDeviceCount = 0;
            var totalActiveDepMacDeviceCount = 0;
            var totalActiveAutoPilotDeviceCount = 0;
            var appTokenCount = 0;
            var totalActiveAppCount = 0;
            var uniqueActiveAppCount = 0;

            // Devices with no LastSynced value never count as active. The cutoff is 180 days
            // before the current UTC time.
            if (deviceList != null)
            {
                // Active devices should have checked in within the last 180 days.
                var activeDeviceList = deviceList.Where(i => i.LastSynced.HasValue && i.LastSynced.Value > DateTimeOffset.UtcNow.AddDays(-180)).ToList();
                // DEP iOS devices need IsDepEnrolled and a Platform equal to iOS, ignoring case.
                var depIosDeviceList = deviceList.Where(i => i.IsDepEnrolled && !string.IsNullOrEmpty(i.Platform) && i.Platform.Equals("iOS", StringComparison.OrdinalIgnoreCase)).ToList();
                var activeDepIosDeviceList = activeDeviceList.Where(i => i.IsDepEnrolled && !string.IsNullOrEmpty(i.Platform) && i.Platform.Equals("iOS", StringComparison.OrdinalIgnoreCase)).ToList();

                totalDepIosDeviceCount = depIosDeviceList.Count;
                // Shared devices are the DEP iOS devices whose EnrollmentType is
                // appleBulkWithoutUser, ignoring case.
                totalDepIosSharedDeviceCount = depIosDeviceList.Where(i => !string.IsNullOrEmpty(i.EnrollmentType) && i.EnrollmentType.Equals("appleBulkWithoutUser", StringComparison.OrdinalIgnoreCase)).Count();
                totalDepMacDeviceCount = deviceList.Where(i => i.IsDepEnrolled && !string.IsNullOrEmpty(i.Platform) && i.Platform.Equals("Mac", StringComparison.OrdinalIgnoreCase)).Count();
                // AutoPilot counts take every device whose Platform equals Windows, ignoring case,
                // with no DEP enrollment required. A value such as "Windows10" is not counted.
                totalAutoPilotDeviceCount = deviceList.Where(i => !string.IsNullOrEmpty(i.Platform) && i.Platform.Equals("Windows", StringComparison.OrdinalIgnoreCase)).Count();

                // The active counts apply the same filters to the devices synced within the last
                // 180 days.
                totalActiveDepIosDeviceCount = activeDepIosDeviceList.Count;
                totalActiveDepIosSharedDeviceCount = activeDepIosDeviceList.Where(i => !string.IsNullOrEmpty(i.EnrollmentType) && i.EnrollmentType.Equals("appleBulkWithoutUser", StringComparison.OrdinalIgnoreCase)).Count();
                totalActiveDepMacDeviceCount = activeDeviceList.Where(i => i.IsDepEnrolled && !string.IsNullOrEmpty(i.Platform) && i.Platform.Equals("Mac", StringComparison.OrdinalIgnoreCase)).Count();
                totalActiveAutoPilotDeviceCount = activeDeviceList.Where(i => !string.IsNullOrEmpty(i.Platform) && i.Platform.Equals("Windows", StringComparison.OrdinalIgnoreCase)).Count();
            }

            if (appList != null)
            {
                // Apps count as active when their table Timestamp is within the last 90 days; a
                // missing Timestamp counts as inactive.
                var totalActiveAppList = appList.Where(i => i.Timestamp.HasValue && i.Timestamp.Value > DateTimeOffset.UtcNow.AddDays(-90)).ToList();
                totalActiveAppCount = totalActiveAppList.Count;
                // Distinct token row keys among active apps, where apps with no token key add null
                // as one more distinct value. Example: active apps on tokens A, A and none give 2.
                appTokenCount = totalActiveAppList.Select(i => i.AppTokenRowKey).Distinct().Count();
                // Distinct bundle ids, compared case-sensitively, so the same app listed under two
                // tokens counts once.
                uniqueActiveAppCount = totalActiveAppList.Select(i => i.BundleId).Distinct().Count();
            }

            // Every value is a string. Counts are formatted with the current culture, and missing
            // versions and URLs become empty strings.
            var usageData = new Dictionary<string, string>()
            {
                { "BEVersion", configuration.BEVersion ?? string.Empty },
                { "FEVersion", configuration.FEVersion ?? string.Empty },
                { "BEUrl", configuration.BESiteUrl ?? string.Empty },
                { "FEUrl", configuration.FESiteUrl ?? string.Empty },
                { "UserCount", userCount.ToString(CultureInfo.CurrentCulture) },
                { "LocationCount", totalLocationCount.ToString(CultureInfo.CurrentCulture) },
                { "AppTokenCount", appTokenCount.ToString(CultureInfo.CurrentCulture) },
                { "TotalAppCount", totalAppCount.ToString(CultureInfo.CurrentCulture) },
                { "TotalActiveAppCount", totalActiveAppCount.ToString(CultureInfo.CurrentCulture) },
                { "UniqueActiveAppCount", uniqueActiveAppCount.ToString(CultureInfo.CurrentCulture) },
                { "TotalDeviceCount", configuredDeviceCount.ToString(CultureInfo.CurrentCulture) },
                { "TotalDepIosDeviceCount", totalDepIosDeviceCount.ToString(CultureInfo.CurrentCulture) },
                { "TotalDepIosSharedDeviceCount", totalDepIosSharedDeviceCount.ToString(CultureInfo.CurrentCulture) },
                { "TotalDepMacDeviceCount", totalDepMacDeviceCount.ToString(CultureInfo.CurrentCulture) },
                { "TotalAutoPilotDeviceCount", totalAutoPilotDeviceCount.ToString(CultureInfo.CurrentCulture) },
                { "TotalActiveDeviceCount", configuredDeviceCount.ToString(CultureInfo.CurrentCulture) },
                { "ActiveDepIosDeviceCount", totalActiveDepIosDeviceCount.ToString(CultureInfo.CurrentCulture) },
                { "ActiveDepIosSharedDeviceCount", totalActiveDepIosSharedDeviceCount.ToString(CultureInfo.CurrentCulture) },
                { "ActiveDepMacDeviceCount", totalActiveDepMacDeviceCount.ToString(CultureInfo.CurrentCulture) },
                { "ActiveAutoPilotDeviceCount", totalActiveAutoPilotDeviceCount.ToString(CultureInfo.CurrentCulture) },
                { "DeploymentRequestCount", deployRequestCount.ToString(CultureInfo.CurrentCulture) },
                { "PurchaseRequestCount", purchaseRequestCount.ToString(CultureInfo.CurrentCulture) },
            };

            foreach (var d in usageData)
            {
                activationRequest.UsageDetails.Add(d.Key, d.Value);
            }

            return activationRequest;
        }

        /// <summary>
        /// Older form that takes precomputed counts and reports fewer usage entries. Contact
        /// details are built exactly as in the list-based method.
        /// </summary>
        [Obsolete("Use BuildActivationRequestForDorneNo instead.")]
        public static ActivationRequest BuildActivationRequestForDorneNoLegacy(this ConfigurationEntity configuration, Organization organization, int totalDeviceCount, int userCount, int deployRequestCount, int purchaseRequestCount)
        {
            ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));
            ArgumentNullException.ThrowIfNull(organization, nameof(organization));

            var activationRequest = new ActivationRequest()
            {
                ProductName = "DorneNo",
                CustomerId = configuration.CustomerId,
                SubscriptionId = configuration.SubscriptionId,
                TenantId = organization.Id,
            };

            var rootDomainName = string.Empty;

            if (organization.VerifiedDomains != null)
            {
                rootDomainName = organization.VerifiedDomains.Where(i => i.IsInitial == true).Select(i => i.Name).FirstOrDefault();
            }

            var contactPhone = string.Empty;
            if (organization.BusinessPhones != null)
            {
                contactPhone = organization.BusinessPhones.FirstOrDefault();
                if (!string.IsNullOrEmpty(contactPhone))
                {
                    contactPhone = contactPhone.FormatPhoneNumber();
                }
            }

            var contactDetails = new ContactDetails
            {
                Street = organization.Street,
                City = organization.City,
                State = organization.State,
                Country = !string.IsNullOrEmpty(organization.Country) ? organization.Country : organization.CountryLetterCode,
                PostalCode = organization.PostalCode,
                RootDomain = rootDomainName,
                OrganizationName = organization.DisplayName,
                EmailAddress = !string.IsNullOrEmpty(configuration.BillingNotificationEmail) ? configuration.BillingNotificationEmail : configuration.DeploymentApproverEmail,
                ContactPhone = contactPhone,
            };

            if (string.IsNullOrEmpty(contactDetails.EmailAddress))
            {
                if (!string.IsNullOrEmpty(configuration.ProcurementApproverEmail))
                {
                    contactDetails.EmailAddress = configuration.ProcurementApproverEmail;
                }
                else if (organization.TechnicalNotificationMails != null && organization.TechnicalNotificationMails.Count > 0)
                {
                    contactDetails.EmailAddress = organization.TechnicalNotificationMails.First();
                }
            }

            activationRequest.ContactDetails = contactDetails;

            // The device count goes in under DepDeviceCount, a key the list-based method does not
            // use.
            var usageData = new Dictionary<string, string>()
            {
                { "BEVersion", configuration.BEVersion ?? string.Empty },
                { "FEVersion", configuration.FEVersion ?? string.Empty },
                { "BEUrl", configuration.BESiteUrl ?? string.Empty },
                { "FEUrl", configuration.FESiteUrl ?? string.Empty },
                { "UserCount", userCount.ToString(CultureInfo.CurrentCulture) },
                { "DepDeviceCount", totalDeviceCount.ToString(CultureInfo.CurrentCulture) },
                { "DeploymentRequestCount", deployRequestCount.ToString(CultureInfo.CurrentCulture) },
                { "PurchaseRequestCount", purchaseRequestCount.ToString(CultureInfo.CurrentCulture) },
            };

            foreach (var d in usageData)
            {
                activationRequest.UsageDetails.Add(d.Key, d.Value);
            }

            return activationRequest;
        }
    }
