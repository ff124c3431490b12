/*
 * Exposes a COM object that forwards each call to a WCF service channel (IKEdImodeWCF) and turns
 * WCF failures into COMExceptions. Set_Appserver must run first: it creates the channel and
 * remembers host and port. ProgramLogin then keeps its input so that InicializaServer can rebuild
 * the channel and log in again. All IAppServer members except AS_Execute, plus EjecutarSQL, catch
 * a CommunicationException, reconnect through InicializaServer and repeat the call once; the other
 * methods only translate the error. COM variant inputs are converted to object[] before crossing
 * the contract, and Dispose closes or aborts the channel.
 */
using System;
using System.Runtime.InteropServices;
using KactusDiscovery;
using Midas;
using System.ServiceModel;
using KEdImodeBD.ServiceReference;

namespace KEdImodeBD
{
    /// <summary>
    /// Declares the COM-callable members besides IAppServer. The class also uses an AutoDual class
    /// interface, so COM clients can bind to its members through either route.
    /// </summary>
    [Guid("C52546E3-94DC-4FC7-A203-D31390D1A32E"), ComVisible(true)]
    public interface IKEdImode
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// One instance holds one service channel in com, and every member calls it directly. A call
    /// made before Set_Appserver finds com null; the resulting NullReferenceException is caught by
    /// the generic handler and raised as a COMException.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), Guid("CE11F4B1-50CB-4F81-80E7-79DC070DA8BA"), ProgId("KEdImodeBD.KEdImode")]
    public class KEdImode : IKEdImode, IAppServer, IDisposable
    {
        /// <summary>
        /// Appended after the exception type name when a timeout, and in some methods a
        /// communication failure, is turned into a COMException; it is never sent to the service.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// The current channel: Set_Appserver replaces it and Dispose releases it. It is cast to
        /// IClientChannel to reach Abort, Close and State.
        /// </summary>
        private IKEdImodeWCF com;
        /// <summary>
        /// Login input stored by ProgramLogin and replayed by InicializaServer after a reconnect.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receive the output and error text of a replayed login; only g_Txterror is read, as the
        /// message of the COMException that InicializaServer throws.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Stored by Set_Appserver so that InicializaServer can rebuild the channel to the same
        /// endpoint.
        /// </summary>
        private string g_host;
        private string g_port;

        public KEdImode()
        {
        }

        /// <summary>
        /// Rebuilds the channel and repeats the last login. ProgramLogin returns 0 when the login
        /// itself hits a communication error or timeout. In that case this method returns normally,
        /// and the caller's retry runs on the new channel, where it can fail again outside any
        /// catch.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(this.g_host, this.g_port);
            // Only a result of 1 counts as a failed login here; any other value lets the retry go
            // ahead.
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            }
        }

        public void Set_Appserver(string host, string port)
        {
            // Host and port are stored before the new channel is built. If building it throws, the
            // fields already hold the new endpoint while com still refers to the aborted old
            // channel.
            g_host = host;
            g_port = port;

            // The old channel is aborted rather than closed, so a faulted one is dropped without
            // throwing.
            if (this.com != null)
            {
                ((IClientChannel)this.com).Abort();
            }
            // The new channel is taken from a ServiceWrapper built for the given host and port.
            ServiceWrapper<IKEdImodeWCF> objEdiWCF = new ServiceWrapper<IKEdImodeWCF>(host, port);
            this.com = objEdiWCF.Channel;
        }

        #region IAppServer Members

        /// <summary>
        /// Forwards the update delta to the service. A communication failure reconnects and
        /// resubmits the delta once; a timeout, after which the server may have applied the delta,
        /// is raised as a COMException.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                Object ret = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull, so the COM client receives a Null variant
                // rather than an Empty one.
                if (ret == null)
                {
                    return System.DBNull.Value;
                }
                return ret;
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException)
            {
                // The retry sits outside the try, so a second failure reaches the COM caller as
                // the raw exception rather than a COMException.
                InicializaServer();
                Object ret = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (ret == null)
                {
                    return System.DBNull.Value;
                }
                return ret;
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // Normalizes the inputs first. A null command becomes empty, and Params always travels
            // as object[]: DBNull becomes {""}, the integer 5 becomes {5}, null becomes {null},
            // and an array passes unchanged.
            if (CommandText == null)
                CommandText= "";

            if (Params is DBNull)
                Params = "";

            object[] Parameter;
            if (Params is object[])
                Parameter = (object[])Params;
            else
            {
                Parameter = new object[1];
                Parameter[0] = Params;
            }
            
            try
            {
                // The contract takes Params by ref as object[], which is why the normalized
                // Parameter is passed instead of Params.
                object ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parameter, ref OwnerData);
                // Params is reset to an empty string after the call. Whatever the service wrote
                // back into Parameter is not returned to the caller.
                Params = "";
                return ret;
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parameter, ref OwnerData);
                Params = "";
                return ret;
            }
            catch(TimeoutException)
            {
                // Unlike the other members, a timeout here also reconnects and repeats the read,
                // so the read can run twice on the server.
                InicializaServer();
                object ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parameter, ref OwnerData);
                Params = "";
                return ret;
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] ArrData;
            // Any value other than DBNull is cast to object[] before the try. A non-array Data
            // therefore fails with an InvalidCastException that is not wrapped, and a null Data
            // passes through as a null array.
            if (!(Data is DBNull))
                ArrData = (object[])Data;
            else
            {
                ArrData = new object[1];
                ArrData[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, ArrData);
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, ArrData);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                // Takes no input, so the retry after a reconnect repeats the call exactly.
                return com.AS_GetProviderNames();
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                // OwnerData is passed by ref straight to the service, so whatever the service
                // writes back reaches the COM caller, unlike Params in AS_GetRecords.
                return com.AS_RowRequest(ProviderName, Row, RequestType,ref OwnerData);
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType,ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                // Params and OwnerData go to the service by ref unchanged, so values the service
                // writes back reach the caller.
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException cme)
            {
                // AS_Execute has no reconnect path: a communication failure is raised as a
                // COMException carrying only its own message.
                throw new System.Runtime.InteropServices.COMException(cme.Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        #endregion

        void OnChannelFaulted(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Returns the service's login result; InicializaServer reads 1 as failure.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call, so even an input that fails to log in becomes the input
                // InicializaServer later replays.
                g_data_in = p_data_in;
                object[] pArrDataIN = (object[])p_data_in;
                object[] arrDataOut;
                // The service fills arrDataOut and the error text, and the array is handed back to
                // COM as a plain object.
                int retorno = com.ProgramLogin(pArrDataIN, out arrDataOut, out p_txtError);
                p_data_out = arrDataOut;
                return retorno;
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException ce)
            {
                // Communication errors and timeouts are reported rather than thrown: the result is
                // 0, the output is a boxed 0, and the error text holds the exception message.
                p_data_out = 0;
                p_txtError = ce.Message;
                return 0;
            }
            catch (TimeoutException te)
            {
                p_data_out = 0;
                p_txtError = te.Message;
                return 0;
            }
            catch (Exception e)
            {
                // Other failures, including an InvalidCastException when p_data_in is not an
                // array, become a COMException with the bare message and no type name.
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pArrDataIN;
            // DBNull becomes {""}. Any other value is cast to object[] outside the try, so a
            // non-array input fails with an unwrapped InvalidCastException.
            if (pDataIN is DBNull)
            {
                pArrDataIN = new object[1];
                pArrDataIN[0] = "";
            }
            else
            {
                pArrDataIN = (object[])pDataIN;
            }
            
            try
            {
                object[] arrDataOut;
                int retorno = com.Generic(pArrDataIN, out arrDataOut);
                pDataOUT = arrDataOut;
                return retorno;
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException ce)
            {
                // There is no reconnect here: a communication failure is reported with the same
                // inactivity text used for a timeout.
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + this.Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException ce)
            {
                // From here on, the type name and message are joined by two spaces, whereas the
                // members above join them with none.
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // Passes the string through unchanged; there is nothing to convert and no retry on
                // failure.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pArrDataIN, pArrDataOut;

                // The cast sits inside the try, so a non-array pArrPrograma surfaces as a
                // COMException naming InvalidCastException. GenerarRMT, AsignaEmpresa and
                // EjecutarSQL treat their input the same way.
                pArrDataIN = (object[])pArrPrograma;
                com.BuscarPathProgramaArreglo(pArrDataIN, pStParams, pStTipUsua, pStCodUsua, out pArrDataOut);
                pDataOUT = pArrDataOut;
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] pArrDataIN;

                pArrDataIN = (object[])pDataIN;
                // Returns the service's integer result unchanged; failures never produce a return
                // value and always arrive as COMExceptions.
                return com.GenerarRMT(pArrDataIN);
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] pArrDataIN;
                
                pArrDataIN = (object[])pDataIN;
                // Sends the array and returns nothing, so the caller learns of success only
                // through the absence of an exception.
                com.AsignaEmpresa(pArrDataIN);
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// This is the only call outside the IAppServer members that reconnects and retries the
        /// statement once after a communication failure. A timeout, after which the server may
        /// have run the statement, is raised as a COMException.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] pArrDataIN, pArrDataOut;
            int iReturn;
            try
            {
                // The cast happens inside the try. A non-array input therefore ends in the generic
                // handler, not in the retry branch.
                pArrDataIN = (object[])pDataIN;
                iReturn = com.EjecutarSQL(pArrDataIN, out pArrDataOut, out pStError);
                pDataOUT = pArrDataOut;
                return iReturn;
            }
            catch (FaultException exAS)
            {
                throw new System.Runtime.InteropServices.COMException(exAS.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // The input is cast again because the retry branch has no access to the assignment
                // made inside the try. A failure of this second call, or a throw from
                // InicializaServer, propagates without the wrapping applied above.
                pArrDataIN = (object[])pDataIN;
                iReturn = com.EjecutarSQL(pArrDataIN, out pArrDataOut, out pStError);
                pDataOUT = pArrDataOut;
                return iReturn;
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void Dispose()
        {
            // A Dispose before Set_Appserver does nothing, since com is still null.
            if (com != null)
            {
                // A faulted channel is aborted because Close on a faulted WCF channel throws; any
                // other state is closed gracefully.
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
    }
}
