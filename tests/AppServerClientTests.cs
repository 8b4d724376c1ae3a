/*
 * Runs AppServerClient against a Servidor started in the same process on a free loopback port, one
 * server and one in-memory database per test, and checks what each client call returns or throws.
 * Cliente binds a client to a server, Conectar also logs in, which the server requires before most
 * operations, and Sql runs a statement through EjecutarSQL and asserts success. Each test creates
 * its tables through Sql before the provider calls that read or write them. Lento and EsperaCorta
 * together make a call outlast the client's operation timeout, so a test can check that the client
 * throws COMException while the server still commits the change.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using KNmCsmamBD;
using KNmCsmamWCF;
using Xunit;

public class AppServerClientTests
{
    /// <summary>
    /// Uses the port the server actually bound, which matters because the tests start servers on
    /// port 0.
    /// </summary>
    static AppServerClient Cliente(Servidor servidor)
    {
        AppServerClient client = new AppServerClient();
        client.Set_Appserver("127.0.0.1", servidor.Puerto.ToString());
        return client;
    }

    static AppServerClient Conectar(int idleSeconds = 600)
    {
        // Port 0 lets the OS pick a free port, so tests never share a server, its database or its
        // login state.
        AppServerClient client = Cliente(new Servidor(0, "admin", "admin", idleSeconds));
        object dataOut;
        string error;
        Assert.Equal(0, client.ProgramLogin(new object[] { "admin", "admin" }, out dataOut, out error));
        return client;
    }

    /// <summary>
    /// Packs the SQL first and the values after it, so valores[0] fills $1; a non-zero result fails
    /// the test.
    /// </summary>
    static object[] Sql(AppServerClient client, string sql, params object[] valores)
    {
        object[] dataIn = new object[valores.Length + 1];
        dataIn[0] = sql;
        valores.CopyTo(dataIn, 1);
        object dataOut;
        string error;
        Assert.Equal(0, client.EjecutarSQL(dataIn, out dataOut, out error));
        return (object[])dataOut;
    }

    /// <summary>
    /// An after-insert trigger that counts 5,000,000 rows from a recursive CTE, so each insert into
    /// EMP runs long enough for the tests to exceed the 300 ms timeout; EMP must exist before this
    /// statement runs.
    /// </summary>
    const string Lento = "create trigger LENTO after insert on EMP begin select count(*) from (with recursive c(x) as (select 1 union all select x + 1 from c limit 5000000) select x from c); end";

    // La respuesta tarda más que el tiempo de espera del canal, pero el servidor sí hace el cambio
    static void EsperaCorta(AppServerClient client)
    {
        ((IContextChannel)typeof(AppServerClient).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client)).OperationTimeout = TimeSpan.FromMilliseconds(300);
    }

    [Fact]
    public void ProgramLogin_ConClaveCorrectaEIncorrecta()
    {
        // A server with its own credentials shows that login compares against the values given to
        // Servidor, not fixed ones.
        AppServerClient client = Cliente(new Servidor(0, "ana", "clave", 600));
        object dataOut;
        string error;
        Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
        // On success the server hands back the user name as the only element of dataOut.
        Assert.Equal(new object[] { "ana" }, dataOut);
        Assert.Equal(1, client.ProgramLogin(new object[] { "ana", "mala" }, out dataOut, out error));
        Assert.Equal("Usuario o clave incorrectos", error);
    }

    [Fact]
    public void LeerProveedor()
    {
        AppServerClient client = Conectar();
        Sql(client, "create table EMP(codigo primary key, nombre); insert into EMP values (1, 'Ana'), (2, 'Luis')");
        Assert.Contains("EMP", (object[])client.AS_GetProviderNames());
        object ownerData = null;
        Assert.Equal(new object[] { "codigo", "nombre" }, client.AS_GetParams("EMP", ref ownerData));

        int recsOut;
        object parametros = DBNull.Value;
        // CommandText is null here and is expected to behave like the empty string, reading the
        // whole table, with Count 1 keeping a single row.
        Assert.Single((object[])client.AS_GetRecords("EMP", 1, out recsOut, 0, null, ref parametros, ref ownerData));
        Assert.Equal(1, recsOut);
        // The test expects the ref parameter to come back as an empty string after the call.
        Assert.Equal("", parametros);
        Assert.Equal(2, ((object[])client.AS_GetRecords("EMP", -1, out recsOut, 0, "", ref parametros, ref ownerData)).Length);
        // A lone value, not an array, is expected to fill $1 on its own.
        parametros = 2L;
        Assert.Equal(new object[] { new object[] { 2L, "Luis" } }, client.AS_GetRecords("EMP", -1, out recsOut, 0, "select * from EMP where codigo = $1", ref parametros, ref ownerData));
        parametros = new object[] { 1L, "Ana" };
        Assert.Single((object[])client.AS_GetRecords("EMP", -1, out recsOut, 0, "select * from EMP where codigo = $1 and nombre = $2", ref parametros, ref ownerData));

        // The server looks up the row by the table's first column (codigo), so Row 2 gives the row
        // {2L, "Luis"}.
        Assert.Equal(new object[] { 2L, "Luis" }, client.AS_RowRequest("EMP", 2, 0, ref ownerData));
        // DBNull as Data is expected to query nothing, while an array of one key below yields one
        // row per matching key.
        Assert.Empty((object[])client.AS_DataRequest("EMP", DBNull.Value));
        Assert.Single((object[])client.AS_DataRequest("EMP", new object[] { 1 }));
    }

    [Fact]
    public void EscribirProveedor()
    {
        AppServerClient client = Conectar();
        Sql(client, "create table EMP(codigo primary key, nombre)");
        int errorCount;
        object ownerData = null;
        object delta = new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } };
        // MaxErrors -1 sets no limit; with no failed inserts the server returns null, which the
        // test expects to reach the caller as DBNull.Value.
        Assert.Equal(DBNull.Value, client.AS_ApplyUpdates("EMP", delta, -1, out errorCount, ref ownerData));
        Assert.Equal(0, errorCount);
        Assert.Equal(2, Sql(client, "select * from EMP").Length);
        // Code 1 already exists, so the insert breaks the primary key; with MaxErrors 0 the first
        // error (1 > 0) stops the loop, giving errorCount 1 and an array of messages.
        Assert.IsType<object[]>(client.AS_ApplyUpdates("EMP", new object[] { new object[] { 1, "Otra" } }, 0, out errorCount, ref ownerData));
        Assert.Equal(1, errorCount);

        object parametros = 0;
        // Parameter 0 fills $1, so both rows are deleted, and the server writes the changed-row
        // count, 2, back into parametros.
        client.AS_Execute("EMP", "delete from EMP where codigo > $1", ref parametros, ref ownerData);
        Assert.Equal(2, parametros);

        // Table EMP is empty here after the delete, so the single row below can only be the insert
        // that timed out on the client.
        Sql(client, Lento);
        EsperaCorta(client);
        Assert.Throws<COMException>(() => client.AS_ApplyUpdates("EMP", new object[] { new object[] { 3, "Eva" } }, -1, out errorCount, ref ownerData));
        Assert.Single(Sql(client, "select * from EMP"));
    }

    [Fact]
    public void EjecutarSQL_DevuelveFilasOElError()
    {
        AppServerClient client = Conectar();
        // SQLite returns integers as long, so $1 = 2 gives 3L, and SQL NULL arrives as null rather
        // than DBNull.
        Assert.Equal(new object[] { new object[] { 3L, null } }, Sql(client, "select $1 + 1, null", 2));
        object dataOut;
        string error;
        // A statement SQLite cannot parse is caught by the server and reported as result 1 with
        // the SQLite message, not as an exception.
        Assert.Equal(1, client.EjecutarSQL(new object[] { "selec 1" }, out dataOut, out error));
        Assert.Contains("syntax error", error);

        // EMP is created before Lento in the same batch because the trigger must reference an
        // existing table.
        Sql(client, "create table EMP(codigo, nombre); " + Lento);
        EsperaCorta(client);
        Assert.Throws<COMException>(() => client.EjecutarSQL(new object[] { "insert into EMP values (1, 'Ana')" }, out dataOut, out error));
        Assert.Single(Sql(client, "select * from EMP"));
    }

    [Fact]
    public void Generic_ConSqlYConDBNull()
    {
        AppServerClient client = Conectar();
        object dataOut;
        Assert.Equal(0, client.Generic(new object[] { "select 5" }, out dataOut));
        Assert.Equal(new object[] { new object[] { 5L } }, dataOut);
        // DBNull instead of an array is expected to report failure with result 1.
        Assert.Equal(1, client.Generic(DBNull.Value, out dataOut));
    }

    [Fact]
    public void BuscarFechaServidor_EsAhora()
    {
        // Client and server run on the same machine, so the server time must fall within a minute
        // of the test's clock.
        Assert.InRange(Conectar().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void AsignaEmpresaYActualizarSalidas()
    {
        AppServerClient client = Conectar();
        client.AsignaEmpresa(new object[] { "07" });
        client.ActualizarSalidas("NOM001");
        // The row carries the company set by AsignaEmpresa and the logged-in user "admin"; the
        // date column is left out because its value varies.
        Assert.Equal(new object[] { new object[] { "07", "admin", "NOM001" } }, Sql(client, "select empresa, usuario, programa from SALIDAS"));
    }

    [Fact]
    public void BuscarPathProgramaArreglo_DaCadaPath()
    {
        AppServerClient client = Conectar();
        Sql(client, "insert into PROGRAMAS values ('NOM001', 'c:\\kactus\\nom001.exe')");
        object dataOut;
        client.BuscarPathProgramaArreglo(new object[] { "NOM001", "XX" }, "", "", "", out dataOut);
        // A code with no row in PROGRAMAS gives an empty string in its slot, so the output keeps
        // the input order and length.
        Assert.Equal(new object[] { "c:\\kactus\\nom001.exe", "" }, dataOut);
    }

    [Fact]
    public void GenerarRMT_GuardaLosValores()
    {
        AppServerClient client = Conectar();
        // The values are joined with ";" into one stored string, and the returned id is the new
        // rowid, so a later call gives a larger id.
        int primero = client.GenerarRMT(new object[] { "a", 1 });
        Assert.True(client.GenerarRMT(new object[] { "b" }) > primero);
        Assert.Equal(new object[] { new object[] { "a;1" } }, Sql(client, "select datos from RMT where id = $1", primero));
    }

    [Fact]
    public void SesionExpirada_ReconectaOLevantaCOMException()
    {
        // With idleSeconds 1 the server closes a connection that stays silent for a second, so
        // each 2-second sleep below outlasts it.
        AppServerClient client = Conectar(1);
        Thread.Sleep(2000);
        int recsOut;
        object parametros = DBNull.Value;
        object ownerData = null;
        // The test expects the first two calls after an idle gap to succeed and the third to throw
        // COMException with the inactivity message.
        Assert.Empty((object[])client.AS_GetRecords("RMT", -1, out recsOut, 0, "", ref parametros, ref ownerData));
        Thread.Sleep(2000);
        Assert.Single(Sql(client, "select 1"));
        Thread.Sleep(2000);
        object dataOut;
        COMException ex = Assert.Throws<COMException>(() => client.Generic(new object[] { "select 1" }, out dataOut));
        Assert.Contains("El tiempo de inactividad ha sido superado", ex.Message);
    }

    [Fact]
    public void ErroresDelServidor_SonCOMException()
    {
        AppServerClient client = Cliente(new Servidor(0, "admin", "admin", 600));
        // Without a login the server's session check throws, the server sends the message back as
        // a fault, and the client is expected to raise it as COMException.
        Assert.Contains("Sesión no iniciada", Assert.Throws<COMException>(() => client.BuscarFechaServidor()).Message);
        client = Conectar();
        int recsOut;
        object parametros = DBNull.Value;
        object ownerData = null;
        // An empty CommandText makes the server read from table NOEXISTE, so the SQLite error
        // naming the table reaches the client.
        Assert.Contains("no such table: NOEXISTE", Assert.Throws<COMException>(() => client.AS_GetRecords("NOEXISTE", -1, out recsOut, 0, "", ref parametros, ref ownerData)).Message);
    }

    [Fact]
    public void Dispose_CierraElCanal()
    {
        AppServerClient client = Conectar();
        client.Dispose();
        // Any call after Dispose is expected to throw COMException.
        Assert.Throws<COMException>(() => client.BuscarFechaServidor());
    }
}
