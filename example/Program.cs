// Plays the Delphi MIDAS client program that hosts KNmCsmamBD: dotnet run --project example -- host port user password
using System;
using System.Linq;
using System.Runtime.InteropServices;
using KNmCsmamBD;

public static class Program
{
    /// <summary>
    /// Renders nested object arrays as bracketed lists and null as "null", so a row set {{1L,
    /// "Ana"}} prints as "[[1, Ana]]".
    /// </summary>
    static string Texto(object valor)
    {
        object[] arreglo = valor as object[];
        return arreglo != null ? "[" + string.Join(", ", arreglo.Select(Texto)) + "]" : valor == null ? "null" : valor.ToString();
    }

    public static int Main(string[] args)
    {
        AppServerClient client = new AppServerClient();
        try
        {
            // args[0] is the host and args[1] the port, so running with fewer than four arguments
            // throws before any call.
            client.Set_Appserver(args[0], args[1]);
            object dataOut;
            string error;
            // A result of 1 means the login failed, with the reason in error; every later call is
            // made only after a successful login.
            if (client.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error) == 1)
            {
                Console.WriteLine("ProgramLogin: " + error);
                return 1;
            }
            Console.WriteLine("ProgramLogin: " + Texto(dataOut));
            client.AsignaEmpresa(new object[] { "01" });
            // The values after the SQL text fill $1 and $2 in order, here 1 and 2.
            int valor = client.EjecutarSQL(new object[] { "create table if not exists EMPLEADOS(codigo, nombre); insert into EMPLEADOS values ($1, 'Ana'), ($2, 'Luis')", 1, 2 }, out dataOut, out error);
            Console.WriteLine("EjecutarSQL: " + valor + " " + error);
            Console.WriteLine("AS_GetProviderNames: " + Texto(client.AS_GetProviderNames()));
            int recsOut;
            // DBNull.Value sends no parameters, and the -1 count below asks for every record.
            object parametros = DBNull.Value;
            object ownerData = null;
            Console.WriteLine("AS_GetRecords EMPLEADOS: " + Texto(client.AS_GetRecords("EMPLEADOS", -1, out recsOut, 0, "", ref parametros, ref ownerData)));
            Console.WriteLine("BuscarFechaServidor: " + client.BuscarFechaServidor());
            // Dispose runs only on the success path; early returns and exceptions skip it.
            client.Dispose();
            return 0;
        }
        catch (COMException ex)
        {
            // Failed calls surface here as COMException, and the program exits with 1.
            Console.WriteLine(ex.Message);
            return 1;
        }
    }
}
