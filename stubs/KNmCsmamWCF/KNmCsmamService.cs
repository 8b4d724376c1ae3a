// Stand-in for the Kactus application server: the operations of IAppServerWcf for one session, over the server's SQLite database.
using System;
using System.Collections.Generic;
using System.Linq;
using KNmCsmamBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KNmCsmamWCF
{
    public class KNmCsmamService : IAppServerWcf
    {
        readonly Servidor servidor;
        string usuario;
        object empresa;

        public KNmCsmamService(Servidor servidor)
        {
            this.servidor = servidor;
        }

        void Sesion()
        {
            if (usuario == null) throw new InvalidOperationException("Sesión no iniciada");
        }

        object[] Consulta(string sql, params object[] valores)
        {
            Sesion();
            return servidor.Ejecutar(sql, valores, out _);
        }

        string Tabla(string ProviderName)
        {
            return "\"" + ProviderName.Replace("\"", "\"\"") + "\"";
        }

        object[] Columna(string sql, params object[] valores)
        {
            return Consulta(sql, valores).Select(f => ((object[])f)[0]).ToArray();
        }

        object[] Columnas(string ProviderName)
        {
            return Columna("select name from pragma_table_info($1)", ProviderName);
        }

        string SelectPorPrimeraColumna(string ProviderName)
        {
            object[] columnas = Columnas(ProviderName);
            if (columnas.Length == 0) throw new InvalidOperationException("no such table: " + ProviderName);
            return "select * from " + Tabla(ProviderName) + " where " + Tabla((string)columnas[0]) + " = $1";
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                try
                {
                    Consulta("insert into " + Tabla(ProviderName) + " values (" + string.Join(", ", fila.Select((v, i) => "$" + (i + 1))) + ")", fila);
                }
                catch (SqliteException ex)
                {
                    errores.Add(ex.Message);
                    if (MaxErrors != -1 && errores.Count > MaxErrors) break;
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] filas = Consulta(CommandText == "" ? "select * from " + Tabla(ProviderName) : CommandText, Params ?? new object[0]);
            filas = Count == -1 ? filas : filas.Take(Count).ToArray();
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            string sql = SelectPorPrimeraColumna(ProviderName);
            return Data.SelectMany(v => Consulta(sql, v)).ToArray();
        }

        public object AS_GetProviderNames()
        {
            return Columna("select name from sqlite_master where type = 'table' order by name");
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Columnas(ProviderName);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Consulta(SelectPorPrimeraColumna(ProviderName), Row).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Sesion();
            int cambios;
            servidor.Ejecutar(CommandText, Params as object[] ?? (Params == null ? new object[0] : new[] { Params }), out cambios);
            Params = cambios;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (Equals(pDataIN[0], servidor.usuario) && Equals(pDataIN[1], servidor.clave))
            {
                usuario = servidor.usuario;
                pDataOUT = new object[] { usuario };
                pStError = "";
                return 0;
            }
            pDataOUT = null;
            pStError = "Usuario o clave incorrectos";
            return 1;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            string pStError;
            int valor = EjecutarSQL(pDataIN, out pDataOUT, out pStError);
            pDataOUT = valor == 0 ? pDataOUT : new object[] { pStError };
            return valor;
        }

        public DateTime BuscarFechaServidor()
        {
            Sesion();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Consulta("insert into SALIDAS values ($1, $2, $3, $4)", empresa, usuario, pStCodProg, DateTime.Now);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(codigo => ((object[])Consulta("select path from PROGRAMAS where codigo = $1", codigo).FirstOrDefault() ?? new object[] { "" })[0]).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return Convert.ToInt32(((object[])Consulta("insert into RMT(datos) values ($1); select last_insert_rowid()", string.Join(";", pDataIN))[0])[0]);
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Sesion();
            empresa = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Sesion();
            try
            {
                if ((string)pDataIN[0] == "") throw new ArgumentException("Sentencia SQL vacía");
                pDataOUT = servidor.Ejecutar((string)pDataIN[0], pDataIN.Skip(1).ToArray(), out _);
                pStError = "";
                return 0;
            }
            catch (Exception ex)
            {
                pDataOUT = null;
                pStError = ex.Message;
                return 1;
            }
        }
    }
}
