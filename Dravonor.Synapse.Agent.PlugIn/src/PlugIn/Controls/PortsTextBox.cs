/*
 * A text box holding a list of TCP ports from 1 to 65535 joined by Separator. Every keystroke,
 * paste, cut and Delete key is turned into the text it would produce and checked by ValidateValue.
 * When that check fails, the edit is dropped with a beep or the message is swallowed. Text
 * assigned in code goes through SanitiseValue, which keeps only the valid entries. Separator, Min
 * and Max are static, so a change to Separator affects every instance.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace Dravonor.Synapse.Agent.PlugIn.Controls
{
    public class PortsTextBox : TextBox
    {
        public static char Separator { get; set; } = ',';
        private static int Min = 1;
        private static int Max = 65535;

        public override string Text
        {
            get => base.Text;
            // Assigned text is filtered rather than rejected: "80,0,abc,443" becomes "80,443".
            set => base.Text = SanitiseValue(value, Separator);
        }
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);

            // Only digits, the separator and Backspace (8) pass; Ctrl+A (1), Ctrl+C (3), Ctrl+V
            // (22) and Ctrl+X (24) are let through so the clipboard messages reach WndProc.
            if (!char.IsDigit(e.KeyChar) && e.KeyChar != Separator && e.KeyChar != 8 /* Backspace */)
            {
                // test on Ctrl+X / Ctrl+C / Ctrl+V, Cltr+Y
                if ((ModifierKeys & Keys.Control) != Keys.Control || (e.KeyChar != 1 && e.KeyChar != 3 && e.KeyChar != 22 && e.KeyChar != 24))
                {
                    e.Handled = true;

                    System.Console.Beep();
                }

            }

            if (!e.Handled)
            {
                // Now we need to analyse for validity if the values are within the possible and acceptable value range
                if ((ModifierKeys & Keys.Control) != Keys.Control || (e.KeyChar != 1 && e.KeyChar != 3 && e.KeyChar != 22 && e.KeyChar != 24))
                {
                    // Allowed characters are still rejected when the resulting list fails
                    // ValidateValue; typing "0" into an empty box fails because a port can't start
                    // with 0.
                    if (!PredictValidateKeyStroke(e))
                    {
                        // handle it to prevent input
                        e.Handled = true;

                        System.Console.Beep();
                    }
                }
            }
        }

        private bool PredicValidatePaste()
        {
            try
            {
                // The clipboard text replaces the current selection; any exception counts as
                // invalid.
                var value = Text
                    .Remove(SelectionStart, SelectionLength)
                    .Insert(SelectionStart, Clipboard.GetText());

                return ValidateValue(value);
            }
            catch (Exception)
            {

            }

            return false;
        }
        private bool PredicValidateDelete()
        {
            try
            {
                string value;

                // Predicts the text after a cut or Delete: the selection is removed, or with no
                // selection one character after the caret; otherwise the current text is checked
                // unchanged.
                if (SelectionLength > 0)
                    value = Text.Remove(SelectionStart, SelectionLength);
                else
                {
                    if (SelectionStart < Text.Length - 1)
                        value = Text.Remove(SelectionStart, 1);
                    else
                    {
                        value = Text;
                    }
                }

                return ValidateValue(value);
            }
            catch (Exception)
            {

            }

            return false;
        }


        private bool PredictValidBackSpaceValue()
        {
            try
            {
                string value;

                if (SelectionLength > 0)
                    value = Text.Remove(SelectionStart, SelectionLength);
                else
                {
                    // Without a selection Backspace removes the character before the caret; at
                    // position 0 nothing is removed.
                    if (SelectionStart > 0)
                        value = Text.Remove(SelectionStart - 1, 1);
                    else
                    {
                        value = Text;
                    }
                }

                return ValidateValue(value);
            }
            catch (Exception)
            {

            }

            return false;
        }

        protected bool PredictValidateKeyStroke(KeyPressEventArgs e)
        {
            try
            {
                // Backspace has no character to insert, so it is predicted separately.
                if (e.KeyChar == 8) // Back Space
                    return PredictValidBackSpaceValue();

                var value = this.Text
                    .Remove(SelectionStart, SelectionLength)
                    .Insert(SelectionStart, e.KeyChar.ToString());

                return ValidateValue(value);
            }
            catch (Exception)
            {

            }

            return false;
        }

        public bool ValidateValue(string value)
        {
            bool isValid = true;
            bool hasSeparatorOnly = false;

            // One empty entry is tolerated, so the user can type a separator before the next port
            // or clear the box. A second empty entry anywhere rejects the text, so "80," passes
            // but "80,,," and ",80," do not.
            foreach (var port in value.Split(Separator))
            {
                if (string.IsNullOrEmpty(port))
                {
                    if (hasSeparatorOnly)
                    {
                        isValid = false;

                        break;
                    }
                    else
                        hasSeparatorOnly = true;
                }
                else
                {
                    // There can be no leading 0 in a port
                    if (port.StartsWith("0"))
                    {
                        isValid = false;
                        break;
                    }

                    try
                    {
                        // Non-numeric text and numbers beyond Int32 throw here and are treated as
                        // invalid; parsed numbers outside Min to Max are invalid too.
                        var portNumber = Convert.ToInt32(port);

                        if (portNumber < Min || portNumber > Max)
                        {
                            isValid = false;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        isValid = false;
                        break;
                    }
                }
            }

            return isValid;
        }

        public static string SanitiseValue(string value, char? separator = null)
        {
            string sanitised = "";
            int count = 0;

            string[] portValues;

            try
            {
                // The split uses the given separator, or Separator when none is passed, but kept
                // entries are always rejoined with the static Separator. A null value throws here
                // and yields an empty string after the trace.
                portValues = value.Split(separator != null ? separator.Value : Separator);
            }
            catch (Exception)
            {
                Trace.TraceError($"PortsTextBox.SanitiseValue(\"{value}\"{(separator != null ? ", '" + separator.ToString() + "'" : "")}): {value} is not well formatted. Expected valid port number only (1-65535) and {(separator != null ? separator : Separator)} as separator.");

                portValues = new string[0];
            }

            foreach (var port in portValues)
            {
                // Empty, leading-zero, non-numeric and out-of-range entries are dropped; count
                // makes the separator appear only between kept entries.
                if (!string.IsNullOrEmpty(port))
                {
                    // There can be no leading 0 in a port
                    if (port.StartsWith("0"))
                        continue;

                    try
                    {
                        var portNumber = Convert.ToInt32(port);

                        if (portNumber >= Min && portNumber <= Max)
                        {
                            if (count > 0)
                                sanitised += Separator.ToString();

                            sanitised += port;
                            count++;
                        }
                    }
                    catch (Exception)
                    {
                        Trace.TraceError($"PortsTextBox.SanitiseValue(\"{value}\"{(separator != null ? ", '" + separator.ToString() + "'" : "")}): {value} is not well formatted. Expected valid port number only (1-65535) and {(separator != null ? separator : Separator)} as separator.");
                    }
                }
            }


            return sanitised;
        }

        protected override void WndProc(ref Message message)
        {
            switch (message.Msg)
            {
                case 0x0302: // WM_PASTE
                    if (PredicValidatePaste())
                        base.WndProc(ref message);
                    break;

                case 0x0300: // WM_CUT
                    if (PredicValidateDelete())
                        base.WndProc(ref message);
                    break;

                case 0x0100: // WM_KEYDOWN
                    // WParam of WM_KEYDOWN carries the virtual key code; 46 is the Delete key,
                    // which produces no KeyPress character and so is validated here like a cut.
                    var keyPressed = message.WParam.ToInt32();

                    if (keyPressed == 46) // Suppr
                    {
                        if (PredicValidateDelete())
                            base.WndProc(ref message);
                    }
                    else
                    {
                        base.WndProc(ref message);
                    }
                    break;

                default:
                    base.WndProc(ref message);
                    break;
            }
        }
    }
}
