// A COM client's part: creates KNmIxtim (with new, as there is no COM here), points it at the
// application server given on the command line (host:port and path) and prints what each call returns.
using System;
using KNmIxtimBD;

class Program
{
    /// <summary>
    /// Formats call results for printing: an object[] is shown as its elements joined inside
    /// braces, so { 1, "a" } prints "{ 1, a }", and any other value goes through Convert.ToString.
    /// </summary>
    static string Texto(object valor)
    {
        object[] arr = valor as object[];
        return arr == null ? Convert.ToString(valor) : "{ " + string.Join(", ", arr) + " }";
    }

    static void Main(string[] args)
    {
        // The using block disposes servidor after the last call.
        using (KNmIxtim servidor = new KNmIxtim())
        {
            // Needs at least two command-line arguments.
            servidor.Set_Appserver(args[0], args[1]);

            // owner is passed by ref to AS_GetRecords and then AS_ApplyUpdates, so whatever the
            // first call stores in it reaches the second and is printed afterwards.
            object datos, owner = "owner";
            string error;
            int resultado = servidor.ProgramLogin(new object[] { "usuario", "clave" }, out datos, out error);
            Console.WriteLine("ProgramLogin: " + resultado + " " + Texto(datos) + " '" + error + "'");

            Console.WriteLine("AS_GetProviderNames: " + servidor.AS_GetProviderNames());

            int registros;
            object parametros = DBNull.Value;
            object paquete = servidor.AS_GetRecords("dspClientes", -1, out registros, 0, "select * from clientes", ref parametros, ref owner);
            Console.WriteLine("AS_GetRecords: " + paquete + " registros " + registros);

            int errores;
            object cambios = servidor.AS_ApplyUpdates("dspClientes", new byte[] { 1, 2, 3 }, 0, out errores, ref owner);
            // DBNull is named explicitly because its ToString is empty and would print nothing.
            Console.WriteLine("AS_ApplyUpdates: " + (cambios is DBNull ? "DBNull" : Texto(cambios)) + " errores " + errores + " owner " + owner);

            resultado = servidor.EjecutarSQL(new object[] { "update clientes set activo = 1" }, out datos, out error);
            Console.WriteLine("EjecutarSQL: " + resultado + " " + Texto(datos) + " '" + error + "'");

            Console.WriteLine("BuscarFechaServidor: " + servidor.BuscarFechaServidor());
        }
    }
}
