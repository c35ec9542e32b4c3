/*
 * Turns three-point LED characteristic tables for two channels into quadratic curves, normalises
 * them around an operating point and evaluates them. The results are per-channel flux and
 * colour-coordinate values, the curve coefficients and two thermal-resistance figures. Calculate
 * reads the characteristics from the TW property map. It takes operating currents, module
 * temperatures and targets from that map or, in mapping mode, from driver properties. Every curve
 * uses one closed-form fit through three points. DetectFailedTWCalculations scans a result
 * dictionary, such as Calculate's, for NaN, and CalcLedModuleId is a separate id rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using evvito.Models;
using static System.Math;

namespace evvito.Services.TWService;

/// <summary>
/// Has no fields, so every method works only from its arguments and one instance can serve any
/// number of calls in any order without carrying values over.
/// </summary>
public class TWCalculator
{
    /// <summary>
    /// Builds a 44-entry dictionary in stages. It derives channel currents and shifted
    /// temperatures, fits the raw datasheet curves, evaluates them at min, operating and max
    /// points, refits those values normalised around the operating point, then evaluates the
    /// normalised curves at the driver's current and temperature. In both modes the driver map must
    /// hold cur.0, cur.1, led.tc, led.tw and led.ta, because those are read unconditionally. A
    /// missing key makes the Dictionary indexer throw KeyNotFoundException, and text that
    /// double.Parse cannot read throws too.
    /// </summary>
    public Dictionary<string, double> Calculate(Dictionary<string, InternalProperty> driverPropertiesMap, TWPropertyMap twMap, bool calcCoefficentsForMapping = false)
    {
        // get the tw input values
        var cur0 = twMap["Nominalcurrent-Led0"];
        var cur1 = twMap["Nominalcurrent-Led1"];
        // Module temperatures for the two channels. They become the middle x position of the
        // normalised temperature fits through Tmmed1 and Tmmed2, and mapping mode replaces them
        // with led.tc and led.tw.
        double tmod_ch0 = twMap["Tmod_Ch0"];
        double tmod_ch1 = twMap["Tmod_Ch1"];

        // if this is for the mapping file creation, use driver properties not TW input values (which are 0)
        if (calcCoefficentsForMapping)
        {
            // Mapping mode swaps in the driver's own currents and temperatures, so every
            // normalised curve is centred on the driver's present setting. The same four
            // properties are read again further down as the old values, which makes both sets
            // equal in this mode.
            cur0 = GetDriverProperty(driverPropertiesMap, "cur.0");
            cur1 = GetDriverProperty(driverPropertiesMap, "cur.1");
            tmod_ch0 = GetDriverProperty(driverPropertiesMap, "led.tc");
            tmod_ch1 = GetDriverProperty(driverPropertiesMap, "led.tw");
        }

        // Parallel strings per channel. They scale per-string rated currents up to channel
        // currents and divide channel currents back down, so a value of 0 leads to division by
        // zero and NaN or infinity further on.
        var Np1 = twMap["ParallelLEDstringsperLED-Channel-CH1"];
        var Np2 = twMap["ParallelLEDstringsperLED-Channel-CH2"];
        // Channel-level min and max currents are the rated per-string values times the string
        // count; for example 100 and 700 with Np1 = 2 give 200 and 1400. The middle point is the
        // operating current, which is already channel-level, so the three points are min,
        // operating and max.
        var Icmin1 = twMap["RatedCurrentOfLedMin-CH1"] * Np1;
        var Icmed1 = cur0;
        var Icmax1 = twMap["RatedCurrentOfLedMax-CH1"] * Np1;
        // Channel 2 current points, built the same way with Np2 and cur1.
        var Icmin2 = twMap["RatedCurrentOfLedMin-CH2"] * Np2;
        var Icmed2 = cur1;
        var Icmax2 = twMap["RatedCurrentOfLedMax-CH2"] * Np2;
        // Dividing the rated voltage by the LEDs per string gives the per-LED share used in the
        // temperature offsets below.
        var ns1 = twMap["LEDInOneStringperLED-Channel-CH1"];
        var ns2 = twMap["LEDInOneStringperLED-Channel-CH2"];
        var Vf1 = twMap["RatedVoltageLEDCH1"];
        var Vf2 = twMap["RatedVoltageLEDCH2"];
        // A single thermal-resistance value shared by both channels.
        var Rth_JS = twMap["ThermalResistanceJunction"];

        // Per-string operating current; the same value as the Icmed1 / Np1 used in later
        // expressions.
        var imed1 = Icmed1 / twMap["ParallelLEDstringsperLED-Channel-CH1"];
        var imed2 = Icmed2 / twMap["ParallelLEDstringsperLED-Channel-CH2"];

        // Temperature offset for channel 1: per-string current times per-LED voltage, divided by
        // 1000, times Rth_JS. For imed1 = 350, Vf1 = 30, ns1 = 10 and Rth_JS = 5 it is 350 * 30 /
        // 10 / 1000 * 5 = 5.25. The same offset is added to the datasheet min and max temperatures
        // and to the module temperature, giving the three x positions of the normalised
        // temperature fits.
        var Tjmin1 = imed1 * Vf1 / ns1 / 1000.00 * Rth_JS;
        var Tmmin1 = twMap["Temperature-Min-CH1"] + Tjmin1;
        var Tmmax1 = twMap["Temperature-Max-CH1"] + Tjmin1;
        // The middle x position is the operating module temperature plus the offset, not the
        // datasheet medium temperature. The normalised temperature curves built later therefore
        // pass through their reference value here.
        var Tmmed1 = tmod_ch0 + Tjmin1;
        // Channel 2 offset, using its own current, string count and voltage but the shared Rth_JS.
        var Tjmin2 = imed2 * Vf2 / ns2 / 1000.00 * Rth_JS;
        var Tmmin2 = twMap["Temperature-Min-CH2"] + Tjmin2;
        var Tmmax2 = twMap["Temperature-Max-CH2"] + Tjmin2;
        var Tmmed2 = tmod_ch1 + Tjmin2;

        // --- Fluxmin1, Fluxmax1 calculation ---
        var K0min1 = GetLEDCoefficientK0(0.0,
                                         twMap["RatedCurrentOfLedMed-CH1"],
                                         twMap["RatedCurrentOfLedMax-CH1"],
                                         0.0,
                                         twMap["LuminousFlux-Current-Med-CH1"],
                                         twMap["LuminousFlux-Current-Max-CH1"]);
        // The flux-vs-current fits run through (0, 0), the rated medium current and the rated
        // maximum current. With minimum = 0 and flux 0 the K0 helper returns zero, so these curves
        // have no constant term. Rated medium and maximum must differ from each other and from 0,
        // or the shared denominator is zero.
        var K1min1 = GetLEDCoefficientK1(0.0,
                                         twMap["RatedCurrentOfLedMed-CH1"],
                                         twMap["RatedCurrentOfLedMax-CH1"],
                                         0.0,
                                         twMap["LuminousFlux-Current-Med-CH1"],
                                         twMap["LuminousFlux-Current-Max-CH1"]);
        // K2 is the curvature term; K2*i*i + K1*i + K0 reproduces the datasheet flux at each of
        // the three currents.
        var K2min1 = GetLEDCoefficientK2(0.0,
                                         twMap["RatedCurrentOfLedMed-CH1"],
                                         twMap["RatedCurrentOfLedMax-CH1"],
                                         0.0,
                                         twMap["LuminousFlux-Current-Med-CH1"],
                                         twMap["LuminousFlux-Current-Max-CH1"]);
        // --- Fluxmin2, Fluxmax2 calculation ---
        var K0min2 = GetLEDCoefficientK0(0.0,
                                         twMap["RatedCurrentOfLedMed-CH2"],
                                         twMap["RatedCurrentOfLedMax-CH2"],
                                         0.0,
                                         twMap["LuminousFlux-Current-Med-CH2"],
                                         twMap["LuminousFlux-Current-Max-CH2"]);
        var K1min2 = GetLEDCoefficientK1(0.0,
                                         twMap["RatedCurrentOfLedMed-CH2"],
                                         twMap["RatedCurrentOfLedMax-CH2"],
                                         0.0,
                                         twMap["LuminousFlux-Current-Med-CH2"],
                                         twMap["LuminousFlux-Current-Max-CH2"]);
        var K2min2 = GetLEDCoefficientK2(0.0,
                                         twMap["RatedCurrentOfLedMed-CH2"],
                                         twMap["RatedCurrentOfLedMax-CH2"],
                                         0.0,
                                         twMap["LuminousFlux-Current-Med-CH2"],
                                         twMap["LuminousFlux-Current-Max-CH2"]);
        // --- Fluxtc1, Fluxtw1 calculation ---
        var K0tc1 = GetLEDCoefficientK0(twMap["Temperature-Min-CH1"],
                                        twMap["Temperature-Med-CH1"],
                                        twMap["Temperature-Max-CH1"],
                                        twMap["LuminousFlux-Temperature-Min-CH1"],
                                        twMap["LuminousFlux-Temperature-Med-CH1"],
                                        twMap["LuminousFlux-Temperature-Max-CH1"]);
        // Flux-vs-temperature fits use the raw datasheet temperatures as x values; the shifted Tm
        // temperatures are used only later, when these curves are evaluated.
        var K1tc1 = GetLEDCoefficientK1(twMap["Temperature-Min-CH1"],
                                        twMap["Temperature-Med-CH1"],
                                        twMap["Temperature-Max-CH1"],
                                        twMap["LuminousFlux-Temperature-Min-CH1"],
                                        twMap["LuminousFlux-Temperature-Med-CH1"],
                                        twMap["LuminousFlux-Temperature-Max-CH1"]);
        var K2tc1 = GetLEDCoefficientK2(twMap["Temperature-Min-CH1"],
                                        twMap["Temperature-Med-CH1"],
                                        twMap["Temperature-Max-CH1"],
                                        twMap["LuminousFlux-Temperature-Min-CH1"],
                                        twMap["LuminousFlux-Temperature-Med-CH1"],
                                        twMap["LuminousFlux-Temperature-Max-CH1"]);
        // --- Fluxtc2, Fluxtw2 calculation ---
        var K0tc2 = GetLEDCoefficientK0(twMap["Temperature-Min-CH2"],
                                        twMap["Temperature-Med-CH2"],
                                        twMap["Temperature-Max-CH2"],
                                        twMap["LuminousFlux-Temperature-Min-CH2"],
                                        twMap["LuminousFlux-Temperature-Med-CH2"],
                                        twMap["LuminousFlux-Temperature-Max-CH2"]);
        var K1tc2 = GetLEDCoefficientK1(twMap["Temperature-Min-CH2"],
                                        twMap["Temperature-Med-CH2"],
                                        twMap["Temperature-Max-CH2"],
                                        twMap["LuminousFlux-Temperature-Min-CH2"],
                                        twMap["LuminousFlux-Temperature-Med-CH2"],
                                        twMap["LuminousFlux-Temperature-Max-CH2"]);
        var K2tc2 = GetLEDCoefficientK2(twMap["Temperature-Min-CH2"],
                                        twMap["Temperature-Med-CH2"],
                                        twMap["Temperature-Max-CH2"],
                                        twMap["LuminousFlux-Temperature-Min-CH2"],
                                        twMap["LuminousFlux-Temperature-Med-CH2"],
                                        twMap["LuminousFlux-Temperature-Max-CH2"]);
        // --- xtc1,xtw1 calculation ---
        var c0xtc1 = GetLEDCoefficientK0ForColourCoordinate(twMap["Temperature-Min-CH1"],
                                                            twMap["Temperature-Med-CH1"],
                                                            twMap["Temperature-Max-CH1"],
                                                            twMap["ColourCoordinate-Temperature-X-Min-CH1"],
                                                            twMap["ColourCoordinate-Temperature-X-Med-CH1"],
                                                            twMap["ColourCoordinate-Temperature-X-Max-CH1"]);
        // Colour-coordinate fits use the same three-point formula as the flux fits. x and y each
        // get a curve against temperature and one against current for each channel, giving eight
        // curves with three coefficients each.
        var c0ytc1 = GetLEDCoefficientK0ForColourCoordinate(twMap["Temperature-Min-CH1"],
                                                            twMap["Temperature-Med-CH1"],
                                                            twMap["Temperature-Max-CH1"],
                                                            twMap["ColourCoordinate-Temperature-Y-Min-CH1"],
                                                            twMap["ColourCoordinate-Temperature-Y-Med-CH1"],
                                                            twMap["ColourCoordinate-Temperature-Y-Max-CH1"]);
        var c0xtc2 = GetLEDCoefficientK0ForColourCoordinate(twMap["Temperature-Min-CH2"],
                                                            twMap["Temperature-Med-CH2"],
                                                            twMap["Temperature-Max-CH2"],
                                                            twMap["ColourCoordinate-Temperature-X-Min-CH2"],
                                                            twMap["ColourCoordinate-Temperature-X-Med-CH2"],
                                                            twMap["ColourCoordinate-Temperature-X-Max-CH2"]);

        var c0ytc2 = GetLEDCoefficientK0ForColourCoordinate(twMap["Temperature-Min-CH2"],
                                                            twMap["Temperature-Med-CH2"],
                                                            twMap["Temperature-Max-CH2"],
                                                            twMap["ColourCoordinate-Temperature-Y-Min-CH2"],
                                                            twMap["ColourCoordinate-Temperature-Y-Med-CH2"],
                                                            twMap["ColourCoordinate-Temperature-Y-Max-CH2"]);
        // Current-based colour fits use the rated per-string min, medium and max currents, unlike
        // the flux fit, which replaces the minimum with zero.
        var c0xi1 = GetLEDCoefficientK0ForColourCoordinate(twMap["RatedCurrentOfLedMin-CH1"],
                                                           twMap["RatedCurrentOfLedMed-CH1"],
                                                           twMap["RatedCurrentOfLedMax-CH1"],
                                                           twMap["ColourCoordinate-Current-X-Min-CH1"],
                                                           twMap["ColourCoordinate-Current-X-Med-CH1"],
                                                           twMap["ColourCoordinate-Current-X-Max-CH1"]);
        var c0yi1 = GetLEDCoefficientK0ForColourCoordinate(twMap["RatedCurrentOfLedMin-CH1"],
                                                           twMap["RatedCurrentOfLedMed-CH1"],
                                                           twMap["RatedCurrentOfLedMax-CH1"],
                                                           twMap["ColourCoordinate-Current-Y-Min-CH1"],
                                                           twMap["ColourCoordinate-Current-Y-Med-CH1"],
                                                           twMap["ColourCoordinate-Current-Y-Max-CH1"]);
        var c0xi2 = GetLEDCoefficientK0ForColourCoordinate(twMap["RatedCurrentOfLedMin-CH2"],
                                                           twMap["RatedCurrentOfLedMed-CH2"],
                                                           twMap["RatedCurrentOfLedMax-CH2"],
                                                           twMap["ColourCoordinate-Current-X-Min-CH2"],
                                                           twMap["ColourCoordinate-Current-X-Med-CH2"],
                                                           twMap["ColourCoordinate-Current-X-Max-CH2"]);
        var c0yi2 = GetLEDCoefficientK0ForColourCoordinate(twMap["RatedCurrentOfLedMin-CH2"],
                                                           twMap["RatedCurrentOfLedMed-CH2"],
                                                           twMap["RatedCurrentOfLedMax-CH2"],
                                                           twMap["ColourCoordinate-Current-Y-Min-CH2"],
                                                           twMap["ColourCoordinate-Current-Y-Med-CH2"],
                                                           twMap["ColourCoordinate-Current-Y-Max-CH2"]);

        // Linear coefficients of the same eight colour curves, built from the same argument sets
        // as the c0 values above.
        var c1xtc1 = GetLEDCoefficientK1ForColourCoordinate(twMap["Temperature-Min-CH1"],
                                                            twMap["Temperature-Med-CH1"],
                                                            twMap["Temperature-Max-CH1"],
                                                            twMap["ColourCoordinate-Temperature-X-Min-CH1"],
                                                            twMap["ColourCoordinate-Temperature-X-Med-CH1"],
                                                            twMap["ColourCoordinate-Temperature-X-Max-CH1"]);
        var c1ytc1 = GetLEDCoefficientK1ForColourCoordinate(twMap["Temperature-Min-CH1"],
                                                            twMap["Temperature-Med-CH1"],
                                                            twMap["Temperature-Max-CH1"],
                                                            twMap["ColourCoordinate-Temperature-Y-Min-CH1"],
                                                            twMap["ColourCoordinate-Temperature-Y-Med-CH1"],
                                                            twMap["ColourCoordinate-Temperature-Y-Max-CH1"]);
        var c1xtc2 = GetLEDCoefficientK1ForColourCoordinate(twMap["Temperature-Min-CH2"],
                                                            twMap["Temperature-Med-CH2"],
                                                            twMap["Temperature-Max-CH2"],
                                                            twMap["ColourCoordinate-Temperature-X-Min-CH2"],
                                                            twMap["ColourCoordinate-Temperature-X-Med-CH2"],
                                                            twMap["ColourCoordinate-Temperature-X-Max-CH2"]);
        var c1ytc2 = GetLEDCoefficientK1ForColourCoordinate(twMap["Temperature-Min-CH2"],
                                                            twMap["Temperature-Med-CH2"],
                                                            twMap["Temperature-Max-CH2"],
                                                            twMap["ColourCoordinate-Temperature-Y-Min-CH2"],
                                                            twMap["ColourCoordinate-Temperature-Y-Med-CH2"],
                                                            twMap["ColourCoordinate-Temperature-Y-Max-CH2"]);
        var c1xi1 = GetLEDCoefficientK1ForColourCoordinate(twMap["RatedCurrentOfLedMin-CH1"],
                                                           twMap["RatedCurrentOfLedMed-CH1"],
                                                           twMap["RatedCurrentOfLedMax-CH1"],
                                                           twMap["ColourCoordinate-Current-X-Min-CH1"],
                                                           twMap["ColourCoordinate-Current-X-Med-CH1"],
                                                           twMap["ColourCoordinate-Current-X-Max-CH1"]);
        var c1yi1 = GetLEDCoefficientK1ForColourCoordinate(twMap["RatedCurrentOfLedMin-CH1"],
                                                           twMap["RatedCurrentOfLedMed-CH1"],
                                                           twMap["RatedCurrentOfLedMax-CH1"],
                                                           twMap["ColourCoordinate-Current-Y-Min-CH1"],
                                                           twMap["ColourCoordinate-Current-Y-Med-CH1"],
                                                           twMap["ColourCoordinate-Current-Y-Max-CH1"]);
        var c1xi2 = GetLEDCoefficientK1ForColourCoordinate(twMap["RatedCurrentOfLedMin-CH2"],
                                                           twMap["RatedCurrentOfLedMed-CH2"],
                                                           twMap["RatedCurrentOfLedMax-CH2"],
                                                           twMap["ColourCoordinate-Current-X-Min-CH2"],
                                                           twMap["ColourCoordinate-Current-X-Med-CH2"],
                                                           twMap["ColourCoordinate-Current-X-Max-CH2"]);
        var c1yi2 = GetLEDCoefficientK1ForColourCoordinate(twMap["RatedCurrentOfLedMin-CH2"],
                                                           twMap["RatedCurrentOfLedMed-CH2"],
                                                           twMap["RatedCurrentOfLedMax-CH2"],
                                                           twMap["ColourCoordinate-Current-Y-Min-CH2"],
                                                           twMap["ColourCoordinate-Current-Y-Med-CH2"],
                                                           twMap["ColourCoordinate-Current-Y-Max-CH2"]);

        // Curvature coefficients of the eight colour curves; each c2, c1, c0 triple only describes
        // a curve when used together.
        var c2xtc1 = GetLEDCoefficientK2ForColourCoordinate(twMap["Temperature-Min-CH1"],
                                                            twMap["Temperature-Med-CH1"],
                                                            twMap["Temperature-Max-CH1"],
                                                            twMap["ColourCoordinate-Temperature-X-Min-CH1"],
                                                            twMap["ColourCoordinate-Temperature-X-Med-CH1"],
                                                            twMap["ColourCoordinate-Temperature-X-Max-CH1"]);
        var c2ytc1 = GetLEDCoefficientK2ForColourCoordinate(twMap["Temperature-Min-CH1"],
                                                            twMap["Temperature-Med-CH1"],
                                                            twMap["Temperature-Max-CH1"],
                                                            twMap["ColourCoordinate-Temperature-Y-Min-CH1"],
                                                            twMap["ColourCoordinate-Temperature-Y-Med-CH1"],
                                                            twMap["ColourCoordinate-Temperature-Y-Max-CH1"]);
        var c2xtc2 = GetLEDCoefficientK2ForColourCoordinate(twMap["Temperature-Min-CH2"],
                                                            twMap["Temperature-Med-CH2"],
                                                            twMap["Temperature-Max-CH2"],
                                                            twMap["ColourCoordinate-Temperature-X-Min-CH2"],
                                                            twMap["ColourCoordinate-Temperature-X-Med-CH2"],
                                                            twMap["ColourCoordinate-Temperature-X-Max-CH2"]);
        var c2ytc2 = GetLEDCoefficientK2ForColourCoordinate(twMap["Temperature-Min-CH2"],
                                                            twMap["Temperature-Med-CH2"],
                                                            twMap["Temperature-Max-CH2"],
                                                            twMap["ColourCoordinate-Temperature-Y-Min-CH2"],
                                                            twMap["ColourCoordinate-Temperature-Y-Med-CH2"],
                                                            twMap["ColourCoordinate-Temperature-Y-Max-CH2"]);
        var c2xi1 = GetLEDCoefficientK2ForColourCoordinate(twMap["RatedCurrentOfLedMin-CH1"],
                                                           twMap["RatedCurrentOfLedMed-CH1"],
                                                           twMap["RatedCurrentOfLedMax-CH1"],
                                                           twMap["ColourCoordinate-Current-X-Min-CH1"],
                                                           twMap["ColourCoordinate-Current-X-Med-CH1"],
                                                           twMap["ColourCoordinate-Current-X-Max-CH1"]);
        var c2yi1 = GetLEDCoefficientK2ForColourCoordinate(twMap["RatedCurrentOfLedMin-CH1"],
                                                           twMap["RatedCurrentOfLedMed-CH1"],
                                                           twMap["RatedCurrentOfLedMax-CH1"],
                                                           twMap["ColourCoordinate-Current-Y-Min-CH1"],
                                                           twMap["ColourCoordinate-Current-Y-Med-CH1"],
                                                           twMap["ColourCoordinate-Current-Y-Max-CH1"]);
        var c2xi2 = GetLEDCoefficientK2ForColourCoordinate(twMap["RatedCurrentOfLedMin-CH2"],
                                                           twMap["RatedCurrentOfLedMed-CH2"],
                                                           twMap["RatedCurrentOfLedMax-CH2"],
                                                           twMap["ColourCoordinate-Current-X-Min-CH2"],
                                                           twMap["ColourCoordinate-Current-X-Med-CH2"],
                                                           twMap["ColourCoordinate-Current-X-Max-CH2"]);
        var c2yi2 = GetLEDCoefficientK2ForColourCoordinate(twMap["RatedCurrentOfLedMin-CH2"],
                                                           twMap["RatedCurrentOfLedMed-CH2"],
                                                           twMap["RatedCurrentOfLedMax-CH2"],
                                                           twMap["ColourCoordinate-Current-Y-Min-CH2"],
                                                           twMap["ColourCoordinate-Current-Y-Med-CH2"],
                                                           twMap["ColourCoordinate-Current-Y-Max-CH2"]);

        // Fitted per-string flux at the minimum current is divided by fitted flux at the operating
        // current, then divided by Icmin1 and multiplied by Icmed1, giving relative flux per unit
        // of current. The curve is evaluated at Icmin1 / Np1 because it was fitted on per-string
        // currents. Example with f(i) = i, Icmin1 = 200, Icmed1 = 700 and Np1 = 2: 100 / 350 / 200
        // * 700 = 1.
        var K0fmin1 = (K2min1 * Pow(Icmin1 / Np1, 2) + K1min1 * (Icmin1 / Np1) + K0min1) /
                      (K2min1 * Pow(Icmed1 / Np1, 2) + K1min1 * (Icmed1 / Np1) + K0min1) /
                      Icmin1 * Icmed1;
        // Numerator and denominator are the same value, so K0fmed1 is 1 whenever the fitted flux
        // at the operating current is nonzero and finite. The normalised fits below divide by it.
        var K0fmed1 = (K2min1 * Pow(Icmed1 / Np1, 2) + K1min1 * (Icmed1 / Np1) + K0min1) /
                      (K2min1 * Pow(Icmed1 / Np1, 2) + K1min1 * (Icmed1 / Np1) + K0min1) /
                      Icmed1 * Icmed1;
        var K0fmax1 = (K2min1 * Pow(Icmax1 / Np1, 2) + K1min1 * (Icmax1 / Np1) + K0min1) /
                      (K2min1 * Pow(Icmed1 / Np1, 2) + K1min1 * (Icmed1 / Np1) + K0min1) /
                      Icmax1 * Icmed1;

        // Channel 2 counterparts, in the same ratio form.
        var K0fmin2 = (K2min2 * Pow(Icmin2 / Np2, 2) + K1min2 * (Icmin2 / Np2) + K0min2) /
                      (K2min2 * Pow(Icmed2 / Np2, 2) + K1min2 * (Icmed2 / Np2) + K0min2) /
                      Icmin2 * Icmed2;
        var K0fmed2 = (K2min2 * Pow(Icmed2 / Np2, 2) + K1min2 * (Icmed2 / Np2) + K0min2) /
                      (K2min2 * Pow(Icmed2 / Np2, 2) + K1min2 * (Icmed2 / Np2) + K0min2) /
                      Icmed2 * Icmed2;
        var K0fmax2 = (K2min2 * Pow(Icmax2 / Np2, 2) + K1min2 * (Icmax2 / Np2) + K0min2) /
                      (K2min2 * Pow(Icmed2 / Np2, 2) + K1min2 * (Icmed2 / Np2) + K0min2) /
                      Icmax2 * Icmed2;

        // Fitted flux-vs-temperature at the shifted temperatures, scaled by the LED count of the
        // channel (strings times LEDs per string). The scale cancels once these values are divided
        // by K0fmedtc1 below.
        var K0fmintc1 = (K2tc1 * Pow(Tmmin1, 2) + K1tc1 * Tmmin1 + K0tc1) * Np1 * ns1;
        var K0fmedtc1 = (K2tc1 * Pow(Tmmed1, 2) + K1tc1 * Tmmed1 + K0tc1) * Np1 * ns1;
        var K0fmaxtc1 = (K2tc1 * Pow(Tmmax1, 2) + K1tc1 * Tmmax1 + K0tc1) * Np1 * ns1;

        var K0fmintc2 = (K2tc2 * Pow(Tmmin2, 2) + K1tc2 * Tmmin2 + K0tc2) * Np2 * ns2;
        var K0fmedtc2 = (K2tc2 * Pow(Tmmed2, 2) + K1tc2 * Tmmed2 + K0tc2) * Np2 * ns2;
        var K0fmaxtc2 = (K2tc2 * Pow(Tmmax2, 2) + K1tc2 * Tmmax2 + K0tc2) * Np2 * ns2;

        // Colour coordinates read off the datasheet temperature curves at the shifted min, max and
        // operating temperatures.
        var K0xmintc1 = c2xtc1 * Pow(Tmmin1, 2) + c1xtc1 * Tmmin1 + c0xtc1;
        var K0xmaxtc1 = c2xtc1 * Pow(Tmmax1, 2) + c1xtc1 * Tmmax1 + c0xtc1;
        var K0ymintc1 = c2ytc1 * Pow(Tmmin1, 2) + c1ytc1 * Tmmin1 + c0ytc1;
        var K0ymaxtc1 = c2ytc1 * Pow(Tmmax1, 2) + c1ytc1 * Tmmax1 + c0ytc1;
        var K0xmintc2 = c2xtc2 * Pow(Tmmin2, 2) + c1xtc2 * Tmmin2 + c0xtc2;
        var K0xmaxtc2 = c2xtc2 * Pow(Tmmax2, 2) + c1xtc2 * Tmmax2 + c0xtc2;
        var K0ymintc2 = c2ytc2 * Pow(Tmmin2, 2) + c1ytc2 * Tmmin2 + c0ytc2;
        var K0ymaxtc2 = c2ytc2 * Pow(Tmmax2, 2) + c1ytc2 * Tmmax2 + c0ytc2;
        var K0xmedtc1 = c2xtc1 * Pow(Tmmed1, 2) + c1xtc1 * Tmmed1 + c0xtc1;
        var K0ymedtc1 = c2ytc1 * Pow(Tmmed1, 2) + c1ytc1 * Tmmed1 + c0ytc1;
        var K0xmedtc2 = c2xtc2 * Pow(Tmmed2, 2) + c1xtc2 * Tmmed2 + c0xtc2;
        var K0ymedtc2 = c2ytc2 * Pow(Tmmed2, 2) + c1ytc2 * Tmmed2 + c0ytc2;
        // Colour coordinates from the current curves, evaluated at per-string currents to match
        // the per-string currents the curves were fitted on.
        var K0xmini1 = c2xi1 * Pow(Icmin1 / Np1, 2) + c1xi1 * (Icmin1 / Np1) + c0xi1;
        var K0xmedi1 = c2xi1 * Pow(Icmed1 / Np1, 2) + c1xi1 * (Icmed1 / Np1) + c0xi1;
        var K0xmaxi1 = c2xi1 * Pow(Icmax1 / Np1, 2) + c1xi1 * (Icmax1 / Np1) + c0xi1;
        var K0ymini1 = c2yi1 * Pow(Icmin1 / Np1, 2) + c1yi1 * (Icmin1 / Np1) + c0yi1;
        var K0ymedi1 = c2yi1 * Pow(Icmed1 / Np1, 2) + c1yi1 * (Icmed1 / Np1) + c0yi1;
        var K0ymaxi1 = c2yi1 * Pow(Icmax1 / Np1, 2) + c1yi1 * (Icmax1 / Np1) + c0yi1;
        var K0xmini2 = c2xi2 * Pow(Icmin2 / Np2, 2) + c1xi2 * (Icmin2 / Np2) + c0xi2;
        var K0xmedi2 = c2xi2 * Pow(Icmed2 / Np2, 2) + c1xi2 * (Icmed2 / Np2) + c0xi2;
        var K0xmaxi2 = c2xi2 * Pow(Icmax2 / Np2, 2) + c1xi2 * (Icmax2 / Np2) + c0xi2;
        var K0ymini2 = c2yi2 * Pow(Icmin2 / Np2, 2) + c1yi2 * (Icmin2 / Np2) + c0yi2;
        var K0ymedi2 = c2yi2 * Pow(Icmed2 / Np2, 2) + c1yi2 * (Icmed2 / Np2) + c0yi2;
        var K0ymaxi2 = c2yi2 * Pow(Icmax2 / Np2, 2) + c1yi2 * (Icmax2 / Np2) + c0yi2;

        // Read in both modes; it is subtracted from the average module temperature to form rth_as.
        var K0 = GetDriverProperty(driverPropertiesMap, "led.ta");
        // Rth_JS divided by the total LED count of both channels, times 2. For Rth_JS = 5 and 10
        // LEDs in each of 2 strings per channel: 5 / (20 + 20) * 2 = 0.25.
        var rth_js = Rth_JS / (ns1 * Np1 + ns2 * Np2) * 2.0;
        // Average module temperature minus led.ta, divided by average current / 1000 times average
        // rated voltage. For temperatures 70 and 80, led.ta 25, currents 350 and 350 and voltages
        // 30 and 30: (75 - 25) / (0.35 * 30) = 50 / 10.5, about 4.76. Zero average current makes
        // the divisor zero.
        var rth_as = ((tmod_ch0 + tmod_ch1) / 2.0 - K0) / ((cur0 + cur1) / 2.0 / 1000.00 *
            ((Vf1 + Vf2) / 2.0));

        // Constant term of the quadratic through (Icmin1, K0fmin1/K0fmed1), (Icmed1, 1) and
        // (Icmax1, K0fmax1/K0fmed1), written out with the same formula as GetLEDCoefficientK0.
        // Dividing by K0fmed1 pins the curve to 1 at the operating current. Icmin1, Icmed1 and
        // Icmax1 must be pairwise distinct: if the operating current equals a rated limit the
        // denominator is 0 and the results become NaN or infinity.
        var N0fmin1 = -(Pow(Icmin1, 2) * (Icmed1 * K0fmax1 / K0fmed1 - Icmax1 * K0fmed1 / K0fmed1) +
                        Icmin1 * (Pow(Icmax1, 2) * K0fmed1 / K0fmed1 - Pow(Icmed1, 2) * K0fmax1 / K0fmed1) +
                        Icmed1 * Icmax1 * K0fmin1 / K0fmed1 * (Icmed1 - Icmax1)) /
                      ((Icmin1 - Icmed1) * (Icmin1 - Icmax1) * (Icmax1 - Icmed1));
        // Linear term of that normalised current curve; it equals GetLEDCoefficientK1 for the same
        // three points.
        var N1fmin1 = -(Pow(Icmin1, 2) * (K0fmed1 / K0fmed1 - K0fmax1 / K0fmed1) +
                        Pow(Icmed1, 2) * (K0fmax1 / K0fmed1 - K0fmin1 / K0fmed1) +
                        Pow(Icmax1, 2) * (K0fmin1 / K0fmed1 - K0fmed1 / K0fmed1)) /
                      ((Icmin1 - Icmed1) * (Icmin1 - Icmax1) * (Icmax1 - Icmed1));
        // Curvature term of the same curve; N2, N1 and N0 are returned as fluxvscurrentK2, K1 and
        // K0 for Led0.
        var N2fmin1 = (Icmin1 * (K0fmed1 / K0fmed1 - K0fmax1 / K0fmed1) +
                       Icmed1 * (K0fmax1 / K0fmed1 - K0fmin1 / K0fmed1) +
                       Icmax1 * (K0fmin1 / K0fmed1 - K0fmed1 / K0fmed1)) /
                      ((Icmin1 - Icmed1) * (Icmin1 - Icmax1) * (Icmax1 - Icmed1));
        // Channel 2 normalised flux-vs-current curve, from the same formulas with the channel 2
        // values.
        var N0fmin2 = -(Pow(Icmin2, 2) * (Icmed2 * K0fmax2 / K0fmed2 - Icmax2 * K0fmed2 / K0fmed2) +
                        Icmin2 * (Pow(Icmax2, 2) * K0fmed2 / K0fmed2 - Pow(Icmed2, 2) * K0fmax2 / K0fmed2) +
                        Icmed2 * Icmax2 * K0fmin2 / K0fmed2 * (Icmed2 - Icmax2)) /
                      ((Icmin2 - Icmed2) * (Icmin2 - Icmax2) * (Icmax2 - Icmed2));
        var N1fmin2 = -(Pow(Icmin2, 2) * (K0fmed2 / K0fmed2 - K0fmax2 / K0fmed2) +
                        Pow(Icmed2, 2) * (K0fmax2 / K0fmed2 - K0fmin2 / K0fmed2) +
                        Pow(Icmax2, 2) * (K0fmin2 / K0fmed2 - K0fmed2 / K0fmed2)) /
                      ((Icmin2 - Icmed2) * (Icmin2 - Icmax2) * (Icmax2 - Icmed2));
        var N2fmin2 = (Icmin2 * (K0fmed2 / K0fmed2 - K0fmax2 / K0fmed2) +
                       Icmed2 * (K0fmax2 / K0fmed2 - K0fmin2 / K0fmed2) +
                       Icmax2 * (K0fmin2 / K0fmed2 - K0fmed2 / K0fmed2)) /
                      ((Icmin2 - Icmed2) * (Icmin2 - Icmax2) * (Icmax2 - Icmed2));

        // Normalised flux-vs-temperature curve through (Tmmin1, K0fmintc1/K0fmedtc1), (Tmmed1, 1)
        // and (Tmmax1, K0fmaxtc1/K0fmedtc1). The operating temperature must differ from both
        // shifted limits, or the denominator is 0.
        var N0ftc1 = -(Pow(Tmmin1, 2) * (Tmmed1 * K0fmaxtc1 / K0fmedtc1 - Tmmax1 * K0fmedtc1 / K0fmedtc1) +
                       Tmmin1 * (Pow(Tmmax1, 2) * K0fmedtc1 / K0fmedtc1 - Pow(Tmmed1, 2) * K0fmaxtc1 / K0fmedtc1) +
                       Tmmed1 * Tmmax1 * K0fmintc1 / K0fmedtc1 * (Tmmed1 - Tmmax1)) /
                     ((Tmmin1 - Tmmed1) * (Tmmin1 - Tmmax1) * (Tmmax1 - Tmmed1));
        var N1ftc1 = -(Pow(Tmmin1, 2) * (K0fmedtc1 / K0fmedtc1 - K0fmaxtc1 / K0fmedtc1) +
                       Pow(Tmmed1, 2) * (K0fmaxtc1 / K0fmedtc1 - K0fmintc1 / K0fmedtc1) +
                       Pow(Tmmax1, 2) * (K0fmintc1 / K0fmedtc1 - K0fmedtc1 / K0fmedtc1)) /
                     ((Tmmin1 - Tmmed1) * (Tmmin1 - Tmmax1) * (Tmmax1 - Tmmed1));
        var N2ftc1 = (Tmmin1 * (K0fmedtc1 / K0fmedtc1 - K0fmaxtc1 / K0fmedtc1) +
                      Tmmed1 * (K0fmaxtc1 / K0fmedtc1 - K0fmintc1 / K0fmedtc1) +
                      Tmmax1 * (K0fmintc1 / K0fmedtc1 - K0fmedtc1 / K0fmedtc1)) /
                     ((Tmmin1 - Tmmed1) * (Tmmin1 - Tmmax1) * (Tmmax1 - Tmmed1));
        // Channel 2 counterpart, using Tmmin2, Tmmed2 and Tmmax2.
        var N0ftc2 = -(Pow(Tmmin2, 2) * (Tmmed2 * K0fmaxtc2 / K0fmedtc2 - Tmmax2 * K0fmedtc2 / K0fmedtc2) +
                       Tmmin2 * (Pow(Tmmax2, 2) * K0fmedtc2 / K0fmedtc2 - Pow(Tmmed2, 2) * K0fmaxtc2 / K0fmedtc2) +
                       Tmmed2 * Tmmax2 * K0fmintc2 / K0fmedtc2 * (Tmmed2 - Tmmax2)) /
                     ((Tmmin2 - Tmmed2) * (Tmmin2 - Tmmax2) * (Tmmax2 - Tmmed2));
        var N1ftc2 = -(Pow(Tmmin2, 2) * (K0fmedtc2 / K0fmedtc2 - K0fmaxtc2 / K0fmedtc2) +
                       Pow(Tmmed2, 2) * (K0fmaxtc2 / K0fmedtc2 - K0fmintc2 / K0fmedtc2) +
                       Pow(Tmmax2, 2) * (K0fmintc2 / K0fmedtc2 - K0fmedtc2 / K0fmedtc2)) /
                     ((Tmmin2 - Tmmed2) * (Tmmin2 - Tmmax2) * (Tmmax2 - Tmmed2));
        var N2ftc2 = (Tmmin2 * (K0fmedtc2 / K0fmedtc2 - K0fmaxtc2 / K0fmedtc2) +
                      Tmmed2 * (K0fmaxtc2 / K0fmedtc2 - K0fmintc2 / K0fmedtc2) +
                      Tmmax2 * (K0fmintc2 / K0fmedtc2 - K0fmedtc2 / K0fmedtc2)) /
                     ((Tmmin2 - Tmmed2) * (Tmmin2 - Tmmax2) * (Tmmax2 - Tmmed2));

        // Colour curves are normalised by subtraction rather than division. The points are
        // (Tmmin1, x at min minus x at operating), (Tmmed1, 0) and (Tmmax1, x at max minus x at
        // operating), so the curve gives the shift of the coordinate away from its value at the
        // operating temperature. Terms of the form K0xmedtc1 - K0xmedtc1 are that zero middle
        // value written out.
        var N0xmintc1 = -(Pow(Tmmin1, 2) * (Tmmed1 * (K0xmaxtc1 - K0xmedtc1) - Tmmax1 * (K0xmedtc1 - K0xmedtc1)) +
                          Tmmin1 * (Pow(Tmmax1, 2) * (K0xmedtc1 - K0xmedtc1) - Pow(Tmmed1, 2) * (K0xmaxtc1 - K0xmedtc1)) +
                          Tmmed1 * Tmmax1 * (K0xmintc1 - K0xmedtc1) * (Tmmed1 - Tmmax1)) /
                        ((Tmmin1 - Tmmed1) * (Tmmin1 - Tmmax1) * (Tmmax1 - Tmmed1));
        // Linear term of the channel 1 x-vs-temperature offset curve.
        var N1xmintc1 = -(Pow(Tmmin1, 2) * (K0xmedtc1 - K0xmedtc1 - (K0xmaxtc1 - K0xmedtc1)) +
                          Pow(Tmmed1, 2) * (K0xmaxtc1 - K0xmedtc1 - (K0xmintc1 - K0xmedtc1)) +
                          Pow(Tmmax1, 2) * (K0xmintc1 - K0xmedtc1 - (K0xmedtc1 - K0xmedtc1))) /
                        ((Tmmin1 - Tmmed1) * (Tmmin1 - Tmmax1) * (Tmmax1 - Tmmed1));
        var N2xmintc1 = (Tmmin1 * (K0xmedtc1 - K0xmedtc1 - (K0xmaxtc1 - K0xmedtc1)) +
                         Tmmed1 * (K0xmaxtc1 - K0xmedtc1 - (K0xmintc1 - K0xmedtc1)) +
                         Tmmax1 * (K0xmintc1 - K0xmedtc1 - (K0xmedtc1 - K0xmedtc1))) /
                        ((Tmmin1 - Tmmed1) * (Tmmin1 - Tmmax1) * (Tmmax1 - Tmmed1));
        // The y coordinate uses the same subtraction scheme as x.
        var N0ymintc1 = -(Pow(Tmmin1, 2) * (Tmmed1 * (K0ymaxtc1 - K0ymedtc1) - Tmmax1 * (K0ymedtc1 - K0ymedtc1)) +
                          Tmmin1 * (Pow(Tmmax1, 2) * (K0ymedtc1 - K0ymedtc1) - Pow(Tmmed1, 2) * (K0ymaxtc1 - K0ymedtc1)) +
                          Tmmed1 * Tmmax1 * (K0ymintc1 - K0ymedtc1) * (Tmmed1 - Tmmax1)) /
                        ((Tmmin1 - Tmmed1) * (Tmmin1 - Tmmax1) * (Tmmax1 - Tmmed1));
        var N1ymintc1 = -(Pow(Tmmin1, 2) * (K0ymedtc1 - K0ymedtc1 - (K0ymaxtc1 - K0ymedtc1)) +
                          Pow(Tmmed1, 2) * (K0ymaxtc1 - K0ymedtc1 - (K0ymintc1 - K0ymedtc1)) +
                          Pow(Tmmax1, 2) * (K0ymintc1 - K0ymedtc1 - (K0ymedtc1 - K0ymedtc1))) /
                        ((Tmmin1 - Tmmed1) * (Tmmin1 - Tmmax1) * (Tmmax1 - Tmmed1));
        var N2ymintc1 = (Tmmin1 * (K0ymedtc1 - K0ymedtc1 - (K0ymaxtc1 - K0ymedtc1)) +
                         Tmmed1 * (K0ymaxtc1 - K0ymedtc1 - (K0ymintc1 - K0ymedtc1)) +
                         Tmmax1 * (K0ymintc1 - K0ymedtc1 - (K0ymedtc1 - K0ymedtc1))) /
                        ((Tmmin1 - Tmmed1) * (Tmmin1 - Tmmax1) * (Tmmax1 - Tmmed1));
        // Channel 2 offset curves for x and y against temperature, built the same way.
        var N0xmintc2 = -(Pow(Tmmin2, 2) * (Tmmed2 * (K0xmaxtc2 - K0xmedtc2) - Tmmax2 * (K0xmedtc2 - K0xmedtc2)) +
                          Tmmin2 * (Pow(Tmmax2, 2) * (K0xmedtc2 - K0xmedtc2) - Pow(Tmmed2, 2) * (K0xmaxtc2 - K0xmedtc2)) +
                          Tmmed2 * Tmmax2 * (K0xmintc2 - K0xmedtc2) * (Tmmed2 - Tmmax2)) /
                        ((Tmmin2 - Tmmed2) * (Tmmin2 - Tmmax2) * (Tmmax2 - Tmmed2));
        var N1xmintc2 = -(Pow(Tmmin2, 2) * (K0xmedtc2 - K0xmedtc2 - (K0xmaxtc2 - K0xmedtc2)) +
                          Pow(Tmmed2, 2) * (K0xmaxtc2 - K0xmedtc2 - (K0xmintc2 - K0xmedtc2)) +
                          Pow(Tmmax2, 2) * (K0xmintc2 - K0xmedtc2 - (K0xmedtc2 - K0xmedtc2))) /
                        ((Tmmin2 - Tmmed2) * (Tmmin2 - Tmmax2) * (Tmmax2 - Tmmed2));
        var N2xmintc2 = (Tmmin2 * (K0xmedtc2 - K0xmedtc2 - (K0xmaxtc2 - K0xmedtc2)) +
                         Tmmed2 * (K0xmaxtc2 - K0xmedtc2 - (K0xmintc2 - K0xmedtc2)) +
                         Tmmax2 * (K0xmintc2 - K0xmedtc2 - (K0xmedtc2 - K0xmedtc2))) /
                        ((Tmmin2 - Tmmed2) * (Tmmin2 - Tmmax2) * (Tmmax2 - Tmmed2));
        var N0ymintc2 = -(Pow(Tmmin2, 2) * (Tmmed2 * (K0ymaxtc2 - K0ymedtc2) - Tmmax2 * (K0ymedtc2 - K0ymedtc2)) +
                          Tmmin2 * (Pow(Tmmax2, 2) * (K0ymedtc2 - K0ymedtc2) - Pow(Tmmed2, 2) * (K0ymaxtc2 - K0ymedtc2)) +
                          Tmmed2 * Tmmax2 * (K0ymintc2 - K0ymedtc2) * (Tmmed2 - Tmmax2)) /
                        ((Tmmin2 - Tmmed2) * (Tmmin2 - Tmmax2) * (Tmmax2 - Tmmed2));
        var N1ymintc2 = -(Pow(Tmmin2, 2) * (K0ymedtc2 - K0ymedtc2 - (K0ymaxtc2 - K0ymedtc2)) +
                          Pow(Tmmed2, 2) * (K0ymaxtc2 - K0ymedtc2 - (K0ymintc2 - K0ymedtc2)) +
                          Pow(Tmmax2, 2) * (K0ymintc2 - K0ymedtc2 - (K0ymedtc2 - K0ymedtc2))) /
                        ((Tmmin2 - Tmmed2) * (Tmmin2 - Tmmax2) * (Tmmax2 - Tmmed2));
        var N2ymintc2 = (Tmmin2 * (K0ymedtc2 - K0ymedtc2 - (K0ymaxtc2 - K0ymedtc2)) +
                         Tmmed2 * (K0ymaxtc2 - K0ymedtc2 - (K0ymintc2 - K0ymedtc2)) +
                         Tmmax2 * (K0ymintc2 - K0ymedtc2 - (K0ymedtc2 - K0ymedtc2))) /
                        ((Tmmin2 - Tmmed2) * (Tmmin2 - Tmmax2) * (Tmmax2 - Tmmed2));
        // Current-based colour offsets are fitted at the channel currents Icmin1, Icmed1 and
        // Icmax1, while the fitted values were evaluated at per-string currents. The zero middle
        // point sits at the operating current.
        var N0xmini1 = -(Pow(Icmin1, 2) * (Icmed1 * (K0xmaxi1 - K0xmedi1) - Icmax1 * (K0xmedi1 - K0xmedi1)) +
                         Icmin1 * (Pow(Icmax1, 2) * (K0xmedi1 - K0xmedi1) - Pow(Icmed1, 2) * (K0xmaxi1 - K0xmedi1)) +
                         Icmed1 * Icmax1 * (K0xmini1 - K0xmedi1) * (Icmed1 - Icmax1)) /
                       ((Icmin1 - Icmed1) * (Icmin1 - Icmax1) * (Icmax1 - Icmed1));
        var N1xmini1 = -(Pow(Icmin1, 2) * (K0xmedi1 - K0xmedi1 - (K0xmaxi1 - K0xmedi1)) +
                         Pow(Icmed1, 2) * (K0xmaxi1 - K0xmedi1 - (K0xmini1 - K0xmedi1)) +
                         Pow(Icmax1, 2) * (K0xmini1 - K0xmedi1 - (K0xmedi1 - K0xmedi1))) /
                       ((Icmin1 - Icmed1) * (Icmin1 - Icmax1) * (Icmax1 - Icmed1));
        var N2xmini1 = (Icmin1 * (K0xmedi1 - K0xmedi1 - (K0xmaxi1 - K0xmedi1)) +
                        Icmed1 * (K0xmaxi1 - K0xmedi1 - (K0xmini1 - K0xmedi1)) +
                        Icmax1 * (K0xmini1 - K0xmedi1 - (K0xmedi1 - K0xmedi1))) /
                       ((Icmin1 - Icmed1) * (Icmin1 - Icmax1) * (Icmax1 - Icmed1));
        var N0ymini1 = -(Pow(Icmin1, 2) * (Icmed1 * (K0ymaxi1 - K0ymedi1) - Icmax1 * (K0ymedi1 - K0ymedi1)) +
                         Icmin1 * (Pow(Icmax1, 2) * (K0ymedi1 - K0ymedi1) - Pow(Icmed1, 2) * (K0ymaxi1 - K0ymedi1)) +
                         Icmed1 * Icmax1 * (K0ymini1 - K0ymedi1) * (Icmed1 - Icmax1)) /
                       ((Icmin1 - Icmed1) * (Icmin1 - Icmax1) * (Icmax1 - Icmed1));
        var N1ymini1 = -(Pow(Icmin1, 2) * (K0ymedi1 - K0ymedi1 - (K0ymaxi1 - K0ymedi1)) +
                         Pow(Icmed1, 2) * (K0ymaxi1 - K0ymedi1 - (K0ymini1 - K0ymedi1)) +
                         Pow(Icmax1, 2) * (K0ymini1 - K0ymedi1 - (K0ymedi1 - K0ymedi1))) /
                       ((Icmin1 - Icmed1) * (Icmin1 - Icmax1) * (Icmax1 - Icmed1));
        var N2ymini1 = (Icmin1 * (K0ymedi1 - K0ymedi1 - (K0ymaxi1 - K0ymedi1)) +
                        Icmed1 * (K0ymaxi1 - K0ymedi1 - (K0ymini1 - K0ymedi1)) +
                        Icmax1 * (K0ymini1 - K0ymedi1 - (K0ymedi1 - K0ymedi1))) /
                       ((Icmin1 - Icmed1) * (Icmin1 - Icmax1) * (Icmax1 - Icmed1));
        // Channel 2 offset curves for x and y against current.
        var N0xmini2 = -(Pow(Icmin2, 2) * (Icmed2 * (K0xmaxi2 - K0xmedi2) - Icmax2 * (K0xmedi2 - K0xmedi2)) +
                         Icmin2 * (Pow(Icmax2, 2) * (K0xmedi2 - K0xmedi2) - Pow(Icmed2, 2) * (K0xmaxi2 - K0xmedi2)) +
                         Icmed2 * Icmax2 * (K0xmini2 - K0xmedi2) * (Icmed2 - Icmax2)) /
                       ((Icmin2 - Icmed2) * (Icmin2 - Icmax2) * (Icmax2 - Icmed2));
        var N1xmini2 = -(Pow(Icmin2, 2) * (K0xmedi2 - K0xmedi2 - (K0xmaxi2 - K0xmedi2)) +
                         Pow(Icmed2, 2) * (K0xmaxi2 - K0xmedi2 - (K0xmini2 - K0xmedi2)) +
                         Pow(Icmax2, 2) * (K0xmini2 - K0xmedi2 - (K0xmedi2 - K0xmedi2))) /
                       ((Icmin2 - Icmed2) * (Icmin2 - Icmax2) * (Icmax2 - Icmed2));
        var N2xmini2 = (Icmin2 * (K0xmedi2 - K0xmedi2 - (K0xmaxi2 - K0xmedi2)) +
                        Icmed2 * (K0xmaxi2 - K0xmedi2 - (K0xmini2 - K0xmedi2)) +
                        Icmax2 * (K0xmini2 - K0xmedi2 - (K0xmedi2 - K0xmedi2))) /
                       ((Icmin2 - Icmed2) * (Icmin2 - Icmax2) * (Icmax2 - Icmed2));
        var N0ymini2 = -(Pow(Icmin2, 2) * (Icmed2 * (K0ymaxi2 - K0ymedi2) - Icmax2 * (K0ymedi2 - K0ymedi2)) +
                         Icmin2 * (Pow(Icmax2, 2) * (K0ymedi2 - K0ymedi2) - Pow(Icmed2, 2) * (K0ymaxi2 - K0ymedi2)) +
                         Icmed2 * Icmax2 * (K0ymini2 - K0ymedi2) * (Icmed2 - Icmax2)) /
                       ((Icmin2 - Icmed2) * (Icmin2 - Icmax2) * (Icmax2 - Icmed2));
        var N1ymini2 = -(Pow(Icmin2, 2) * (K0ymedi2 - K0ymedi2 - (K0ymaxi2 - K0ymedi2)) +
                         Pow(Icmed2, 2) * (K0ymaxi2 - K0ymedi2 - (K0ymini2 - K0ymedi2)) +
                         Pow(Icmax2, 2) * (K0ymini2 - K0ymedi2 - (K0ymedi2 - K0ymedi2))) /
                       ((Icmin2 - Icmed2) * (Icmin2 - Icmax2) * (Icmax2 - Icmed2));
        var N2ymini2 = (Icmin2 * (K0ymedi2 - K0ymedi2 - (K0ymaxi2 - K0ymedi2)) +
                        Icmed2 * (K0ymaxi2 - K0ymedi2 - (K0ymini2 - K0ymedi2)) +
                        Icmax2 * (K0ymini2 - K0ymedi2 - (K0ymedi2 - K0ymedi2))) /
                       ((Icmin2 - Icmed2) * (Icmin2 - Icmax2) * (Icmax2 - Icmed2));

        // get the old values for LedCurr and LedCTemp from the driver properties
        var oldCur0 = GetDriverProperty(driverPropertiesMap, "cur.0");
        // In mapping mode these equal cur0, cur1, tmod_ch0 and tmod_ch1. In TW mode they are the
        // driver's present settings and can differ from the TW inputs.
        var oldCur1 = GetDriverProperty(driverPropertiesMap, "cur.1");
        var oldCtemp = GetDriverProperty(driverPropertiesMap, "led.tc");
        var oldCW = GetDriverProperty(driverPropertiesMap, "led.tw");

        // target flux and colour coordinates
        double fluxLed0 = twMap["Flux-Led0"];
        // Targets that the evaluated curves scale (flux) or shift (colour coordinates).
        double fluxLed1 = twMap["Flux-Led1"];
        double xLed0 = twMap["X-Led0"];
        double yLed0 = twMap["Y-Led0"];
        double xLed1 = twMap["X-Led1"];
        double yLed1 = twMap["Y-Led1"];

        if (calcCoefficentsForMapping)
        {
            // Mapping mode takes the targets from the driver as well, so every result traces back
            // to driver values.
            fluxLed0 = GetDriverProperty(driverPropertiesMap, "led.cf");
            fluxLed1 = GetDriverProperty(driverPropertiesMap, "led.wf");
            xLed0 = GetDriverProperty(driverPropertiesMap, "led.cx");
            yLed0 = GetDriverProperty(driverPropertiesMap, "led.cy");
            xLed1 = GetDriverProperty(driverPropertiesMap, "led.wx");
            yLed1 = GetDriverProperty(driverPropertiesMap, "led.wy");
        }

        // Same offset formula as Tjmin1 but with the old driver current, added to the old module
        // temperature. In mapping mode it equals Tmmed1, where the normalised temperature curve is
        // 1 and the colour offsets are 0. Example: oldCtemp 70 with the 5.25 offset from above
        // gives 75.25.
        double tempLed0 = oldCtemp + Rth_JS * oldCur0 / Np1 * Vf1 / ns1 / 1000.0;
        double tempLed1 = oldCW + Rth_JS * oldCur1 / Np2 * Vf2 / ns2 / 1000.0;

        // Product of the normalised current curve at oldCur0, the ratio oldCur0 / cur0, the
        // normalised temperature curve at tempLed0 and the target flux. In mapping mode oldCur0
        // equals cur0 and tempLed0 equals Tmmed1, so both curves give 1 and K0Led0 comes out at
        // led.cf up to rounding. A zero cur0 divides by zero.
        double K0Led0 = (N2fmin1 * oldCur0 * oldCur0 + N1fmin1 * oldCur0 + N0fmin1) / cur0 * oldCur0 *
                        (N2ftc1 * tempLed0 * tempLed0 + N1ftc1 * tempLed0 + N0ftc1) * fluxLed0;

        double K0Led1 = (N2fmin2 * oldCur1 * oldCur1 + N1fmin2 * oldCur1 + N0fmin2) / cur1 * oldCur1 *
                        (N2ftc2 * tempLed1 * tempLed1 + N1ftc2 * tempLed1 + N0ftc2) * fluxLed1;

        // Target x plus the x offset from the current curve at oldCur0 plus the x offset from the
        // temperature curve at tempLed0. In mapping mode both offsets are 0 at the operating
        // point, so K1Led0 equals led.cx up to rounding.
        double K1Led0 = N2xmini1 * oldCur0 * oldCur0 + N1xmini1 * oldCur0 + N0xmini1 +
                        N2xmintc1 * tempLed0 * tempLed0 + N1xmintc1 * tempLed0 + N0xmintc1 + xLed0;
        // Same sum for channel 2, with oldCur1, tempLed1 and xLed1.
        double K1Led1 = N2xmini2 * oldCur1 * oldCur1 + N1xmini2 * oldCur1 + N0xmini2 +
                        N2xmintc2 * tempLed1 * tempLed1 + N1xmintc2 * tempLed1 + N0xmintc2 + xLed1;
        // The y results follow the same pattern with the y curves and y targets.
        double K2Led0 = N2ymini1 * oldCur0 * oldCur0 + N1ymini1 * oldCur0 + N0ymini1 +
                        N2ymintc1 * tempLed0 * tempLed0 + N1ymintc1 * tempLed0 + N0ymintc1 + yLed0;
        double K2Led1 = N2ymini2 * oldCur1 * oldCur1 + N1ymini2 * oldCur1 + N0ymini2 +
                        N2ymintc2 * tempLed1 * tempLed1 + N1ymintc2 * tempLed1 + N0ymintc2 + yLed1;

        // The ch1 keys hold Led0 values and the ch2 keys Led1 values. The six M_*_Calculated
        // entries are the evaluated results. The rest carry each normalised curve's coefficients,
        // K0 being the constant and K2 the curvature term, plus the two thermal resistances.
        Dictionary<string, double> ret = new()
                                         {
                                             { "M_fx_ch1_Calculated", K0Led0 },
                                             { "M_fx_ch2_Calculated", K0Led1 },

                                             { "M_cx_ch1_Calculated", K1Led0 },
                                             { "M_cx_ch2_Calculated", K1Led1 },

                                             { "M_cy_ch1_Calculated", K2Led0 },
                                             { "M_cy_ch2_Calculated", K2Led1 },
                                             // For use in Mapping File
                                             { "fluxvscurrentK0Led0", N0fmin1 },
                                             { "fluxvscurrentK1Led0", N1fmin1 },
                                             { "fluxvscurrentK2Led0", N2fmin1 },
                                             { "fluxvscurrentK0Led1", N0fmin2 },
                                             { "fluxvscurrentK1Led1", N1fmin2 },
                                             { "fluxvscurrentK2Led1", N2fmin2 },
                                             { "fluxvstempK0Led0", N0ftc1 },
                                             { "fluxvstempK1Led0", N1ftc1 },
                                             { "fluxvstempK2Led0", N2ftc1 },
                                             { "fluxvstempK0Led1", N0ftc2 },
                                             { "fluxvstempK1Led1", N1ftc2 },
                                             { "fluxvstempK2Led1", N2ftc2 },
                                             { "xvstempK0Led0", N0xmintc1 },
                                             { "xvstempK1Led0", N1xmintc1 },
                                             { "xvstempK2Led0", N2xmintc1 },
                                             { "yvstempK0Led0", N0ymintc1 },
                                             { "yvstempK1Led0", N1ymintc1 },
                                             { "yvstempK2Led0", N2ymintc1 },
                                             { "xvstempK0Led1", N0xmintc2 },
                                             { "xvstempK1Led1", N1xmintc2 },
                                             { "xvstempK2Led1", N2xmintc2 },
                                             { "yvstempK0Led1", N0ymintc2 },
                                             { "yvstempK1Led1", N1ymintc2 },
                                             { "yvstempK2Led1", N2ymintc2 },
                                             { "xvscurrentK0Led0", N0xmini1 },
                                             { "xvscurrentK1Led0", N1xmini1 },
                                             { "xvscurrentK2Led0", N2xmini1 },
                                             { "yvscurrentK0Led0", N0ymini1 },
                                             { "yvscurrentK1Led0", N1ymini1 },
                                             { "yvscurrentK2Led0", N2ymini1 },
                                             { "xvscurrentK0Led1", N0xmini2 },
                                             { "xvscurrentK1Led1", N1xmini2 },
                                             { "xvscurrentK2Led1", N2xmini2 },
                                             { "yvscurrentK0Led1", N0ymini2 },
                                             { "yvscurrentK1Led1", N1ymini2 },
                                             { "yvscurrentK2Led1", N2ymini2 },
                                             { "rth_as", rth_as },
                                             { "rth_js", rth_js }
                                         };

        // Any NaN from coinciding points or a zero divisor stays in the dictionary;
        // DetectFailedTWCalculations can check for it.
        return ret;
    }


    /// <summary>
    /// Only ids from 20 to 65535 that are multiples of 10 qualify, and only when the serial is not
    /// 1; every other input comes back unchanged.
    /// </summary>
    public static long CalcLedModuleId(long ledId, long ledSerial)
    {
        //
        // For LEDs with a serial number other than 1, we return an ID which is the LED module root
        // id plus the led instance number. This allows us to set NVM addresses for this particular LED instance
        // but create a new LED module object which can share the EBI address.
        //

        if (ledId >= 20 && ledId <= 65535 && ledSerial != 1 && ledId % 10 == 0)
            // we are an led instance and not the first
        {
            // Serial n maps to the root id plus n - 1: ledId 30 with serial 3 gives 32, while
            // serial 1 keeps 30 through the final return. Serial 0 gives 29.
            return ledId + ledSerial - 1;
        }

        // Returned for serial 1, for ids outside 20 to 65535 and for ids not ending in 0; for
        // example 35 with serial 3 stays 35.
        return ledId;
    }

    /// <summary>
    /// Reports whether any value in the dictionary is NaN; an empty dictionary gives false. Only
    /// NaN counts, so positive or negative infinity, which a nonzero number divided by zero yields,
    /// is not reported.
    /// </summary>
    public bool DetectFailedTWCalculations(Dictionary<string, double> twResults)
    {
        bool failedTWCalculations = false;

        foreach (var res in twResults.Values)
        {
            // NaN has to be tested with double.IsNaN because NaN == NaN is false.
            if (double.IsNaN(res))
            {
                failedTWCalculations = true;
                // One NaN settles the answer, so the loop stops at the first.
                break;
            }
        }

        return failedTWCalculations;
    }

    /// <summary>
    /// Constant term of the quadratic y = K2*x*x + K1*x + K0 through (minimum,
    /// luminousFluxMinimum), (medium, luminousFluxMedium) and (maximum, luminousFluxMaximum).
    /// Example: (0, 0), (1, 1), (2, 4) give -(0 + 0 + 1*2*0*(1 - 2)) / ((0 - 1)(0 - 2)(2 - 1)) = 0.
    /// The three x values must be distinct, or the denominator is 0 and the result is NaN or
    /// infinity; they need not be in ascending order.
    /// </summary>
    private double GetLEDCoefficientK0(double minimum, double medium, double maximum, double luminousFluxMinimum,
                                       double luminousFluxMedium, double luminousFluxMaximum)
    {
        return -(Pow(minimum, 2) * (medium * luminousFluxMaximum - maximum * luminousFluxMedium) +
                 minimum * (Pow(maximum, 2) * luminousFluxMedium -
                            Pow(medium, 2) * luminousFluxMaximum) + medium * maximum * luminousFluxMinimum *
                 (medium - maximum)) /
               ((minimum - medium) * (minimum - maximum) * (maximum - medium));
    }

    /// <summary>
    /// Linear term with the same shared denominator. For (0, 0), (1, 1), (2, 4): -(0*(1 - 4) + 1*(4
    /// - 0) + 4*(0 - 1)) / 2 = 0.
    /// </summary>
    private double GetLEDCoefficientK1(double minimum, double medium, double maximum, double luminousFluxMinimum,
                                       double luminousFluxMedium, double luminousFluxMaximum)
    {
        return -(Pow(minimum, 2) * (luminousFluxMedium - luminousFluxMaximum) +
                 Pow(medium, 2) * (luminousFluxMaximum - luminousFluxMinimum) +
                 Pow(maximum, 2) * (luminousFluxMinimum - luminousFluxMedium)) /
               ((minimum - medium) * (minimum - maximum) * (maximum - medium));
    }

    /// <summary>
    /// Curvature term. For (0, 0), (1, 1), (2, 4) it is (0*(1 - 4) + 1*(4 - 0) + 2*(0 - 1)) / 2 =
    /// 1, so with K0 = 0 and K1 = 0 the fit is y = x*x, which passes through all three points.
    /// </summary>
    private double GetLEDCoefficientK2(double minimum, double medium, double maximum, double luminousFluxMinimum,
                                       double luminousFluxMedium, double luminousFluxMaximum)
    {
        return (minimum * (luminousFluxMedium - luminousFluxMaximum) +
                medium * (luminousFluxMaximum - luminousFluxMinimum) + maximum *
                (luminousFluxMinimum - luminousFluxMedium)) / ((minimum - medium) * (minimum - maximum) *
                                                               (maximum - medium));
    }

    /// <summary>
    /// Same computation as GetLEDCoefficientK0, applied to colour coordinates instead of flux; it
    /// gives the same result for equal arguments.
    /// </summary>
    private double GetLEDCoefficientK0ForColourCoordinate(double minimum, double medium, double maximum,
                                                          double colorCoordinateMinimum,
                                                          double colorCoordinateMedium, double colorCoordinateMaximum)
    {
        return -(Pow(minimum, 2) *
                 (medium * colorCoordinateMaximum - maximum * colorCoordinateMedium) +
                 minimum * (Pow(maximum, 2) * colorCoordinateMedium -
                            Pow(medium, 2) * colorCoordinateMaximum) + medium * maximum * colorCoordinateMinimum *
                 (medium - maximum)) /
               ((minimum - medium) * (minimum - maximum) * (maximum - medium));
    }

    /// <summary>
    /// Same computation as GetLEDCoefficientK1, with colour coordinates as the y values.
    /// </summary>
    private double GetLEDCoefficientK1ForColourCoordinate(double minimum, double medium, double maximum,
                                                          double colorCoordinateMinimum,
                                                          double colorCoordinateMedium, double colorCoordinateMaximum)
    {
        return -(Pow(minimum, 2) * (colorCoordinateMedium - colorCoordinateMaximum) +
                 Pow(medium, 2) * (colorCoordinateMaximum - colorCoordinateMinimum) +
                 Pow(maximum, 2) * (colorCoordinateMinimum - colorCoordinateMedium)) /
               ((minimum - medium) * (minimum - maximum) * (maximum - medium));
    }

    /// <summary>
    /// Same computation as GetLEDCoefficientK2, with colour coordinates as the y values.
    /// </summary>
    private double GetLEDCoefficientK2ForColourCoordinate(double minimum, double medium, double maximum,
                                                          double colorCoordinateMinimum,
                                                          double colorCoordinateMedium, double colorCoordinateMaximum)
    {
        return (minimum * (colorCoordinateMedium - colorCoordinateMaximum) + medium *
            (colorCoordinateMaximum - colorCoordinateMinimum) + maximum *
            (colorCoordinateMinimum - colorCoordinateMedium)) / ((minimum - medium) * (minimum - maximum) *
                                                                 (maximum - medium));
    }


    /// <summary>
    /// Parses a driver property's text as a double in the invariant culture, so "1.5" reads as 1.5
    /// whatever the machine culture is.
    /// </summary>
    private double GetDriverProperty(Dictionary<string, InternalProperty> driverPropertiesMap, string pName)
    {
        // The Dictionary indexer throws KeyNotFoundException when the name is absent, which aborts
        // Calculate.
        var prop = driverPropertiesMap[pName];

        // double.Parse throws when the text is not a number, so every property read here must hold
        // numeric text.
        return double.Parse(prop.Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the value stored under name in oldTWInputValues when there is one; otherwise it
    /// parses the driver property of the same name.
    /// </summary>
    private double GetOldPropValue(string name, Dictionary<string, InternalProperty> driverPropertiesMap,
                                   Dictionary<string, double> oldTWInputValues)
    {
        if (oldTWInputValues.TryGetValue(name, out var value))
        {
            return value;
        }

        // The fallback throws as GetDriverProperty does for a missing or non-numeric property.
        return GetDriverProperty(driverPropertiesMap, name);
    }
}
