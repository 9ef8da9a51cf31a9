/*
 * Static helpers for splitting delimited rows while honouring text qualifiers, cleaning text for
 * SQL strings, URLs and HTML, checking numeric and date values, reading domain parts of a URI,
 * lenient integer parsing and a cancellable wait. Most methods are independent and keep no state
 * between calls; the only shared field is the compiled HTML-tag regex. IsInteger builds on
 * IsNumeric, and ConvertDateTime calls IsDate. IsDate uses TryParseDate, which passes the text
 * through ToHalfwidthNumbers and vbLCMapString to the kernel32 LCMapString imports, so that path
 * depends on Windows.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Security;
using System.Runtime.InteropServices;
using System.Text;
using System.Globalization;
using System.Threading;

    namespace CyveNor.Data
    {
        public class UtilitiesData
        {
            #region "Splitting. US-ASCII"

            /// <summary>
            /// Splits a string on the delimiter, ignoring delimiters that occur within qualifiers.
            /// </summary>
            /// <param name="expression">the chain to split</param>
            /// <param name="delimiter">chars to use as delimiters</param>
            /// <param name="qualifier">chars used as qualifiers of the others</param>
            /// <param name="ignoreCase">to use case insensitive or not</param>
            /// <returns></returns>
            public static string[] Split(string expression, string delimiter, string qualifier, bool ignoreCase)
            {
                // Splitting. Matches all the delimiters that not occur within a quote. 
                // Set the input string and the regular expression delimiter at declaration. 
                String pattern = String.Format(@"{0}(?=(?:[^{1}]*{1}[^{1}]*{1})*(?![^{1}]*{1}))", Regex.Escape(delimiter), Regex.Escape(qualifier));

                // Create a new Regex instance. 
                RegexOptions myOptions = RegexOptions.Multiline | RegexOptions.Compiled;

                // Case folding only changes the result when the delimiter or qualifier contains
                // letters.
                if (ignoreCase)
                {
                    myOptions = myOptions | RegexOptions.IgnoreCase;
                }
                // Call the split and return the string array. 

                Regex r = new Regex(pattern, myOptions);
                // Regex.Split drops each delimiter that is followed by an even number of
                // qualifiers up to the end of the string, which means one standing outside a
                // qualified section; the qualifiers stay inside the pieces. With delimiter "," and
                // qualifier "\"", the text a,"b,c",d gives a, "b,c" and d. An empty expression
                // gives one empty element.
                return r.Split(expression);
            }


            /// <summary>
            /// Splits one flat-file row by matching the whole row against one anchored pattern
            /// rather than splitting it. The first field lands in capture group 1, and each later
            /// field, with its delimiter before it, lands in the repeated group 2. Returns true
            /// with the fields in strSplitOutput, or false with strSplitOutput set to null and a
            /// reason in strResultMessage.
            /// </summary>
            public static bool SplitEx(String strInput, String strColumnDelimiter, String strTextQualifier, ref String[] strSplitOutput, ref String strResultMessage)
            {
                String[] strOutput = null;
                Boolean blnResults = false;
                strResultMessage = "";

                // switch escape to delimiters
                switch (strColumnDelimiter)
                {
                    // Only the pipe and the backslash are rewritten as regex escapes before being
                    // spliced into the pattern and its character classes; any other delimiter is
                    // inserted exactly as given.
                    case "|":
                        strColumnDelimiter = @"\|";
                        break;
                    case @"\":
                        strColumnDelimiter = @"\\";
                        break;
                    default:
                        break;
                }

                // switch escape character for quote
                if (strTextQualifier == @"""")
                {
                    // A double-quote qualifier is written as an escaped quote, which the regex
                    // reads as a plain quote.
                    strTextQualifier = @"\""";
                }
                // define the regular expression that will be used for: 
                // 1) validation
                // 2) splitting            
                Regex re = new Regex("^"
                          + "(?:"
                          + "("
                          + @"[^\S" + strColumnDelimiter + strTextQualifier + "]*"
                          + "(?:"
                          + @"(?:[^" + strColumnDelimiter + strTextQualifier + "]*)"
                          + "|"
                          + "(?:" + strTextQualifier + "(?:(?:[^" + strTextQualifier + "])|(?:" + strTextQualifier + strTextQualifier + "))*" + strTextQualifier + ")"
                          + "|"
                          + @"(?:(?:[^" + strColumnDelimiter + strTextQualifier + "]{1})(?:[^" + strColumnDelimiter + @"]*)(?:[^" + strColumnDelimiter + strTextQualifier + @"]{1}))"
                          + ")"
                          + @"[^\S" + strColumnDelimiter + strTextQualifier + "]*"
                          + ")"
                          + "){0,1}"
                          + "(?:"
                          + "(?:"
                          + strColumnDelimiter
                          + "(?:"
                          + "("
                          + @"[^\S" + strColumnDelimiter + strTextQualifier + "]*"
                          + "(?:"
                          + @"(?:[^" + strColumnDelimiter + strTextQualifier + "]*)"
                          + "|"
                          + "(?:" + strTextQualifier + "(?:(?:[^" + strTextQualifier + "])|(?:" + strTextQualifier + strTextQualifier + "))*" + strTextQualifier + ")"
                          + "|"
                          + @"(?:(?:[^" + strColumnDelimiter + strTextQualifier + "]{1})(?:[^" + strColumnDelimiter + @"]*)(?:[^" + strColumnDelimiter + strTextQualifier + @"]{1}))"
                          + ")"
                          + @"[^\S" + strColumnDelimiter + strTextQualifier + "]*"
                          + ")"
                          + ")"
                          + ")"
                          + "){0,}"
                          + "$");

                // A field may be bare text with no delimiter or qualifier, or a qualified run in
                // which a doubled qualifier stands for one literal qualifier. It may also be text
                // that starts and ends with a non-qualifier and holds qualifiers inside.
                // Surrounding whitespace is part of the capture, and qualifiers are not stripped.
                // With "," and "\"", the row a,"b,""c""",d yields a, "b,""c""" and d.
                MatchCollection mchs = re.Matches(strInput);

                // The pattern is anchored with ^ and $, so a row either matches as a whole or not
                // at all; an unclosed qualified field such as a,"b gives zero matches and takes
                // the false branch.
                if (mchs.Count == 1)
                {
                    // The pattern defines two capturing groups, so together with group 0 the count
                    // is 3 whenever it matched.
                    if (mchs[0].Groups.Count == 3)
                    {
                        // One slot for the leading field plus one for each repetition of group 2,
                        // whose Captures hold every repetition in order.
                        strOutput = new String[1 + mchs[0].Groups[2].Captures.Count];
                        strOutput[0] = mchs[0].Groups[1].Captures[0].Value;
                        for (Int32 i = 0; i <= (mchs[0].Groups[2].Captures.Count - 1); i++)
                        {
                            strOutput[i + 1] = mchs[0].Groups[2].Captures[i].Value;
                        }
                        blnResults = true;
                        strResultMessage = "SUCCESS";
                    }
                    else
                    {
                        blnResults = false;
                        strResultMessage = "--NO-- pattern not correct";
                        throw new ApplicationException("ERROR SPLITTING FLAT FILE ROW!  The hardcoded regular expression appears to be broken.  This should not happen!!!  What's up??");
                    }
                }
                else
                {
                    blnResults = false;
                    strResultMessage = "--NO-- no overall match";
                }
                // On the failure path strOutput is still null, so the caller's array is
                // overwritten with null rather than kept.
                strSplitOutput = strOutput;
                return blnResults;
            }

            #endregion

            #region "Clean Strings"

            /// <summary>
            /// Remove Diacritics such as .... 
            /// </summary>
            /// <param name="text"></param>
            /// <returns></returns>
            public static string RemoveDiacritics(string text)
            {
                // Decomposing first splits an accented letter into its base letter plus combining
                // marks, so "é" becomes "e" followed by a combining acute.
                var normalizedString = text.Normalize(NormalizationForm.FormD);
                var stringBuilder = new StringBuilder();

                foreach (var c in normalizedString)
                {
                    var unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(c);
                    // Only non-spacing marks are dropped; spacing and enclosing marks are kept, as
                    // are letters with no decomposition, such as "ø".
                    if (unicodeCategory != UnicodeCategory.NonSpacingMark)
                    {
                        stringBuilder.Append(c);
                    }
                }

                // Recomposing restores composed forms for any marks that remain, so "Crème" ends
                // as "Creme".
                return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
            }

            /// <summary>
            /// Only does single quotes
            /// </summary>
            /// <param name="Text"></param>
            /// <returns></returns>
            public static string CleanProductStringForSql(string Text)
            {
                String strReturn = null;

                if (Text != null)
                {
                    // Each single quote is doubled, so O'Brien becomes O''Brien. Then the text
                    // "&#39" is removed, which leaves the trailing ";" of "&#39;" in place. A null
                    // input skips this and returns null.
                    strReturn = Text.Replace("'", "''");
                    strReturn = strReturn.Replace("&#39", "");

                }
                return strReturn;
            }

            public static string CleanStringForSql(string Text)
            {
                String strReturn = null;

                if (Text != null)
                {
                    strReturn = Text.Replace("'", "''");
                    strReturn = strReturn.Replace("&#39", "");
                    // Semicolons and commas become spaces, then each whitespace run, including
                    // tabs and newlines, collapses to one space and the ends are trimmed: "a, b;c"
                    // becomes "a  b c" and then "a b c".
                    strReturn = strReturn.Replace(";", " ");
                    strReturn = strReturn.Replace(",", " ");

                    // Remove multiple spaces
                    strReturn = Regex.Replace(strReturn, @"\s+", " ");
                    strReturn = strReturn.Trim();
                }
                return strReturn;
            }


            public static string NormalizeUrl(string Url)
            {
                // Every character outside ASCII letters, digits, dot and hyphen becomes a hyphen
                // and hyphen runs collapse, so "Café au lait!" becomes "Caf-au-lait-". Non-ASCII
                // letters are replaced, not transliterated.
                if (Url != null)
                {
                    // Replace anything other than letter(s), number(s), . and - with a '-'
                    Url = Regex.Replace(Url, @"[^a-zA-Z0-9.-]", "-");

                    // Replace multiple '-'
                    Url = Regex.Replace(Url, @"-+", "-");

                    // After the replacements only unreserved URI characters remain, so escaping
                    // leaves the text unchanged.
                    return Uri.EscapeUriString(Url);
                }
                else
                    return null;
            }

            // A simple version just to get it to work
            public static string UrlEncode(string encode)
            {
                if (encode == null)
                    return null;
                String returnvalue = "";
                String encodestr = encode;
                // One encoder is reused with flush set to false, so a high surrogate yields no
                // bytes and the pair is written as four bytes when the low surrogate arrives; four
                // bytes is the longest UTF-8 sequence.
                Encoder encoder = Encoding.UTF8.GetEncoder();
                byte[] bytes = new byte[4];
                foreach (char c in encodestr)
                {
                    int charValue = Convert.ToInt32(c);
                    // Only ASCII digits and letters pass through unchanged. Everything else,
                    // including '-', '.', '_' and '~', is written as %XX for each UTF-8 byte: a
                    // space gives "%20" and "é" gives "%C3%A9".
                    if ((charValue >= 48 && charValue <= 57) ||
                        (charValue >= 65 && charValue <= 90) ||
                        (charValue >= 97 && charValue <= 122))
                        returnvalue += c.ToString();
                    else
                        for (int i = 0, n = encoder.GetBytes(new[] { c }, 0, 1, bytes, 0, false); i < n; i++)
                            returnvalue = returnvalue + "%" + bytes[i].ToString("X2");
                }

                return returnvalue;
            }

            #endregion

            #region "Math Stuff"

            /// <summary>
            /// Type.GetTypeCode reports an enum type by the code of its underlying integer type, so
            /// enum types count as numeric here; Char and Boolean do not.
            /// </summary>
            public static Boolean IsNumericType(Type type)
            {
                if (type == null)
                {
                    return false;
                }
                switch (Type.GetTypeCode(type))
                {
                    case TypeCode.Byte:
                    case TypeCode.Decimal:
                    case TypeCode.Double:
                    case TypeCode.Int16:
                    case TypeCode.Int32:
                    case TypeCode.Int64:
                    case TypeCode.SByte:
                    case TypeCode.UInt16:
                    case TypeCode.UInt32:
                    case TypeCode.UInt64:
                    case TypeCode.Single:
                        return true;
                    case TypeCode.Object:
                        // Nullable<T> reports TypeCode.Object, so it is unwrapped and T is checked
                        // instead, which makes int? numeric and DateTime? not.
                        if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Nullable<>)))
                        {
                            return IsNumericType(Nullable.GetUnderlyingType(type));
                        }
                        return false;
                }
                return false;
            }

            public static Boolean IsInteger(Object Expression)
            {
                Int32 number;

                // Needs IsNumeric to accept the value and its string form to parse as Int32 with
                // the default integer style. So 3.0 prints as "3" and passes, 2.5 fails, and
                // "1,234" passes IsNumeric but fails here. A Boolean true also fails, since it
                // prints as "True".
                if (IsNumeric(Expression) && (Int32.TryParse(Convert.ToString(Expression), out number)))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public static Boolean IsNumeric(Object Expression)
            {
                if (Expression == null)
                {
                    return false;
                }

                Double number;
                // The switch uses the runtime type and differs from IsNumericType: Boolean counts
                // as numeric here, while SByte and the unsigned types do not.
                switch (Type.GetTypeCode(Expression.GetType()))
                {
                    case TypeCode.Boolean:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.Int32:
                    case TypeCode.Int64:
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return true;
                    case TypeCode.SByte:
                    case TypeCode.UInt16:
                    case TypeCode.UInt32:
                    case TypeCode.UInt64:
                        return false;
                    case TypeCode.DateTime:
                        return false;
                    case TypeCode.String:
                        // Strings and chars are parsed as Double using the current culture. This
                        // allows a sign, decimal point, exponent, surrounding whitespace and
                        // thousands separators, so " 1,234.5e2 " is numeric under a culture that
                        // uses "," for thousands.
                        return Double.TryParse((string)Expression, NumberStyles.Float | NumberStyles.AllowThousands, null, out number);
                    case TypeCode.Char:
                        return Double.TryParse(((Char)Expression).ToString(), NumberStyles.Float | NumberStyles.AllowThousands, null, out number);
                    default:
                        return false;
                }
            }

            #endregion

            #region "Very Specific"
            public static String GetSubDomain(Uri url)
            {
                // Only DNS host names are handled; IP-address hosts and other host types return
                // null.
                if (url.HostNameType == UriHostNameType.Dns)
                {
                    string host = url.Host;

                    // More than two labels are required. The last two are treated as the base
                    // domain and everything before them is returned, so "a.b.c.d" gives "a.b",
                    // while "c.d" gives null.
                    if (host.Split('.').Length > 2)
                    {
                        var lastIndex = host.LastIndexOf(".");
                        var index = host.LastIndexOf(".", lastIndex - 1);
                        return host.Substring(0, index);
                    }
                }

                return null;
            }

            public static String GetBaseDomain(Uri url)
            {
                if (url.HostNameType == UriHostNameType.Dns)
                {
                    string host = url.Host;

                    // Two labels are enough here. For "c.d" the second LastIndexOf finds no dot
                    // and returns -1, so Substring(0) returns the whole host; "a.b.c.d" gives
                    // "c.d", and a host without a dot returns null.
                    if (host.Split('.').Length >= 2)
                    {
                        var lastIndex = host.LastIndexOf(".");
                        var index = host.LastIndexOf(".", lastIndex - 1);
                        return host.Substring(index + 1);
                    }
                }

                return null;
            }
            #endregion

            #region "date stuff"
            #region "pull from VB"

            internal static bool TryParseDate(string Value, ref DateTime Result)
            {
                // The thread's current culture drives both the digit mapping and the accepted date
                // formats.
                CultureInfo info = Thread.CurrentThread.CurrentCulture;
                // The whitespace flags allow spaces before, after and inside the text.
                // NoCurrentDateDefault gives a time-only string the minimum date instead of
                // today's date.
                return DateTime.TryParse(ToHalfwidthNumbers(Value, info), info, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.NoCurrentDateDefault, out Result);
            }

            internal static string ToHalfwidthNumbers(string s, CultureInfo culture)
            {
                // Masking with 0x3ff keeps the low ten bits of the LCID, the primary language id.
                // Only the three ids listed reach the native mapping; every other culture returns
                // s unchanged.
                switch ((culture.LCID & 0x3ff))
                {
                    case 4:
                    case 0x11:
                    case 0x12:
                        return vbLCMapString(culture, 0x400000, s);
                }
                return s;
            }

            [SecuritySafeCritical]
            internal static string vbLCMapString(CultureInfo loc, int dwMapFlags, string sSrc)
            {
                int length;
                // Null or empty input returns an empty string without a native call.
                int num = (sSrc != null) ? sSrc.Length : 0;
                if (num == 0)
                {
                    return "";
                }
                int localeID = loc.LCID;
                // The culture's ANSI code page chooses the path. Single-byte pages map the managed
                // string through LCMapString; other pages map the encoded bytes through
                // LCMapStringA.
                Encoding encoding = Encoding.GetEncoding(loc.TextInfo.ANSICodePage);
                if (encoding.IsSingleByte)
                {
                    // The destination string is sized to the source length and passed by ref for
                    // the native call to fill.
                    string dest = new string(' ', num);
                    length = LCMapString(localeID, dwMapFlags, ref sSrc, num, ref dest, num);
                    return dest;
                }
                byte[] bytes = encoding.GetBytes(sSrc);
                // The first call, with a null buffer and size 0, asks for the required byte count;
                // the second fills a buffer of that size, which is then decoded with the same code
                // page.
                length = LCMapStringA(localeID, dwMapFlags, bytes, bytes.Length, null, 0);
                byte[] dst = new byte[length];
                length = LCMapStringA(localeID, dwMapFlags, bytes, bytes.Length, dst, length);
                return encoding.GetString(dst);
            }

            /// <summary>
            /// Both imports bind to kernel32, so these paths run only on Windows.
            /// </summary>
            [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
            [SecurityCritical]
            internal static extern int LCMapString(int Locale, int dwMapFlags, ref string lpSrcStr, int cchSrc, ref string lpDestStr, int cchDest);

            [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
            [SecurityCritical]
            internal static extern int LCMapStringA(int Locale, int dwMapFlags, byte[] lpSrcStr, int cchSrc, byte[] lpDestStr, int cchDest);
            #endregion

            public static Boolean IsDate(Object Expression)
            {
                if (Expression == null)
                {
                    return false;
                }
                DateTime dtResult = new DateTime();
                // A boxed DateTime is accepted as is and a string must parse through TryParseDate;
                // every other type, including DateTimeOffset, returns false.
                if (Expression is DateTime)
                {
                    return true;
                }
                else if (Expression is String && TryParseDate(Expression as String, ref dtResult))
                {
                    return true;
                }
                return false;
            }


            #endregion


            public static Boolean IsDBNull(object value)
            {
                // DBNull.Value is caught directly. Null fails the IConvertible test and returns
                // false, as does any object that is not convertible.
                if (value == DBNull.Value)
                    return true;
                if (!(value is IConvertible))
                    return false;
                return ((IConvertible)value).GetTypeCode() == TypeCode.DBNull;
            }

            public static string ConvertDateTime(DateTime Src)
            {
                string strReturn = null;
                strReturn = "";
                if (IsDate(Src) == true)
                {
                    // DateTime.MinValue is written as the bare time "0:00:00"; other values use
                    // year-month-day with 24-hour time and milliseconds.
                    if (Src == DateTime.MinValue)
                    {
                        strReturn = "0:00:00";
                    }
                    else
                    {
                        // The colons are escaped so they stay literal rather than being replaced
                        // by the culture's time separator.
                        strReturn = Src.ToString(@"yyyy-MM-dd HH\:mm\:ss.fff");
                    }
                }
                return strReturn;
            }

            public static String RemoveDoubleSpace(String Str)
            {
                if (Str != null)
                {
                    // CRLF is replaced before a lone CR or LF so that a Windows line break becomes
                    // one space.
                    Str = Str.Replace("\r\n", " ");
                    Str = Str.Replace("\n", " ");
                    Str = Str.Replace("\r", " ");
                    Str = Str.Replace("\t", " ");

                    // Each pass replaces pairs, roughly halving every run until no double space is
                    // left, so four spaces become two and then one. Other whitespace, such as
                    // non-breaking spaces, is left alone.
                    while (Str.IndexOf("  ") >= 0)
                        Str = Str.Replace("  ", " ");

                    return Str.Trim();

                }
                return null;
            }

            /// <summary>
            /// Lazy match: each '&lt;' is removed up to the nearest following '&gt;', so
            /// "&lt;b&gt;x&lt;/b&gt;" becomes "x" and "a &lt; b &gt; c" becomes "a  c". Since '.'
            /// does not match a newline, a tag that spans lines is kept.
            /// </summary>
            private static Regex _htmlRemoverRegex = new Regex("<.*?>", RegexOptions.Compiled);

            public static string RemoveHtml(string source)
            {
                if (source == null)
                    return null;
                return _htmlRemoverRegex.Replace(source, string.Empty);
            }

            /// <summary>
            /// Accepts a local part of word characters, hyphens and dots. The domain is either a
            /// bracketed dotted numeric prefix or dot-terminated labels, ending in 2-4 letters or
            /// 1-3 digits plus an optional ']'. Longer top-level labels fail, and a null argument
            /// makes Regex.IsMatch throw ArgumentNullException.
            /// </summary>
            public static Boolean IsEmail(string strIn)
            {
                // Return true if strIn is in valid e-mail format. 
                return Regex.IsMatch(strIn, @"^([\w-\.]+)@((\[[0-9]{1,3}" +
                     @"\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))" +
                     @"([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");
            }

            public static string AssemblyDirectory
            {
                get
                {
                    // CodeBase is a file URI and UriBuilder.Path keeps it percent-escaped. The
                    // path is unescaped, turning %20 back into a space, before its directory part
                    // is taken.
                    var codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                    var uri = new UriBuilder(codeBase);
                    var path = Uri.UnescapeDataString(uri.Path);
                    return System.IO.Path.GetDirectoryName(path);
                }
            }

            /// <summary>
            /// TryParse sets its out value to 0 on failure, so null, empty, non-numeric and
            /// out-of-range input all return 0, the same as a real 0. Int32TryParse below behaves
            /// the same way.
            /// </summary>
            public static int IntTryParse(string s)
            {
                Int32.TryParse(s, out int i);
                return i;
            }

            public static int Int32TryParse(string s)
            {
                Int32.TryParse(s, out int i);
                return i;
            }

            /// <summary>
            /// Same pattern for 64-bit values; LongTryParse below is identical.
            /// </summary>
            public static long Int64TryParse(string s)
            {
                Int64.TryParse(s, out long i64);
                return i64;
            }

            public static long LongTryParse(string s)
            {
                Int64.TryParse(s, out long i64);
                return i64;
            }

            /// <summary>
            /// Can accept null or empty
            /// </summary>
            /// <param name="s"></param>
            /// <param name="valid"></param>
            /// <returns></returns>
            public static int IntTryParse(string s, out bool? valid)
            {
                int i;
                // valid is always set to true or false, never null, and the value returned
                // alongside false is 0.
                valid = Int32.TryParse(s, out i);
                return i;
            }

            /// <summary>
            /// Can accept null or empty
            /// </summary>
            /// <param name="s"></param>
            /// <param name="valid"></param>
            /// <returns></returns>
            public static int Int32TryParse(string s, out bool? valid)
            {
                int i;
                valid = Int32.TryParse(s, out i);
                return i;
            }

            /// <summary>
            /// Can accept null or empty
            /// </summary>
            /// <param name="s"></param>
            /// <param name="valid"></param>
            /// <returns></returns>
            public static long Int64TryParse(string s, out bool? valid)
            {
                long i64;
                valid = Int64.TryParse(s, out i64);
                return i64;
            }

            /// <summary>
            /// Can accept null or empty
            /// </summary>
            /// <param name="s"></param>
            /// <param name="valid"></param>
            /// <returns></returns>
            public static long LongTryParse(string s, out bool? valid)
            {
                long i64;
                valid = Int64.TryParse(s, out i64);
                return i64;
            }

            /// <summary>
            /// Waits for the given time or until the token is canceled.
            /// </summary>
            /// <param name="milliseconds"></param>
            /// <param name="ct"></param>
            /// <returns> True if canceled.  False if the time elapsed</returns>
            public static Boolean CancellableSleep(long milliseconds, CancellationToken ct)
            {
                // WaitOne returns true as soon as cancellation signals the token's handle, or
                // false after the timeout; a token that is already canceled returns true at once.
                return ct.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(milliseconds));
            }
        }
    }
