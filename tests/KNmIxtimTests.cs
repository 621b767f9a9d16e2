/*
 * Runs KNmIxtim against an in-process KNmIxtimWCF host and checks each answer, which KNmIxtimWCF
 * builds from what arrived, so every expected string traces back to the arguments sent. The
 * constructor opens the host on a fresh loopback port and logs a client in as "usuario", and
 * Dispose aborts every host a test added. Llamadas holds one fixed call per method, and the
 * reconnect tests run it name by name against a client whose session was lost, either by
 * restarting the host (Reiniciar) or by faulting its channel (Faltar). Each failure the tests look
 * for reaches the caller as a COMException, whose message carries the error text and, in some
 * cases, the exception type's full name in front of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;
using AppServer;
using KNmIxtimBD;
using Xunit;

/// <summary>
/// Each test hosts the stand-in application server in-process on its own free port of 127.0.0.1
/// and calls KNmIxtim as a COM client does.
/// </summary>
public class KNmIxtimTests : IDisposable
{
    /// <summary>
    /// Host and clients must use the same path, or the client's address finds no endpoint.
    /// </summary>
    const string Ruta = "KNmIxtimWCF";
    /// <summary>
    /// Text the tests expect at the end of the COMException message when a call on a lost
    /// connection is not retried.
    /// </summary>
    const string Inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
    readonly string direccion = Libre();
    /// <summary>
    /// Index 0 is always the main server, which Reiniciar replaces in place; other tests append
    /// extra hosts so that Dispose tears them down too.
    /// </summary>
    readonly List<ServiceHost> hosts = new List<ServiceHost>();
    /// <summary>
    /// Already logged in as "usuario", so KNmIxtimWCF's session checks pass for it.
    /// </summary>
    readonly KNmIxtim servidor;

    /// <summary>
    /// The host must be open before Conectado logs in, because the login is a call over the
    /// channel.
    /// </summary>
    public KNmIxtimTests()
    {
        hosts.Add(KNmIxtimWCF.Abrir(direccion, Ruta));
        servidor = Conectado("usuario");
    }

    /// <summary>
    /// Abort ends each host at once instead of waiting for open sessions to close.
    /// </summary>
    public void Dispose()
    {
        foreach (ServiceHost host in hosts)
            host.Abort();
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused port, which is read and then released for
    /// Abrir to bind.
    /// </summary>
    static string Libre()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return "127.0.0.1:" + puerto;
    }

    /// <summary>
    /// The login result is ignored: with an empty user KNmIxtimWCF answers 1 and the session stays
    /// without a user, which Reconexion_LoginRechazadoDaCOMException relies on.
    /// </summary>
    KNmIxtim Conectado(string usuario)
    {
        KNmIxtim k = new KNmIxtim();
        k.Set_Appserver(direccion, Ruta);
        object datos; string error;
        k.ProgramLogin(new object[] { usuario, "clave" }, out datos, out error);
        return k;
    }

    /// <summary>Closes the server and opens a new one at the same address: the sessions are lost.</summary>
    void Reiniciar()
    {
        // The old host must be closed before the new one binds the same address; KNmIxtimWCF keeps
        // state per session, so the new host knows no user.
        hosts[0].Close();
        hosts[0] = KNmIxtimWCF.Abrir(direccion, Ruta);
    }

    /// <summary>
    /// Mono's client channel never faults by itself, so the test faults it through Mono's proxy.
    /// </summary>
    static void Faltar(KNmIxtim k)
    {
        // Walks private members in order: KNmIxtim's "com" field, its remoting proxy, that proxy's
        // "channel" field, then the protected CommunicationObject.Fault, which leaves the channel
        // in the Faulted state.
        object canal = typeof(KNmIxtim).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(k);
        RealProxy proxy = RemotingServices.GetRealProxy(canal);
        object interno = proxy.GetType().GetField("channel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(proxy);
        typeof(CommunicationObject).GetMethod("Fault", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(interno, null);
    }

    /// <summary>
    /// Each entry makes one call with fixed arguments and returns a value to compare with Esperado.
    /// AS_ApplyUpdates returns OwnerData only when the result is DBNull.Value, and AS_GetRecords
    /// joins its result and the returned Params with "|": Params 7 arrives as "1[7]" and comes back
    /// as "", which gives "P::1[7]|".
    /// </summary>
    static readonly Dictionary<string, Func<KNmIxtim, object>> Llamadas = new Dictionary<string, Func<KNmIxtim, object>>
    {
        { "AS_ApplyUpdates", k => { int n; object o = "o"; return k.AS_ApplyUpdates("P", "d", 0, out n, ref o) == DBNull.Value ? o : null; } },
        { "AS_GetRecords", k => { int n; object p = 7, o = "o"; return k.AS_GetRecords("P", 1, out n, 0, null, ref p, ref o) + "|" + p; } },
        { "AS_DataRequest", k => k.AS_DataRequest("P", DBNull.Value) },
        { "AS_GetProviderNames", k => k.AS_GetProviderNames() },
        { "AS_GetParams", k => { object o = "o"; return k.AS_GetParams("P", ref o); } },
        { "AS_RowRequest", k => { object o = "o"; return k.AS_RowRequest("P", "fila", 2, ref o); } },
        { "AS_Execute", k => { object p = "x", o = "o"; k.AS_Execute("P", "C", ref p, ref o); return p; } },
        { "Generic", k => { object d; k.Generic(DBNull.Value, out d); return ((object[])d)[0]; } },
        { "BuscarFechaServidor", k => k.BuscarFechaServidor() },
        { "ActualizarSalidas", k => { k.ActualizarSalidas("P1"); return null; } },
        { "BuscarPathProgramaArreglo", k => { object d; k.BuscarPathProgramaArreglo(new object[] { "p" }, "", "T", "U", out d); return ((object[])d)[0]; } },
        { "GenerarRMT", k => k.GenerarRMT(new object[] { "a" }) },
        { "AsignaEmpresa", k => { k.AsignaEmpresa(new object[] { "E" }); return null; } },
        { "EjecutarSQL", k => { object d; string e; k.EjecutarSQL(new object[] { "a" }, out d, out e); return ((object[])d)[0]; } },
        { "Procesar", k => { object d; string e; k.Procesar(new object[] { "a" }, out d, out e); return ((object[])d)[0]; } },
        { "Progreso", k => { object d; string e; k.Progreso(new object[] { "a" }, out d, out e); return ((object[])d)[0]; } },
    };

    /// <summary>
    /// After a host restart, only these two calls are expected to answer again, and the others are
    /// expected to throw with a TimeoutException message.
    /// </summary>
    static readonly string[] ConReintentoPorTiempo = { "AS_GetRecords", "Progreso" };

    // Procesar answers 0 on a lost connection: ConexionPerdida_ProgramLoginYProcesarDevuelvenCero.
    static readonly IEnumerable<string> PierdenConexion = Llamadas.Keys.Where(n => n != "Procesar");

    // What each call that retries on a lost connection answers after the reconnect.
    static readonly Dictionary<string, object> Esperado = new Dictionary<string, object>
    {
        { "AS_ApplyUpdates", "P:usuario" }, { "AS_GetRecords", "P::1[7]|" }, { "EjecutarSQL", "usuario:1[a]" }, { "Progreso", "usuario" },
        { "AS_DataRequest", "P:1[]" }, { "AS_GetProviderNames", "Proveedores de usuario" }, { "AS_GetParams", "Parametros de P" }, { "AS_RowRequest", "fila:2" },
    };

    /// <summary>
    /// After the switch, the new host has no session, so the first call fails with its fault text.
    /// The first host is then aborted and the second restarted; the answer "P:C:1[]" can only come
    /// from the second address, so the client reconnects there and not to the first.
    /// </summary>
    [Fact]
    public void Set_Appserver_CambiaElCanalYGuardaLaDireccion()
    {
        string otra = Libre();
        hosts.Add(KNmIxtimWCF.Abrir(otra, "Otro"));
        servidor.Set_Appserver(otra, "Otro");
        Assert.Equal("Sesion no iniciada", Assert.Throws<COMException>(() => servidor.AS_GetProviderNames()).Message);
        object datos; string error;
        servidor.ProgramLogin(new object[] { "otro", "clave" }, out datos, out error);
        hosts[0].Abort();
        hosts[1].Close();
        hosts[1] = KNmIxtimWCF.Abrir(otra, "Otro");
        int n; object p = DBNull.Value, o = "o";
        Assert.Equal("P:C:1[]", servidor.AS_GetRecords("P", 1, out n, 0, "C", ref p, ref o));
    }

    /// <summary>
    /// A second login on an open session is accepted and replaces the session's user.
    /// </summary>
    [Fact]
    public void ProgramLogin_DevuelveResultadoDatosYError()
    {
        object datos; string error;
        Assert.Equal(0, servidor.ProgramLogin(new object[] { "ana", "clave" }, out datos, out error));
        Assert.Equal(new object[] { "Bienvenido ana" }, datos);
        Assert.Equal("", error);
    }

    /// <summary>
    /// KNmIxtimWCF writes "null" for a null CommandText, so the empty segment in "P::1[]" shows an
    /// empty string arrived. DBNull arrives as a one-element array that prints empty, 7 as "1[7]",
    /// and an array as it is. Params is expected back as "" in each case.
    /// </summary>
    [Fact]
    public void AS_GetRecords_EnviaCommandTextYParamsComoArreglo()
    {
        int n; object o = "o";
        object p = DBNull.Value;
        Assert.Equal("P::1[]", servidor.AS_GetRecords("P", 1, out n, 0, null, ref p, ref o));
        Assert.Equal(1, n);
        Assert.Equal("", p);
        p = 7;
        Assert.Equal("P:C:1[7]", servidor.AS_GetRecords("P", 1, out n, 0, "C", ref p, ref o));
        Assert.Equal("", p);
        p = new object[] { 1, "b" };
        Assert.Equal("P:C:2[1,b]", servidor.AS_GetRecords("P", 1, out n, 0, "C", ref p, ref o));
        Assert.Equal(2, n);
        Assert.Equal("", p);
    }

    /// <summary>
    /// KNmIxtimWCF returns null here, and the client is expected to give DBNull.Value; OwnerData
    /// "P:usuario" carries the session's user.
    /// </summary>
    [Fact]
    public void AS_ApplyUpdates_RespuestaNulaEsDBNull()
    {
        int errores; object o = "o";
        Assert.Equal(DBNull.Value, servidor.AS_ApplyUpdates("P", new byte[] { 1, 2 }, 0, out errores, ref o));
        Assert.Equal(0, errores);
        Assert.Equal("P:usuario", o);
    }

    /// <summary>
    /// DBNull arrives as a one-element array whose element prints empty, while an array passes
    /// through with both of its elements.
    /// </summary>
    [Fact]
    public void AS_DataRequest_EnviaDBNullComoArregloVacio()
    {
        Assert.Equal("P:1[]", servidor.AS_DataRequest("P", DBNull.Value));
        Assert.Equal("P:2[a,b]", servidor.AS_DataRequest("P", new object[] { "a", "b" }));
    }

    [Fact]
    public void AS_GetProviderNames_DevuelveLaRespuesta()
    {
        Assert.Equal("Proveedores de usuario", servidor.AS_GetProviderNames());
    }

    /// <summary>
    /// KNmIxtimWCF prefixes OwnerData with the provider name, so "o" comes back as "P:o".
    /// </summary>
    [Fact]
    public void AS_GetParams_DevuelveRespuestaYOwnerData()
    {
        object o = "o";
        Assert.Equal("Parametros de P", servidor.AS_GetParams("P", ref o));
        Assert.Equal("P:o", o);
    }

    /// <summary>
    /// The answer is the row and request type joined by ":", "fila" and 2 giving "fila:2".
    /// </summary>
    [Fact]
    public void AS_RowRequest_DevuelveRespuestaYOwnerData()
    {
        object o = "o";
        Assert.Equal("fila:2", servidor.AS_RowRequest("P", "fila", 2, ref o));
        Assert.Equal("P:o", o);
    }

    /// <summary>
    /// Params "x" comes back prefixed with CommandText, giving "C:x".
    /// </summary>
    [Fact]
    public void AS_Execute_DevuelveParamsYOwnerData()
    {
        object p = "x", o = "o";
        servidor.AS_Execute("P", "C", ref p, ref o);
        Assert.Equal("C:x", p);
        Assert.Equal("P:o", o);
    }

    /// <summary>
    /// The return value is the number of elements that arrived: 1 for DBNull and 2 for the
    /// two-element array.
    /// </summary>
    [Fact]
    public void Generic_EnviaDBNullComoArregloVacio()
    {
        object datos;
        Assert.Equal(1, servidor.Generic(DBNull.Value, out datos));
        Assert.Equal(new object[] { "1[]" }, datos);
        Assert.Equal(2, servidor.Generic(new object[] { "a", "b" }, out datos));
        Assert.Equal(new object[] { "2[a,b]" }, datos);
    }

    /// <summary>
    /// Host and test run on the same machine, so a minute on either side is enough to allow for the
    /// call.
    /// </summary>
    [Fact]
    public void BuscarFechaServidor_DevuelveLaFechaDelServidor()
    {
        Assert.InRange(servidor.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    /// <summary>
    /// Codes accumulate in the session in call order, and Progreso's third element joins them with
    /// commas.
    /// </summary>
    [Fact]
    public void ActualizarSalidas_LlegaAlServidor()
    {
        servidor.ActualizarSalidas("P1");
        servidor.ActualizarSalidas("P2");
        object datos; string error;
        servidor.Progreso(new object[0], out datos, out error);
        Assert.Equal("P1,P2", ((object[])datos)[2]);
    }

    [Fact]
    public void BuscarPathProgramaArreglo_DevuelveDatos()
    {
        object datos;
        servidor.BuscarPathProgramaArreglo(new object[] { "p1", "p2" }, "x=1", "T", "U", out datos);
        Assert.Equal(new object[] { "T/U/p1?x=1", "T/U/p2?x=1" }, datos);
    }

    /// <summary>
    /// KNmIxtimWCF returns the length of the array, here 3.
    /// </summary>
    [Fact]
    public void GenerarRMT_DevuelveResultado()
    {
        Assert.Equal(3, servidor.GenerarRMT(new object[] { "a", "b", "c" }));
    }

    /// <summary>
    /// The company set here comes back as Progreso's second element.
    /// </summary>
    [Fact]
    public void AsignaEmpresa_LlegaAlServidor()
    {
        servidor.AsignaEmpresa(new object[] { "E1" });
        object datos; string error;
        servidor.Progreso(new object[0], out datos, out error);
        Assert.Equal("E1", ((object[])datos)[1]);
    }

    /// <summary>
    /// The answer starts with the session's user, showing the call ran in the logged-in session.
    /// </summary>
    [Fact]
    public void EjecutarSQL_DevuelveResultadoDatosYError()
    {
        object datos; string error;
        Assert.Equal(1, servidor.EjecutarSQL(new object[] { "select 1" }, out datos, out error));
        Assert.Equal(new object[] { "usuario:1[select 1]" }, datos);
        Assert.Equal("", error);
    }

    /// <summary>
    /// No company has been assigned, so the answer starts with an empty company and then ":".
    /// </summary>
    [Fact]
    public void Procesar_DevuelveResultadoDatosYError()
    {
        object datos; string error;
        Assert.Equal(2, servidor.Procesar(new object[] { "a", "b" }, out datos, out error));
        Assert.Equal(new object[] { ":2[a,b]" }, datos);
        Assert.Equal("", error);
    }

    /// <summary>
    /// A fresh session reports its user, an empty company and no program codes.
    /// </summary>
    [Fact]
    public void Progreso_DevuelveResultadoDatosYError()
    {
        object datos; string error;
        Assert.Equal(1, servidor.Progreso(new object[] { "a" }, out datos, out error));
        Assert.Equal(new object[] { "usuario", "", "" }, datos);
        Assert.Equal("", error);
    }

    /// <summary>
    /// Procesar is left out because it returns 0 instead of failing. Each name gets its own client,
    /// so one retry cannot affect the next; Esperado's "usuario" values show that the retry logged
    /// in again with the stored user.
    /// </summary>
    [Fact]
    public void Reconexion_TrasReiniciarElServidorRepiteElLoginYReintenta()
    {
        foreach (string nombre in PierdenConexion)
        {
            KNmIxtim k = Conectado("usuario");
            k.BuscarFechaServidor();
            Reiniciar();
            if (ConReintentoPorTiempo.Contains(nombre))
                Assert.Equal(Esperado[nombre], Llamadas[nombre](k));
            else
            {
                string mensaje = Assert.Throws<COMException>(() => Llamadas[nombre](k)).Message;
                Assert.StartsWith("System.TimeoutException", mensaje);
                Assert.EndsWith(Inactividad, mensaje);
            }
        }
    }

    /// <summary>
    /// The eight names in Esperado are expected to recover from a faulted channel. AS_Execute is
    /// expected to carry only the bare default message, while the rest carry the type name, then
    /// Inactividad.
    /// </summary>
    [Fact]
    public void Reconexion_CanalConFallaRepiteElLoginYReintenta()
    {
        foreach (string nombre in PierdenConexion)
        {
            KNmIxtim k = Conectado("usuario");
            Faltar(k);
            if (Esperado.ContainsKey(nombre))
                Assert.Equal(Esperado[nombre], Llamadas[nombre](k));
            else
            {
                string mensaje = Assert.Throws<COMException>(() => Llamadas[nombre](k)).Message;
                if (nombre == "AS_Execute")
                    Assert.Equal(new CommunicationObjectFaultedException().Message, mensaje);
                else
                {
                    Assert.StartsWith("System.ServiceModel.CommunicationObjectFaultedException", mensaje);
                    Assert.EndsWith(Inactividad, mensaje);
                }
            }
        }
    }

    /// <summary>
    /// The reconnect repeats the stored empty login, which KNmIxtimWCF rejects, and the rejection's
    /// error text becomes the COMException message.
    /// </summary>
    [Fact]
    public void Reconexion_LoginRechazadoDaCOMException()
    {
        KNmIxtim k = Conectado("");
        k.BuscarFechaServidor();
        Reiniciar();
        Assert.Equal("Usuario o clave vacios", Assert.Throws<COMException>(() => Llamadas["AS_GetRecords"](k)).Message);
    }

    /// <summary>
    /// On both kinds of lost connection, these two calls are expected to return 0, give the boxed
    /// int 0 as data instead of an array, and put a non-empty text in the error.
    /// </summary>
    [Fact]
    public void ConexionPerdida_ProgramLoginYProcesarDevuelvenCero()
    {
        foreach (bool reiniciar in new[] { true, false })
        {
            foreach (string nombre in new[] { "ProgramLogin", "Procesar" })
            {
                KNmIxtim k = Conectado("usuario");
                k.BuscarFechaServidor();
                if (reiniciar) Reiniciar(); else Faltar(k);
                object datos; string error;
                int resultado = nombre == "ProgramLogin"
                    ? k.ProgramLogin(new object[] { "usuario", "clave" }, out datos, out error)
                    : k.Procesar(new object[] { "a" }, out datos, out error);
                Assert.Equal(0, resultado);
                Assert.Equal(0, datos);
                Assert.NotEmpty(error);
            }
        }
    }

    /// <summary>
    /// Without a login, every call except BuscarFechaServidor, which KNmIxtimWCF serves without a
    /// session, gets the bare fault text. An empty login array makes KNmIxtimWCF index past its
    /// end, and IncludeExceptionDetailInFaults lets that exception's message reach the client.
    /// </summary>
    [Fact]
    public void Errores_FallaDelServicioLlegaConSuTexto()
    {
        KNmIxtim k = new KNmIxtim();
        k.Set_Appserver(direccion, Ruta);
        foreach (string nombre in Llamadas.Keys.Where(n => n != "BuscarFechaServidor"))
            Assert.Equal("Sesion no iniciada", Assert.Throws<COMException>(() => Llamadas[nombre](k)).Message);
        object datos; string error;
        Assert.Equal(new IndexOutOfRangeException().Message, Assert.Throws<COMException>(() => k.ProgramLogin(new object[0], out datos, out error)).Message);
    }

    /// <summary>
    /// After Dispose, ProgramLogin's message is the bare ObjectDisposedException text, while the
    /// other calls prefix it with the type name. The last steps show that Dispose also succeeds on
    /// a faulted channel and leaves the client disposed.
    /// </summary>
    [Fact]
    public void Dispose_CierraElCanalOLoAbortaSiFallo_YOtraExcepcionLlevaTipoYTexto()
    {
        servidor.Dispose();
        object datos; string error;
        string cerrado = Assert.Throws<COMException>(() => servidor.ProgramLogin(new object[] { "u", "c" }, out datos, out error)).Message;
        Assert.Contains("disposed", cerrado);
        foreach (string nombre in Llamadas.Keys)
        {
            string mensaje = Assert.Throws<COMException>(() => Llamadas[nombre](servidor)).Message;
            Assert.StartsWith("System.ObjectDisposedException", mensaje);
            Assert.EndsWith(cerrado, mensaje);
        }
        KNmIxtim k = Conectado("usuario");
        Faltar(k);
        k.Dispose();
        Assert.StartsWith("System.ObjectDisposedException", Assert.Throws<COMException>(() => Llamadas["GenerarRMT"](k)).Message);
    }
}
