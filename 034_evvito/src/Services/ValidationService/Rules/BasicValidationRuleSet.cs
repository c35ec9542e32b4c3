/*
 * Runs a set of independent validation rules, each implementing IValidationRule, that read
 * property values from a ValidationContext and post warnings or errors to an
 * IDiagnosticMessageStore. Most rules first check that their feature prefix exists and is enabled,
 * then read named properties such as "ajdim.xv" or "d8.pwc". No rule keeps state between calls, so
 * they can run in any order. A rule posts a message and keeps going, so one Validate call can post
 * several messages.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;
using evvito.Utils;

namespace evvito.Services.ValidationService.Rules
{
    /// <summary>
    /// Compares two dim levels (xv, yv) with the on and off thresholds (tron, troff) and, when
    /// enabled, with the airborne threshold (trair). The order of xv and yv picks which set of
    /// range checks applies.
    /// </summary>
    public class AdjustableDimRule : IValidationRule
    {
        public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
        {
            if (context.IsFeatureExistingAndEnabled("ajdim"))
            {
                double xv = context.GetPropertyValueAsDouble("ajdim.xv");
                double yv = context.GetPropertyValueAsDouble("ajdim.yv");
                // For example, xv=3 and yv=6 differ by 3, which is below 4, so a warning is
                // posted. The checks below still run.
                if (Math.Abs(xv - yv) < 4)
                {
                    messageStore.PostDiagnosticMessage(new AdjustableDimXYWarning(context.GetPropertyIds("ajdim.xv", "ajdim.yv")));
                }
                // Equal levels take the xv-smaller branch.
                bool isxvsmaller = xv <= yv;
                double tron = context.GetPropertyValueAndOffAsDouble("ajdim.tron");
                double troff = context.GetPropertyValueAndOffAsDouble("ajdim.troff");
                // The on/off range checks run only when both thresholds are non-negative.
                if (tron >= 0 && troff >= 0)
                {
                    if (isxvsmaller)
                    {
                        // The upper bound is tron minus 0.2, rounded to one decimal so
                        // floating-point error does not decide the comparison. For example,
                        // tron=5.0 gives a bound of 4.8, so troff=4.9 is flagged, and so is
                        // troff=0.2.
                        if (troff < 0.3 || troff > Math.Round(tron - 0.2, 1))
                        {
                            messageStore.PostDiagnosticMessage(new AdjustableDimOnOffError(context.GetPropertyIds("ajdim.troff"), TranslationHelper.GetResourceString("PosLogicRange")));
                        }
                        if (tron > yv)
                        {
                            messageStore.PostDiagnosticMessage(new AdjustableDimOnOffError(context.GetPropertyIds("ajdim.tron"), TranslationHelper.GetResourceString("PosLogicDimOn")));
                        }
                    }
                    else
                    {
                        // This mirrors the other branch: troff may be at most 9.7, and tron at
                        // most troff minus 0.2. For example, troff=6.0 flags any tron above 5.8.
                        // Both errors in this branch are attached to tron.
                        if (troff > 9.7 || tron > Math.Round(troff - 0.2, 1))
                        {
                            messageStore.PostDiagnosticMessage(new AdjustableDimOnOffError(context.GetPropertyIds("ajdim.tron"), TranslationHelper.GetResourceString("NegLogicRange")));
                        }
                        if (tron < yv)
                        {
                            messageStore.PostDiagnosticMessage(new AdjustableDimOnOffError(context.GetPropertyIds("ajdim.tron"), TranslationHelper.GetResourceString("NegLogicDimOn")));
                        }
                    }
                }
                // The airborne checks run only when ajdim.airen is true. They reuse tron and
                // troff, including their sign test.
                if (context.PropertyIsTrue("ajdim.airen"))
                {
                    double trair = context.GetPropertyValueAsDouble("ajdim.trair");
                    // Because && binds tighter than ||, the tron/troff distances count only when
                    // both are non-negative. Each difference is rounded before comparing, so
                    // trair=6.5 with yv=6.0 passes (0.5) and trair=6.4 fails.
                    if (Math.Round(trair - xv, 1) < 0.5 || Math.Round(trair - yv, 1) < 0.5 || tron >= 0 && troff >= 0 && (Math.Round(trair - tron, 1) < 0.5 || Math.Round(trair - troff, 1) < 0.5))
                    {
                        messageStore.PostDiagnosticMessage(new AdjustableDimOnOffError(context.GetPropertyIds("ajdim.trair"), TranslationHelper.GetResourceString("PosLogicAirborne")));
                    }
                    // This check applies only when the on/off thresholds are unused and xv is
                    // larger. For example, xv=7.0 gives 7.5, so trair=7.2 is flagged.
                    double max = Math.Round(xv + 0.5, 1);
                    if (!(tron >= 0 && troff >= 0) && !isxvsmaller && trair < max)
                    {
                        messageStore.PostDiagnosticMessage(new AdjustableDimOnOffError(context.GetPropertyIds("ajdim.trair"), TranslationHelper.GetResourceString("NegLogicAirborne")));
                    }
                }
            }
        }
    }
    /// <summary>
    /// checks that the astro dim timings are in the correct order (monotonic increasing)
    /// </summary>
    public class AstroDimRule : IValidationRule
    {
        /// <inheritdoc />
        public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
        {
            // The ast timeline is read from properties t0 to t3, and asttw from t0 to t8.
            ValidateAstroTimeLine(messageStore, context, "ast", 4);
            ValidateAstroTimeLine(messageStore, context, "asttw", 9);
        }
        private static void ValidateAstroTimeLine(IDiagnosticMessageStore messageStore, ValidationContext context, string feature, int count)
        {
            if (context.IsFeatureExistingAndEnabled(feature))
            {
                string[] timings = new string[count];
                for (int i = 0; i < count; i++)
                {
                    // Raw programming strings are collected in index order. AstroDimTimings turns
                    // them, together with the ".mo" value, into the numeric Timings array.
                    timings[i] = context.PropertyMap[$"{feature}.t{i}"].ProgrammingValue;
                }

                AstroDimTimings ast = new AstroDimTimings(
                    context.PropertyMap[$"{feature}.mo"].ProgrammingValue,
                    timings
                );

                // Each timing is compared only with the one just before it, and equal values also
                // fail. For example, 10, 30, 20, 40 flags only the pair t1/t2, because lastTiming
                // moves to 20 and 40 passes. The loop runs over ast.Timings.Length rather than
                // count.
                long lastTiming = ast.Timings[0];
                for (int i = 1; i < ast.Timings.Length; i++)
                {
                    if (lastTiming >= ast.Timings[i])
                    {
                        messageStore.PostDiagnosticMessage(new MonotonicIncreasingError(context.GetPropertyIds($"{feature}.t{i - 1}", $"{feature}.t{i}")));
                    }
                    lastTiming = ast.Timings[i];
                }
            }
        }
    }

    /// <summary>
    /// Checks that the astro sub mode 2 is not selected for ast or asttw features if the operating mode is an astro mode other than PD-Astro
    /// and displays an error on selection (this submode only exists in PD-Astro)
    /// </summary>
    public class AstroSubModeRule : IValidationRule
    {
        /// <inheritdoc />
        public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
        {
            ValidateAstroSubMode(messageStore, context, "ast");
            ValidateAstroSubMode(messageStore, context, "asttw");
        }

        private static void ValidateAstroSubMode(IDiagnosticMessageStore messageStore, ValidationContext context, string feature)
        {
            if (context.IsFeatureExistingAndEnabled(feature))
            {
                string operatingMode = context.OperatingMode.Name;
                // This is a case-sensitive substring test. A mode name containing both "astro" and
                // "pd" skips the check.
                if (operatingMode.Contains("astro") && !operatingMode.Contains("pd"))
                {
                    long submode = context.GetPropertyValueAsLong(feature + ".mo");
                    if (submode == 2)
                    {
                        messageStore.PostDiagnosticMessage(new AstroSubmodeError(context.GetPropertyIds(feature + ".mo")));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks that the led.ser property is at most 1 if led.id is set to 70 or 80.
    /// If this is not the case, a diagnostic error will be given.
    /// </summary>
    public class CoinModularityRule : IValidationRule
    {
        /// <inheritdoc />
        public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
        {
            // Both values use the OrDefault getters, so a missing property does not stop the rule.
            // Only led.id values 70 and 80 trigger the led.ser limit.
            long idValue = context.GetPropertyValueAsLongOrDefault("led.id");
            long serValue = context.GetPropertyValueAsLongOrDefault("led.ser");
            if (idValue == 70 || idValue == 80)
            {
                if (serValue > 1)
                {
                    messageStore.PostDiagnosticMessage(new CoinModularityError(context.GetPropertyIds("led.ser")));
                }
            }
        }
    }

    /// <summary>
    /// Posts a warning whenever the dadr feature is enabled; no property value is inspected. The
    /// warning is attached to dadr.en.
    /// </summary>
    public class DaliAdrRule : IValidationRule
    {
        /// <inheritdoc />
        public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
        {
            if (context.IsFeatureExistingAndEnabled("dadr"))
            {
                messageStore.PostDiagnosticMessage(new DaliAddressWarning(context.GetPropertyIds("dadr.en")));
            }
        }
    }
    /// <summary>
    /// Checks that d8.wc and d8.cc each lie within the inclusive range pwc..pcc. For example, with
    /// pwc=100 and pcc=400, wc=50 gets a warning. The bounds are passed into the message.
    /// </summary>
    public class DaliTWRule : IValidationRule
    {
        /// <inheritdoc />
        public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
        {
            if (context.IsFeatureExistingAndEnabled("d8"))
            {
                long pwc = context.GetPropertyValueAsLongOrDefault("d8.pwc");
                long pcc = context.GetPropertyValueAsLongOrDefault("d8.pcc");
                long wc = context.GetPropertyValueAsLongOrDefault("d8.wc");
                long cc = context.GetPropertyValueAsLongOrDefault("d8.cc");
                if (wc < pwc || wc > pcc)
                {
                    messageStore.PostDiagnosticMessage(new PhysicalColorTempMinMaxWarning(context.GetPropertyIds("d8.wc"), pwc, pcc));
                }
                if (cc < pwc || cc > pcc)
                {
                    messageStore.PostDiagnosticMessage(new PhysicalColorTempMinMaxWarning(context.GetPropertyIds("d8.cc"), pwc, pcc));
                }
            }
        }
    }
    public class DexalRule : IValidationRule
    {
        /// <inheritdoc />
        public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
        {
            InternalProperty dx = context.GetPropertyOrDefault("dx.en");
            // Only a raw programming value of exactly "0" counts. A missing dx.en posts nothing.
            if (dx is not null && dx.ProgrammingValue == "0")
            {
                messageStore.PostDiagnosticMessage(new DxPSUDisabledWarning(dx.Id));
            }
        }
    }
    /// <summary>
    /// Can post up to three messages. If dgps.en is true together with both dg.en and em.en, two
    /// errors and the warning are all posted.
    /// </summary>
    public class DgPermShutdownRule : IValidationRule
    {
        /// <summary>
        /// This method checks the dgps.en property. If it is activated together with dg.en or em.en, an error is raised. Finally, it raises a warning if dgps.en is true.
        /// </summary>
        /// <param name="messageStore">The message store to post the diagnostic messages to.</param>
        /// <param name="context">The validation context containing the current operating mode and properties.</param>
        public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
        {
            InternalProperty dgpspe = context.GetPropertyOrDefault("dgps.en");
            // The null check keeps PropertyIsTrue from running on an absent dgps.en. A missing
            // dg.en or em.en is treated as false.
            if (dgpspe != null)
            {
                bool dgpsenIsTrue = context.PropertyIsTrue("dgps.en");
                if (dgpsenIsTrue && context.PropertyIsTrueOrDefault("dg.en", false))
                {
                    messageStore.PostDiagnosticMessage(new DgPermShutdownError(context.GetPropertyIds("dgps.en", "dg.en")));
                }
                if (dgpsenIsTrue && context.PropertyIsTrueOrDefault("em.en", false))
                {
                    messageStore.PostDiagnosticMessage(new DgPermShutdownEmergencyError(context.GetPropertyIds("dgps.en", "em.en")));
                }
                if (dgpsenIsTrue)
                {
                    messageStore.PostDiagnosticMessage(new DgPermShutdownWarning(context.GetPropertyIds("dgps.en")));
                }
            }
        }
    }
    /// <summary>
    /// Posts a warning whenever the d2d feature is enabled. It is attached to d2d.en.
    /// </summary>
    public class Dim2DarkRule : IValidationRule
    {
        /// <inheritdoc />
        public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
        {
            if (context.IsFeatureExistingAndEnabled("d2d"))
            {
                messageStore.PostDiagnosticMessage(new Dim2DarkWarning(context.GetPropertyIds("d2d.en")));
            }
        }
    }
    /// <summary>
    /// Uses the same d8.pwc..pcc bounds as DaliTWRule, but checks the dw channel values and posts
    /// errors instead of warnings.
    /// </summary>
    public class Dim2WarmMinMaxRule : IValidationRule
    {
        // stored for 4 channels
        ///<inheritdoc />
        public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
        {
            if (context.IsFeatureExistingAndEnabled("dw"))
            {
                long pwc = context.GetPropertyValueAsLongOrDefault("d8.pwc");
                long pcc = context.GetPropertyValueAsLongOrDefault("d8.pcc");
                // A zero bound ends the rule before any channel check, so no channel is validated.
                if (pwc == 0 || pcc == 0)
                {
                    return;
                }

                for (int i = 0; i < 4; i++)
                {
                    string prop = $"dw.c{i}";
                    // Channels that are off are skipped.
                    if (context.PropertyIsNotOff(prop))
                    {
                        // The fallback pwc + 1 passes the range check whenever pcc is at least pwc
                        // + 1. For example, pwc=100 and pcc=400 give a fallback of 101.
                        long value = context.GetPropertyValueAsLongOrDefault(prop, pwc + 1);


                        // Both bounds are inclusive, so value == pwc or value == pcc passes.
                        if (value < pwc || value > pcc)
                        {
                            messageStore.PostDiagnosticMessage(new PhysicalColorTempMinMaxError(context.GetPropertyIds(prop), pwc, pcc));
                        }
                    }
                }
            }
        }
    }
}
