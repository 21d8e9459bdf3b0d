/*
 * Passes SQL command text, or function-call fields, to remote HTTP services and turns their
 * replies into a DataTable, a string, an int or a set of mail settings. The public Connect_*
 * methods forward to private GetApi_* and PutApi_* methods. Those send a GET to _API_URL plus
 * "api/Generic", with the connection string and command carried in headers, and read back JSON.
 * The *_Functions methods instead POST a delimited text body to _POSTER_URL. GetApi_Mail and
 * ContactAPI reach other paths under the same API base. The URLs and timeouts are fixed in the
 * constructor, each method checks _Comun.ValK() before doing any work, and failed attempts are
 * retried by the method calling itself with a rising qt counter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Threading;

namespace TB
{
    /// <summary>
    /// Holds the endpoint addresses and timeouts for one configuration. Every result goes back
    /// through ref or out parameters alongside a bool success flag, so callers must check the flag
    /// before trusting the value.
    /// </summary>
    public class Sql
    {
        /// <summary>
        /// Gate object whose ValK() result decides whether the constructor finishes setting up and
        /// whether any method does real work.
        /// </summary>
        public readonly Common _Comun;
        /// <summary>
        /// Kept only when ValK() passes in the constructor; the same value is also handed to
        /// Common, Tools and Encripter.
        /// </summary>
        private readonly string _lps;
        /// <summary>
        /// Created only when ValK() passes, so it stays null otherwise; every method that uses it
        /// checks ValK() first.
        /// </summary>
        private readonly Encripter iEncripter;
        private readonly Tools iTools;

        /// <summary>
        /// Base address for the POST-based *_Functions calls, joined directly with "?Type=..." in
        /// those methods.
        /// </summary>
        private readonly string _POSTER_URL = string.Empty;
        /// <summary>
        /// Base address for the api/Generic, api/Mailer and ContactAPI calls, joined directly with
        /// "api/", so it needs its own trailing slash.
        /// </summary>
        private readonly string _API_URL = string.Empty;
        /// <summary>
        /// Timeouts in seconds. Create_CString uses them as seconds, while the HTTP methods
        /// multiply them by 1000 to get milliseconds, so 10 becomes 10000.
        /// </summary>
        private readonly int _SQL_TOUT = 10;
        private readonly int _SQL_TOUT_TEST = 5;
        /// <summary>
        /// A zero timeout argument, or an empty or missing URL as judged by iTools.ConvertNothings,
        /// keeps the field's default. For example, new Sql(k, api, "", 0, 3) keeps _SQL_TOUT at 10,
        /// sets _SQL_TOUT_TEST to 3 and leaves _POSTER_URL empty.
        /// </summary>
        public Sql(string _lps, string API_URL, string POSTER_URL, int _SQL_TOUT = 0, int _SQL_TOUT_TEST = 0)
        {
            this._Comun = new Common(_lps);
            // When ValK() fails, none of the fields below are set and the thread culture is left
            // alone. The helper objects stay null and both URLs stay empty.
            if (_Comun.ValK())
            {
                this._lps = _lps;
                this.iTools = new Tools(_lps);
                this.iEncripter = new Encripter(_lps);


                // The URL replaces the empty default only when ConvertNothings turns it into
                // something other than "", so null and empty inputs leave the field empty.
                if(iTools.ConvertNothings(API_URL, "") != "")
                {
                    this._API_URL = API_URL;
                }

                if (iTools.ConvertNothings(POSTER_URL, "") != "")
                {
                    this._POSTER_URL = POSTER_URL;
                }

                // The readonly fields can only be written here, so zero is treated as "not given"
                // rather than as a real timeout.
                if (_SQL_TOUT != 0)
                {
                    this._SQL_TOUT = _SQL_TOUT;
                }

                if (_SQL_TOUT_TEST != 0)
                {
                    this._SQL_TOUT_TEST = _SQL_TOUT_TEST;
                }
                // This is a process-wide ServicePointManager setting. It makes the POST requests
                // send their body straight away instead of first waiting for a 100-Continue reply.
                System.Net.ServicePointManager.Expect100Continue = false;
                // Only the thread running the constructor gets this culture. It governs
                // culture-sensitive formatting, such as the double written into Create_CString's
                // timeout, on that thread.
                System.Globalization.CultureInfo CurrCulture = TB.Common.GetGlobalVariables();
                System.Threading.Thread.CurrentThread.CurrentCulture = CurrCulture;
                System.Threading.Thread.CurrentThread.CurrentUICulture = CurrCulture;
            }
        }
        /// <summary>
        /// Checks connectivity by round-tripping a fixed query through GetApi_DataTable, under
        /// product norraRix and with the shorter test timeout. It returns true only when the reply
        /// is exactly one row and one column whose Resultado value reads "OK". Any other shape, a
        /// failed call, or a failed ValK() returns false.
        /// </summary>
        public bool HayInternet(string CS)
        {
            if (this._Comun.ValK())
            {
                System.Data.DataTable dTemp = new System.Data.DataTable("RETURN");
                // is4Test is passed as true, so each attempt uses _SQL_TOUT_TEST, 5 seconds by
                // default. Because GetApi_DataTable retries up to three more times, the worst-case
                // wait is about four times that.
                if (GetApi_DataTable(CS, "Select 'OK' As Resultado", ref dTemp, Product_Data.norraRix, true))
                {
                    if (dTemp.Rows.Count == 1)
                    {
                        if (dTemp.Columns.Count == 1)
                        {
                            // The column is looked up by name, so it relies on the server keeping
                            // the alias Resultado from the query text.
                            if (Convert.ToString(dTemp.Rows[0].ItemArray[dTemp.Columns["Resultado"].Ordinal]) == "OK")
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Builds a SQL Server connection string for later use as the CS argument of the other
        /// methods. When isEnc is true, all four parts are first passed through iEncripter.XD. It
        /// returns an empty string when ValK() fails.
        /// </summary>
        public string Create_CString(string DS, string Cat, string User, string Pwd, bool isEnc, bool is4Test)
        {
            if (this._Comun.ValK())
            {
                if(isEnc)
                {
                    DS = iEncripter.XD(DS);
                    Cat = iEncripter.XD(Cat);
                    User = iEncripter.XD(User);
                    Pwd = iEncripter.XD(Pwd);
                }
                // Seconds, not milliseconds. The test flag picks the shorter value, for example 5
                // instead of 10 with the defaults.
                double TOUT = is4Test ? this._SQL_TOUT_TEST : this._SQL_TOUT;
                var CSB = new System.Data.SqlClient.SqlConnectionStringBuilder { DataSource = DS, InitialCatalog = Cat, PersistSecurityInfo = true, UserID = User, Password = Pwd };
                // The timeout is appended after the builder's own output. With the defaults and
                // is4Test false, the string ends in ";Connection Timeout=10".
                return CSB.ConnectionString + ";Connection Timeout=" + TOUT;
            }
            else
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Thin wrapper: a GET to api/Generic that asks for a table (TDC DataTable). DT receives
        /// the result, or a table named ERROR or EMPTY.
        /// </summary>
        public bool Connect_Retrieve(string CS, string TxtDoIt, ref System.Data.DataTable DT, Product_Data PData, bool is4Test = false)
        {
            return GetApi_DataTable(CS, TxtDoIt, ref DT, PData, is4Test);
        }
        /// <summary>
        /// Thin wrapper: asks api/Generic for an int result (TDC Int). It is retried only on
        /// connect or name-resolution failures, as GetApi_Int explains.
        /// </summary>
        public bool Connect_Execute(string CS, string TxtDoIt, ref int QItems, Product_Data PData, bool is4Test = false)
        {
            return GetApi_Int(CS, TxtDoIt, ref QItems, PData, is4Test);
        }
        /// <summary>
        /// Thin wrapper: asks api/Generic for a string result (TDC String). TxtGetBack becomes ""
        /// on failure or on an empty reply.
        /// </summary>
        public bool Connect_Read(string CS, string TxtDoIt, ref string TxtGetBack, Product_Data PData, bool is4Test = false)
        {
            return GetApi_String(CS, TxtDoIt, ref TxtGetBack, PData, is4Test);
        }
        /// <summary>
        /// POSTs a function call to _POSTER_URL with Type=FUNCTIONS_DATATABLE and reads the reply
        /// as DataSet XML. A reply that begins with "False", or an empty reply, returns false.
        /// Otherwise DT takes the RETURN table from that XML.
        /// </summary>
        public bool Connect_Retrieve_Functions(string AUTOM, string FUNCTION_API, string FUNCTION_NME, string FUNCTION_PARAMS, ref System.Data.DataTable DT, bool is4Test = false, int qt = 0)
        {
            if (this._Comun.ValK())
            {
                // DT is reset before any network work, so every failure path, retries included,
                // leaves the caller an empty RETURN table rather than the table it passed in.
                DT = new System.Data.DataTable("RETURN");
                string url = this._POSTER_URL;
                try
                {
                    System.Net.HttpWebRequest MItem = HttpWebRequest.Create(url + "?Type=FUNCTIONS_DATATABLE") as System.Net.HttpWebRequest;
                    // Seconds become milliseconds for both timeouts. For example, _SQL_TOUT 10
                    // gives 10000 ms for connecting and for each read or write.
                    int TOUT = (is4Test ? this._SQL_TOUT_TEST : this._SQL_TOUT) * 1000;
                    MItem.ReadWriteTimeout = TOUT;
                    MItem.Timeout = TOUT;
                    MItem.KeepAlive = false;
                    MItem.UserAgent = "iSQL";
                    MItem.UseDefaultCredentials = true;

                    // The body joins four fields with "<SPLITSTREAM>". Only AUTOM goes through
                    // iEncripter.XE; the other three are sent as given. A field that itself
                    // contains the marker would shift the split on the receiving side.
                    string SXML = iEncripter.XE(AUTOM) + "<SPLITSTREAM>" + FUNCTION_API + "<SPLITSTREAM>" + FUNCTION_NME + "<SPLITSTREAM>" + FUNCTION_PARAMS;
                    byte[] _binaryTemp = iTools.UnicodeStringToBytes(SXML);
                    MItem.Method = "POST";
                    MItem.Proxy = null;
                    // ContentLength must equal the byte count written below, so it comes from the
                    // converted array rather than from the string length.
                    MItem.ContentLength = _binaryTemp.Length;
                    MItem.ContentType = "text/xml";
                    Stream requestStream = MItem.GetRequestStream();
                    requestStream.Write(_binaryTemp, 0, _binaryTemp.Length);
                    requestStream.Close();

                    System.Net.HttpWebResponse _Response = MItem.GetResponse() as System.Net.HttpWebResponse;
                    StreamReader Lector = new StreamReader(_Response.GetResponseStream());
                    string _Text = Lector.ReadToEnd();
                    _Response.Close();
                    Lector.Dispose();
                    _Response = null;

                    // The reply's first text decides the outcome: "False" at the start, which is
                    // what Convert.ToString(false) gives, means failure; anything else is treated
                    // as XML.
                    if (_Text.Length > 0)
                    {
                        if (_Text.StartsWith(Convert.ToString(false)) == true)
                        {
                            return false;
                        }
                        else
                        {
                            System.Data.DataSet tmpData = new System.Data.DataSet("EXPORTER");
                            StringReader TextReader = new StringReader(_Text);
                            // ReadXml fills a fresh DataSet from the reply text. Malformed XML
                            // throws here, which sends control to the catch and so to a retry.
                            tmpData.ReadXml(TextReader);
                            _Text = null;
                            TextReader.Close();
                            TextReader.Dispose();
                            TextReader = null;
                            // If the XML holds no table named RETURN, an empty RETURN table is
                            // returned with true, so success does not promise any rows.
                            DT = tmpData.Tables["RETURN"];
                            if (DT == null) { DT = new System.Data.DataTable("RETURN"); }
                            return true;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (System.Exception)
                {
                    // qt starts at 0, and each failure calls again with qt+1 until qt reaches 3,
                    // so there are at most four attempts in all. Any exception counts, including a
                    // parse error or a missing poster URL, because "?Type=..." alone cannot be
                    // made into a request address.
                    if (qt < 3)
                    {
                        return Connect_Retrieve_Functions(AUTOM, FUNCTION_API, FUNCTION_NME, FUNCTION_PARAMS, ref DT, is4Test, qt + 1);
                    }
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Same POST and body format as Connect_Retrieve_Functions, but with
        /// Type=FUNCTIONS_RESPONSE, and the reply text is returned as a plain string. CNAF adds one
        /// extra query flag.
        /// </summary>
        public bool Connect_Read_Functions(string AUTOM, string FUNCTION_API, string FUNCTION_NME, string FUNCTION_PARAMS, ref string Returner, bool CNAF = false, bool is4Test = false, int qt = 0)
        {
            if (this._Comun.ValK())
            {
                Returner = "";
                string url = this._POSTER_URL;
                try
                {
                    string durl = url + "?Type=FUNCTIONS_RESPONSE";
                    // The flag is appended after the Type parameter, giving
                    // "?Type=FUNCTIONS_RESPONSE&CNAF=1".
                    if (CNAF) { durl = durl + "&CNAF=1"; }
                    System.Net.HttpWebRequest MItem = HttpWebRequest.Create(durl) as System.Net.HttpWebRequest;
                    int TOUT = (is4Test ? this._SQL_TOUT_TEST : this._SQL_TOUT) * 1000;
                    MItem.ReadWriteTimeout = TOUT;
                    MItem.Timeout = TOUT;
                    MItem.KeepAlive = false;
                    MItem.UserAgent = "iSQL";
                    MItem.UseDefaultCredentials = true;

                    string SXML = iEncripter.XE(AUTOM) + "<SPLITSTREAM>" + FUNCTION_API + "<SPLITSTREAM>" + FUNCTION_NME + "<SPLITSTREAM>" + FUNCTION_PARAMS;
                    byte[] _binaryTemp = iTools.UnicodeStringToBytes(SXML);
                    MItem.Method = "POST";
                    MItem.Proxy = null;
                    MItem.ContentLength = _binaryTemp.Length;
                    MItem.ContentType = "text/xml";
                    Stream requestStream = MItem.GetRequestStream();
                    requestStream.Write(_binaryTemp, 0, _binaryTemp.Length);
                    requestStream.Close();

                    System.Net.HttpWebResponse _Response = MItem.GetResponse() as System.Net.HttpWebResponse;
                    StreamReader Lector = new StreamReader(_Response.GetResponseStream());
                    string _Text = Lector.ReadToEnd();
                    _Response.Close();
                    Lector.Dispose();
                    _Response = null;

                    if (_Text.Length > 0)
                    {
                        if (_Text.StartsWith(Convert.ToString(false)) == true)
                        {
                            return false;
                        }
                        else
                        {
                            // A reply of exactly "True" means success with no payload, so Returner
                            // becomes "" instead of the literal text. A reply such as "True:x" is
                            // returned unchanged.
                            if (_Text == Convert.ToString(true)) { _Text = ""; }
                            Returner = _Text;
                            return true;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (System.Exception)
                {
                    if (qt < 3)
                    {
                        return Connect_Read_Functions(AUTOM, FUNCTION_API, FUNCTION_NME, FUNCTION_PARAMS, ref Returner, CNAF, is4Test, qt + 1);
                    }
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Same POST and body format with Type=FUNCTIONS_JSON. The reply is handed back as raw text
        /// with no JSON parsing, so malformed JSON still counts as success here.
        /// </summary>
        public bool Connect_Retrieve_Functions_JSON(string AUTOM, string FUNCTION_API, string FUNCTION_NME, string FUNCTION_PARAMS, ref string JSON, bool is4Test = false, int qt = 0)
        {
            if (this._Comun.ValK())
            {
                JSON = "";
                string url = this._POSTER_URL;
                try
                {
                    System.Net.HttpWebRequest MItem = HttpWebRequest.Create(url + "?Type=FUNCTIONS_JSON") as System.Net.HttpWebRequest;
                    int TOUT = (is4Test ? this._SQL_TOUT_TEST : this._SQL_TOUT) * 1000;
                    MItem.ReadWriteTimeout = TOUT;
                    MItem.Timeout = TOUT;
                    MItem.KeepAlive = false;
                    MItem.UserAgent = "iSQL";
                    MItem.UseDefaultCredentials = true;

                    string SXML = iEncripter.XE(AUTOM) + "<SPLITSTREAM>" + FUNCTION_API + "<SPLITSTREAM>" + FUNCTION_NME + "<SPLITSTREAM>" + FUNCTION_PARAMS;
                    byte[] _binaryTemp = iTools.UnicodeStringToBytes(SXML);
                    MItem.Method = "POST";
                    MItem.Proxy = null;
                    MItem.ContentLength = _binaryTemp.Length;
                    MItem.ContentType = "text/xml";
                    Stream requestStream = MItem.GetRequestStream();
                    requestStream.Write(_binaryTemp, 0, _binaryTemp.Length);
                    requestStream.Close();

                    System.Net.HttpWebResponse _Response = MItem.GetResponse() as System.Net.HttpWebResponse;
                    StreamReader Lector = new StreamReader(_Response.GetResponseStream());
                    string _Text = Lector.ReadToEnd();
                    _Response.Close();
                    Lector.Dispose();
                    _Response = null;

                    if (_Text.Length > 0)
                    {
                        if(_Text.StartsWith(Convert.ToString(false)) == true)
                        {
                            return false;
                        }
                        else
                        {
                            // Any non-empty reply not starting with "False" is returned as-is.
                            JSON = _Text;
                            return true;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (System.Exception)
                {
                    if(qt < 3)
                    {
                        return Connect_Retrieve_Functions_JSON(AUTOM, FUNCTION_API, FUNCTION_NME, FUNCTION_PARAMS, ref JSON, is4Test, qt + 1);
                    }
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// The PutApi_* wrappers differ from the plain Connect_* ones in carrying LOP both ways. It
        /// goes out through XE in the LDP header, and on a non-empty reply it is replaced by the
        /// server's Lister serialized as JSON.
        /// </summary>
        public bool Connect_Retrieve_Functions_API(string CS, string TxtDoIt, ref System.Data.DataTable ObjGetBack, ref string LOP, Product_Data PData, bool is4Test = false)
        {
            return PutApi_DataTable(CS, TxtDoIt, ref ObjGetBack, ref LOP, PData, is4Test);
        }
        /// <summary>
        /// String variant of the LOP-carrying call. On an empty reply, LOP keeps what the caller
        /// passed in.
        /// </summary>
        public bool Connect_Read_Functions_API(string CS, string TxtDoIt, ref string ObjGetBack, ref string LOP, Product_Data PData, bool is4Test = false)
        {
            return PutApi_String(CS, TxtDoIt, ref ObjGetBack, ref LOP, PData, is4Test);
        }
        /// <summary>
        /// Int variant of the LOP-carrying call; its retry is limited to connect and
        /// name-resolution failures, like GetApi_Int.
        /// </summary>
        public bool Connect_Execute_Functions_API(string CS, string TxtDoIt, ref int ObjGetBack, ref string LOP, Product_Data PData, bool is4Test = false)
        {
            return PutApi_Int(CS, TxtDoIt, ref ObjGetBack, ref LOP, PData, is4Test);
        }
        /// <summary>
        /// Fetches mail settings for Destino through api/Mailer. Every out value is given a default
        /// first, so the caller gets "", 0 and false on any failure.
        /// </summary>
        public bool Connect_Api_Mail(string CS, Product_Data PData, int Destino, out string Mail_Address,
            out string Mail_Shower, out string Mail_User, out string Mail_Password, out string Mail_Smtp, out int Mail_Port, out int Mail_TimeOut, out bool Mail_SSL, bool is4Test = false)
        {
            return GetApi_Mail(CS, PData, Destino, out Mail_Address,
                out Mail_Shower, out Mail_User, out Mail_Password, out Mail_Smtp, out Mail_Port, out Mail_TimeOut, out Mail_SSL, is4Test);
        }
        /// <summary>
        /// Sends TxtDoIt with the connection string CS to api/Generic and reads the reply as a JSON
        /// table. Failures set ObjGetBack to a table named ERROR, and an empty reply gives one
        /// named EMPTY, so callers can tell these apart from a real result by TableName.
        /// </summary>
        private bool GetApi_DataTable(string CS, string TxtDoIt, ref System.Data.DataTable ObjGetBack, Product_Data PData, bool is4Test = false, int qt = 0) 
        {
            if (!this._Comun.ValK())
            {
                // The ValK() and missing-URL checks come before the try, so these failures return
                // at once and are not retried.
                ObjGetBack = new System.Data.DataTable("ERROR");
                return false;
            }
            // A null URL is folded into "" so that one comparison covers both.
            string BASE_URL = _API_URL ?? "";
            if (BASE_URL == "")
            {
                ObjGetBack = new System.Data.DataTable("ERROR");
                return false;
            }
            try
            {
                // The current UTC time is moved back 3 hours and then forward 30 minutes, a net
                // shift of 2 hours 30 minutes. For example, 12:00:00 UTC becomes 09:30:00 and
                // formats as the date digits followed by 093000. The same stamp goes into both
                // tokens below.
                var mDate = System.DateTime.UtcNow;
                mDate = mDate.AddHours(-3);
                mDate = mDate.AddMinutes(30);
                string nDate = mDate.ToString("yyyyMMddHHmmss");
                int TOUT = (is4Test ? this._SQL_TOUT_TEST : this._SQL_TOUT) * 1000;

                // A GET with no body. Everything the server needs travels in the headers added
                // below.
                System.Net.HttpWebRequest MItem = WebRequest.Create(new Uri(BASE_URL + "api/Generic")) as System.Net.HttpWebRequest;
                MItem.ReadWriteTimeout = TOUT;
                MItem.Timeout = TOUT;
                MItem.KeepAlive = false;
                MItem.UserAgent = "iSQL";
                MItem.UseDefaultCredentials = true;
                MItem.Method = "GET";

                // Two different markers separate parts: "<#SPLIT-STREAM#>" here and
                // "<SPLITSTREAM>" in the POST bodies. Access carries the stamp and connection
                // string; Refresh carries the command and the same stamp.
                string Access = nDate + "<#SPLIT-STREAM#>" + CS;
                string Refresh = TxtDoIt + "<#SPLIT-STREAM#>" + nDate;

                // The second argument to XE joins the TDC number and the product number as digit
                // strings. For example, DataTable (0) with iGestion (1001) gives "01001". Refresh
                // is then passed through XE with the already transformed Access, so Access must be
                // done first.
                Access = iEncripter.XE(Access, ((int)TDC_API.DataTable).ToString() + ((int)PData).ToString());
                Refresh = iEncripter.XE(Refresh, Access);
                // Product_Id and TDC are also sent as plain numbers next to the two tokens,
                // matching the digits used in the XE argument above.
                MItem.Headers.Add("Access_Token", Access);
                MItem.Headers.Add("Refresh_Token", Refresh);
                MItem.Headers.Add("Product_Id", Convert.ToInt32(PData).ToString());
                MItem.Headers.Add("TDC", Convert.ToInt32(TDC_API.DataTable).ToString());
                MItem.Proxy = null;
                
                var _Response = MItem.GetResponse() as System.Net.HttpWebResponse;
                // HttpWebRequest.GetResponse throws a WebException for error status codes, so
                // those go to the catch. This branch separates 200 from other success codes, which
                // end as ERROR without a retry.
                if (_Response.StatusCode == HttpStatusCode.OK)
                {
                    StreamReader Lector = new StreamReader(_Response.GetResponseStream());
                    string _Text = Lector.ReadToEnd();
                    _Response.Close();
                    Lector.Dispose();
                    _Response = null;
                    if (!string.IsNullOrEmpty(_Text))
                    {
                        // The text is parsed and written back out before deserializing, so invalid
                        // JSON throws here. Newtonsoft's DataTable conversion expects an array of
                        // row objects.
                        string parsedContent = JToken.Parse(_Text).ToString();
                        ObjGetBack = JsonConvert.DeserializeObject<System.Data.DataTable>(parsedContent);
                    }
                    else
                    {
                        // An empty body still counts as success; only the table name marks that
                        // nothing came back.
                        ObjGetBack = new System.Data.DataTable("EMPTY");
                    }
                    return true;
                }
                // Reached for success codes other than 200. The response is closed and ERROR is
                // returned without a retry.
                _Response.Close();
                ObjGetBack = new System.Data.DataTable("ERROR");
                return false;
            }
            catch (System.Exception)
            {
                // Up to three more attempts, four in all, and any exception counts, including a
                // JSON parse failure.
                if (qt < 3)
                {
                    return GetApi_DataTable(CS, TxtDoIt, ref ObjGetBack, PData, is4Test, qt + 1);
                }
                ObjGetBack = new System.Data.DataTable("ERROR");
                return false;
            }
        }
        /// <summary>
        /// Same request as GetApi_DataTable but with TDC String, both in the XE argument and in the
        /// header. The reply's JSON is handed back as re-formatted text.
        /// </summary>
        private bool GetApi_String(string CS, string TxtDoIt, ref string ObjGetBack, Product_Data PData, bool is4Test = false, int qt = 0)
        {
            if (!this._Comun.ValK())
            {
                ObjGetBack = "";
                return false;
            }
            string BASE_URL = _API_URL ?? "";
            if (BASE_URL == "")
            {
                ObjGetBack = "";
                return false;
            }
            try
            {
                var mDate = System.DateTime.UtcNow;
                mDate = mDate.AddHours(-3);
                mDate = mDate.AddMinutes(30);
                string nDate = mDate.ToString("yyyyMMddHHmmss");
                int TOUT = (is4Test ? this._SQL_TOUT_TEST : this._SQL_TOUT) * 1000;

                System.Net.HttpWebRequest MItem = WebRequest.Create(new Uri(BASE_URL + "api/Generic")) as System.Net.HttpWebRequest;
                MItem.ReadWriteTimeout = TOUT;
                MItem.Timeout = TOUT;
                MItem.KeepAlive = false;
                MItem.UserAgent = "iSQL";
                MItem.UseDefaultCredentials = true;
                MItem.Method = "GET";

                string Access = nDate + "<#SPLIT-STREAM#>" + CS;
                string Refresh = TxtDoIt + "<#SPLIT-STREAM#>" + nDate;

                Access = iEncripter.XE(Access, ((int)TDC_API.String).ToString() + ((int)PData).ToString());
                Refresh = iEncripter.XE(Refresh, Access);
                MItem.Headers.Add("Access_Token", Access);
                MItem.Headers.Add("Refresh_Token", Refresh);
                MItem.Headers.Add("Product_Id", Convert.ToInt32(PData).ToString());
                MItem.Headers.Add("TDC", Convert.ToInt32(TDC_API.String).ToString());
                MItem.Proxy = null;

                var _Response = MItem.GetResponse() as System.Net.HttpWebResponse;
                if (_Response.StatusCode == HttpStatusCode.OK)
                {
                    StreamReader Lector = new StreamReader(_Response.GetResponseStream());
                    string _Text = Lector.ReadToEnd();
                    _Response.Close();
                    Lector.Dispose();
                    _Response = null;
                    if (!string.IsNullOrEmpty(_Text))
                    {
                        // JToken.ToString() re-formats the parsed JSON, so the caller gets
                        // Newtonsoft's indented form, not the exact bytes the server sent.
                        string parsedContent = JToken.Parse(_Text).ToString();
                        ObjGetBack = parsedContent;
                    }
                    else
                    {
                        ObjGetBack = "";
                    }
                    return true;
                }
                _Response.Close();
                ObjGetBack = "";
                return false;
            }
            catch (System.Exception)
            {
                if (qt < 3)
                {
                    return GetApi_String(CS, TxtDoIt, ref ObjGetBack, PData, is4Test, qt + 1);
                }
                ObjGetBack = "";
                return false;
            }
        }
        /// <summary>
        /// Same request as GetApi_DataTable with TDC Int. The reply is parsed as JSON and then
        /// converted to an int.
        /// </summary>
        private bool GetApi_Int(string CS, string TxtDoIt, ref int ObjGetBack, Product_Data PData, bool is4Test = false, int qt = 0)
        {
            if (!this._Comun.ValK())
            {
                ObjGetBack = 0;
                return false;
            }
            string BASE_URL = _API_URL ?? "";
            if (BASE_URL == "")
            {
                ObjGetBack = 0;
                return false;
            }
            try
            {
                var mDate = System.DateTime.UtcNow;
                mDate = mDate.AddHours(-3);
                mDate = mDate.AddMinutes(30);
                string nDate = mDate.ToString("yyyyMMddHHmmss");
                int TOUT = (is4Test ? this._SQL_TOUT_TEST : this._SQL_TOUT) * 1000;

                System.Net.HttpWebRequest MItem = WebRequest.Create(new Uri(BASE_URL + "api/Generic")) as System.Net.HttpWebRequest;
                MItem.ReadWriteTimeout = TOUT;
                MItem.Timeout = TOUT;
                MItem.KeepAlive = false;
                MItem.UserAgent = "iSQL";
                MItem.UseDefaultCredentials = true;
                MItem.Method = "GET";

                string Access = nDate + "<#SPLIT-STREAM#>" + CS;
                string Refresh = TxtDoIt + "<#SPLIT-STREAM#>" + nDate;

                Access = iEncripter.XE(Access, ((int)TDC_API.Int).ToString() + ((int)PData).ToString());
                Refresh = iEncripter.XE(Refresh, Access);
                MItem.Headers.Add("Access_Token", Access);
                MItem.Headers.Add("Refresh_Token", Refresh);
                MItem.Headers.Add("Product_Id", Convert.ToInt32(PData).ToString());
                MItem.Headers.Add("TDC", Convert.ToInt32(TDC_API.Int).ToString());
                MItem.Proxy = null;

                var _Response = MItem.GetResponse() as System.Net.HttpWebResponse;
                if (_Response.StatusCode == HttpStatusCode.OK)
                {
                    StreamReader Lector = new StreamReader(_Response.GetResponseStream());
                    string _Text = Lector.ReadToEnd();
                    _Response.Close();
                    Lector.Dispose();
                    _Response = null;
                    if (!string.IsNullOrEmpty(_Text))
                    {
                        string parsedContent = JToken.Parse(_Text).ToString();
                        // A reply of 5 parses to a token whose text is "5", and Convert.ToInt32
                        // gives 5. Text that does not convert throws, which lands in the catch
                        // and, not being a WebException, ends as false with 0.
                        ObjGetBack = Convert.ToInt32(parsedContent);
                    }
                    else
                    {
                        ObjGetBack = 0;
                    }
                    return true;
                }
                _Response.Close();
                ObjGetBack = 0;
                return false;
            }
            catch (System.Exception ex)
            {
                // Only a request that never reached the server is sent again: once sent, the command may already have run.
                if (qt < 3 && ex is WebException wex && (wex.Status == WebExceptionStatus.ConnectFailure || wex.Status == WebExceptionStatus.NameResolutionFailure))
                {
                    return GetApi_Int(CS, TxtDoIt, ref ObjGetBack, PData, is4Test, qt + 1);
                }
                ObjGetBack = 0;
                return false;
            }
        }
        /// <summary>
        /// Like GetApi_DataTable but uses api/Generic?Tipo=1 and sends LOP in the LDP header. The
        /// reply is a wrapper object whose Returner holds the table as JSON text and whose Lister
        /// becomes the new LOP.
        /// </summary>
        private bool PutApi_DataTable(string CS, string TxtDoIt, ref System.Data.DataTable ObjGetBack, ref string LOP, Product_Data PData, bool is4Test = false, int qt = 0)
        {
            if (!this._Comun.ValK())
            {
                ObjGetBack = new System.Data.DataTable("ERROR");
                return false;
            }
            string BASE_URL = _API_URL ?? "";
            if (BASE_URL == "")
            {
                ObjGetBack = new System.Data.DataTable("ERROR");
                return false;
            }
            try
            {
                var mDate = System.DateTime.UtcNow;
                mDate = mDate.AddHours(-3);
                mDate = mDate.AddMinutes(30);
                string nDate = mDate.ToString("yyyyMMddHHmmss");
                int TOUT = (is4Test ? this._SQL_TOUT_TEST : this._SQL_TOUT) * 1000;

                // The Tipo=1 query is what separates these PutApi_* requests from the GetApi_*
                // ones on the same api/Generic path.
                System.Net.HttpWebRequest MItem = WebRequest.Create(new Uri(BASE_URL + "api/Generic?Tipo=1")) as System.Net.HttpWebRequest;
                MItem.ReadWriteTimeout = TOUT;
                MItem.Timeout = TOUT;
                MItem.KeepAlive = false;
                MItem.UserAgent = "iSQL";
                MItem.UseDefaultCredentials = true;
                MItem.Method = "GET";

                string Access = nDate + "<#SPLIT-STREAM#>" + CS;
                string Refresh = TxtDoIt + "<#SPLIT-STREAM#>" + nDate;

                Access = iEncripter.XE(Access, ((int)TDC_API.DataTable).ToString() + ((int)PData).ToString());
                Refresh = iEncripter.XE(Refresh, Access);
                MItem.Headers.Add("Access_Token", Access);
                MItem.Headers.Add("Refresh_Token", Refresh);
                MItem.Headers.Add("Product_Id", Convert.ToInt32(PData).ToString());
                MItem.Headers.Add("TDC", Convert.ToInt32(TDC_API.DataTable).ToString());
                // LOP is passed through XE on its own, with no second argument, unlike the two
                // tokens.
                string LDP = iEncripter.XE(LOP);
                MItem.Headers.Add("LDP", LDP);
                MItem.Proxy = null;

                var _Response = MItem.GetResponse() as System.Net.HttpWebResponse;
                if (_Response.StatusCode == HttpStatusCode.OK)
                {
                    StreamReader Lector = new StreamReader(_Response.GetResponseStream());
                    string _Text = Lector.ReadToEnd();
                    _Response.Close();
                    Lector.Dispose();
                    _Response = null;
                    if (!string.IsNullOrEmpty(_Text))
                    {
                        string parsedContent = JToken.Parse(_Text).ToString();
                        // The wrapper is read first; its Returner string is then parsed a second
                        // time as the table's own JSON, so the table arrives double-encoded inside
                        // the outer object.
                        SqlReturnParameters Params = JsonConvert.DeserializeObject<SqlReturnParameters>(parsedContent);
                        string parsedReturn = JToken.Parse(Params.Returner.ToString()).ToString();
                        ObjGetBack = JsonConvert.DeserializeObject<System.Data.DataTable>(parsedReturn);
                        // LOP is replaced only on this path. Serializing the returned Lister gives
                        // the caller the server's version of the parameter list as JSON.
                        LOP = JsonConvert.SerializeObject(Params.Lister);
                    }
                    else
                    {
                        // An empty reply returns true with an EMPTY table, and LOP stays as it was
                        // sent.
                        ObjGetBack = new System.Data.DataTable("EMPTY");
                    }
                    return true;
                }
                _Response.Close();
                ObjGetBack = new System.Data.DataTable("ERROR");
                return false;
            }
            catch (System.Exception)
            {
                if (qt < 3)
                {
                    return PutApi_DataTable(CS, TxtDoIt, ref ObjGetBack, ref LOP, PData, is4Test, qt + 1);
                }
                ObjGetBack = new System.Data.DataTable("ERROR");
                return false;
            }
        }
        /// <summary>
        /// String variant of PutApi_DataTable: same URL, headers and LDP handling, with TDC String.
        /// </summary>
        private bool PutApi_String(string CS, string TxtDoIt, ref string ObjGetBack, ref string LOP, Product_Data PData, bool is4Test = false, int qt = 0)
        {
            if (!this._Comun.ValK())
            {
                ObjGetBack = "";
                return false;
            }
            string BASE_URL = _API_URL ?? "";
            if (BASE_URL == "")
            {
                ObjGetBack = "";
                return false;
            }
            try
            {
                var mDate = System.DateTime.UtcNow;
                mDate = mDate.AddHours(-3);
                mDate = mDate.AddMinutes(30);
                string nDate = mDate.ToString("yyyyMMddHHmmss");
                int TOUT = (is4Test ? this._SQL_TOUT_TEST : this._SQL_TOUT) * 1000;

                System.Net.HttpWebRequest MItem = WebRequest.Create(new Uri(BASE_URL + "api/Generic?Tipo=1")) as System.Net.HttpWebRequest;
                MItem.ReadWriteTimeout = TOUT;
                MItem.Timeout = TOUT;
                MItem.KeepAlive = false;
                MItem.UserAgent = "iSQL";
                MItem.UseDefaultCredentials = true;
                MItem.Method = "GET";

                string Access = nDate + "<#SPLIT-STREAM#>" + CS;
                string Refresh = TxtDoIt + "<#SPLIT-STREAM#>" + nDate;

                Access = iEncripter.XE(Access, ((int)TDC_API.String).ToString() + ((int)PData).ToString());
                Refresh = iEncripter.XE(Refresh, Access);
                MItem.Headers.Add("Access_Token", Access);
                MItem.Headers.Add("Refresh_Token", Refresh);
                MItem.Headers.Add("Product_Id", Convert.ToInt32(PData).ToString());
                MItem.Headers.Add("TDC", Convert.ToInt32(TDC_API.String).ToString());
                string LDP = iEncripter.XE(LOP);
                MItem.Headers.Add("LDP", LDP);
                MItem.Proxy = null;

                var _Response = MItem.GetResponse() as System.Net.HttpWebResponse;
                if (_Response.StatusCode == HttpStatusCode.OK)
                {
                    StreamReader Lector = new StreamReader(_Response.GetResponseStream());
                    string _Text = Lector.ReadToEnd();
                    _Response.Close();
                    Lector.Dispose();
                    _Response = null;
                    if (!string.IsNullOrEmpty(_Text))
                    {
                        string parsedContent = JToken.Parse(_Text).ToString();
                        SqlReturnParameters Params = JsonConvert.DeserializeObject<SqlReturnParameters>(parsedContent);
                        // Returner is handed back exactly as it appears in the wrapper, with no
                        // second JSON parse, unlike the table variant.
                        ObjGetBack = Params.Returner;
                        LOP = JsonConvert.SerializeObject(Params.Lister);
                    }
                    else
                    {
                        ObjGetBack = "";
                    }
                    return true;
                }
                _Response.Close();
                ObjGetBack = "";
                return false;
            }
            catch (System.Exception)
            {
                if (qt < 3)
                {
                    return PutApi_String(CS, TxtDoIt, ref ObjGetBack, ref LOP, PData, is4Test, qt + 1);
                }
                ObjGetBack = "";
                return false;
            }
        }
        /// <summary>
        /// Int variant of PutApi_DataTable with TDC Int; it is retried only when the connection was
        /// never made.
        /// </summary>
        private bool PutApi_Int(string CS, string TxtDoIt, ref int ObjGetBack, ref string LOP, Product_Data PData, bool is4Test = false, int qt = 0)
        {
            if (!this._Comun.ValK())
            {
                ObjGetBack = 0;
                return false;
            }
            string BASE_URL = _API_URL ?? "";
            if (BASE_URL == "")
            {
                ObjGetBack = 0;
                return false;
            }
            try
            {
                var mDate = System.DateTime.UtcNow;
                mDate = mDate.AddHours(-3);
                mDate = mDate.AddMinutes(30);
                string nDate = mDate.ToString("yyyyMMddHHmmss");
                int TOUT = (is4Test ? this._SQL_TOUT_TEST : this._SQL_TOUT) * 1000;

                System.Net.HttpWebRequest MItem = WebRequest.Create(new Uri(BASE_URL + "api/Generic?Tipo=1")) as System.Net.HttpWebRequest;
                MItem.ReadWriteTimeout = TOUT;
                MItem.Timeout = TOUT;
                MItem.KeepAlive = false;
                MItem.UserAgent = "iSQL";
                MItem.UseDefaultCredentials = true;
                MItem.Method = "GET";

                string Access = nDate + "<#SPLIT-STREAM#>" + CS;
                string Refresh = TxtDoIt + "<#SPLIT-STREAM#>" + nDate;

                Access = iEncripter.XE(Access, ((int)TDC_API.Int).ToString() + ((int)PData).ToString());
                Refresh = iEncripter.XE(Refresh, Access);
                MItem.Headers.Add("Access_Token", Access);
                MItem.Headers.Add("Refresh_Token", Refresh);
                MItem.Headers.Add("Product_Id", Convert.ToInt32(PData).ToString());
                MItem.Headers.Add("TDC", Convert.ToInt32(TDC_API.Int).ToString());
                string LDP = iEncripter.XE(LOP);
                MItem.Headers.Add("LDP", LDP);
                MItem.Proxy = null;

                var _Response = MItem.GetResponse() as System.Net.HttpWebResponse;
                if (_Response.StatusCode == HttpStatusCode.OK)
                {
                    StreamReader Lector = new StreamReader(_Response.GetResponseStream());
                    string _Text = Lector.ReadToEnd();
                    _Response.Close();
                    Lector.Dispose();
                    _Response = null;
                    if (!string.IsNullOrEmpty(_Text))
                    {
                        string parsedContent = JToken.Parse(_Text).ToString();
                        SqlReturnParameters Params = JsonConvert.DeserializeObject<SqlReturnParameters>(parsedContent);
                        // Returner is a string in SqlReturnParameters, so a value such as "7"
                        // converts to 7. Non-numeric text throws and ends as false with 0.
                        ObjGetBack = Convert.ToInt32(Params.Returner);
                        LOP = JsonConvert.SerializeObject(Params.Lister);
                    }
                    else
                    {
                        ObjGetBack = 0;
                    }
                    return true;
                }
                _Response.Close();
                ObjGetBack = 0;
                return false;
            }
            catch (System.Exception ex)
            {
                // Only a request that never reached the server is sent again: once sent, the command may already have run.
                if (qt < 3 && ex is WebException wex && (wex.Status == WebExceptionStatus.ConnectFailure || wex.Status == WebExceptionStatus.NameResolutionFailure))
                {
                    return PutApi_Int(CS, TxtDoIt, ref ObjGetBack, ref LOP, PData, is4Test, qt + 1);
                }
                ObjGetBack = 0;
                return false;
            }
        }
        /// <summary>
        /// Only Destino values 10 and 20 reach the network; any other value falls through the
        /// switch and returns false with the defaults set below. Unlike the api/Generic calls, an
        /// empty reply here returns false.
        /// </summary>
        private bool GetApi_Mail(string CS,
            Product_Data PData, int Destino, out string Mail_Address, out string Mail_Shower, out string Mail_User, out string Mail_Password, out string Mail_Smtp, out int Mail_Port, out int Mail_TimeOut, out bool Mail_SSL, bool is4Test = false, int qt = 0)
        {
            // The out parameters must be assigned before any return, and the recursive retry
            // assigns them again, so each attempt starts from these defaults.
            Mail_Address = "";
            Mail_Shower = "";
            Mail_User = "";
            Mail_Password = "";
            Mail_Smtp = "";
            Mail_Port = 0;
            Mail_TimeOut = 0;
            Mail_SSL = false;
            
            // Cases 10 and 20 share one body; the value itself goes to the server in the Refresh
            // token.
            switch(Destino)
            {
                case 10:
                case 20:
                    if (!this._Comun.ValK())
                    {
                        return false;
                    }
                    string BASE_URL = _API_URL ?? "";
                    if (BASE_URL == "")
                    {
                        return false;
                    }
                    try
                    {
                        var mDate = System.DateTime.UtcNow;
                        mDate = mDate.AddHours(-3);
                        mDate = mDate.AddMinutes(30);
                        string nDate = mDate.ToString("yyyyMMddHHmmss");
                        int TOUT = (is4Test ? this._SQL_TOUT_TEST : this._SQL_TOUT) * 1000;

                        System.Net.HttpWebRequest MItem = WebRequest.Create(new Uri(BASE_URL + "api/Mailer")) as System.Net.HttpWebRequest;
                        MItem.ReadWriteTimeout = TOUT;
                        MItem.Timeout = TOUT;
                        MItem.KeepAlive = false;
                        MItem.UserAgent = "iSQL";
                        MItem.UseDefaultCredentials = true;
                        MItem.Method = "GET";

                        string Access = nDate + "<#SPLIT-STREAM#>" + CS;
                        // Refresh carries Destino in place of command text, joined with the same
                        // time stamp as Access.
                        string Refresh = Destino + "<#SPLIT-STREAM#>" + nDate;

                        // The XE argument here is the product number alone, with no TDC prefix,
                        // and no TDC header is sent.
                        Access = iEncripter.XE(Access, Convert.ToInt32(PData).ToString());
                        Refresh = iEncripter.XE(Refresh, Access);
                        MItem.Headers.Add("Access_Token", Access);
                        MItem.Headers.Add("Refresh_Token", Refresh);
                        MItem.Headers.Add("Product_Id", Convert.ToInt32(PData).ToString());
                        MItem.Proxy = null;

                        var _Response = MItem.GetResponse() as System.Net.HttpWebResponse;
                        if (_Response.StatusCode == HttpStatusCode.OK)
                        {
                            StreamReader Lector = new StreamReader(_Response.GetResponseStream());
                            string _Text = Lector.ReadToEnd();
                            _Response.Close();
                            Lector.Dispose();
                            _Response = null;
                            // The reply must be a JSON object that deserializes into oMailer; its
                            // eight fields are copied one by one into the out parameters.
                            if (!string.IsNullOrEmpty(_Text))
                            {
                                string parsedContent = JToken.Parse(_Text).ToString();
                                jalmeRo._Objetos.oMailer rDATA = JsonConvert.DeserializeObject<jalmeRo._Objetos.oMailer>(parsedContent);
                                Mail_Address = rDATA.Mail_Address;
                                Mail_Shower = rDATA.Mail_Shower;
                                Mail_User = rDATA.Mail_User;
                                Mail_Password = rDATA.Mail_Password;
                                Mail_Smtp = rDATA.Mail_Smtp;
                                Mail_Port = rDATA.Mail_Port;
                                Mail_TimeOut = rDATA.Mail_TimeOut;
                                Mail_SSL = rDATA.Mail_SSL;
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        _Response.Close();
                        return false;
                    }
                    catch (System.Exception)
                    {
                        if (qt < 3)
                        {
                            return GetApi_Mail(CS, PData, Destino, out Mail_Address, out Mail_Shower, out Mail_User, out Mail_Password, out Mail_Smtp, out Mail_Port, out Mail_TimeOut, out Mail_SSL, is4Test, qt + 1);
                        }
                        return false;
                    }
            }
            // Reached for every Destino other than 10 and 20.
            return false;
        }

        /// <summary>
        /// General-purpose call to BASE_URL + "api/" + EndPoint + Params, with any verb from
        /// RequestMethods, extra headers and an optional JSON body. On a 200 reply, ObjReturn gets
        /// the re-formatted JSON text, or "" for an empty body.
        /// </summary>
        public bool ContactAPI(string EndPoint, string Params, jalmeRo._Tipos.Product_Data PData, Sql.RequestMethods Method, System.Collections.Generic.List<jalmeRo._Tipos.Key_Values> Headers, object Token_Request, out string ObjReturn,  bool is4Test = false, int qt = 0)
        {
            if(!this._Comun.ValK())
            {
                ObjReturn = "";
                return false;
            }

            // A null header list becomes empty, so the loop below and the retry call both get a
            // usable list.
            if(Headers == null) { Headers = new System.Collections.Generic.List<jalmeRo._Tipos.Key_Values>(); }

            string BASE_URL = _API_URL ?? "";
            if (BASE_URL == "")
            {
                ObjReturn = "";
                return false;
            }
            try
            {
                int TOUT = (is4Test ? this._SQL_TOUT_TEST : this._SQL_TOUT) * 1000;

                // Params is added with no separator, so it must bring its own "?" or "/" if one is
                // needed. For example, EndPoint "Items" with Params "?id=4" gives api/Items?id=4.
                System.Net.HttpWebRequest MItem = WebRequest.Create(new Uri(BASE_URL + "api/" + EndPoint + Params)) as System.Net.HttpWebRequest;
                MItem.ReadWriteTimeout = TOUT;
                MItem.Timeout = TOUT;
                MItem.KeepAlive = false;
                MItem.UserAgent = "iSQL";
                MItem.UseDefaultCredentials = true;
                // The enum member's name is used as the HTTP verb, so RequestMethods.PUT sends
                // "PUT". The member names must stay exact verb names.
                MItem.Method = Enum.GetName(typeof(Sql.RequestMethods), Method);

                if (Headers.Count > 0)
                {
                    foreach (jalmeRo._Tipos.Key_Values itm in Headers)
                    {
                        // Headers have to be added before GetRequestStream below, because a
                        // request's headers cannot change once its body stream has been opened.
                        MItem.Headers.Add(itm.Key, itm.Value);
                    }
                }
                // A non-null Token_Request is sent as a JSON body. HttpWebRequest does not allow a
                // body with GET, so pairing GET with a token throws, and after the retries the
                // call ends false.
                if(Token_Request != null)
                {
                    using (var streamWriter = new StreamWriter(MItem.GetRequestStream()))
                    {
                        streamWriter.Write(JsonConvert.SerializeObject(Token_Request));
                    }
                }

                MItem.Proxy = null;

                var _Response = MItem.GetResponse() as System.Net.HttpWebResponse;
                MItem = null;
                // Same status handling as the api/Generic calls: only 200 returns true, and error
                // codes arrive as exceptions in the catch.
                if (_Response.StatusCode == HttpStatusCode.OK)
                {
                    StreamReader Lector = new StreamReader(_Response.GetResponseStream());
                    string _Text = Lector.ReadToEnd();
                    _Response.Close();
                    Lector.Dispose();
                    _Response = null;
                    if (!string.IsNullOrEmpty(_Text))
                    {
                        string parsedContent = JToken.Parse(_Text).ToString();
                        ObjReturn = parsedContent;
                    }
                    else
                    {
                        ObjReturn = "";
                    }
                    return true;
                }
                _Response.Close();
                ObjReturn = "";
                return false;
            }
            catch (System.Exception)
            {
                // Retries any exception up to three more times with the same arguments, including
                // Token_Request, so a body is sent again on each attempt.
                if (qt < 3)
                {
                    return ContactAPI(EndPoint, Params, PData, Method, Headers, Token_Request, out ObjReturn, is4Test, qt + 1);
                }
                ObjReturn = "";
                return false;
            }
        }

        /// <summary>
        /// Each value is sent as its number in the Product_Id header and also becomes part of the
        /// XE argument, so changing a number changes both what is sent and the tokens built from
        /// it.
        /// </summary>
        public enum Product_Data
        {
            iGestion = 1001,
            norraRix = 2020,
            iCounter = 3300,
            iSign = 4000,
            iAPI = 5005
        }
        /// <summary>
        /// Tells the server which result shape to send back, and its number also leads the XE
        /// argument. DataTable, String and Int match the three GetApi_* and PutApi_* variants.
        /// </summary>
        public enum TDC_API
        {
            DataTable = 0,
            String = 1,
            Int = 2

        }
        /// <summary>
        /// The names, not the numbers, become the HTTP verb in ContactAPI.
        /// </summary>
        public enum RequestMethods
        {
            GET = 0,
            PUT = 1,
            POST = 2,
            DELETE = 3
        }
        /// <summary>
        /// One parameter entry in the list that travels as LOP. It is serialized to JSON on the way
        /// out and deserialized from the server's Lister on the way back.
        /// </summary>
        public class SqlSenderParameters
        {
            //
            // Resumen:
            //     Name of the parameter within the Name property, using a form compatible with
            //     the underlying data provider
            //
            // For SQL Server, parameter names are prefixed with an at sign (@).
            public string Nombre { get; set; }
            //
            // Resumen:
            //     One of the System.Data.SqlDbType values.
            //
            // For SQL Server, possible values are bigint, binary, bit, char, date, datetime,
            //     datetime2, datetimeoffset, decimal, float, image, int, money, nchar, ntext,
            //     numeric, nvarchar, real, smalldatetime, smallint, smallmoney, sql_variant, text,
            //     time, timestamp, tinyint, uniqueidentifier, varbinary, varchar, or xml.
            public System.Data.SqlDbType Tipo { get; set; }
            //
            // Resumen:
            //     A System.Data.ParameterDirection value. Must be either Input, Output, InputOutput,
            //     or ReturnValue. The default is Input.
            public System.Data.ParameterDirection Direccion { get; set; }
            //
            // Resumen:
            //     The size of the parameter. Uses the closest possible value as determined by the
            //     underlying data provider's object model.
            public int? Tamanio { get; set; }
            //
            // Resumen:
            //     A System.Object representing the actual data to place in the Value field of the
            //     underlying System.Data.IDataParameter (if one exists), or null if the value has
            //     not been not set.
            public object Valor { get; set; }

            /// <summary>
            /// Defaults describe an input NVarChar with no size and an empty-string value, not
            /// null.
            /// </summary>
            public SqlSenderParameters()
            {
                this.Nombre = "";
                this.Tipo = System.Data.SqlDbType.NVarChar;
                this.Direccion = System.Data.ParameterDirection.Input;
                this.Tamanio = null;
                this.Valor = "";
            }
            /// <summary>
            /// Copies all five values as given, with no checks; a null _Tamanio leaves the size
            /// unset.
            /// </summary>
            public SqlSenderParameters(string _Nombre, System.Data.SqlDbType _Tipo, System.Data.ParameterDirection _Direccion, int? _Tamanio, object _Valor)
            {
                this.Nombre = _Nombre;
                this.Tipo = _Tipo;
                this.Direccion = _Direccion;
                this.Tamanio = _Tamanio;
                this.Valor = _Valor;
            }
        }
        /// <summary>
        /// Shape of the JSON reply read by the PutApi_* methods: the result as text plus the
        /// parameter list.
        /// </summary>
        public class SqlReturnParameters
        {
            /// <summary>
            /// Holds the result as text: table JSON for PutApi_DataTable, a number for PutApi_Int,
            /// or plain text for PutApi_String.
            /// </summary>
            public string Returner { get; set; }

            /// <summary>
            /// Serialized back into LOP after a successful PutApi_* call; a null list serializes to
            /// "null".
            /// </summary>
            public System.Collections.Generic.List<SqlSenderParameters> Lister { get; set; }

            /// <summary>
            /// Both members start null, so a reply that omits either one leaves it null after
            /// deserializing.
            /// </summary>
            public SqlReturnParameters()
            {
                this.Returner = null;
                this.Lister = null;
            }
            public SqlReturnParameters(string _Returner, System.Collections.Generic.List<SqlSenderParameters> _Lister)
            {
                this.Returner = _Returner;
                this.Lister = _Lister;
            }
        }
    }
}
