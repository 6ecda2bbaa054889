/*
 * Helpers for WinForms text boxes, peak/RMS voltage conversion, time spans and min/max scans of
 * ushort sample arrays. The text box setters write formatted text and also box the exact number
 * into the control's Tag. The getters read that Tag back first, so the number returned does not
 * depend on how the text was rounded. They parse the visible text only when the Tag holds no value
 * of the exact type. The min/max scanners mask each sample before comparing it.
 */
using System;
using System.Windows.Forms;

namespace NorvoRo.Common
{
    public static class CommonFunctions
    {
        /// <summary>
        /// An empty format string gives the same output as the general "G" format.
        /// </summary>
        public static void SetDouble(TextBox tb, double value)
        {
            SetDouble(tb, value, "");
        }
        /// <summary>
        /// Sets the double value using the current culture.
        /// Saves a copy of the double in the TextBox's Tag property
        /// </summary>
        /// <param name="tb">Textbox to set 'value' to</param>
        /// <param name="value">Valie to display in the TextBox</param>
        public static void SetDouble(TextBox tb, double value, string format)
        {
            // A null TextBox is ignored and nothing is stored.
            if (tb != null)
            {
                // The text uses the current culture and the given format, but the Tag keeps the
                // full value. For example, 1.23456 with "F2" shows "1.23", while GetDouble still
                // returns 1.23456 from the Tag.
                tb.Text = value.ToString(format);
                tb.Tag = value; //Save value to compare with Text?
            }
        }

        public static double GetDouble(TextBox tb, double DefaultValue)
        {
            // Uses the default order, where the Tag wins over the text, so text the user has
            // edited is ignored while a double sits in the Tag.
            return(GetDouble(tb, DefaultValue, false));
        }

        /// <summary>
        /// Picks the result in this order: parsed text when TextTakesPrecedence is true, then the
        /// Tag, then parsed text, then DefaultValue. With Tag 5.0 and text "6", the default mode
        /// returns 5.0 and the text-first mode returns 6.
        /// </summary>
        public static double GetDouble(TextBox tb, double DefaultValue, bool TextTakesPrecedence)
        {
            double retVal = DefaultValue;
            double tagVal = GetDoubleFromTag(tb);
            double txtVal = double.NaN;
            // The text is trimmed and parsed with the current culture; unparsable or empty text
            // falls through to the Tag or the default.
            bool bTxtValParsed = Double.TryParse(tb.Text.Trim(), out txtVal);
            if (TextTakesPrecedence && bTxtValParsed)
            {
                retVal = txtVal;
            }
            else if (!double.IsNaN(tagVal))
            {
                retVal = tagVal;
            }
            else if (bTxtValParsed)
            {
                retVal = txtVal;
            }
            return (retVal);
        }

        public static double GetDoubleFromTag(Control c)
        {
            double retVal = Double.NaN;
            // The type check is exact, so a boxed float (as written by SetFloat) or int in the Tag
            // yields NaN and the text is used instead.
            if (c != null && c.Tag != null && c.Tag.GetType() == typeof(double)) retVal = (double)c.Tag;
            return (retVal);
        }

        public static void SetFloat(TextBox tb, float value)
        {
            // An empty format behaves like "G".
            SetFloat(tb, value, "");
        }
        /// <summary>
        /// Sets the float value using the current culture.
        /// Saves a copy of the float in the TextBox's Tag property
        /// </summary>
        /// <param name="tb">Textbox to set 'value' to</param>
        /// <param name="value">Valie to display in the TextBox</param>
        public static void SetFloat(TextBox tb, float value, string format)
        {
            if (tb != null)
            {
                // The float counterpart of SetDouble: formatted text for display, exact float
                // boxed in Tag for GetFloat.
                tb.Text = value.ToString(format);
                tb.Tag = value; //Save value to compare with Text?
            }
        }

        public static float GetFloat(TextBox tb, float DefaultValue)
        {
            // Same Tag-then-text order as GetDouble's default mode, with no option for the text to
            // take precedence.
            float retVal = DefaultValue;
            float tagVal = GetFloatFromTag(tb);
            if (!Single.IsNaN(tagVal))
            {
                retVal = tagVal;
            }
            else
            {
                float txtValue;
                if (Single.TryParse(tb.Text.Trim(), out txtValue))
                {
                    retVal = txtValue;
                }
            }
            return (retVal);
        }

        public static float GetFloatFromTag(Control c)
        {
            float retVal = Single.NaN;
            // Only a boxed float counts; a double stored by SetDouble gives NaN here.
            if (c != null && c.Tag != null && c.Tag.GetType() == typeof(float)) retVal = (float)c.Tag;
            return (retVal);
        }

        public static TimeSpan TimeDifference(DateTime before)
        {
            // Measured against local DateTime.Now; DateTime subtraction ignores Kind, so 'before'
            // should also be a local time.
            return(DateTime.Now - before);
        }

        /// <summary>
        /// The error flag set to true makes any call a compile error; it rounded to three decimals.
        /// </summary>
        [Obsolete("ComputeRMSFromPeak(double) is deprecated, please use ComputeRMSFromPeak(double,bool) instead.",true)]
        public static double ComputeRMSFromPeak(double PeekValue)
        {
            return(ComputeRMSFromPeak(PeekValue, true));
        }

        public static double ComputeRMSFromPeak(double PeekValue, bool RoundIT)
        {
            double RMSValue = 0;
            double Root2 = 1.4142135623730951;
            RMSValue = PeekValue / Root2;
            if( RoundIT )
            {
                // Rounds to three decimals using Math.Round's default midpoint-to-even rule. For
                // example, a peak of 170 gives 120.2082..., which becomes 120.208.
                RMSValue = (Math.Round(1000 * RMSValue)) / 1000;
            }
            return (RMSValue);
        }

        /// <summary>
        /// Computes the peak value from an RMS value
        /// </summary>
        /// <param name="rmsVolts"></param>
        /// <returns></returns>
        public static double ComputePeakFromRMS(double rmsVolts)
        {
            double PeakValue = 0;
            double Root2 = 1.4142135623730951;
            // For example, 120 RMS becomes 169.7056... and is left unrounded.
            PeakValue = rmsVolts * Root2;
            return (PeakValue);
        }

        public static MMAextended FindMinMax(ushort[] vals)
        {
            MMAextended mma = new MMAextended();
            for (int i = 0; i < vals.Length; i++)
            {
                // Each sample is masked with 0x1fff before it is handed to the accumulator.
                mma.AddValue((ushort)(vals[i] & 0x1fff));
            }
            return (mma);
        }

        /// <summary>
        /// With ResetMinMax false, the existing min and max carry over, so several arrays can be
        /// scanned into one range.
        /// </summary>
        public static void FindMinMax(ushort[] vals, ref ushort min, ref ushort max, bool ResetMinMax, ushort BitMaskForValue)
        {
            if (ResetMinMax)
            {
                max = 0;
                // These seeds let the first masked sample replace both values. An empty array with
                // reset returns min 0xffff and max 0.
                min = 0xffff;
            }
            for (int i = 0; i < vals.Length; i++)
            {
                // For example, mask 0x0fff turns 0x1234 into 0x0234 before the comparison.
                ushort val = (ushort)(vals[i] & BitMaskForValue);
                if (val > max)
                {
                    max = val;
                }
                if (val < min)
                {
                    min = val;
                }
            }
        }
    }
}
