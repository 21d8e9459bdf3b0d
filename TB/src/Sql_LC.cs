using System;
using System.Collections.Generic;
using System.Data; // For Data Access
using System.Data.SqlClient; // For SQLSERVER Access
using System.Text.RegularExpressions;
using jalmeRo;

namespace TB
{
    /// <summary>
    ///  CLASE DE ACCESO A DATOS CONTRA SQL SERVER.
    /// </summary>
    public class Sql_LC
    {
        readonly protected Common _Comun = null;
        readonly protected string LicenseKey;
        readonly protected jalmeRo._Tipos.Product_Data? _Product = null;


        #region Constructores y Destructores

        /// <summary>
        ///  Constructor de la clase.
        /// </summary>
        public Sql_LC(string lps, jalmeRo._Tipos.Product_Data Product)
        {
            _Comun = new Common(lps);
            // On a failed key check LicenseKey and _Product stay null. Every public method repeats
            // ValK, so the instance then only returns false or null.
            if (!_Comun.ValK())
            {
                return;
            }

            LicenseKey = lps;
            _Product = Product;
        }
        #endregion /* Constructores y Destructores */

        #region So-System-Jobs

        /// <summary>
        /// Chequear Connection String Correct
        /// </summary>
        public bool Check_CString(string CS)
        {
            if (!_Comun.ValK())
            {
                return false;
            }

            SqlConnection SqlConn = null;
            try
            {
                SqlConn = CreateConnectionString(CS);
                // True only when the open in CreateConnectionString left the connection Open. The
                // connection is closed again in finally. A failed open is logged and returned as
                // false.
                return SqlConn.State == ConnectionState.Open;
            }


            catch (Exception ex)
            {
                _Comun.Add_ErrorSistema("Error/Exception Check CS: " + ex.Message);
                return false;
            }
            finally
            {
                CloseConnectionString(SqlConn);

            }
        }

        /// <summary>
        /// Acceder a Recuperar mediante un Select SQL una tabla de un Servidor SQL Server
        /// </summary>
        public bool Connect_Retrieve_Sql(string CS, string TxtSelect, ref DataTable DT, int qt = 1)  // DataTable
        {
            if (!_Comun.ValK())
            {
                return false;
            }

            // The connection is opened inside the try block. If the open itself fails,
            // CreateConnectionString logs the error and rethrows it to the catch below, which
            // retries it like any other failure.
            SqlConnection SqlConn = null;
            try
            {
                SqlConn = CreateConnectionString(CS);
                if (SqlConn.State == ConnectionState.Open)
                {
                    SqlCommand SqlCom = new SqlCommand(TxtSelect, SqlConn);
                    // The command timeout is set to the connection's Connect Timeout (15 s unless
                    // the connection string sets it), not the SqlCommand default of 30 s. A value
                    // of 0 in the connection string makes the command wait without limit.
                    SqlCom.CommandTimeout = SqlConn.ConnectionTimeout;

                    SqlDataAdapter SqlDatAdap = new SqlDataAdapter(SqlCom);
                    // DT is replaced before Fill runs. If Fill throws on the last attempt, DT
                    // holds the new table in whatever state Fill left it.
                    DT = new DataTable("RESULTADOS");
                    SqlDatAdap.Fill(DT);

                    return true;
                }
                else
                    return false;

            }
            catch (Exception ex)
            {
                if (qt < 3)
                {
                    // qt counts attempts, starting at 1, so a failing call runs at most three
                    // times (qt = 1, 2, 3) before the error is logged and false is returned. Each
                    // retry is a recursive call that opens its own new connection, and this
                    // attempt's connection is closed first.
                    CloseConnectionString(SqlConn);
                    return Connect_Retrieve_Sql(CS, TxtSelect, ref DT, qt + 1);
                }

                else
                {
                    _Comun.Add_ErrorSistema("Sql_IT.Connect_Retrieve_Sql: Error Consulta Retrieve: " + ex.Message);
                    return false;
                }
            }
            finally
            {
                // This also runs after the recursive retry has returned, on a connection that is
                // already closed. CloseConnectionString acts only on an Open connection, so the
                // second call does nothing.
                CloseConnectionString(SqlConn);

            }
        }


        /// <summary>
        /// Acceder a Recuperar mediante un Select SQL una tabla de un Servidor SQL Server
        /// </summary> 
        public bool Connect_Retrieve_Sql(string CS, string TxtSelect, ref DataSet DS, int qt = 1) // DataSet
        {
            if (!_Comun.ValK())
            {
                return false;
            }

            SqlConnection SqlConn = null;
            try
            {
                SqlConn = CreateConnectionString(CS);
                if (SqlConn.State == ConnectionState.Open)
                {
                    SqlCommand SqlCom = new SqlCommand(TxtSelect, SqlConn);
                    SqlCom.CommandTimeout = SqlConn.ConnectionTimeout;

                    SqlDataAdapter SqlDatAdap = new SqlDataAdapter(SqlCom);
                    DS = new DataSet("RESULTADOS");
                    SqlDatAdap.Fill(DS);
                    return true;
                }
                else
                    return false;

            }
            catch (Exception ex)
            {
                if (qt < 3)
                {
                    return Connect_Retrieve_Sql(CS, TxtSelect, ref DS, qt + 1);
                }
                else
                {
                _Comun.Add_ErrorSistema("Sql_III.Connect_Retrieve_Sql: Error Consulta Retrieve: " + ex.Message);
                return false;
                }

            }
            finally
            {
                CloseConnectionString(SqlConn);

            }
        }


        /// <summary>
        /// Realizar una Acción sobre una Base de Datos sin Retorno como insert in a table o crear un nuevo objeto.
        /// </summary>
        public bool Connect_Execute_Sql(string CS, string TxtDoIt, ref int RowsAffected, int qt = 1)
        {
            if (!_Comun.ValK())
            {
                return false;
            }

            SqlConnection SqlConn = null;
            try
            {
                SqlConn = CreateConnectionString(CS);
                if (SqlConn.State == ConnectionState.Open)
                {
                    SqlCommand SqlCom = new SqlCommand(TxtDoIt, SqlConn);
                    SqlCom.CommandTimeout = SqlConn.ConnectionTimeout;

                    // ExecuteNonQuery gives -1 for statements other than INSERT, UPDATE and
                    // DELETE, so RowsAffected can be -1 on success.
                    RowsAffected = SqlCom.ExecuteNonQuery();

                    return true;
                }
                else
                    return false;

            }
            catch (Exception ex)
            {
                // Only a connection that could not be opened is tried again: once the command
                // was sent it may already have run, and running it again repeats its changes.
                if (qt < 3 && SqlConn == null)
                {
                    CloseConnectionString(SqlConn);
                    return Connect_Execute_Sql(CS, TxtDoIt, ref RowsAffected, qt + 1);
                }
                else
                {
                _Comun.Add_ErrorSistema("Sql_IV.Connect_Execute_Sql: Error Consulta Execute: " + ex.Message);
                return false;
                }

            }
            finally
            {
                CloseConnectionString(SqlConn);

            }
        }

        /// <summary>
        /// Realizar una Acción sobre una Base de Datos sin Retorno como insert in a table o crear un nuevo objeto.
        /// </summary>
        public bool Connect_Read_Sql(string CS, string TxtDoIt, ref string TxtGetBack, int qt = 1)
        {
            if (!_Comun.ValK())
            {
                return false;
            }

            SqlConnection SqlConn = null;
            try
            {
                SqlConn = CreateConnectionString(CS);
                if (SqlConn.State == ConnectionState.Open)
                {
                    // The reset is inside the Open branch, so it runs again on every retry. Text
                    // read by a failed attempt does not leak into the next one.
                    TxtGetBack = "";

                    SqlCommand SqlCom = new SqlCommand(TxtDoIt, SqlConn);
                    SqlCom.CommandTimeout = SqlConn.ConnectionTimeout;

                    SqlDataReader rdr = SqlCom.ExecuteReader();
                    while (rdr.Read())
                    {
                        // Every column of every row is appended with no separator. For example,
                        // rows ("A","B") and ("C") give "ABC", and a DBNull column adds nothing.
                        for (int i = 0; i <= rdr.FieldCount - 1; i++)
                            TxtGetBack = TxtGetBack + rdr[i];
                    }
                    // An empty result is replaced by this fixed text, so callers cannot tell a
                    // query that returned nothing from one that returned this exact string.
                    if (TxtGetBack == "")
                        TxtGetBack = "Comando/s completado/s correctamente";

                    return true;
                }
                else
                    return false;

            }
            catch (Exception ex)
            {
                // Only a connection that could not be opened is tried again: once the command
                // was sent it may already have run, and running it again repeats its changes.
                if (qt < 3 && SqlConn == null)
                {
                    CloseConnectionString(SqlConn);
                    return Connect_Read_Sql(CS, TxtDoIt, ref TxtGetBack, qt + 1);
                }
                else
                {
                _Comun.Add_ErrorSistema("Sql_V.Connect_Read_Sql: Error Consulta Read Dbms: " + ex.Message);
                return false;
                }
            }
            finally
            {
                CloseConnectionString(SqlConn);

            }
        }

        /// <summary>
        /// Recuperar a partir de función de Sistema
        /// </summary>
        public bool Connect_Retrieve_Fnc(ref DataTable DT, string CS, string DLLName, string DLLClass, string DLLFunction, params object[] args)
        {
            throw new NotImplementedException("Running on .NET Standard 2.0");
        }

        /// <summary>
        /// Recuperar a partir de función de Sistema
        /// </summary>
        public bool Connect_Read_Fnc(ref string TxtGetBack, string CS, string DLLName, string DLLClass, string DLLFunction, params object[] args)
        {
            throw new NotImplementedException("Running on .NET Standard 2.0");
        }

        #endregion

        #region Ejecuciones_Sin_Check_Parameters
        /// <summary>
        /// Acceder a Recuperar mediante una ejecución Select SQL con Paramétros pasados como parámetros una tabla de un Servidor SQL Server
        /// </summary>
        public bool Connect_Retrieve_Sql_Parameters(string CS, string TxtSelect, ref DataTable DT, ref SqlParameter[] LOP, int qt = 1) // DataTable
        {
            if (!_Comun.ValK())
            {
                return false;
            }

            SqlConnection SqlConn = null;
            try
            {
                SqlConn = CreateConnectionString(CS);
                if (SqlConn.State == ConnectionState.Open)
                {
                    SqlCommand SqlCom = new SqlCommand(TxtSelect, SqlConn);
                    // With StoredProcedure, TxtSelect must be a procedure name, not SQL text.
                    SqlCom.CommandType = CommandType.StoredProcedure;
                    SqlCom.CommandTimeout = SqlConn.ConnectionTimeout;

                    // We add Parameters if LOP != null
                    if (LOP != null)
                        SqlCom.Parameters.AddRange(LOP);

                    SqlDataAdapter SqlDatAdap = new SqlDataAdapter(SqlCom);
                    DT = new DataTable("RESULTADOS");
                    SqlDatAdap.Fill(DT);

                    return true;
                }
                else
                    return false;

            }
            catch (Exception ex)
            {
                if (qt < 3)
                {
                    CloseConnectionString(SqlConn);

                    //We must generate new Params each time run again because Out Params change and we would run once
                    LOP = ReBuildParams(LOP);
                    // The copies are needed because a SqlParameter already held by one command's
                    // Parameters collection cannot be added to another. Passing the old objects
                    // again would make AddRange throw on the retry. The caller's array takes the
                    // copies, so it reads the output values of the attempt that ran last.
                    return Connect_Retrieve_Sql_Parameters(CS, TxtSelect, ref DT, ref LOP, qt + 1);
                }
                else
                {
                _Comun.Add_ErrorSistema("Sql_VIV.Connect_Retrieve_Sql: Error Consulta Retrieve: " + ex.Message);
                return false;
                }

            }
            finally
            {
                CloseConnectionString(SqlConn);

            }
        }

        /// <summary>
        /// Acceder a Recuperar mediante una ejecución Select SQL con Paramétros pasados como parámetros una tabla de un Servidor SQL Server
        /// </summary>
        public bool Connect_Retrieve_Sql_Parameters(string CS, string TxtSelect, ref DataSet DS, ref SqlParameter[] LOP, int qt = 1) // DataSet
        {
            if (!_Comun.ValK())
            {
                return false;
            }

            SqlConnection SqlConn = null;
            try
            {
                SqlConn = CreateConnectionString(CS);
                if (SqlConn.State == ConnectionState.Open)
                {
                    SqlCommand SqlCom = new SqlCommand(TxtSelect, SqlConn);
                    SqlCom.CommandType = CommandType.StoredProcedure;
                    SqlCom.CommandTimeout = SqlConn.ConnectionTimeout;

                    // We add Parameters if LOP != null
                    if (LOP != null)
                        SqlCom.Parameters.AddRange(LOP);

                    SqlDataAdapter SqlDatAdap = new SqlDataAdapter(SqlCom);
                    DS = new DataSet("RESULTADOS");
                    SqlDatAdap.Fill(DS);

                    return true;
                }
                else
                    return false;

            }
            catch (Exception ex)
            {
                if (qt < 3)
                {
                    CloseConnectionString(SqlConn);

                    //We must generate new Params each time run again because Out Params change and we would run once
                    LOP = ReBuildParams(LOP);
                    return Connect_Retrieve_Sql_Parameters(CS, TxtSelect, ref DS, ref LOP, qt + 1);
                }
                else
                {
                _Comun.Add_ErrorSistema("Sql_X.Connect_Retrieve_Sql: Error Consulta Retrieve: " + ex.Message);
                return false;
                }

            }
            finally
            {
                CloseConnectionString(SqlConn);

            }
        }

        /// <summary>
        /// Realizar una Acción sobre una Base de Datos sin Retorno como insert in a table o crear un nuevo objeto pasand Paramétros como parámetros.
        /// </summary>
        public bool Connect_Execute_Sql_Parameters(string CS, string TxtDoIt, ref int RowsAffected, ref SqlParameter[] LOP, int qt = 1)
        {
            if (!_Comun.ValK())
            {
                return false;
            }

            SqlConnection SqlConn = null;
            try
            {
                SqlConn = CreateConnectionString(CS);
                if (SqlConn.State == ConnectionState.Open)
                {
                    SqlCommand SqlCom = new SqlCommand(TxtDoIt, SqlConn);
                    SqlCom.CommandType = CommandType.StoredProcedure;
                    SqlCom.CommandTimeout = SqlConn.ConnectionTimeout;

                    // We add Parameters if LOP != null
                    if (LOP != null)
                        SqlCom.Parameters.AddRange(LOP);

                    RowsAffected = SqlCom.ExecuteNonQuery();

                    return true;
                }
                else
                    return false;

            }
            catch (Exception ex)
            {
                // Only a connection that could not be opened is tried again: once the command
                // was sent it may already have run, and running it again repeats its changes.
                if (qt < 3 && SqlConn == null)
                {
                    CloseConnectionString(SqlConn);

                    //We must generate new Params each time run again because Out Params change and we would run once
                    LOP = ReBuildParams(LOP);
                    return Connect_Execute_Sql_Parameters(CS, TxtDoIt, ref RowsAffected, ref LOP, qt + 1);
                }
                else
                {
                _Comun.Add_ErrorSistema("Sql_XI.Connect_Retrieve_Sql: Error Consulta Execute: " + ex.Message);
                return false;
                }
            }
            finally
            {
                CloseConnectionString(SqlConn);

            }
        }


        /// <summary>
        /// Realizar una Acción sobre una Base de Datos sin Retorno como insert in a table o crear un nuevo objeto pasand Paramétros como parámetros.
        /// </summary> 
        public bool Connect_Read_Sql_Parameters(string CS, string TxtDoIt, ref string TxtGetBack, ref SqlParameter[] LOP, int qt = 1)
        {
            if (!_Comun.ValK())
            {
                return false;
            }

            SqlConnection SqlConn = null;
            try
            {
                SqlConn = CreateConnectionString(CS);
                if (SqlConn.State == ConnectionState.Open)
                {
                    TxtGetBack = "";

                    SqlCommand SqlCom = new SqlCommand(TxtDoIt, SqlConn);
                    SqlCom.CommandType = CommandType.StoredProcedure;
                    SqlCom.CommandTimeout = SqlConn.ConnectionTimeout;

                    // We add Parameters if LOP != null
                    if (LOP != null)
                        SqlCom.Parameters.AddRange(LOP);

                    SqlDataReader rdr = SqlCom.ExecuteReader();
                    while (rdr.Read())
                    {
                        for (int i = 0; i <= rdr.FieldCount - 1; i++)
                            TxtGetBack = TxtGetBack + rdr[i];
                    }
                    if (TxtGetBack == "")
                        TxtGetBack = "Comando/s completado/s correctamente";

                    return true;
                }
                else
                    return false;

            }
            catch (Exception ex)
            {
                // Only a connection that could not be opened is tried again: once the command
                // was sent it may already have run, and running it again repeats its changes.
                if (qt < 3 && SqlConn == null)
                {
                    CloseConnectionString(SqlConn);

                    //We must generate new Params each time run again because Out Params change and we would run once
                    LOP = ReBuildParams(LOP);
                    return Connect_Read_Sql_Parameters(CS, TxtDoIt, ref TxtGetBack, ref LOP, qt + 1);
                }
                else
                {
                _Comun.Add_ErrorSistema("Sql_XII.Connect_Retrieve_Sql: Error Consulta Read: " + ex.Message);
                return false;
                }
            }
            finally
            {
                CloseConnectionString(SqlConn);

            }
        }
        #endregion

        #region Aux_Mecanics_Control_DB

        /// <summary>
        /// Crear Conexion con Database
        /// </summary>
        private SqlConnection CreateConnectionString(string CS)
        {
            try
            {
                SqlConnection SqlConn = new SqlConnection();
                SqlConn.ConnectionString = CS;
                SqlConn.Open();
                return SqlConn;
            }
            catch (Exception ex)
            {
                _Comun.Add_ErrorSistema("Sql_XIII.Connect_Retrieve_Sql: Error Create DBMS: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Cerrar el puntero/conexion abierta al dbms
        /// </summary>
        private void CloseConnectionString(SqlConnection SqlConn)
        {
            try
            {
                // Close and Dispose run only for an Open connection; one in any other state is
                // left as it is. An exception here is logged and rethrown, and from a finally
                // block it replaces the method's own result or exception.
                if (SqlConn?.State == ConnectionState.Open)
                {
                    SqlConn.Close();
                    SqlConn.Dispose();
                }
            }
            catch (Exception ex)
            {
                _Comun.Add_ErrorSistema("Sql_XIV.Connect_Retrieve_Sql: Error Close DBMS: " + ex.Message);
                throw;
            }
        }
        #endregion

        /// <summary>
        ///  Recuperamos ParamArray de un String que hemos construido
        /// Así podemos usar ParamArray ee donde tengamos "<|*|>" como separador
        /// </summary>
        public object[] Get_Listed(string oStr, string splitter = "<|*|>")
        {
            if (!_Comun.ValK())
            {
                return null;
            }
            // An empty string gives null, not an empty array.
            if (oStr == "")
                return null;

            // Regex.Escape makes the splitter literal; without it the "|" and "*" in the default
            // separator would act as regex operators. A separator at either end yields an empty
            // first or last item.
            string[] items = Regex.Split(oStr, Regex.Escape(splitter));
            object[] values = new object[items.Length];
            for (int i = 0; i <= items.Length - 1; i++)
            {
                string txt = items[i];
                // Quoted items lose their outer quotes, and TRUE/SI and FALSE/NO (any case) become
                // bools. Everything else stays a string, including integers, and decimal commas
                // become dots. Example: "'abc'<|*|>si<|*|>3,5<|*|>7" gives { "abc", true, "3.5",
                // "7" }.
                if (txt.Length > 1 & txt.StartsWith("'") & txt.EndsWith("'"))
                    values[i] = txt.Substring(1, txt.Length - 2);
                else if (txt.ToUpper() == "TRUE" || txt.ToUpper() == "SI")
                    values[i] = true;
                else if (txt.ToUpper() == "FALSE" || txt.ToUpper() == "NO")
                    values[i] = false;
                else if (txt.Contains(",") || txt.Contains("."))
                    values[i] = txt.Replace(",", ".");
                else if (int.TryParse(txt, out _))
                    values[i] = txt;
                else
                    values[i] = txt;
            }
            return values;
        }

        /// <summary>
        /// Cambio de los Tipos de Datos ADO a Tipos .Net
        /// </summary>
        public string Change_TypesADO_TypesNET(TypesOfColumns CT)
        {
            if (!_Comun.ValK())
            {
                return null;
            }

            // The result is a type name for Type.GetType in Get_DT_From_Fnc, so each string must
            // be a full name that Type.GetType resolves, such as "System.Byte[]". Some date and
            // time codes map to System.String, not DateTime.
            switch (CT)
            {
                case TypesOfColumns.adBoolean:
                    return "System.Boolean";

                case TypesOfColumns.adUnsignedTinyInt:
                    return "System.Byte";

                case TypesOfColumns.adChar:
                    return "System.String";

                case TypesOfColumns.adDate:
                    return "System.DateTime";

                case TypesOfColumns.adCurrency:
                    return "System.Decimal";

                case TypesOfColumns.adDouble:
                    return "System.Double";

                case TypesOfColumns.adSmallInt:
                    return "System.Int16";

                case TypesOfColumns.adInteger:
                    return "System.Int32";

                case TypesOfColumns.adBigInt:
                    return "System.Int64";

                case TypesOfColumns.adTinyInt:
                    return "System.SByte";

                case TypesOfColumns.adSingle:
                    return "System.Single";

                case TypesOfColumns.adUnsignedSmallInt:
                    return "System.UInt16";

                case TypesOfColumns.adUnsignedInt:
                    return "System.UInt32";

                case TypesOfColumns.adUnsignedBigInt:
                    return "System.UInt64";

                case TypesOfColumns.adVarChar:
                    return "System.String";

                case TypesOfColumns.adDBDate:
                    return "System.String";

                case TypesOfColumns.adDBTime:
                    return "System.String";

                case TypesOfColumns.adDBTimeStamp:
                    return "System.DateTime";

                case TypesOfColumns.adNumeric:
                    return "System.Double";

                case TypesOfColumns.adVarNumeric:
                    return "System.Double";

                case TypesOfColumns.adLongVarChar:
                    return "System.String";

                case TypesOfColumns.adVarWChar:
                    return "System.String";

                case TypesOfColumns.adLongVarWChar:
                    return "System.String";

                case TypesOfColumns.adChapter:
                    return "System.Object";

                case TypesOfColumns.adPropVariant:
                    return "System.Object";

                case TypesOfColumns.adIDispatch:
                    return "System.String";

                case TypesOfColumns.adDecimal:
                    return "System.Decimal";

                case TypesOfColumns.adFileTime:
                    return "System.Int32";

                case TypesOfColumns.adGUID:
                    return "System.String";

                case TypesOfColumns.adBinary:
                    return "System.Byte[]";

                case TypesOfColumns.adVarBinary:
                    return "System.Byte[]";

                case TypesOfColumns.adLongVarBinary:
                    return "System.Byte[]";

                case TypesOfColumns.adUserDefined:
                    return "System.Object";

                case TypesOfColumns.adEmpty:
                    return "System.Object";

                case TypesOfColumns.adVariant:
                    return "System.Object";

                case TypesOfColumns.adBSTR:
                    return "System.Object";

                case TypesOfColumns.adIUnknown:
                    return "System.Object";

                case TypesOfColumns.adError:
                    return "System.String";

                // Codes with no case, such as adWChar and AdArray, land here as System.Object, as
                // does any integer cast to the enum that is not listed.
                default:
                    return "System.Object";
            }

        }

        /// <summary>
        /// Rellenar datos para DataTable DLL
        /// </summary>
        public DataTable Get_DT_From_Fnc(dynamic ObjDLL)
        {
            if (!_Comun.ValK())
            {
                return null;
            }

            try
            {
                // The table name tells the caller the outcome: "RETURN" holds the data, "EMPTY"
                // means no columns, and "ERROR" means any exception, including a member ObjDLL
                // lacks at run time.
                DataTable returnTable = new DataTable("RETURN");

                // Recuperamos datos de Columnas
                int NroCols = ObjDLL.FieldsCount;
                if (NroCols > 0)
                {
                    for (Int16 i = 0; i <= NroCols - 1; i++)
                    {
                        string _ColN = Convert.ToString(ObjDLL.FieldsIndexName(i));
                        string vartyp = Change_TypesADO_TypesNET((TypesOfColumns)ObjDLL.FieldsIndexType(i));

                        // Columns Names Not Duplicates if yes we do ColumnNamed#
                        bool nameIsFree = false;
                        // DataColumnCollection.Contains ignores case. Fields "Id", "ID" and "id"
                        // become "Id", "ID#" and "id##".
                        while (!nameIsFree)
                        {
                            if (returnTable.Columns.Contains(_ColN))
                                _ColN += "#";
                            else
                                nameIsFree = true;
                        }

                        DataColumn DC = new DataColumn(_ColN, Type.GetType(vartyp));
                        // Unspecified keeps DateTime values unconverted when the table is
                        // serialised or merged.
                        if (vartyp.ToUpper() == "System.DateTime".ToUpper())
                        {
                            DC.DateTimeMode = DataSetDateTime.Unspecified; // Específico en .Net En VBA no existe
                        }
                        returnTable.Columns.Add(DC);
                    }

                    //Recuperamos datos Filas/Records
                    double _RecCount = ObjDLL.RecordCount;
                    // Rows are read only when RecordCount is above zero. The cursor is rewound
                    // first, so rows are read from the first record whatever position ObjDLL was
                    // left at.
                    if (_RecCount > 0)
                    {
                        ObjDLL.MoveFirst();

                        // Añadimos los registros
                        for (int i = 0; i <= _RecCount - 1; i++)
                        {
                            DataRow row = returnTable.NewRow();
                            // Values are set by the column's final name at index j. Renaming keeps
                            // column order, so index j still matches field j of ObjDLL.
                            for (Int16 j = 0; j <= NroCols - 1; j++)
                                row[returnTable.Columns[j].ColumnName] = ObjDLL.FieldsIndex(j);

                            // Agregamos la fila a la tabla
                            returnTable.Rows.Add(row);
                            ObjDLL.MoveNext();
                        }
                    }
                    return returnTable;
                }
                else
                    return new DataTable("EMPTY");
            }
            catch (Exception)
            {
                // The exception is not logged, so the "ERROR" table name is the only sign of
                // failure.
                return new DataTable("ERROR");
            }

        }

        /// <summary>
        /// Rebuild Array params to Retake them
        /// </summary>
        public static SqlParameter[] ReBuildParams(SqlParameter[] org)
        {
            // A null array gives null, which matches the "no parameters" case in the callers.
            if (org == null)
                return null;

            // Only name, SqlDbType, Direction, Size and Value carry over to each copy. Value is
            // taken as the original holds it when the copy is made. A null element in org throws
            // here.
            SqlParameter[] copies = new SqlParameter[org.Length];
            int j = 0;
            foreach (SqlParameter item in org)
            {
                SqlParameter copy = new SqlParameter(item.ParameterName, item.SqlDbType);
                copy.Direction = item.Direction;
                copy.Size = item.Size;
                copy.Value = item.Value;

                copies[j] = copy;
                j++;
            }
            return copies;
        }

        #region Aux_Types_Routines
        /// <summary>
        /// Casting any integer to this enum succeeds even when no member has that value, so
        /// FieldsIndexType values never fail the cast in Get_DT_From_Fnc; unknown ones fall to the
        /// default mapping.
        /// </summary>
        public enum TypesOfColumns
        {
            adEmpty = 0,
            adSmallInt = 2,
            adInteger = 3,
            adSingle = 4,
            adDouble = 5,
            adCurrency = 6,
            adDate = 7,
            adBSTR = 8,
            adIDispatch = 9,
            adError = 0xA,
            adBoolean = 0xB,
            adVariant = 0xC,
            adIUnknown = 0xD,
            adDecimal = 0xE,
            adTinyInt = 0x10,
            adUnsignedTinyInt = 0x11,
            adUnsignedSmallInt = 0x12,
            adUnsignedInt = 0x13,
            adBigInt = 0x14,
            adUnsignedBigInt = 0x15,
            adFileTime = 0x40,
            adGUID = 0x48,
            adBinary = 0x80,
            adChar = 0x81,
            adWChar = 0x82,
            adNumeric = 0x83,
            adUserDefined = 0x84,
            adDBDate = 0x85,
            adDBTime = 0x86,
            adDBTimeStamp = 0x87,
            adChapter = 0x88,
            adPropVariant = 0x8A,
            adVarNumeric = 0x8B,
            adVarChar = 0xC8,
            adLongVarChar = 0xC9,
            adVarWChar = 0xCA,
            adLongVarWChar = 0xCB,
            adVarBinary = 0xCC,
            adLongVarBinary = 0xCD,
            AdArray = 0x7D0,
        }
        #endregion
    }

}
