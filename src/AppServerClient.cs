/*
 * Exposes a COM-creatable client that forwards every call to a WCF service through the
 * IAppServerWcf channel, converting loosely typed COM arguments (DBNull, single values) into the
 * object arrays the contract expects and turning service failures into COMException. Set_Appserver
 * must run first: it records server and port and builds the channel that every other member uses.
 * ProgramLogin saves its input in shared fields so that InicializaServer can rebuild the channel
 * and replay the same login after a communication failure. AS_ApplyUpdates, AS_GetRecords,
 * AS_DataRequest, AS_GetProviderNames, AS_GetParams, AS_RowRequest and EjecutarSQL then repeat the
 * failed call once, while the remaining members only wrap the error. Dispose closes the channel,
 * or aborts it when it is faulted.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;

namespace KNmCsmamBD
{
    /// <summary>
    /// COM-facing contract for the non-AS_ operations of the service; the parameters are plain
    /// object, and the class casts them to object[] before forwarding.
    /// </summary>
    [ComVisible(true)]
    [Guid ("DF8D22E4-10B5-44C2-B327-27FC69731AF1")]
    public interface IAppServerClient
    {
        /// <summary>
        /// Must be called before any other member, because it creates the channel that every call
        /// goes through.
        /// </summary>
        void Set_Appserver(string pStServidor, string pStPuerto);

        /// <summary>
        /// Returns the service's result code; InicializaServer treats 1 as a failed login and
        /// raises p_txtError.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out String p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(String pStCodProg);

        void BuscarPathProgramaArreglo(Object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out Object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }


    /// <summary>
    /// Implements the IAppServer interface and IAppServerClient by delegating to the WCF channel;
    /// AutoDual exposes the members to late- and early-bound COM callers.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("A640155E-840C-4585-BB81-C81858B17D19")]
    [ProgId("KNmCsmamBD.KNmCsmam")]
    public class AppServerClient : IAppServerClient, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Null until Set_Appserver runs, so a call made before then throws NullReferenceException,
        /// which the general catch in each method rethrows as COMException.
        /// </summary>
        ServiceReference.IAppServerWcf com;
        /// <summary>
        /// Spanish text meaning that the inactivity time was exceeded and the user must log in
        /// again; it is appended to the exception type name for timeouts and some communication
        /// errors.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Login input saved by ProgramLogin and replayed by InicializaServer when reconnecting.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Out targets of the replayed login; InicializaServer throws g_Txterror's text when that
        /// login returns 1.
        /// </summary>
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// Server and port saved by Set_Appserver so InicializaServer can rebuild the channel to
        /// the same endpoint.
        /// </summary>
        string g_servidor;
        string g_puerto;


        /// <summary>
        /// Parameterless so COM can create the object through its ProgId; the channel stays unset
        /// until Set_Appserver.
        /// </summary>
        public AppServerClient()
        {
            
        }

        /// <summary>
        /// Rebuilds the channel from the saved endpoint, then logs in again with the saved input;
        /// the retry paths depend on this order, since the new channel needs the login before it is
        /// used.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(g_servidor, g_puerto);
            // Only a result of 1 counts as failure; any other value, including the 0 that
            // ProgramLogin returns when its own call hits a communication error or timeout, lets
            // the caller go on to its retry.
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        public void Set_Appserver(string pStServidor, string pStPuerto)
        {
            g_servidor = pStServidor;
            g_puerto = pStPuerto;
            // The channel comes from the wrapper's Channel property; Dispose later casts it to
            // IClientChannel to close it.
            com = new ServiceWrapper<KNmCsmamBD.ServiceReference.IAppServerWcf>(pStServidor, pStPuerto).Channel;
        }

        #region IAppServer Members

        /// <summary>
        /// A null result becomes DBNull.Value so the COM caller receives a Null variant instead of
        /// an empty reference.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object info;

            try
            {
                info = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (info == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return info;
                }
            }
            catch (System.ServiceModel.FaultException Ex)
            {
                // Faults raised by the service already carry a readable message, passed on
                // unchanged.
                throw new COMException(Ex.Message);
            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                // Reconnects and logs in again, then repeats the call once; an exception on the
                // retry is thrown from inside this catch, so the handlers below do not wrap it.
                InicializaServer();
                info = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (info == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return info;
                }                              
            }
            catch (System.TimeoutException tiex)
            {
                // The exception type name is joined directly to the inactivity text, with no
                // separator.
                throw new COMException(tiex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        /// <summary>
        /// Normalizes CommandText and Params before the call because the contract takes a string
        /// and an object[].
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            object[] p_Params;
            object pRetorno;
            if (CommandText == null)
            {
                // A null command becomes an empty string before it is sent.
                CommandText = "";
            }

            if (Params is DBNull)
                Params = "";


            // An array is passed as is; any other value is wrapped in a one-element array.
            // Example: Params = DBNull gives p_Params = [""], and Params = 5 gives [5].
            if (Params is System.Object[] && !(Params is DBNull))
            {
                p_Params = (object[])Params;
            }
            else
            {
                p_Params = new Object[1];
                p_Params[0] = Params;
            }
            
            try
            {
                // Values the service writes back into p_Params are not copied into Params.
                pRetorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p_Params, ref OwnerData);
                Params = ""; // levanta execpción si el dato no viene en vacío, porque en el dataset cds.FParams.Text es asignado a la variable Params
                return pRetorno;
            }
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);
            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                InicializaServer();
                // Same single retry after reconnecting as in AS_ApplyUpdates.
                pRetorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p_Params, ref OwnerData);
                Params = "";
                return pRetorno;
            }
            catch (System.TimeoutException Ex)
            {
                InicializaServer();
                // Unlike the other AS_ methods, a timeout here also reconnects and retries once.
                pRetorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p_Params, ref OwnerData);
                Params = "";
                return pRetorno;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        /// <summary>
        /// Data must be DBNull or an object[]; the cast runs outside the try, so another type
        /// throws InvalidCastException straight to the caller. DBNull becomes [""].
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] pData;
            if (!(Data is DBNull))
            {
                pData = (object[])Data;
            }
            else
            {
                pData = new object[1];
                pData[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, pData);
            }
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);
            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                // Reconnects and retries once with the same prepared array.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, pData);
            }
            catch (System.TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                // Provider names come straight from the service; on a communication failure the
                // call is retried once after reconnecting.
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);
            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                // OwnerData is passed by reference, so any value the service returns in it reaches
                // the COM caller.
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);                
            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException Ex)
            { 
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                // Row is forwarded untouched, since the contract takes it as a plain object.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);
            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);
            }
            catch (System.ServiceModel.CommunicationException Ex)
            {
                // A communication failure here is wrapped with its own message, with no reconnect
                // or retry.
                throw new COMException(Ex.Message);
            }
            catch (System.TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion

        #region IAppServerClient Members

        /// <summary>
        /// Forwards the login and returns the service's code; communication errors and timeouts are
        /// reported through the return value and p_txtError, not by throwing.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Saved before the cast and call, so the input is kept for InicializaServer even
                // when this attempt fails.
                g_data_in = p_data_in;
                Object[] response;
                int valor;
                // p_data_in must be an object[]; another type throws InvalidCastException, which
                // the last handler rethrows as COMException.
                object[] pDataIN = (object[])p_data_in;
                valor = com.ProgramLogin(pDataIN, out response, out p_txtError);
                p_data_out = response;
                return valor;
            }
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);                
            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                // Returns 0 with the exception message in p_txtError and 0 in p_data_out, so the
                // caller can read the failure without a COM error.
                p_data_out = 0;
                p_txtError = Ex.Message;
                return 0;
            }
            catch (System.TimeoutException Ex)
            {
                p_data_out = 0;
                p_txtError = Ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }
        
        /// <summary>
        /// DBNull input becomes [""]; otherwise pDataIN must be an object[], because the cast runs
        /// outside the try.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] p_pDataIN;
            if (pDataIN is DBNull)
            {
                p_pDataIN = new Object[1];
                p_pDataIN[0] = "";
            }
            else
            {
                p_pDataIN = (object[])pDataIN;
            }
            try
            {
                object[] pRetorno;
                int valor = com.Generic(p_pDataIN, out pRetorno);
                pDataOUT = pRetorno;
                return valor;
            }
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);
            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                // A communication failure is not retried here; it is reported with the inactivity
                // text.
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (System.TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the date and time the service reports; every wrapped message except a fault's
        /// joins its parts with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);
            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                throw new COMException((Ex.GetType().FullName + "  " + Message));
            }
            catch (System.TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // No retry on any failure; every exception becomes a COMException.
                com.ActualizarSalidas(pStCodProg);
                
            }
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);

            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                throw new COMException((Ex.GetType().FullName + "  " + Message));

            }
            catch (System.TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);

            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }


        }

        public void BuscarPathProgramaArreglo(Object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out Object pDataOUT)
        {
            try
            {
                // The program array must be an object[]; the result array the service fills is
                // returned through pDataOUT.
                object[] arrPrograma = (object[])pArrPrograma;
                Object[] pRetorno;
                com.BuscarPathProgramaArreglo(arrPrograma, pStParams, pStTipUsua, pStCodUsua,out pRetorno);
                pDataOUT = pRetorno;
            }
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);
            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                throw new COMException((Ex.GetType().FullName + "  " + Message));
            }
            catch (System.TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // The cast sits inside the try, so a wrong type becomes a COMException carrying
                // the InvalidCastException type name.
                Object[] p_pDataIN = (object[])pDataIN;
                return com.GenerarRMT(p_pDataIN);

            }
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);
            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                throw new COMException((Ex.GetType().FullName + "  " + Message));
            }
            catch (System.TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public void AsignaEmpresa(object pDataIN)
        {

            try
            {
                // pDataIN must be an object[]; the method returns nothing from the service.
                object[] p_pDataIN = (object[])pDataIN;
                com.AsignaEmpresa(p_pDataIN);
                
            }
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);
            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                throw new COMException((Ex.GetType().FullName + "  " + Message));
            }
            catch (System.TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        /// <summary>
        /// Runs the request on the service and returns its code, with the result rows in pDataOUT
        /// and error text in pStError.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] pp;
            object[] prRetorno;
            int valor;

            try
            {
                pp = (object[])pDataIN;
                valor = com.EjecutarSQL(pp, out prRetorno, out pStError);
                pDataOUT = prRetorno;
                return valor;
            }            
            catch (System.ServiceModel.FaultException Ex)
            {
                throw new COMException(Ex.Message);
            }
            catch (System.ServiceModel.CommunicationException Ex )
            {
                // Reconnects and logs in again, then recasts the input and repeats the call once;
                // failures on this retry propagate unwrapped.
                InicializaServer();
                object[] pp1 = (object[])pDataIN;
                object[] prRetorno1;
                int valor1;
                valor1 = com.EjecutarSQL(pp1, out prRetorno1, out pStError);
                pDataOUT = prRetorno1;
                return valor1; 
            }
            catch (System.TimeoutException Ex)
            {
                throw new COMException(Ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        #endregion


        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }


        #region IDisposable Members

        /// <summary>
        /// A faulted channel is aborted because Close on a faulted WCF channel throws; any other
        /// state is closed normally.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((System.ServiceModel.IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                {
                    ((System.ServiceModel.IClientChannel)com).Abort();
                }
                else
                {
                    ((System.ServiceModel.IClientChannel)com).Close();
                }
            }
        }

        #endregion

    }
}
