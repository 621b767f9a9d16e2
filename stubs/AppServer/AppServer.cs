// Stand-in for the remote WCF application server that the library calls, a host that can't be had
// here. It is no application server: it keeps what each session was told (user, company, program
// codes) and answers every call with what arrived, so that a caller sees its own input come back.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using KNmIxtimBD.ServiceReference;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KNmIxtimWCF : IKNmIxtimWCF
    {
        private string usuario;
        private string empresa = "";
        private readonly List<string> salidas = new List<string>();

        /// <summary>
        /// Hosts the service at net.tcp://{hostPuerto}/{ruta}, as Set_Appserver addresses it.
        /// </summary>
        public static ServiceHost Abrir(string hostPuerto, string ruta)
        {
            ServiceHost host = new ServiceHost(typeof(KNmIxtimWCF));
            host.AddServiceEndpoint(typeof(IKNmIxtimWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://" + hostPuerto + "/" + ruta);
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            Abrir(args[0], args[1]);
            Console.WriteLine("Servidor en net.tcp://" + args[0] + "/" + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Sesion()
        {
            if (usuario == null)
                throw new FaultException("Sesion no iniciada");
        }

        private static string Texto(object[] arr)
        {
            return arr.Length + "[" + string.Join(",", arr) + "]";
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (string.IsNullOrEmpty(pDataIN[0] as string) || string.IsNullOrEmpty(pDataIN[1] as string))
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave vacios";
                return 1;
            }
            usuario = (string)pDataIN[0];
            pDataOUT = new object[] { "Bienvenido " + usuario };
            pStError = "";
            return 0;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Sesion();
            ErrorCount = 0;
            OwnerData = ProviderName + ":" + usuario;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Sesion();
            RecsOut = Params.Length;
            return ProviderName + ":" + (CommandText ?? "null") + ":" + Texto(Params);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Sesion();
            return ProviderName + ":" + Texto(Data);
        }

        public object AS_GetProviderNames()
        {
            Sesion();
            return "Proveedores de " + usuario;
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Sesion();
            OwnerData = ProviderName + ":" + OwnerData;
            return "Parametros de " + ProviderName;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Sesion();
            OwnerData = ProviderName + ":" + OwnerData;
            return Row + ":" + RequestType;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Sesion();
            Params = CommandText + ":" + Params;
            OwnerData = ProviderName + ":" + OwnerData;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Sesion();
            pDataOUT = new object[] { Texto(pDataIN) };
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Sesion();
            salidas.Add(pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Sesion();
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++)
                pDataOUT[i] = pStTipUsua + "/" + pStCodUsua + "/" + pArrPrograma[i] + "?" + pStParams;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Sesion();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Sesion();
            empresa = (string)pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Sesion();
            pDataOUT = new object[] { usuario + ":" + Texto(pDataIN) };
            pStError = "";
            return pDataIN.Length;
        }

        public int Procesar(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            Sesion();
            pDataOut = new object[] { empresa + ":" + Texto(pDataIn) };
            pStError = "";
            return pDataIn.Length;
        }

        /// <summary>
        /// Reports what the session holds: its user, company and program codes.
        /// </summary>
        public int Progreso(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            Sesion();
            pDataOut = new object[] { usuario, empresa, string.Join(",", salidas) };
            pStError = "";
            return pDataIn.Length;
        }
    }
}
