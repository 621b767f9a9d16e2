/*
 * Exposes a COM-callable object that forwards every operation to a WCF channel of the sessionful
 * contract IKNmIxtimWCF. Set_Appserver must run first to build that channel, and ProgramLogin then
 * sends the login array and keeps it in g_data_in. Each method turns COM variants into the
 * object[] shapes the contract expects, replacing DBNull with placeholder values, and turns WCF
 * failures into COMException. For AS_ApplyUpdates, AS_GetRecords, AS_DataRequest,
 * AS_GetProviderNames, AS_GetParams, AS_RowRequest, EjecutarSQL and Progreso, a
 * CommunicationException calls InicializaServer, which rebuilds the channel from the saved
 * endpoint values, replays the saved login and sends the request once more. Only AS_GetRecords and
 * Progreso also retry after a timeout.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Midas;
using KactusDiscovery;

namespace KNmIxtimBD
{
    /// <summary>
    /// COM interface implemented by KNmIxtim. Its fixed Guid gives it a stable identity for COM
    /// clients, so the order and signatures of its members must not change without re-registering
    /// those clients.
    /// </summary>
    [Guid("3DE9A1F7-7825-4412-97DF-1513ECD7A73C")]
    [ComVisible(true)]
    public interface IKNmIxtim
    {
        /// <summary>
        /// Parameters typed object carry COM variants. The implementation casts most of them to
        /// object[] before sending them over WCF.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        int Procesar(object pDataIn, out object pDataOut, out string pStError);
        int Progreso(object pDataIn, out object pDataOut, out string pStError);
    }

    
    /// <summary>
    /// AutoDual exposes the class members to both early-bound and late-bound COM callers. The
    /// ProgId lets clients create the object by name.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmIxtimBD.KNmIxtim")]
    [Guid("BB974F27-4AE3-4706-98E8-5A467872DBCB")]
    public class KNmIxtim : IKNmIxtim, IAppServer, IDisposable
    {
        #region Declaraciones necesarias.
        /// <summary>
        /// Appended after the exception type name for timeouts and for some communication errors.
        /// It tells the user that the inactivity time was exceeded and asks them to sign in again.
        /// The AS_ members and Generic append it with no separator, while the later methods put two
        /// spaces before it.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Null until Set_Appserver runs. It is replaced on every reconnect and closed or aborted
        /// by Dispose.
        /// </summary>
        private ServiceReference.IKNmIxtimWCF com;
        /// <summary>
        /// The last array passed to ProgramLogin. InicializaServer sends it again after rebuilding
        /// the channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receive the outputs of a replayed login. When that replay returns 1, g_Txterror becomes
        /// the text of the COMException.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Endpoint values from the last Set_Appserver call, reused by InicializaServer to build a
        /// fresh channel.
        /// </summary>
        private string g_valueA;
        private string g_valueB;
        #endregion

        /// <summary>
        /// A new channel starts a new session under the contract's SessionMode.Required, so the
        /// login is replayed on it before any retry. Only a result of 1 is raised as an error. Any
        /// other value, including the 0 that ProgramLogin returns when the replay itself hits a
        /// communication error or timeout, lets the caller go on to its retry.
        /// </summary>
        private void InicializaServer() { Set_Appserver(g_valueA, g_valueB); 
            
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1) {
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Must be called before any other member. Until then com is null, and a call fails with a
        /// NullReferenceException, which the general catch turns into a COMException whose text
        /// starts with "System.NullReferenceException".
        /// </summary>
        public void Set_Appserver(string valueA, string valueB) {
            g_valueA = valueA; g_valueB = valueB;
            // Each call replaces the channel used by all operations and aborts the one before. The
            // values are kept for InicializaServer.
            ServiceReference.IKNmIxtimWCF anterior = com;
            com = new ServiceWrapper<ServiceReference.IKNmIxtimWCF>(valueA, valueB).Channel;
            // Abort drops the old channel at once, without a close handshake, and it also works
            // when that channel is already faulted.
            if (anterior != null)
                ((IClientChannel)anterior).Abort();
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object data;
            try
            {
                data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, so the COM caller receives a null
                // variant.
                if (data == null)
                    return DBNull.Value;
                else
                    return data;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException and must be caught first. A
                // server fault is passed on with its message alone, and no reconnect is attempted.
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // The retry runs inside the catch, so an exception from the second attempt is not
                // handled by the clauses below and leaves the method as thrown. The same holds for
                // every reconnect-and-retry in this class.
                InicializaServer();
                object data2;
                data2 = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (data2 == null)
                    return DBNull.Value;
                else
                    return data2;
            }
            catch (TimeoutException ex)
            {
                // The server may already have applied the delta, so it is not sent again.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // The general catch prefixes the message with the exception type name and no
                // separator, e.g. "System.InvalidCastException" followed directly by the message.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes the COM arguments before the call because the contract takes Params as
        /// object[]. For example, Params = DBNull becomes "", which is then wrapped as {""}. Params
        /// = 5 becomes {5}. An object[] such as {a, b} is sent as it is.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {

            if (CommandText == null)
            {
                // A null CommandText is sent as an empty string.
                CommandText = "";
            }
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] ArrParams;
            

            // Any value that is not already an array is wrapped in a one-element array.
            if (Params is object[] && Params is DBNull == false)
                ArrParams = (object[])Params;
            else
            {
                ArrParams = new object[1];
                ArrParams[0] = Params;
            }
            object data;
            try
            {
                data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ArrParams, ref OwnerData);                
                // After the call, the caller's Params is set to "", so values the server returns
                // in ArrParams do not reach the COM caller.
                Params = "";                
                return data;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                object data2;
                data2 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ArrParams, ref OwnerData);
                Params = "";                
                return data2;
            }
            catch (TimeoutException ex)
            {
                // Unlike the other AS_ members, a timeout here also reconnects and sends the
                // request once more.
                InicializaServer();
                object data3;
                data3 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ArrParams, ref OwnerData);
                Params = "";                
                return data3;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull or an object[]. The cast runs before the try, so any other type
        /// raises an InvalidCastException rather than a COMException. DBNull is sent as {""}.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] DataArr;
            if (!(Data is DBNull))
                DataArr = (object[])Data;
            else
            {
                DataArr = new object[1];
                DataArr[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, DataArr);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                // Sends the same DataArr again on the rebuilt channel.
                return com.AS_DataRequest(ProviderName, DataArr);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Takes no input. A communication error reconnects and asks again, while a timeout is
        /// reported with Message.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }

        }

        /// <summary>
        /// OwnerData goes to the server by reference, and the server's value is written back to the
        /// caller.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }

        }

        /// <summary>
        /// Row is passed through without conversion, unlike Data in AS_DataRequest. The error
        /// handling matches AS_GetProviderNames.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }

        }

        /// <summary>
        /// Has no reconnect path. A communication error is reported with only its own message, and
        /// the request is not sent again.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// g_data_in is stored before the cast, so the value InicializaServer replays is whatever
        /// was last passed here, even if this call fails. The server's integer result is returned
        /// unchanged.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] arrIn = (object[])p_data_in;

                object[] arrOut;

                int result = com.ProgramLogin(arrIn, out arrOut, out p_txtError);
                p_data_out = arrOut;
                return result;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // A communication error or timeout is not thrown. Instead the method returns 0,
                // sets p_data_out to a boxed 0 and puts the message in p_txtError, so callers must
                // check p_txtError as well as the result.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this message carries no exception type name.
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }

        /// <summary>
        /// DBNull is sent as {""}. Any other value must be an object[], and that cast runs before
        /// the try. There is no reconnect: communication errors and timeouts are both reported with
        /// Message.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] ParametrosArr;
            if (pDataIN is DBNull)
                ParametrosArr = new object[] { "" };
            else
                ParametrosArr = (object[])pDataIN;
            try
            {
                object[] arrOut;
                int result = com.Generic(ParametrosArr, out arrOut);
                pDataOUT = arrOut;
                return result;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the server's date and time. Errors are reported with two spaces between the type
        /// name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Passes the single string through to the server. No retry is attempted on any failure.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The cast runs inside the try, so a non-array argument becomes a COMException whose text
        /// starts with "System.InvalidCastException".
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] ArrayPrograma = (object[])pArrPrograma;
                object[] arrOut;
                com.BuscarPathProgramaArreglo(ArrayPrograma, pStParams, pStTipUsua, pStCodUsua, out arrOut);
                pDataOUT = arrOut;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the server's integer result unchanged. The cast runs inside the try, as in
        /// BuscarPathProgramaArreglo.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] arrIn = (object[])pDataIN;
                return com.GenerarRMT(arrIn);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the array and returns nothing. Any failure becomes a COMException, and no retry is
        /// attempted.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] arrIn = (object[])pDataIN;
                com.AsignaEmpresa(arrIn);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The retry rebuilds arrIn from pDataIN because variables declared in the try block are
        /// not in scope in the catch.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] arrOut;
                object[] arrIn = (object[])pDataIN;
                int result = com.EjecutarSQL(arrIn, out arrOut, out pStError);
                pDataOUT = arrOut;
                return result;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Reconnects with the replayed login, then runs the statement once more.
                InicializaServer();
                object[] arrOut;
                object[] arrIn = (object[])pDataIN;
                int result = com.EjecutarSQL(arrIn, out arrOut, out pStError);
                pDataOUT = arrOut;
                return result;
            }
            catch (TimeoutException ex)
            {
                // The server may already have run the statement, so it is not sent again.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// As in ProgramLogin, a communication error or timeout returns 0, sets pDataOut to a boxed
        /// 0 and puts the message in pStError, with no reconnect.
        /// </summary>
        public int Procesar(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] arrIn = (object[])pDataIn;
                object[] arrOut;
                int result = com.Procesar(arrIn, out arrOut, out pStError);
                pDataOut = arrOut;
                return result;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                pDataOut = 0;
                pStError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                pDataOut = 0;
                pStError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Both communication errors and timeouts reconnect and send the request once more.
        /// </summary>
        public int Progreso(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] arrIn = (object[])pDataIn;
                object[] arrOut;                
                int result = com.Progreso(arrIn, out arrOut, out pStError);
                pDataOut = arrOut;
                return result;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                object[] arrIn = (object[])pDataIn;
                object[] arrOut;                
                int result = com.Progreso(arrIn, out arrOut, out pStError);
                pDataOut = arrOut;
                return result;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                object[] arrIn = (object[])pDataIn;
                object[] arrOut;
                int result = com.Progreso(arrIn, out arrOut, out pStError);
                pDataOut = arrOut;
                return result;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #region IDisposable Members
        /// <summary>
        /// A faulted channel is aborted because Close on a faulted WCF channel throws. Otherwise
        /// Close ends the session normally. com is left assigned afterward.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }
        #endregion
    }
}
