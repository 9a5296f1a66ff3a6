/*
 * A WinForms text box that accepts only numbers of the integral or floating type T by predicting
 * each keystroke and paste before it takes effect. OnKeyPress first filters characters using the
 * current culture's decimal separator, group separator and negative sign. It then builds a
 * NumberStringPrediction of the resulting text and rejects the edit with a beep when the digit
 * counts exceed Digits or Decimals, an enforced bound is crossed, or the text fails to parse.
 * WndProc applies the same prediction to WM_PASTE. The constructor picks Signed and Decimals from
 * T, and Value parses Text back into T.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Globalization;

namespace Dravonor.Synapse.Agent.PlugIn.Controls
{
    /// <summary>
    /// This control implements a TextBox which only accepts a number as value input. It's suitable for numbers
    /// of type Int, Float and Double.
    /// </summary>
    public class NumericTextBox<T> : TextBox
    {
        public bool AllowSpace { get; set; }
        /// <summary>
        /// Maximum count of digits before the decimal separator; a keystroke predicting more is
        /// rejected.
        /// </summary>
        public int Digits { get; set; } = 6;
        /// <summary>
        /// Maximum count of digits after the decimal separator; at zero the decimal separator key
        /// itself is also rejected.
        /// </summary>
        public int Decimals { get; set; }
        public bool Signed { get; set; }
        public bool EnforceMinimalValue { get; set; }
        public bool EnforceMaximalValue { get; set; }
        /// <summary>
        /// Min is compared with the predicted value only when EnforceMinimalValue is set;
        /// keystrokes compare against the smaller of Min and zero, pastes against Min itself.
        /// </summary>
        public decimal Min { get; set; }
        public decimal Max { get; set; }


        public T Value
        {
            get
            {
                // Empty text and the lone partial entries "-" and "." read as zero instead of
                // reaching Parse.
                if (string.IsNullOrEmpty(Text) || Text == "-" || Text == ".")
                    return (T)Convert.ChangeType(0, typeof(T));

                // Dispatches on the runtime type name and parses with the current culture; text
                // that the type's Parse rejects, such as "300" for Byte, throws out of this
                // getter.
                switch (typeof(T).Name)
                {
                    case "SByte":
                        return (T)Convert.ChangeType(SByte.Parse(Text), typeof(T));

                    case "Int16":
                        return (T)Convert.ChangeType(Int16.Parse(Text), typeof(T));

                    case "Int32":
                        return (T)Convert.ChangeType(Int32.Parse(Text), typeof(T));

                    case "Int64":
                        return (T)Convert.ChangeType(Int64.Parse(Text), typeof(T));

                    case "Byte":
                        return (T)Convert.ChangeType(Byte.Parse(Text), typeof(T));

                    case "UInt16":
                        return (T)Convert.ChangeType(UInt16.Parse(Text), typeof(T));

                    case "UInt32":
                        return (T)Convert.ChangeType(UInt32.Parse(Text), typeof(T));

                    case "UInt64":
                        return (T)Convert.ChangeType(UInt64.Parse(Text), typeof(T));

                    case "Single":
                        return (T)Convert.ChangeType(Single.Parse(Text), typeof(T));

                    case "Double":
                        return (T)Convert.ChangeType(Double.Parse(Text), typeof(T));

                    case "Decimal":
                        return (T)Convert.ChangeType(Decimal.Parse(Text), typeof(T));

                    default:
                        return (T)Convert.ChangeType(0, typeof(T));
                }
            }
            set
            {
                // Convert.ToString formats with the current culture, the same culture that Parse
                // and the key filter use.
                Text = Convert.ToString(value);
            }
        }
        public NumericTextBox()
        {
            // Types not listed keep Signed false and Decimals zero; floating types allow three
            // decimals by default.
            switch (typeof(T).Name)
            {
                case "Byte":
                case "UInt16":
                case "UInt32":
                case "UInt64":
                    Signed = false;
                    Decimals = 0;
                    break;

                case "SByte":
                case "Int16":
                case "Int32":
                case "Int64":
                    Signed = true;
                    Decimals = 0;
                    break;

                case "Single":
                case "Double":
                case "Decimal":
                    Signed = true;
                    Decimals = 3;
                    break;
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);

            NumberFormatInfo formatInfo = CultureInfo.CurrentCulture.NumberFormat;
            string groupSeparator = formatInfo.NumberGroupSeparator;

            // A non-breaking space group separator is swapped for an ordinary space, so the space
            // key the user types matches it.
            if (formatInfo.NumberGroupSeparator == "\u00A0") // non breaking space
                groupSeparator = " ";

            if (!char.IsDigit(e.KeyChar))
            {
                var keyChar = e.KeyChar.ToString();

                // A non-digit passes this chain when it is one of the following: the first decimal
                // separator with Decimals above zero, the group separator, a leading minus on a
                // signed box that has none yet, Backspace (8), a Ctrl or Alt combination, or a
                // space with AllowSpace. Anything else is blocked with a beep.
                if (Decimals <= 0 || !keyChar.Equals(formatInfo.NumberDecimalSeparator) || Text.Contains(formatInfo.NumberDecimalSeparator))
                {
                    if (!keyChar.Equals(groupSeparator))
                    {
                        if (!Signed || !(keyChar.Equals(formatInfo.NegativeSign) && SelectionStart == 0 && !Text.Contains("-")))
                        {
                            // test on Ctrl+X / Ctrl+C / Ctrl+V / BackSpace
                            if (e.KeyChar != 8 /*Backspace*/ && (ModifierKeys & (Keys.Control | Keys.Alt)) == 0)
                            {
                                // Deal with AllowSpace
                                if (!AllowSpace || e.KeyChar != ' ')
                                // handle it to prevent input
                                {
                                    e.Handled = true;

                                    System.Console.Beep();
                                }
                            }
                        }
                    }
                }

            }

            if (!e.Handled)
            {
                // Now we need to analyse for validity if the values are within the possible and acceptable value range
                if (((ModifierKeys & Keys.Control) != Keys.Control || (e.KeyChar != 1 && e.KeyChar != 3 && e.KeyChar != 22)) && e.KeyChar != 24)
                {
                    // Ctrl+A (1), Ctrl+C (3), Ctrl+V (22) and the Ctrl+X character (24) skip
                    // prediction; the paste itself is checked in WndProc.
                    try
                    {
                        // Prediction throws when the current or predicted text doesn't parse as T,
                        // and the catch below turns that into a rejection; a Byte box holding "25"
                        // rejects a typed "6" because "256" overflows.
                        NumberStringPrediction<T> prediction = new NumberStringPrediction<T>(this, e);

                        // With Digits 6, a box holding "123456" rejects a seventh integer digit
                        // because the predicted digit count is 7.
                        if (prediction.Digits > Digits || prediction.Decimals > Decimals)
                        {
                            // handle it to prevent input
                            e.Handled = true;

                            System.Console.Beep();
                        }

                        // Comparing against the smaller of Min and zero lets partial entries
                        // through: with Min 10, typing "1" on the way to "15" predicts 1, which is
                        // not below 0.
                        if ((EnforceMinimalValue && Convert.ToDecimal(prediction.PredictedValue) < Math.Min(Min, 0m)) ||
                            (EnforceMaximalValue && Convert.ToDecimal(prediction.PredictedValue) > Max))
                        {
                            // handle it to prevent input
                            e.Handled = true;

                            System.Console.Beep();
                        }
                    }
                    catch (Exception)
                    {
                        // handle it to prevent input
                        e.Handled = true;

                        System.Console.Beep();
                    }
                }
            }
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // The paste reaches the base control only when the text predicted from the
                // clipboard passes; otherwise the message is swallowed and nothing is pasted.
                case 0x0302: // WM_PASTE
                    if (PredicValidatePaste())
                        base.WndProc(ref m);
                    break;

                default:
                    base.WndProc(ref m);
                    break;
            }
        }


        /// <summary>
        /// Applies the keystroke checks to the text predicted from the clipboard contents, except
        /// that the minimum is Min itself; any exception from prediction or conversion counts as
        /// invalid.
        /// </summary>
        private bool PredicValidatePaste()
        {
            bool isValid = true;

            try
            {
                NumberStringPrediction<T> prediction = new NumberStringPrediction<T>(this, Clipboard.GetText());

                if (prediction.Digits > Digits || prediction.Decimals > Decimals)
                    isValid = false;

                if ((EnforceMinimalValue && Convert.ToDecimal(prediction.PredictedValue) < Min) ||
                    (EnforceMaximalValue && Convert.ToDecimal(prediction.PredictedValue) > Max))
                    isValid = false;
            }
            catch (Exception)
            {
                isValid = false;
            }

            return isValid;
        }
    }


    /// <summary>
    /// Holds the text a box would contain after a pending edit, that text's value as T, and its
    /// digit counts on each side of the decimal separator.
    /// </summary>
    internal class NumberStringPrediction<T>
    {
        public string Current { get; private set; }
        public string Predicted { get; private set; }
        public T CurrentValue { get; private set; }
        public T PredictedValue { get; private set; }
        public int Digits { get; private set; }
        public int Decimals { get; private set; }

        public NumberStringPrediction(TextBox textBox, KeyPressEventArgs e)
        {
            Current = textBox.Text;
            // The current text is parsed first, so an unparsable current text throws before any
            // prediction is made.
            CurrentValue = NumberStringPrediction<T>.GetValue(Current);
            Digits = 0;
            Decimals = 0;
            PredictOutcome(textBox, e);
        }

        public NumberStringPrediction(TextBox textBox, string input)
        {
            Current = textBox.Text;
            CurrentValue = NumberStringPrediction<T>.GetValue(Current);
            Digits = 0;
            Decimals = 0;
            PredictOutcome(textBox, null, input);
        }

        public void PredictOutcome(TextBox textBox, KeyPressEventArgs e, string input = "")
        {
            NumberFormatInfo formatInfo = CultureInfo.CurrentCulture.NumberFormat;
            string[] parts;

            // A key press replaces the selection with the typed character, and Backspace only
            // removes the selection, so with nothing selected the predicted text equals the
            // current text. A paste replaces the selection with the input string.
            if (e != null)
                Predicted =
                    (e.KeyChar == 8 /* Back Space */ ?
                        textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength) :
                        textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, e.KeyChar.ToString()));
            else
                Predicted = textBox.Text
                    .Remove(textBox.SelectionStart, textBox.SelectionLength)
                    .Insert(textBox.SelectionStart, input);

            // Splitting on the decimal separator's characters puts integer digits in parts[0] and
            // fractional digits in parts[1]; for "-12.345" with "." that gives Digits 2 and
            // Decimals 3, since the sign is not counted.
            parts = Predicted.Split(formatInfo.NumberDecimalSeparator.ToCharArray());

            foreach (var c in parts[0].Where(char.IsNumber))
                Digits++;

            if (parts.Length > 1)
            {
                foreach (var c in parts[1].Where(char.IsNumber))
                    Decimals++;
            }

            PredictedValue = NumberStringPrediction<T>.GetValue(Predicted);
        }

        /// <summary>
        /// Same parsing as the Value getter: zero for empty, "-" or ".", otherwise the
        /// current-culture Parse of the type named by T, which throws on invalid or out-of-range
        /// text.
        /// </summary>
        private static T GetValue(string text)
        {
            if (string.IsNullOrEmpty(text) || text == "-" || text == ".")
                return (T)Convert.ChangeType(0, typeof(T));

            switch (typeof(T).Name)
            {
                case "SByte":
                    return (T)Convert.ChangeType(SByte.Parse(text), typeof(T));

                case "Int16":
                    return (T)Convert.ChangeType(Int16.Parse(text), typeof(T));

                case "Int32":
                    return (T)Convert.ChangeType(Int32.Parse(text), typeof(T));

                case "Int64":
                    return (T)Convert.ChangeType(Int64.Parse(text), typeof(T));

                case "Byte":
                    return (T)Convert.ChangeType(Byte.Parse(text), typeof(T));

                case "UInt16":
                    return (T)Convert.ChangeType(UInt16.Parse(text), typeof(T));

                case "UInt32":
                    return (T)Convert.ChangeType(UInt32.Parse(text), typeof(T));

                case "UInt64":
                    return (T)Convert.ChangeType(UInt64.Parse(text), typeof(T));

                case "Single":
                    return (T)Convert.ChangeType(Single.Parse(text), typeof(T));

                case "Double":
                    return (T)Convert.ChangeType(Double.Parse(text), typeof(T));

                case "Decimal":
                    return (T)Convert.ChangeType(Decimal.Parse(text), typeof(T));

                default:
                    return (T)Convert.ChangeType(0, typeof(T));
            }
        }
    }
}
