/*
 * Rewrites the values of a configuration report so they read well. Every value of a feature goes
 * through a fixed chain of stylers. These change the Value, Name and Show of each entry in place,
 * so the caller's list holds the result. Some features are then extended, regrouped or renamed
 * afterwards, and this always happens after the per-value chain, so it sees values already styled.
 * The luminaire-info list in StylerContext is shared: per-value styling reads its flags, and the
 * "inf" feature appends its entries.
 */
using System.Globalization;
using evvito.Models;

namespace evvito.Services.ReportService
{
    public static class ReportStyler
    {
        /// <summary>
        /// Matched exactly against PropName with the default case-sensitive comparer; a match is
        /// always hidden.
        /// </summary>
        private static readonly HashSet<string> _props2ExcludeFromReport = new HashSet<string>() { "cur.u0", "cur.pw0", "cur.lpw0", "cur.u1", "cur.pw1", "cur.lpw1", "cur.mdl", "ajdim.pcnt", "ajdim.pcntn" };

        public static void StyleFeature(string feature, List<ReportValue> values, StylerContext context)
        {
            foreach (var value in values)
            {
                StyleValues(feature, value, context);
            }

            // The appended luminaire entries do not go through StyleValues; DecodeLumInfoContent
            // styles them instead.
            if (feature == "inf")
            {
                // Adding luminaire info
                var lumInfoValues = DecodeLumInfoContent(context);
                // These are the same objects held in context.LumInfoValues, so edits to either
                // list show in both.
                values.AddRange(lumInfoValues);
            }

            SortCloFeature(feature, values, context);
            FixOperatingCurrentDisplayNames(feature, values, context);
        }

        private static void SortCloFeature(string feature, List<ReportValue> values, StylerContext context)
        {
            if (feature != "clm") return;
            try
            {
                // Thats a simple implementation
                var dictionary = values.ToDictionary(v => v.PropName, v => v);
                var newValues = new List<ReportValue>(8);
                // Builds at most eight steps and stops at the first level that reads "off".
                // Example: l1=50, t1=2, l2=off gives a single entry "Step 1" with value "2kh 50%".
                for (int i = 1; i <= 8; i++)
                {
                    if (IsOff(dictionary[$"clm.l{i}"])) break;

                    // Int32.Parse throws on a non-integer level such as "Invalid", which abandons
                    // the regrouping through the catch.
                    int level = Int32.Parse(dictionary[$"clm.l{i}"].Value);
                    string stepValue = $"{dictionary[$"clm.t{i}"].Value}kh {dictionary[$"clm.l{i}"].Value}%";
                    newValues.Add(new ReportValue($"Step {i}", stepValue, string.Empty, string.Empty));
                }
                // Every original clm entry is replaced, including any that are not step level or
                // time values.
                values.Clear();
                values.AddRange(newValues);
            }
            catch (Exception)
            {
                // ignore exceptions in case dictionary don't have any of these keys, missing programming selection
            }
        }

        private static void FixOperatingCurrentDisplayNames(string feature, List<ReportValue> values, StylerContext context)
        {
            if (feature != "cur") return;
            // SingleOrDefault throws if two entries share a PropName, and nothing here catches it.
            var cur1 = values.SingleOrDefault(p => p.PropName == "cur.1");
            if (cur1 != null)
            {
                // Channel suffixes are added only when a second channel exists, so a
                // single-channel report keeps the plain name.
                cur1.Name += " CH2";
                var cur0 = values.SingleOrDefault(p => p.PropName == "cur.0");
                if (cur0 != null)
                {
                    cur0.Name += " CH1";
                }
            }
        }

        private static void StyleValues(string feature, ReportValue value, StylerContext context)
        {
            // Must run first: later stylers call string methods on Value, which would throw if it
            // were null.
            HandleInvalidValues(value);
            DoNotShowEnabledValues(value, context);
            DoNotShowPasswords(value, context);
            DoNotShowPermissionVectors(value, context);
            StyleLumInfoContentProperties(feature, value, context);
            StyleDimmingCurve(value, context);
            StyleTouchDim(feature, value, context);
            StyleTimeZone(value, context);
            StyleDaliSettings(value, context);
            // Runs after the time-zone styler, whose "UTC+05:30" output contains no '.' and so is
            // left alone.
            RemoveTrailingZerosInDoubleFractionalPart(value, context);
            // Runs last, so it can hide a value whatever the earlier stylers did.
            ExcludePropertiesFromReport(value, context);
        }

        private static void ExcludePropertiesFromReport(ReportValue value, StylerContext context)
        {
            if (_props2ExcludeFromReport.Contains(value.PropName))
            {
                value.Show = false;
            }
        }

        private static void StyleDaliSettings(ReportValue value, StylerContext context)
        {
            if (value.PropName == "da.po" || value.PropName == "da.sf")
            {
                if (IsOff(value))
                {
                    // Only "off" is replaced; any numeric setting is kept as it is.
                    value.Value = $"255 (MASK)";
                }
            }
        }

        public static void StyleTimeZone(ReportValue value, StylerContext context)
        {
            if (value.PropName == "ast.ts" || value.PropName == "asttw.ts")
            {
                // Values that cannot be parsed with invariant culture are left unchanged.
                if (!double.TryParse(value.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double timeZone))
                    return;
                int wholeHours = (int)timeZone;
                // The cast truncates toward zero and the minutes come from the fractional part.
                // Example: 5.5 gives 5 and 30, which prints "UTC+05:30"; -3.5 gives -3 and 30,
                // which prints "UTC-03:30".
                int minutes = (int)(Math.Abs(timeZone - wholeHours) * 60.0);
                value.Value = $"UTC{wholeHours:+00;-00}:{minutes:00}";
            }
        }

        private static void HandleInvalidValues(ReportValue value)
        {
            if (value.Value == null)
            {
                value.Value = "Invalid";
            }
        }

        private static void StyleTouchDim(string feature, ReportValue value, StylerContext context)
        {
            if (feature != "td") return;
            if (value.PropName == "td.po")
            {
                value.Name = "Mains Power ON DALI Light Level";
                if (IsOff(value))
                {
                    value.Value = "MASK";
                }
            }

            if (value.PropName == "td.so" && IsOff(value))
            {
                value.Value = "MASK"; // Only applicable when DALI diagnostics enabled => check da.dg
            }

            // Font change to question mark, problem with SixLabors.ImageSharp
            var zeroOneProps = new List<string>() { "td.eap", "td.edp", "td.ehm", "td.elp", "td.els", "td.epd", "td.esp" };
            if (zeroOneProps.Contains(value.PropName))
            {
                // Any value other than exactly "0" shows as "Yes", including "Invalid".
                value.Value = value.Value == "0" ? "No" : "Yes";
            }
        }

        private static void StyleDimmingCurve(ReportValue value, StylerContext context)
        {
            if (value.PropName == "da.dc")
            {
                // Only "0" maps to Logarithmic; every other value, including "Invalid", shows as
                // Linear.
                value.Value = value.Value == "0" ? "Logarithmic" : "Linear";
            }
        }

        private static void StyleLumInfoContentProperties(string feature, ReportValue value, StylerContext context)
        {
            if (feature != "inf") return;
            if (value.PropName == "inf.con" && context.LumInfoValues.Count > 0)  // Skip when programmed date is used, it's enough to show information once in next function.
            {
                value.Show = false;
            }

            // This applies to every value of the "inf" feature, not only inf.con.
            if (IsOff(value))
            {
                value.Value = "Not Available";
            }

            // Looked up again for each value. Any value other than "0" counts as enabled.
            bool doGenerate = IsPropertyEnabled(context.LumInfoValues, $"GenerateLuminaireId");
            if (doGenerate && value.PropName == "inf.oemid")
            {
                if (value.Value == "0")
                {
                    // A "0" identifier together with generation enabled means each driver gets its
                    // own number, so no single value is shown.
                    value.Value = $"Generate unique number per driver";
                }
                else
                {
                    value.Value = $"{value.Value} (generated)";
                }
            }
        }

        /// <summary>
        /// Passwords should not be displayed as clear text in report.
        /// </summary>
        private static void DoNotShowPasswords(ReportValue value, StylerContext context)
        {
            if (value.PropName == "key.mp" || value.PropName == "key.sp")
            {
                // "off" is kept so the report can still show that no password is set; any other
                // value is masked.
                if (!IsOff(value))
                {
                    value.Value = "xxxx";
                }
            }
        }

        /// <summary>
        /// Permissions should not be displayed as vectors in report
        /// </summary>
        private static void DoNotShowPermissionVectors(ReportValue value, StylerContext context)
        {
            if (value.PropName == "key.pu" || value.PropName == "key.ps")
            {
                value.Show = false;
            }
        }

        /// <summary>
        /// All values with name ending by .en should be hidden.
        /// </summary>
        private static void DoNotShowEnabledValues(ReportValue value, StylerContext context)
        {
            // The suffix is checked on the name from GetNonInstanceName, not on PropName.
            if (value.GetNonInstanceName().EndsWith(".en"))
            {
                value.Show = false;
            }
        }

        private static List<ReportValue> DecodeLumInfoContent(StylerContext context)
        {
            // Read once, before the loop edits any values.
            var useProgDate = IsPropertyEnabled(context.LumInfoValues, $"UseProgrammingDate");
            foreach (var lumInfo in context.LumInfoValues)
            {
                if (IsOff(lumInfo))
                {
                    lumInfo.Value = "Not Available";
                }
                if (IsProperty(lumInfo, $"UseProgrammingDate") || IsProperty(lumInfo, $"GenerateLuminaireId"))
                {
                    // These entries stay in the list but are hidden, because their effect already
                    // shows in other entries.
                    lumInfo.Show = false; // Hide these values, as they are converted to the desired output already
                }
                if (useProgDate)
                {
                    if (IsProperty(lumInfo, $"LuminaireYearOfManufacture") || IsProperty(lumInfo, $"LuminaireWeekOfManufacture"))
                    {
                        lumInfo.Value = "Use programming date";
                    }
                }
            }
            // The context's own list is returned, so these changes stay in the context.
            return context.LumInfoValues;
        }

        private static bool IsPropertyEnabled(List<ReportValue> values, string name)
        {
            // Matches by suffix. It returns false when no entry matches, and it throws when more
            // than one PropName ends with the name.
            var propInfoValue = values.SingleOrDefault(p => p.PropName.EndsWith(name));
            if (propInfoValue != null && propInfoValue.Value != "0")
                return true;

            return false;
        }

        private static bool IsProperty(ReportValue value, string name)
        {
            return value.PropName.EndsWith(name);
        }

        private static bool IsOff(ReportValue value)
        {
            // Value must be non-null; StyleValues makes sure of this by calling
            // HandleInvalidValues first.
            return value.Value.Equals("off", StringComparison.InvariantCultureIgnoreCase);
        }

        private static void RemoveTrailingZerosInDoubleFractionalPart(ReportValue value, StylerContext context)
        {
            // Applies to any value containing '.', not only numbers. Examples: "2.500" becomes
            // "2.5" and "3.0" becomes "3".
            if (value.Value.Contains('.'))
            {
                value.Value = value.Value.TrimEnd('0').TrimEnd('.');
            }
        }
    }
}
