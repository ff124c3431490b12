// Stand-in for the remote application server that KEdImode talks to: the real one can't be had.
// It hosts the library's own IKEdImodeWCF contract on net.tcp://localhost:{port}/IKEdImodeWCF,
// one service instance per session, and answers from what the session sent; no database.
// Run: mono KEdImodeServer.exe PORT (stops when standard input closes or Enter is pressed).
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using KactusDiscovery;
using KEdImodeBD.ServiceReference;

namespace KEdImodeServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KEdImodeService : IKEdImodeWCF
    {
        private string user;
        private string company = "";
        private Dictionary<string, object> records = new Dictionary<string, object>();
        private Dictionary<string, object> parameters = new Dictionary<string, object>();

        /// <summary>
        /// How long each call after the login takes: the tests set it to stand for a slow server.
        /// </summary>
        public static TimeSpan Delay = TimeSpan.Zero;

        private void RequireLogin()
        {
            System.Threading.Thread.Sleep(Delay);
            if (this.user == null)
            {
                throw new FaultException("La sesion no ha iniciado con ProgramLogin");
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string name = pDataIN.Length > 0 ? pDataIN[0] as string : null;
            if (string.IsNullOrEmpty(name))
            {
                pDataOUT = new object[0];
                pStError = "Usuario vacio: ingrese un usuario";
                return 1;
            }
            this.user = name;
            pDataOUT = new object[] { name };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            this.RequireLogin();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            this.RequireLogin();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            this.RequireLogin();
            Console.WriteLine("ActualizarSalidas " + pStCodProg + " (" + this.user + ")");
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            this.RequireLogin();
            pDataOUT = pArrPrograma.Select(p => (object)(string.Join("/", this.company, pStTipUsua, pStCodUsua, p) + " " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            this.RequireLogin();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            this.RequireLogin();
            this.company = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            this.RequireLogin();
            string statement = Convert.ToString(pDataIN[0]);
            if (statement.Trim() == "")
            {
                pDataOUT = new object[0];
                pStError = "Sentencia SQL vacia";
                return 1;
            }
            pDataOUT = new object[] { this.user, this.company, statement }.Concat(pDataIN.Skip(1)).ToArray();
            pStError = "";
            return 0;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            this.RequireLogin();
            this.records[ProviderName] = Delta;
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            this.RequireLogin();
            object[] rows = this.Rows(ProviderName);
            if (Count >= 0 && Count < rows.Length)
            {
                rows = rows.Take(Count).ToArray();
            }
            RecsOut = rows.Length;
            OwnerData = Params;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            this.RequireLogin();
            return new object[] { ProviderName }.Concat(Data).ToArray();
        }

        public object AS_GetProviderNames()
        {
            this.RequireLogin();
            return string.Join(",", this.records.Keys.Union(this.parameters.Keys).OrderBy(n => n));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            this.RequireLogin();
            object found;
            return this.parameters.TryGetValue(ProviderName, out found) ? found : null;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            this.RequireLogin();
            OwnerData = RequestType;
            return this.Rows(ProviderName).FirstOrDefault(r => object.Equals(r, Row) || (r is object[] && ((object[])r).Length > 0 && object.Equals(((object[])r)[0], Row)));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            this.RequireLogin();
            this.parameters[ProviderName] = Params;
            OwnerData = CommandText;
        }

        private object[] Rows(string ProviderName)
        {
            object found;
            this.records.TryGetValue(ProviderName, out found);
            return found as object[] ?? (found == null ? new object[0] : new object[] { found });
        }
    }

    public static class Program
    {
        public static ServiceHost Start(int port)
        {
            // Mono's net.tcp listener can miss a client that connects just as it starts to wait for
            // one, and takes it only when that wait ends. The wait lasts the binding's ReceiveTimeout
            // once the transaction flow element (no transactions here) is left out, so a short one
            // keeps such a client waiting seconds, not minutes; sessions keep their own timeout.
            CustomBinding binding = new CustomBinding(new NetTcpBinding(SecurityMode.None)) { ReceiveTimeout = TimeSpan.FromSeconds(5) };
            binding.Elements.Remove<TransactionFlowBindingElement>();
            ServiceHost host = new ServiceHost(typeof(KEdImodeService));
            // Mono serves 10 sessions at a time by default; the next client waits for one to end.
            host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentSessions = 100, MaxConcurrentCalls = 100 });
            KnownTypesBehavior.AddTo(host.AddServiceEndpoint(typeof(IKEdImodeWCF), binding,
                "net.tcp://localhost:" + port + "/" + typeof(IKEdImodeWCF).Name));
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            ServiceHost host = Start(int.Parse(args[0]));
            Console.WriteLine("KEdImodeServer listening on " + host.Description.Endpoints[0].Address);
            Console.ReadLine();
            host.Close();
        }
    }
}
