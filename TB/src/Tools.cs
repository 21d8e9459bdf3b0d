/*
 * Gathers general helpers used across the program: random numbers and digit codes, minute
 * rounding, text checks and cleanup, hex, Base64 and UTF-16 conversions, image crop-and-scale,
 * network adapter addresses, file access under special folders, date parsing and SQL literal
 * building. Most members first call _Comun.ValK() and, when it is false, return a fallback (null,
 * "", false, 0, default or an empty list) without doing any work. The constructor stores _lps and
 * sets the thread culture only when that check passes, and that culture then affects parsing and
 * formatting in later calls. Helpers chain inside the class: GetRandom pads through
 * Convert_Length, GetCommaValues_Int tests with IsNumeric, ConvertNothings and the GetSql_ methods
 * rely on Nothing_DBNull_Empty, and GetMAC and CheckMAC format through Convert_MAC.
 */
using System;
using System.Net.Mail;
using System.IO;
using System.Text.RegularExpressions;
using System.Security;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Data;
using System.Net.NetworkInformation;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
namespace TB
{
    public class Tools
    {
        /// <summary>
        /// Built once per instance from the constructor string; nearly every method gates on its
        /// ValK() result on each call, not only at construction.
        /// </summary>
        public readonly Common _Comun;
        /// <summary>
        /// Stays null when ValK() failed in the constructor; the file methods hand it to Encripter
        /// whenever their encripted flag is set.
        /// </summary>
        private readonly string _lps;

        public Tools(string _lps)
        {
            // Common is created before the check because the check itself lives on it.
            _Comun = new Common(_lps);
            if (_Comun.ValK())
            {
                this._lps = _lps;
                // Only the current thread gets this culture, so work moved to other threads keeps
                // their own culture for IsDecimal, ToTitleCase, UppercaseFirst and date
                // formatting.
                var culture = Common.GetGlobalVariables();
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        public string GetRandom(int qChars)
        {
            if (_Comun.ValK())
            {
                // Seeding from a fresh Guid hash gives each call its own seed, so calls made in
                // quick succession do not repeat the same draw.
                var rdm = new Random(Guid.NewGuid().GetHashCode());
                if (qChars > 0)
                {
                    // Defaults cover qChars == 1: Next(1, 9) has an exclusive upper bound, so one
                    // of 1..8 is returned.
                    int mi = 1, ma = 9;
                    if (qChars > 1)
                    {
                        if (qChars >= 10)
                        {
                            // For ten or more characters the range is mi = qChars / 2 up to
                            // int.MaxValue, so qChars = 12 draws a number of up to ten digits and
                            // Convert_Length left-pads it with zeros to twelve.
                            mi = qChars / 2;
                            ma = int.MaxValue;
                        }
                        else
                        {
                            // The loop runs qChars - 1 times, appending a digit each pass; for
                            // qChars = 3, mi goes 1, 10, 100 and ma goes 9, 99, 999, so the draw
                            // lands in 100..998.
                            for (int i = 0; i <= qChars - 2; i++)
                            {
                                mi = Convert.ToInt32(Convert.ToString(mi) + "0");
                                ma = Convert.ToInt32(Convert.ToString(ma) + "9");
                            }
                        }
                    }

                    int draw = rdm.Next(mi, ma);
                    // Padding with "0" on the left only matters in the ten-or-more branch; the
                    // narrower ranges already give exactly qChars digits.
                    return Convert_Length(qChars, "0", Convert.ToString(draw), false);
                }

                // Zero or negative qChars yields an empty string rather than null, which is
                // reserved for a failed ValK() check.
                return "";
            }

            return null;
        }

        public int GetRandom(int Min, int Max)
        {
            if (_Comun.ValK())
            {
                var rdm = new Random(Guid.NewGuid().GetHashCode());
                // Max is exclusive, and Random.Next throws ArgumentOutOfRangeException when Min is
                // greater than Max.
                return rdm.Next(Min, Max);
            }

            return 0;
        }

        // TIME ROUNDERS  
        public DateTime TimeRoundUp(DateTime input, int mins = 10)
        {
            if (_Comun.ValK())
            {
                // Rebuilding from the components drops seconds and sub-second ticks and gives
                // DateTimeKind.Unspecified whatever the input kind.
                var dt = new DateTime(input.Year, input.Month, input.Day, input.Hour, input.Minute, 0);
                // The remainder is taken on the minute of the hour: 10:07:45 with mins 10 gives
                // 10:07 plus 3 = 10:10, while 10:20:30 becomes 10:20 because a zero remainder adds
                // nothing; mins = 0 throws DivideByZeroException.
                return dt.AddMinutes(input.Minute % mins == 0 ? 0 : mins - input.Minute % mins);
            }

            return default;
        }

        public DateTime TimeRoundDown(DateTime input, int mins = 10)
        {
            if (_Comun.ValK())
            {
                var dt = new DateTime(input.Year, input.Month, input.Day, input.Hour, input.Minute, 0);
                // Subtracts the remainder, so 10:07:45 with mins 10 becomes 10:00; seconds are
                // dropped as in TimeRoundUp.
                return dt.AddMinutes(0 - input.Minute % mins);
            }

            return default;
        }

        public string ClassRefresher(int mins = 10)
        {
            if (_Comun.ValK())
            {
                // Every call from 10:01:00 through 10:10:59 with mins 10 produces the same stamp
                // ending in "1010", so the value changes once per window.
                return TimeRoundUp(DateTime.Now, mins).ToString("yyyyMMddHHmm");
            }

            return "";
        }

        /// <summary>
        /// Runs without the ValK() gate; null or empty input returns null instead of an empty
        /// SecureString.
        /// </summary>
        public SecureString SecClave(string Clave)
        {
            if (string.IsNullOrEmpty(Clave))
                return null;
            var ss = new SecureString();

            Clave.ToCharArray().ToList().ForEach(ss.AppendChar);
            // After this the instance rejects further appends, so callers cannot extend or alter
            // the stored characters.
            ss.MakeReadOnly();
            return ss;
        }

        public string UppercaseFirst(string value)
        {
            if (_Comun.ValK())
            {
                if (string.IsNullOrEmpty(value))
                    return string.Empty;
                // Only the first character changes and the rest keeps its case, so "hELLO" becomes
                // "HELLO"; char.ToUpper follows the current culture.
                return char.ToUpper(value[0]) + value.Substring(1);
            }

            return null;
        }

        public string ToTitleCase(string str)
        {
            // Lowercasing first is needed because TextInfo.ToTitleCase leaves words that are
            // entirely uppercase alone; with it, "JOHN DOE" becomes "John Doe". A null str throws.
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(str.ToLower());
        }

        /// <summary>
        /// Returns a new table copied from DT.DefaultView and clears the view's RowFilter after
        /// each copy, so DT's view is left unfiltered; Filtrados itself must not be null.
        /// </summary>
        public DataTable GetDTFiltered(List<int> Filtrados, DataTable DT, string TableColumn)
        {
            if (TableColumn is null) TableColumn = "";
            if (Filtrados.Count == 0)
            {
                // An empty list means no filtering: the copy holds every row.
                DT.DefaultView.RowFilter = "";
                return DT.DefaultView.ToTable();
            }

            if (Filtrados.Count == 1)
            {
                // A lone -2 is read as "no filter" and returns all rows; inside a longer list -2
                // is just another value in the IN clause.
                if (Filtrados[0] != -2)
                {
                    // The single-value filter quotes the number, giving for example "Col = '7'",
                    // while the multi-value path below leaves the numbers unquoted.
                    DT.DefaultView.RowFilter = string.Format(TableColumn + " = '{0}'", Filtrados[0]);
                    var DTOUT = DT.DefaultView.ToTable();
                    DT.DefaultView.RowFilter = "";
                    return DTOUT;
                }

                DT.DefaultView.RowFilter = "";
                return DT.DefaultView.ToTable();
            }

            string strTagsIn = "";
            // Builds a comma-separated list, so [3, 5, 8] yields "Col IN (3, 5, 8)".
            foreach (int FTR in Filtrados)
                strTagsIn += strTagsIn.Length == 0 ? FTR.ToString() : ", " + FTR.ToString();

            DT.DefaultView.RowFilter = string.Format("{0} IN ({1})", TableColumn, strTagsIn);
            var DTOUT2 = DT.DefaultView.ToTable();
            DT.DefaultView.RowFilter = "";
            return DTOUT2;
        }

        public List<int> GetCommaValues_Int(string Splitter, int DefVal)
        {
            if (!_Comun.ValK())
                return new List<int>();
            // Null stays null through the ?. chain and is then replaced by DefVal, as is a blank
            // string.
            Splitter = Splitter?.Trim().TrimStart().TrimEnd();
            var R = new List<int>();
            if (Splitter is null)
                Splitter = DefVal.ToString();
            if (Splitter == "")
                Splitter = DefVal.ToString();
            // With a comma, each piece that parses as an int and is above zero is kept and every
            // other piece is skipped, so "3, x, -1, 7" gives [3, 7]; DefVal is never used here and
            // the list can end up empty.
            if (Splitter.Contains(","))
            {
                foreach (string S in Regex.Split(Splitter, ",").ToList())
                {
                    string SS = S.Trim().TrimStart().TrimEnd();
                    if (IsNumeric(SS))
                    {
                        int N = Convert.ToInt32(SS);
                        if (N > 0)
                            R.Add(N);
                    }
                }
            }
            else
            {
                // Without a comma the result always has exactly one element: non-numeric text or a
                // value below 1 is replaced by DefVal, so "0" gives [DefVal], even when DefVal is
                // itself below 1.
                if (IsNumeric(Splitter) == false)
                    Splitter = DefVal.ToString();
                int N = Convert.ToInt32(Splitter);
                if (N < 1)
                    N = DefVal;
                R.Add(N);
            }

            return R;
        }

        /// <summary>
        /// Decides from the compile-time T, not the runtime object, and ignores o: an int? variable
        /// gives true, but the same value passed as object gives false.
        /// </summary>
        public bool IsOfNullableType<T>(T o)
        {
            var type = typeof(T);
            return Nullable.GetUnderlyingType(type) != null;
        }

        public bool Nothing_DBNull_Empty(object Obj)
        {
            if (_Comun.ValK())
            {
                if (Obj is null)
                    return true;
                // Type is compared by its full name, so only System.String and System.DBNull are
                // treated specially; numbers such as 0 and all other objects count as present.
                if (Obj.GetType().ToString().ToUpper() == "SYSTEM.STRING")
                {
                    // Whitespace-only strings count as empty, so "   " returns true.
                    if (string.IsNullOrWhiteSpace(Convert.ToString(Obj)))
                        return true;
                    if (Convert.ToString(Obj) == "" || Convert.ToString(Obj) == string.Empty)
                        return true;
                    return false;
                }

                if (Obj.GetType().ToString().ToUpper() == "SYSTEM.DBNULL")
                    return true;
                return false;
            }

            return false;
        }

        public string ConvertNothings(object Obj, string Filler = "")
        {
            if (_Comun.ValK())
            {
                // Null, DBNull and blank strings all map to Filler, which defaults to "".
                if (Nothing_DBNull_Empty(Obj))
                    return Filler;
                return Convert.ToString(Obj);
            }

            return null;
        }

        public bool ConvertToBoolean(object Obj)
        {
            if (_Comun.ValK())
            {
                // Missing values become "0" and so false; the comparison accepts "1", "TRUE" or
                // "SI" in any case, and anything else, such as "yes" or "2", is false.
                string R = ConvertNothings(Obj, "0");
                if (R.ToUpper() == "1" || R.ToUpper() == "TRUE" || R.ToUpper() == "SI")
                    return true;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Pads or truncates txt to lng characters: lng 5, filler "0", "42" gives "00042", with
        /// after = true "42000", and "1234567" gives "12345".
        /// </summary>
        public string Convert_Length(int lng, string filler, string txt, bool after = false)
        {
            if (_Comun.ValK())
            {
                try
                {
                    if (txt.Length == lng)
                        return txt;
                    if (txt.Length > lng)
                        return txt.Substring(0, lng);
                    string newStr = txt;
                    // Filler is added once per missing character, so only a one-character filler
                    // yields exactly lng characters.
                    for (int i = txt.Length; i <= lng - 1; i++)
                    {
                        if (!after)
                            newStr = filler + newStr;
                        else
                            newStr += filler;
                    }

                    return newStr;
                }
                catch (Exception)
                {
                    // Errors such as a negative lng in Substring or a null txt land here, and the
                    // input is returned unchanged.
                    return txt;
                }
            }
            else
            {
                return null;
            }
        }

        public string StrMaxLength(string Txt, int MaxLength)
        {
            if (_Comun.ValK())
            {
                // Shorter text is returned whole, so "hello" with 3 gives "hel" and "hi" with 3
                // gives "hi"; a null Txt or negative MaxLength throws.
                if (Txt.Length < MaxLength)
                    MaxLength = Txt.Length;
                return Txt.Substring(0, MaxLength);
            }

            return null;
        }

        public string HexToByte(string hexStr)
        {
            if (_Comun.ValK())
            {
                // Maps a single hex digit, in either case, to its four-character binary string;
                // input of any other length or character, such as "1A" or "G", gives string.Empty,
                // and null throws.
                switch (hexStr.ToUpper())
                {
                    case "0":
                        {
                            return "0000";
                        }

                    case "1":
                        {
                            return "0001";
                        }

                    case "2":
                        {
                            return "0010";
                        }

                    case "3":
                        {
                            return "0011";
                        }

                    case "4":
                        {
                            return "0100";
                        }

                    case "5":
                        {
                            return "0101";
                        }

                    case "6":
                        {
                            return "0110";
                        }

                    case "7":
                        {
                            return "0111";
                        }

                    case "8":
                        {
                            return "1000";
                        }

                    case "9":
                        {
                            return "1001";
                        }

                    case "A":
                        {
                            return "1010";
                        }

                    case "B":
                        {
                            return "1011";
                        }

                    case "C":
                        {
                            return "1100";
                        }

                    case "D":
                        {
                            return "1101";
                        }

                    case "E":
                        {
                            return "1110";
                        }

                    case "F":
                        {
                            return "1111";
                        }

                    default:
                        {
                            return string.Empty;
                        }
                }
            }

            return null;
        }

        public string HexStringToBinary(string hexString, int toBase = 2)
        {
            if (_Comun.ValK())
            {
                // Parses the whole string as an int, so "1A" becomes 26 and then "11010" in base
                // 2, without the leading zeros HexToByte keeps; Convert.ToString accepts only
                // bases 2, 8, 10 and 16, and more than eight hex digits overflows.
                return Convert.ToString(int.Parse(hexString, System.Globalization.NumberStyles.HexNumber), toBase);
            }

            return null;
        }

        public string ToHexString(string str)
        {
            var sb = new StringBuilder();
            // Uses UTF-16 little-endian, two bytes per char, so "A" gives "4100"; FromHexString
            // reverses this exactly.
            byte[] bytes = Encoding.Unicode.GetBytes(str);
            foreach (byte t in bytes)
                sb.Append(t.ToString("X2"));
            return sb.ToString();
        }

        public string FromHexString(string hexString)
        {
            // A trailing odd character is ignored because the length is halved, and any pair that
            // is not valid hex throws FormatException.
            var bytes = new byte[hexString.Length / 2];
            for (int i = 0; i <= bytes.Length - 1; i++)
                bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>
        /// Crops the centre of the source to the destination aspect ratio and scales that region to
        /// fill the bitmap, so nothing is stretched; the caller owns the returned Bitmap, and the
        /// source image is not disposed here.
        /// </summary>
        public Image ResizeImage(Image imgToResize, Size destinationSize)
        {
            if (!_Comun.ValK())
                return null;
            try
            {
                int sourceWidth = imgToResize.Width;
                int sourceHeight = imgToResize.Height;
                float nPercentH = (float)sourceHeight / (float)destinationSize.Height;
                float nPercentW = (float)sourceWidth / (float)destinationSize.Width;
                // Taking the smaller ratio keeps the crop inside the source: 400x200 into 100x100
                // gives ratios 2 and 4, so 2 is used.
                float nPercent = Math.Min(nPercentH, nPercentW);
                // With a factor of 2 the crop is 200x200, and sourceX = (400 - 200) / 2 = 100,
                // sourceY = 0, selecting the centred square.
                int destH = Convert.ToInt32(destinationSize.Height * nPercent);
                int destW = Convert.ToInt32(destinationSize.Width * nPercent);
                int sourceX = (sourceWidth - destW) / 2;
                int sourceY = (sourceHeight - destH) / 2;
                var sourceRectangle = new Rectangle(sourceX, sourceY, destW, destH);
                var b = new Bitmap(destinationSize.Width, destinationSize.Height);
                var destinationRectangle = new Rectangle(0, 0, b.Width, b.Height);
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(imgToResize, destinationRectangle, sourceRectangle, GraphicsUnit.Pixel);
                }

                return b;
            }
            catch
            {
                // Any failure, including sizes that make the ratios infinite or overflow the
                // conversion, returns null instead of throwing.
                return null;
            }
        }

        public byte[] UnicodeStringToBytes(string str)
        {
            if (_Comun.ValK())
            {
                if (str != null)
                {
                    if (str.Length > 0)
                        return Encoding.Unicode.GetBytes(str);
                    // Null and empty input both give a one-byte array holding zero, not an empty
                    // array.
                    return new byte[1];
                }

                return new byte[1];
            }

            return null;
        }

        public string UnicodeBytesToString(byte[] Bte)
        {
            if (_Comun.ValK())
            {
                if (Bte != null)
                {
                    // Null and empty arrays both decode to "", matching UnicodeStringToBytes in
                    // using UTF-16.
                    if (Bte.Length != 0)
                        return Encoding.Unicode.GetString(Bte);
                    return "";
                }

                return "";
            }

            return null;
        }

        /// <summary>
        /// Runs without the ValK() gate and needs a seekable stream, since it reads Length and
        /// seeks; an empty stream yields "".
        /// </summary>
        public string StreamToBAse64(Stream dStream)
        {
            string b64 = "";
            if (dStream.Length > 0L)
            {
                using (var ms = new MemoryStream())
                {
                    // Rewinding makes the result cover the whole stream whatever its position was;
                    // the stream is left positioned at its end.
                    dStream.Seek(0L, SeekOrigin.Begin);
                    dStream.CopyTo(ms);
                    byte[] fileBytes = ms.ToArray();
                    b64 = Convert.ToBase64String(fileBytes, 0, fileBytes.Length);
                }
            }

            return b64;
        }

        public byte[] StreamToByte(Stream Strm)
        {
            if (_Comun.ValK())
            {
                if (Strm.Length > 0L)
                {
                    var ms = new MemoryStream();
                    // Rewinds so the entire content is copied; an empty stream returns a one-byte
                    // zero array rather than an empty one.
                    Strm.Seek(0L, SeekOrigin.Begin);
                    Strm.CopyTo(ms);
                    return ms.ToArray();
                }

                return new byte[1];
            }

            return null;
        }

        public string StreamToString(Stream Strm)
        {
            if (_Comun.ValK())
            {
                Strm.Seek(0L, SeekOrigin.Begin);
                // Decodes as UTF-16 after rewinding; StreamReader still checks for a byte-order
                // mark, which can override that encoding.
                return new StreamReader(Strm, Encoding.Unicode).ReadToEnd();
            }

            return null;
        }

        public Stream ByteToStream(byte[] Bte)
        {
            if (_Comun.ValK())
            {
                var ms = new MemoryStream();
                ms.Write(Bte, 0, Bte.Length);
                // Position is reset so the caller reads from the start; a null Bte throws on
                // Length.
                ms.Position = 0L;
                return ms;
            }

            return null;
        }

        public string RUUID()
        {
            if (_Comun.ValK())
            {
                // Returns the 36-character lowercase hyphenated form.
                return Guid.NewGuid().ToString();
            }

            return null;
        }

        public bool IsNumeric(string valor)
        {
            // Accepts only text that fits an int under the current culture, so "3.5" and
            // "99999999999" both give false, and GetCommaValues_Int relies on this before
            // Convert.ToInt32.
            return _Comun.ValK() && int.TryParse(valor, out _);
        }

        public bool IsDecimal(string valor)
        {
            // Parsing follows the current culture, so whether "," or "." is the decimal separator
            // depends on the culture the constructor set.
            return _Comun.ValK() && decimal.TryParse(valor, out _);
        }

        public string ClearText(string Org, string pattern = "[^A-Za-z0-9]", string replacement = "")
        {
            // The default pattern keeps only ASCII letters and digits, so "Añ-b 12!" becomes
            // "Ab12"; accented letters are removed too, and no ValK() check is made.
            return Regex.Replace(Org, pattern, replacement);
        }

        public string GetOnlyNumbers(string Original)
        {
            return ClearText(Original, "[^0-9]", "");
        }

        public string GetOnlyLetters(string Original)
        {
            return ClearText(Original, "[^a-zA-Z]", "");
        }

        public string GetOnlyAlphaNumerics(string Original)
        {
            return ClearText(Original, "[^a-zA-Z0-9]", "");
        }

        public bool IsValidEmailFormat(string mail)
        {
            try
            {
                var m = new MailAddress(mail);
            }
            catch
            {
                return false;
            }

            return true;
        }

        public bool ValidarClave(string clave, out string passwordStrength)
        {
            // Null is treated like an empty password so the checks below never see null.
            if (clave is null)
                clave = "";
            int score = 0;
            if (clave.Length == 0)
            {
                passwordStrength = "Vacia";
                return false;
            }

            if (clave.Length < 8)
            {
                passwordStrength = "Muy Corta";
                return false;
            }

            if (clave.Contains(" "))
            {
                passwordStrength = "Con Espacios";
                return false;
            }

            if (clave.Contains("'"))
            {
                passwordStrength = "Con Caracteres Inválidos";
                return false;
            }

            // Passing the length, space and apostrophe checks earns the first point, and each
            // class found adds one: uppercase A-Z, lowercase a-z, digit, and a symbol from the
            // bracketed set.
            score += 1;
            var pattern1 = new Regex("[A-Z]");
            if (pattern1.IsMatch(clave))
                score += 1;
            var pattern2 = new Regex("[a-z]");
            if (pattern2.IsMatch(clave))
                score += 1;
            var pattern3 = new Regex("[0-9]");
            if (pattern3.IsMatch(clave))
                score += 1;
            var pattern4 = new Regex("[$@$!%*#?&]");
            if (pattern4.IsMatch(clave))
                score += 1;
            // Only a score of 5 returns true, so all four classes are required: "Abcdefg1" scores
            // 4 ("Muy Buena") and fails, while "Abcdef1!" scores 5 and passes.
            switch (score)
            {
                case 0:
                    {
                        passwordStrength = "Mala";
                        return false;
                    }

                case 1:
                    {
                        passwordStrength = "Debil";
                        return false;
                    }

                case 2:
                    {
                        passwordStrength = "Buena";
                        return false;
                    }

                case 3:
                    {
                        passwordStrength = "Aprobada";
                        return false;
                    }

                case 4:
                    {
                        passwordStrength = "Muy Buena";
                        return false;
                    }

                case 5:
                    {
                        passwordStrength = "Excelente";
                        return true;
                    }

                default:
                    {
                        passwordStrength = "Error";
                        return false;
                    }
            }
        }

        public bool Check_Ip_Format(string txt)
        {
            if (_Comun.ValK())
            {
                string[] Spl = Regex.Split(txt, @"\.");
                if (Spl.Length != 4)
                    return false;
                if (byte.TryParse(Spl[0], out _))
                {
                    if (byte.TryParse(Spl[1], out _))
                    {
                        if (byte.TryParse(Spl[2], out _))
                        {
                            if (byte.TryParse(Spl[3], out _))
                                return true;
                            return false;
                        }

                        return false;
                    }

                    return false;
                }

                return false;
            }

            return false;
        }

        public string Convert_MAC(string MAC)
        {
            if (_Comun.ValK())
            {
                string tMAC = "";
                // Inserts a colon after every two characters: "001A2B3C4D5E" becomes
                // "00:1A:2B:3C:4D:5E"; empty input gives "", and an odd length throws on the final
                // Substring.
                for (int i = 0; i <= MAC.Length - 1; i += 2)
                {
                    if (tMAC == "")
                    {
                        tMAC = MAC.Substring(i, 2);
                    }
                    else
                    {
                        tMAC = tMAC + ":" + MAC.Substring(i, 2);
                    }
                }

                return tMAC;
            }

            return null;
        }

        public string GetMAC()
        {
            if (_Comun.ValK())
            {
                try
                {
                    string macAddresses = "S/N";
                    // Takes the first adapter, in the order the system lists them, that is not
                    // loopback, token ring or tunnel and has at least one unicast address; the
                    // loop stops there even if its address is empty, which ConvertNothings turns
                    // into "S/N".
                    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                            continue;
                        if (nic.NetworkInterfaceType == NetworkInterfaceType.TokenRing)
                            continue;
                        if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                            continue;
                        if (nic.GetIPProperties().UnicastAddresses.Count == 0)
                            continue;
                        macAddresses = ConvertNothings(Convert_MAC(nic.GetPhysicalAddress().ToString()), "S/N");
                        break;
                    }

                    return macAddresses;
                }
                catch (Exception)
                {
                    // Any error while listing adapters gives the same "S/N" as finding none.
                    return "S/N";
                }
            }

            return null;
        }

        public bool CheckMAC(string MAC)
        {
            if (_Comun.ValK())
            {
                try
                {
                    bool R = false;
                    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                            continue;
                        if (nic.NetworkInterfaceType == NetworkInterfaceType.TokenRing)
                            continue;
                        if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                            continue;
                        if (nic.GetIPProperties().UnicastAddresses.Count == 0)
                            continue;
                        // MAC must be given in the colon form Convert_MAC produces; the comparison
                        // ignores case and checks every adapter passing the same filter as GetMAC,
                        // and a null MAC ends up in the catch as false.
                        if (ConvertNothings(Convert_MAC(nic.GetPhysicalAddress().ToString()), "").ToUpper() == MAC.ToUpper())
                        {
                            R = true;
                            break;
                        }
                    }

                    return R;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return false;
        }

        public bool SaveFile(string Rta, string NewData, bool Append, bool encripted = false)
        {
            if (_Comun.ValK())
            {
                if (encripted)
                {
                    // The data passes through Encripter.XE, keyed by _lps, before writing;
                    // ReadFile with encripted = true applies XD to the text it reads back.
                    var encripter = new Encripter(_lps, "");
                    NewData = encripter.XE(NewData, "");
                }

                // Append false overwrites or creates the file; WriteLine adds a newline, which
                // becomes part of the text ReadFile later returns. Exceptions propagate, so true
                // only says the gate passed and the write finished.
                var sw = new StreamWriter(Rta, Append);
                sw.WriteLine(NewData);
                sw.Close();
                sw.Dispose();
                return true;
            }

            return false;
        }

        public bool SaveFile(string data, string folder, string file, bool appends, bool encripted, out string fleNme, Environment.SpecialFolder FDR = Environment.SpecialFolder.LocalApplicationData)
        {
            if (_Comun.ValK())
            {
                // An empty folder puts the file directly in the special folder; a null folder
                // throws on Length. Missing folders are created before the file is opened.
                string fldr = Environment.GetFolderPath(FDR);
                if (folder.Length > 0)
                    fldr = Path.Combine(fldr, folder);
                if (!Directory.Exists(fldr))
                    Directory.CreateDirectory(fldr);
                string flle = Path.Combine(fldr, file);
                using (var sw = new StreamWriter(flle, appends))
                {
                    // The file is already opened, and truncated when appends is false, before the
                    // data goes through Encripter.XE.
                    if (encripted)
                    {
                        var encripter = new Encripter(_lps, "");
                        data = encripter.XE(data, "");
                    }

                    sw.WriteLine(data);
                }

                fleNme = flle;
                // fleNme receives the full path, and the result is whether the file exists after
                // writing.
                return File.Exists(flle);
            }

            fleNme = "";
            return false;
        }

        public bool SaveFile(string b64data, string folder, string file, out string fleNme, Environment.SpecialFolder FDR = Environment.SpecialFolder.LocalApplicationData)
        {
            if (_Comun.ValK())
            {
                string fldr = Environment.GetFolderPath(FDR);
                if (folder.Length > 0)
                    fldr = Path.Combine(fldr, folder);
                if (!Directory.Exists(fldr))
                    Directory.CreateDirectory(fldr);
                string flle = Path.Combine(fldr, file);
                // Decoding happens before the file is touched, so invalid Base64 throws
                // FormatException without creating or overwriting anything; WriteAllBytes always
                // replaces existing content.
                var bte = Convert.FromBase64String(b64data);
                File.WriteAllBytes(flle, bte);
                fleNme = flle;
                return File.Exists(flle);
            }

            fleNme = "";
            return false;
        }

        public bool SaveFile(Stream data, string folder, string file, out string fleNme, Environment.SpecialFolder FDR = Environment.SpecialFolder.LocalApplicationData)
        {
            if (_Comun.ValK())
            {
                string fldr = Environment.GetFolderPath(FDR);
                if (folder.Length > 0)
                    fldr = Path.Combine(fldr, folder);
                if (!Directory.Exists(fldr))
                    Directory.CreateDirectory(fldr);
                string flle = Path.Combine(fldr, file);
                using (var fileStream = new FileStream(flle, FileMode.Create, FileAccess.Write))
                {
                    // Copies from the stream's current position, unlike StreamToByte and
                    // StreamToBAse64, which rewind first; FileMode.Create replaces any existing
                    // file.
                    data.CopyTo(fileStream);
                }

                fleNme = flle;
                return File.Exists(flle);
            }

            fleNme = "";
            return false;
        }

        public string ReadFile(string Rta, bool encripted = false)
        {
            if (_Comun.ValK())
            {
                // A missing file gives "" rather than an error; StreamReader detects the encoding
                // from a byte-order mark and otherwise reads UTF-8.
                if (File.Exists(Rta))
                {
                    string R = "";
                    using (var sr = new StreamReader(Rta))
                    {
                        R = sr.ReadToEnd();
                        if (encripted)
                        {
                            var encripter = new Encripter(_lps, "");
                            // Encripter.XD receives the whole file text, including the trailing
                            // newline the SaveFile overloads write.
                            R = encripter.XD(R, "");
                        }
                    }

                    return R;
                }

                return "";
            }

            return "";
        }

        public string ReadFile(string folder, string file, bool encripted, Environment.SpecialFolder FDR = Environment.SpecialFolder.LocalApplicationData)
        {
            if (_Comun.ValK())
            {
                // Builds the path the same way as the SaveFile overloads but does not create the
                // folder; a missing folder or file returns "".
                string fldr = Environment.GetFolderPath(FDR);
                if (folder.Length > 0)
                    fldr = Path.Combine(fldr, folder);
                string flle = Path.Combine(fldr, file);
                if (File.Exists(flle))
                {
                    string R = "";
                    using (var sr = new StreamReader(flle))
                    {
                        R = sr.ReadToEnd();
                        if (encripted)
                        {
                            var encripter = new Encripter(_lps, "");
                            R = encripter.XD(R, "");
                        }
                    }

                    return R;
                }

                return "";
            }

            return string.Empty;
        }

        public bool ExistsFile(string folder, string file, Environment.SpecialFolder FDR = Environment.SpecialFolder.LocalApplicationData)
        {
            if (_Comun.ValK())
            {
                // Same path rule as the SaveFile overloads, without creating anything.
                string fldr = Environment.GetFolderPath(FDR);
                if (folder.Length > 0)
                    fldr = Path.Combine(fldr, folder);
                string flle = Path.Combine(fldr, file);
                return File.Exists(flle);
            }

            return false;
        }

        public bool DeleteFile(string folder, string file, Environment.SpecialFolder FDR = Environment.SpecialFolder.LocalApplicationData)
        {
            if (_Comun.ValK())
            {
                string fldr = Environment.GetFolderPath(FDR);
                if (folder.Length > 0)
                    fldr = Path.Combine(fldr, folder);
                // The folder is created even though only a deletion is requested, so it exists
                // after the call.
                if (!Directory.Exists(fldr))
                    Directory.CreateDirectory(fldr);
                string flle = Path.Combine(fldr, file);
                if (File.Exists(flle))
                    File.Delete(flle);
                // True both when the file was deleted and when it never existed.
                return !File.Exists(flle);
            }

            return false;
        }

        public List<FileInfo> GetFiles(string folder, string ext, bool allDirs, long qDias, bool anteriores, Environment.SpecialFolder FDR = Environment.SpecialFolder.LocalApplicationData)
        {
            if (!_Comun.ValK())
                return null;
            string fldr = Environment.GetFolderPath(FDR);
            if (folder.Length > 0)
                fldr = Path.Combine(fldr, folder);
            var di = new DirectoryInfo(fldr);
            // ext is given without the dot, so "log" searches "*.log"; a missing folder makes
            // DirectoryInfo.GetFiles throw DirectoryNotFoundException.
            var fleList = di.GetFiles($"*.{ext}", allDirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            if (fleList is null)
                return new List<FileInfo>();
            if (fleList.Count() == 0)
                return new List<FileInfo>();
            // The cutoff is midnight at the start of the day reached by taking UTC now,
            // subtracting three hours and then qDias days; for example, 02:00 UTC on day D with
            // qDias 7 gives 23:00 on D-1, so the cutoff is midnight on D-8. Files are compared by
            // LastAccessTime, strictly before the cutoff here, and strictly after it below, sorted
            // by name.
            if (anteriores)
                return fleList.Where(file => file.LastAccessTime < new DateTime(DateTime.UtcNow.AddHours(-3.0).AddDays(0L - qDias).Year, DateTime.UtcNow.AddHours(-3.0).AddDays(0L - qDias).Month, DateTime.UtcNow.AddHours(-3.0).AddDays(0L - qDias).Day, 0, 0, 0)).OrderBy(file => file.Name).ToList();
            return fleList.Where(file => file.LastAccessTime > new DateTime(DateTime.UtcNow.AddHours(-3.0).AddDays(0L - qDias).Year, DateTime.UtcNow.AddHours(-3.0).AddDays(0L - qDias).Month, DateTime.UtcNow.AddHours(-3.0).AddDays(0L - qDias).Day, 0, 0, 0)).OrderBy(file => file.Name).ToList();
        }

        public DateTime YYYY_MM_DD_HH_MM_TO_DATE(string Date)
        {
            if (!_Comun.ValK())
                return default;
            try
            {
                // Splits on single spaces; anything other than exactly two parts ignores the time
                // and gives midnight, and seconds are always 0.
                string[] Fragments = Regex.Split(Date, " ");
                int Year = 2020, Month = 1, Day = 1, Hour = 0, Minute = 0, Second = 0, DayPlus = 0;
                string FDate = Fragments[0];
                // Fixed offsets expect "yyyy?MM?dd", with any separator at positions 4 and 7, and
                // a time of "HH?mm".
                Year = Convert.ToInt32(FDate.Substring(0, 4));
                Month = Convert.ToInt32(FDate.Substring(5, 2));
                Day = Convert.ToInt32(FDate.Substring(8, 2));
                if (Fragments.Length == 2)
                {
                    string FTime = Fragments[1];
                    Hour = Convert.ToInt32(FTime.Substring(0, 2));
                    Minute = Convert.ToInt32(FTime.Substring(3, 2));
                }

                // An hour of 24 is read as midnight of the following day, so 24:00 on the last day
                // of a month rolls into the next month through AddDays.
                if (Hour == 24)
                {
                    Hour = 0;
                    DayPlus = 1;
                }

                var R = new DateTime(Year, Month, Day, Hour, Minute, Second);
                R = R.AddDays(DayPlus);
                return R;
            }
            catch
            {
                // Any parse or range error returns default(DateTime), which is DateTime.MinValue.
                return default;
            }
        }

        public DateTime ANSI_TO_DATE(string Date)
        {
            if (!_Comun.ValK())
                return default;
            try
            {
                string[] Fragments = Regex.Split(Date, " ");
                int Year = 2020, Month = 1, Day = 1, Hour = 0, Minute = 0, Second = 0;
                string FDate = Fragments[0];
                // Expects a compact "yyyyMMdd" date and an optional "HH:mm:ss" time read at
                // offsets 0, 3 and 6; unlike YYYY_MM_DD_HH_MM_TO_DATE, hour 24 is not accepted and
                // ends in default(DateTime).
                Year = Convert.ToInt32(FDate.Substring(0, 4));
                Month = Convert.ToInt32(FDate.Substring(4, 2));
                Day = Convert.ToInt32(FDate.Substring(6, 2));
                if (Fragments.Length == 2)
                {
                    string FTime = Fragments[1];
                    Hour = Convert.ToInt32(FTime.Substring(0, 2));
                    Minute = Convert.ToInt32(FTime.Substring(3, 2));
                    Second = Convert.ToInt32(FTime.Substring(6, 2));
                }

                var R = new DateTime(Year, Month, Day, Hour, Minute, Second);
                return R;
            }
            catch
            {
                return default;
            }
        }

        public string GetSql_String(object Item, string defaulted = "NULL")
        {
            if (!_Comun.ValK())
                return "";
            // Null, DBNull and blank strings return defaulted unquoted, so the caller gets the SQL
            // keyword NULL instead of '' by default.
            if (Nothing_DBNull_Empty(Item))
                return defaulted;
            // Doubling each apostrophe keeps the literal intact: O'Neil becomes 'O''Neil'.
            return "'" + Convert.ToString(Item).Replace("'", "''") + "'";
        }

        public string GetSql_Number(object Item, string defaulted = "NULL")
        {
            if (!_Comun.ValK())
                return "";
            if (Nothing_DBNull_Empty(Item))
                return defaulted;
            // Rounds to at most four decimals, so 3.14159 gives "3.1416" and 2.0 gives "2". The
            // digits are written with the invariant culture, so the decimal separator is always a
            // dot whatever culture the constructor set.
            return Convert.ToDouble(Item).ToString("0.####", CultureInfo.InvariantCulture);
        }

        public string GetSql_Boolean(object Item, string defaulted = "NULL")
        {
            if (!_Comun.ValK())
                return "";
            if (Nothing_DBNull_Empty(Item))
                return defaulted;
            // Convert.ToBoolean accepts bools, numbers (non-zero is true) and the strings
            // "True"/"False", but the string "1" throws FormatException, unlike ConvertToBoolean;
            // the result is quoted as '1' or '0'.
            return "'" + (Convert.ToBoolean(Item) ? "1" : "0") + "'";
        }

        public string GetSql_DateTime(object Item, string defaulted = "NULL", string format = "yyyyMMdd HH:mm:ss")
        {
            if (!_Comun.ValK())
                return "";
            if (Nothing_DBNull_Empty(Item))
                return defaulted;
            // A string Item is parsed with the current culture, and the ':' in the default format
            // is the culture's time separator, so the output can vary with the culture set in the
            // constructor.
            return "'" + Convert.ToDateTime(Item).ToString(format) + "'";
        }

        public string Base64Encode(string plainText)
        {
            if (!_Comun.ValK())
                return "";
            // Uses UTF-8, unlike the UTF-16 helpers above, so Base64 from here and from
            // StreamToBAse64 over Unicode text do not match; null input throws.
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        public string Base64Decode(string base64EncodedData)
        {
            if (!_Comun.ValK())
                return "";
            // Invalid Base64 throws FormatException, and bytes are read back as UTF-8 to mirror
            // Base64Encode.
            byte[] base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }
    }
}
