/*
 * Gives names to single characters, to their one-character string forms, to a few longer strings
 * and to a not-found index, so other code can refer to punctuation, control characters, letters
 * and digits by name. Many names are aliases with the same value; for example, SLASH, SLANT,
 * SOLIDUS, DIVIDE and DIVIDED_BY are all '/'. Every member is a const, so the compiler copies its
 * value into each place that uses it. Assemblies built against an old value keep that value until
 * they are rebuilt. The string section mirrors the char section name for name with an S_ prefix,
 * and adds S_CRLF, S_EMPTY and the boolean spellings.
 */
#region


#endregion

namespace Dravonor.Synapse.Agent.DicomTransfer
{
    public static class Constants
    {
        /// <summary>
        /// ACUTE and ACUTE_ACCENT hold the ASCII apostrophe U+0027, as APOSTROPHE and SINGLE_QUOTE
        /// do, not the spacing acute accent U+00B4. Because these four are equal constants, no two
        /// of them can label separate cases in one switch: the compiler rejects them as duplicate
        /// case labels.
        /// </summary>
        public const char ACUTE = '\'';
        public const char ACUTE_ACCENT = '\'';
        public const char ADD = '+';
        /// <summary>
        /// ALERT and BELL are both U+0007, the control character that the C# escape '\a' also
        /// denotes.
        /// </summary>
        public const char ALERT = '\u0007';
        public const char AMPERSAND = '&';
        public const char APOSTROPHE = '\'';
        public const char ASTERISK = '*';
        public const char AT_SIGN = '@';
        /// <summary>
        /// BACKSLASH is a single character, and the doubled backslash is only its C# escape;
        /// JsonSequences.JSON_BACKSLASH, by contrast, is two characters long.
        /// </summary>
        public const char BACKSLASH = '\\';
        public const char BACKSPACE = '\b';
        public const char BAR = '|';
        public const char BELL = '\u0007';
        public const char CARET = '^';
        public const char CARRIAGE_RETURN = '\r';
        public const char CIRCUMFLEX = '^';
        public const char CLOSE_BRACE = '}';
        public const char CLOSE_BRACKET = ']';
        public const char CLOSE_PARENTHESIS = ')';
        public const char COLON = ':';
        public const char COMMA = ',';
        /// <summary>
        /// DASH, MINUS and SUBTRACT are all the ASCII hyphen-minus U+002D, so text holding an en
        /// dash or the Unicode minus sign U+2212 will not match them.
        /// </summary>
        public const char DASH = '-';
        public const char DECIMAL_POINT = '.';
        public const char DIVIDE = '/';
        public const char DIVIDED_BY = '/';
        public const char DOLLAR = '$';
        public const char DOLLAR_SIGN = '$';
        /// <summary>
        /// DOT, PERIOD, STOP and DECIMAL_POINT are all '.', whatever the culture, whereas the
        /// current culture's number decimal separator may be a comma.
        /// </summary>
        public const char DOT = '.';
        public const char DOUBLE_QUOTE = '"';
        /// <summary>
        /// EOS is the NUL character U+0000; .NET strings carry their own length and may contain it,
        /// so it does not end a string by itself.
        /// </summary>
        public const char EOS = '\0';
        public const char EQUAL_SIGN = '=';
        public const char EXCLAMATION = '!';
        public const char EXCLAMATION_POINT = '!';
        /// <summary>
        /// EXPONENT and POWER are the plain caret, the same value as CARET and CIRCUMFLEX, not a
        /// superscript character.
        /// </summary>
        public const char EXPONENT = '^';
        public const char FORM_FEED = '\f';
        public const char GRAVE = '`';
        public const char GRAVE_ACCENT = '`';
        public const char GREATER_THAN = '>';
        /// <summary>
        /// HASH, NUMBER_SIGN, OCTOTHORPE and POUND are all '#'; POUND does not hold the pound
        /// sterling sign.
        /// </summary>
        public const char HASH = '#';
        public const char HORIZONTAL_TAB = '\t';
        public const char LEFT_BRACE = '{';
        public const char LEFT_BRACKET = '[';
        public const char LEFT_PARENTHESIS = '(';
        public const char LESS_THAN = '<';
        public const char MINUS = '-';
        public const char MULTIPLIED_BY = '*';
        public const char MULTIPLY = '*';
        /// <summary>
        /// NEWLINE is the line feed alone, so a CR LF line ending needs RETURN followed by NEWLINE,
        /// which S_CRLF holds as one string; neither one equals Environment.NewLine on every
        /// platform.
        /// </summary>
        public const char NEWLINE = '\n';
        public const char NUMBER_SIGN = '#';
        public const char OCTOTHORPE = '#';
        /// <summary>
        /// The OPEN_ and LEFT_ names stand for the same brace, bracket and parenthesis characters,
        /// and so do the CLOSE_ and RIGHT_ names.
        /// </summary>
        public const char OPEN_BRACE = '{';
        public const char OPEN_BRACKET = '[';
        public const char OPEN_PARENTHESIS = '(';
        public const char PERCENT = '%';
        public const char PERIOD = '.';
        /// <summary>
        /// BAR, PIPE and VERTICAL_BAR are the same '|' character.
        /// </summary>
        public const char PIPE = '|';
        public const char PLUS = '+';
        public const char POUND = '#';
        public const char POWER = '^';
        public const char QUESTION = '?';
        public const char QUESTION_MARK = '?';
        public const char QUOTES = '"';
        public const char RETURN = '\r';
        public const char RIGHT_BRACE = '}';
        public const char RIGHT_BRACKET = ']';
        public const char RIGHT_PARENTHESIS = ')';
        public const char SEMICOLON = ';';
        public const char SINGLE_QUOTE = '\'';
        public const char SPACE = ' ';
        public const char SLANT = '/';
        public const char SLASH = '/';
        public const char SOLIDUS = '/';
        public const char STAR = '*';
        public const char STOP = '.';
        public const char SUBTRACT = '-';
        public const char TAB = '\t';
        public const char TIMES = '*';
        public const char TILDE = '~';
        public const char UNDERLINE = '_';
        public const char UNDERSCORE = '_';
        public const char VERTICAL_BAR = '|';
        public const char VERTICAL_TAB = '\v';
        /// <summary>
        /// The letters run LOWER then UPPER for each of A to Z, all in ASCII. Each upper-case code
        /// is 32 below its lower-case one; for example, LOWER_A is 97 and UPPER_A is 65.
        /// </summary>
        public const char LOWER_A = 'a';
        public const char UPPER_A = 'A';
        public const char LOWER_B = 'b';
        public const char UPPER_B = 'B';
        public const char LOWER_C = 'c';
        public const char UPPER_C = 'C';
        public const char LOWER_D = 'd';
        public const char UPPER_D = 'D';
        public const char LOWER_E = 'e';
        public const char UPPER_E = 'E';
        public const char LOWER_F = 'f';
        public const char UPPER_F = 'F';
        public const char LOWER_G = 'g';
        public const char UPPER_G = 'G';
        public const char LOWER_H = 'h';
        public const char UPPER_H = 'H';
        public const char LOWER_I = 'i';
        public const char UPPER_I = 'I';
        public const char LOWER_J = 'j';
        public const char UPPER_J = 'J';
        public const char LOWER_K = 'k';
        public const char UPPER_K = 'K';
        public const char LOWER_L = 'l';
        public const char UPPER_L = 'L';
        public const char LOWER_M = 'm';
        public const char UPPER_M = 'M';
        public const char LOWER_N = 'n';
        public const char UPPER_N = 'N';
        public const char LOWER_O = 'o';
        public const char UPPER_O = 'O';
        public const char LOWER_P = 'p';
        public const char UPPER_P = 'P';
        public const char LOWER_Q = 'q';
        public const char UPPER_Q = 'Q';
        public const char LOWER_R = 'r';
        public const char UPPER_R = 'R';
        public const char LOWER_S = 's';
        public const char UPPER_S = 'S';
        public const char LOWER_T = 't';
        public const char UPPER_T = 'T';
        public const char LOWER_U = 'u';
        public const char UPPER_U = 'U';
        public const char LOWER_V = 'v';
        public const char UPPER_V = 'V';
        public const char LOWER_W = 'w';
        public const char UPPER_W = 'W';
        public const char LOWER_X = 'x';
        public const char UPPER_X = 'X';
        public const char LOWER_Y = 'y';
        public const char UPPER_Y = 'Y';
        public const char LOWER_Z = 'z';
        public const char UPPER_Z = 'Z';
        /// <summary>
        /// ZERO to NINE have consecutive codes from 48 to 57, so subtracting ZERO from a digit
        /// character gives the digit's value: '7' - ZERO is 55 - 48 = 7.
        /// </summary>
        public const char ZERO = '0';
        public const char ONE = '1';
        public const char TWO = '2';
        public const char THREE = '3';
        public const char FOUR = '4';
        public const char FIVE = '5';
        public const char SIX = '6';
        public const char SEVEN = '7';
        public const char EIGHT = '8';
        public const char NINE = '9';
        /// <summary>
        /// String forms begin here. Each S_ name holds the one-character string of the char
        /// constant with the same name, so S_COMMA equals COMMA.ToString(). As a const string it
        /// can also go where a char cannot, such as a string-typed attribute argument or a const
        /// concatenation.
        /// </summary>
        public const string S_ACUTE = "'";
        public const string S_ACUTE_ACCENT = "'";
        public const string S_ADD = "+";
        public const string S_ALERT = "\u0007";
        public const string S_AMPERSAND = "&";
        public const string S_APOSTROPHE = "'";
        public const string S_ASTERISK = "*";
        public const string S_AT_SIGN = "@";
        public const string S_BACKSLASH = "\\";
        public const string S_BACKSPACE = "\b";
        public const string S_BAR = "|";
        public const string S_BELL = "\u0007";
        public const string S_CARET = "^";
        public const string S_CARRIAGE_RETURN = "\r";
        public const string S_CIRCUMFLEX = "^";
        public const string S_CLOSE_BRACE = "}";
        public const string S_CLOSE_BRACKET = "]";
        public const string S_CLOSE_PARENTHESIS = ")";
        public const string S_COLON = ":";
        public const string S_COMMA = ",";
        /// <summary>
        /// S_CRLF is two characters, carriage return then line feed, and it has no char
        /// counterpart.
        /// </summary>
        public const string S_CRLF = "\r\n";
        public const string S_DASH = "-";
        public const string S_DECIMAL_POINT = ".";
        public const string S_DIVIDE = "/";
        public const string S_DIVIDED_BY = "/";
        public const string S_DOLLAR = "$";
        public const string S_DOLLAR_SIGN = "$";
        public const string S_DOT = ".";
        public const string S_DOUBLE_QUOTE = "\"";
        public const string S_EMPTY = "";
        public const string S_EQUAL_SIGN = "=";
        public const string S_EXCLAMATION = "!";
        public const string S_EXCLAMATION_POINT = "!";
        public const string S_EXPONENT = "^";
        public const string S_FORM_FEED = "\f";
        public const string S_GRAVE = "`";
        public const string S_GRAVE_ACCENT = "`";
        public const string S_GREATER_THAN = ">";
        public const string S_HASH = "#";
        public const string S_HORIZONTAL_TAB = "\t";
        public const string S_LEFT_BRACE = "{";
        public const string S_LEFT_BRACKET = "[";
        public const string S_LEFT_PARENTHESIS = "(";
        public const string S_LESS_THAN = "<";
        public const string S_MINUS = "-";
        public const string S_MULTIPLIED_BY = "*";
        public const string S_MULTIPLY = "*";
        public const string S_NEWLINE = "\n";
        public const string S_NUMBER_SIGN = "#";
        public const string S_OCTOTHORPE = "#";
        public const string S_OPEN_BRACE = "{";
        public const string S_OPEN_BRACKET = "[";
        public const string S_OPEN_PARENTHESIS = "(";
        public const string S_PERCENT = "%";
        public const string S_PERIOD = ".";
        public const string S_PIPE = "|";
        public const string S_PLUS = "+";
        public const string S_POUND = "#";
        public const string S_POWER = "^";
        public const string S_QUESTION = "?";
        public const string S_QUESTION_MARK = "?";
        public const string S_QUOTES = "\"";
        public const string S_RETURN = "\r";
        public const string S_RIGHT_BRACE = "}";
        public const string S_RIGHT_BRACKET = "]";
        public const string S_RIGHT_PARENTHESIS = ")";
        public const string S_SEMICOLON = ";";
        public const string S_SINGLE_QUOTE = "'";
        public const string S_SPACE = " ";
        public const string S_SLANT = "/";
        public const string S_SLASH = "/";
        public const string S_SOLIDUS = "/";
        public const string S_STAR = "*";
        public const string S_STOP = ".";
        public const string S_SUBTRACT = "-";
        public const string S_TAB = "\t";
        public const string S_TIMES = "*";
        public const string S_TILDE = "~";
        public const string S_UNDERLINE = "_";
        public const string S_UNDERSCORE = "_";
        public const string S_VERTICAL_BAR = "|";
        public const string S_VERTICAL_TAB = "\v";
        public const string S_LOWER_A = "a";
        public const string S_UPPER_A = "A";
        public const string S_LOWER_B = "b";
        public const string S_UPPER_B = "B";
        public const string S_LOWER_C = "c";
        public const string S_UPPER_C = "C";
        public const string S_LOWER_D = "d";
        public const string S_UPPER_D = "D";
        public const string S_LOWER_E = "e";
        public const string S_UPPER_E = "E";
        public const string S_LOWER_F = "f";
        public const string S_UPPER_F = "F";
        public const string S_LOWER_G = "g";
        public const string S_UPPER_G = "G";
        public const string S_LOWER_H = "h";
        public const string S_UPPER_H = "H";
        public const string S_LOWER_I = "i";
        public const string S_UPPER_I = "I";
        public const string S_LOWER_J = "j";
        public const string S_UPPER_J = "J";
        public const string S_LOWER_K = "k";
        public const string S_UPPER_K = "K";
        public const string S_LOWER_L = "l";
        public const string S_UPPER_L = "L";
        public const string S_LOWER_M = "m";
        public const string S_UPPER_M = "M";
        public const string S_LOWER_N = "n";
        public const string S_UPPER_N = "N";
        public const string S_LOWER_O = "o";
        public const string S_UPPER_O = "O";
        public const string S_LOWER_P = "p";
        public const string S_UPPER_P = "P";
        public const string S_LOWER_Q = "q";
        public const string S_UPPER_Q = "Q";
        public const string S_LOWER_R = "r";
        public const string S_UPPER_R = "R";
        public const string S_LOWER_S = "s";
        public const string S_UPPER_S = "S";
        public const string S_LOWER_T = "t";
        public const string S_UPPER_T = "T";
        public const string S_LOWER_U = "u";
        public const string S_UPPER_U = "U";
        public const string S_LOWER_V = "v";
        public const string S_UPPER_V = "V";
        public const string S_LOWER_W = "w";
        public const string S_UPPER_W = "W";
        public const string S_LOWER_X = "x";
        public const string S_UPPER_X = "X";
        public const string S_LOWER_Y = "y";
        public const string S_UPPER_Y = "Y";
        public const string S_LOWER_Z = "z";
        public const string S_UPPER_Z = "Z";
        public const string S_ZERO = "0";
        public const string S_ONE = "1";
        public const string S_TWO = "2";
        public const string S_THREE = "3";
        public const string S_FOUR = "4";
        public const string S_FIVE = "5";
        public const string S_SIX = "6";
        public const string S_SEVEN = "7";
        public const string S_EIGHT = "8";
        public const string S_NINE = "9";
        /// <summary>
        /// Boolean.ToString returns "True" and "False", which match neither the lower nor the upper
        /// spellings here under ordinal comparison. bool.Parse accepts all four of these spellings,
        /// whatever their case.
        /// </summary>
        public const string S_LOWER_FALSE = "false";
        public const string S_UPPER_FALSE = "FALSE";
        public const string S_LOWER_TRUE = "true";
        public const string S_UPPER_TRUE = "TRUE";
        /// <summary>
        /// NOT_FOUND is -1, the value String.IndexOf and Array.IndexOf return when nothing matches,
        /// so an index result can be tested against it.
        /// </summary>
        public const int NOT_FOUND = -1;
    }
}
