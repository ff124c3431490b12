using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Xunit;

namespace KEdImodeBD.Tests
{
    /// <summary>
    /// The server stand-in from stubs/KEdImodeServer, hosted once on a free port of localhost.
    /// </summary>
    public class StandInServer : IDisposable
    {
        /// <summary>
        /// Restart reuses this port, so clients that connected before still find the new host at
        /// the same address.
        /// </summary>
        public readonly int Port;

        /// <summary>
        /// Every client the tests made, so that no session ends (by Dispose or by the collector)
        /// before the stand-in closes: Mono's listener can drop a client that connects while
        /// a session ends.
        /// </summary>
        public readonly List<KEdImode> Clients = new List<KEdImode>();
        /// <summary>
        /// Replaced by Restart, closed by Dispose.
        /// </summary>
        private ServiceHost host;

        public StandInServer()
        {
            // The port is picked first because Start needs a number to build the endpoint address.
            this.Port = FreePort();
            this.host = KEdImodeServer.Program.Start(this.Port);
        }

        /// <summary>
        /// Binding to port 0 lets the operating system pick an unused port, which is read back and
        /// then released. The lost-server test uses this to get an address with no listener.
        /// </summary>
        public static int FreePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            // The listener must stop before returning, or Start could not bind the same port.
            free.Stop();
            return port;
        }

        /// <summary>
        /// Closing the host ends every session on the server side. The new host starts with fresh
        /// per-session instances, so nobody is logged in and nothing that was stored remains.
        /// </summary>
        public void Restart()
        {
            this.host.Close();
            this.host = KEdImodeServer.Program.Start(this.Port);
        }

        public void Dispose()
        {
            this.host.Close();
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit create one StandInServer for all these tests and dispose it after
    /// the last one.
    /// </summary>
    public class KEdImodeTests : IClassFixture<StandInServer>
    {
        private StandInServer server;

        public KEdImodeTests(StandInServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// The client is not logged in yet, and is kept in Clients so its session outlives the
        /// test.
        /// </summary>
        private KEdImode Connect()
        {
            KEdImode kedimode = new KEdImode();
            kedimode.Set_Appserver("localhost", this.server.Port.ToString());
            this.server.Clients.Add(kedimode);
            return kedimode;
        }

        private KEdImode LoggedIn(string user)
        {
            KEdImode kedimode = this.Connect();
            object dataOut;
            string error;
            Assert.Equal(0, kedimode.ProgramLogin(new object[] { user, "clave" }, out dataOut, out error));
            return kedimode;
        }

        /// <summary>
        /// Runs the call on a server that takes longer than the client waits: the server carries
        /// the call out after the client has timed out.
        /// </summary>
        private static COMException TimedOut(KEdImode kedimode, Action call)
        {
            // Reads KEdImode's private instance field com through reflection and casts it to
            // IContextChannel, so the timeout can be changed.
            IContextChannel channel = (IContextChannel)typeof(KEdImode).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(kedimode);
            // A 1 second client wait against a 2 second server delay makes the client give up
            // while the server is still sleeping.
            channel.OperationTimeout = TimeSpan.FromSeconds(1);
            KEdImodeServer.KEdImodeService.Delay = TimeSpan.FromSeconds(2);
            try
            {
                return Assert.Throws<COMException>(call);
            }
            finally
            {
                KEdImodeServer.KEdImodeService.Delay = TimeSpan.Zero;
            }
        }

        [Fact]
        public void ProgramLogin_accepts_a_user_and_refuses_an_empty_one_with_code_1()
        {
            object dataOut;
            string error;
            Assert.Equal(0, this.Connect().ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            Assert.Equal(new object[] { "ana" }, (object[])dataOut);

            // An empty user name gets code 1 and an error message instead of a session.
            Assert.Equal(1, this.Connect().ProgramLogin(new object[] { "", "clave" }, out dataOut, out error));
            Assert.Contains("Usuario vacio", error);
        }

        [Fact]
        public void Generic_forwards_the_array_and_returns_the_answer()
        {
            object dataOut;
            Assert.Equal(2, this.LoggedIn("ana").Generic(new object[] { "consulta", 7 }, out dataOut));
            Assert.Equal(new object[] { "consulta", 7 }, (object[])dataOut);
        }

        [Fact]
        public void BuscarFechaServidor_returns_the_server_date()
        {
            Assert.InRange(this.LoggedIn("ana").BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_reaches_the_server_with_the_program_code()
        {
            KEdImode kedimode = this.LoggedIn("ana");
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                kedimode.ActualizarSalidas("NOM001");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("ActualizarSalidas NOM001 (ana)", printed.ToString());
        }

        [Fact]
        public void BuscarPathProgramaArreglo_returns_a_path_for_each_program()
        {
            object dataOut;
            // The company is still empty, so joining "", "A", "u1" and "nomina" gives
            // "/A/u1/nomina", and " -v" is appended.
            this.LoggedIn("ana").BuscarPathProgramaArreglo(new object[] { "nomina", "contab" }, "-v", "A", "u1", out dataOut);
            Assert.Equal(new object[] { "/A/u1/nomina -v", "/A/u1/contab -v" }, (object[])dataOut);
        }

        [Fact]
        public void GenerarRMT_returns_the_server_answer()
        {
            Assert.Equal(3, this.LoggedIn("ana").GenerarRMT(new object[] { "r1", "r2", "r3" }));
        }

        [Fact]
        public void AsignaEmpresa_sets_the_company_of_the_session()
        {
            KEdImode kedimode = this.LoggedIn("ana");
            // Only the first element becomes the company; EjecutarSQL returns the company as its
            // second output element.
            kedimode.AsignaEmpresa(new object[] { "ACME", 1 });
            object dataOut;
            string error;
            kedimode.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error);
            Assert.Equal("ACME", ((object[])dataOut)[1]);
        }

        [Fact]
        public void EjecutarSQL_returns_the_result_of_the_statement()
        {
            object dataOut;
            string error;
            Assert.Equal(0, this.LoggedIn("ana").EjecutarSQL(new object[] { "SELECT * FROM t WHERE id = ?", 42 }, out dataOut, out error));
            // The output order is user, company (empty until AsignaEmpresa), statement, then every
            // input element after the first.
            Assert.Equal(new object[] { "ana", "", "SELECT * FROM t WHERE id = ?", 42 }, (object[])dataOut);
            Assert.Equal("", error);

            // A statement that timed out is not run a second time.
            KEdImode kedimode = this.LoggedIn("ana");
            Assert.EndsWith("por favor ingrese nuevamente", TimedOut(kedimode, () => kedimode.EjecutarSQL(new object[] { "INSERT INTO t VALUES (1)" }, out dataOut, out error)).Message);
        }

        [Fact]
        public void AS_ApplyUpdates_then_AS_GetRecords_returns_what_was_applied()
        {
            KEdImode kedimode = this.LoggedIn("ana");
            int errorCount, recsOut;
            object ownerData = null;
            kedimode.AS_ApplyUpdates("clientes", new object[] { "ana", "luis" }, -1, out errorCount, ref ownerData);
            Assert.Equal(0, errorCount);

            object parameters = new object[] { "a", "b" };
            // A Count of -1 skips trimming, so both applied rows come back and RecsOut is 2.
            object records = kedimode.AS_GetRecords("clientes", -1, out recsOut, 0, "SELECT", ref parameters, ref ownerData);
            Assert.Equal(new object[] { "ana", "luis" }, (object[])records);
            Assert.Equal(2, recsOut);

            // A delta that timed out is not applied a second time.
            Assert.EndsWith("por favor ingrese nuevamente", TimedOut(kedimode, () => kedimode.AS_ApplyUpdates("clientes", new object[] { "eva" }, -1, out errorCount, ref ownerData)).Message);
        }

        [Fact]
        public void AS_DataRequest_returns_the_server_answer_to_the_data()
        {
            object answer = this.LoggedIn("ana").AS_DataRequest("clientes", new object[] { "q", 1 });
            Assert.Equal(new object[] { "clientes", "q", 1 }, (object[])answer);
        }

        [Fact]
        public void AS_GetProviderNames_lists_the_providers_used_in_the_session()
        {
            KEdImode kedimode = this.LoggedIn("ana");
            int errorCount;
            object ownerData = null, parameters = new object[] { 1 };
            kedimode.AS_ApplyUpdates("pedidos", new object[] { "p1" }, -1, out errorCount, ref ownerData);
            kedimode.AS_Execute("clientes", "DELETE", ref parameters, ref ownerData);
            // Providers from AS_ApplyUpdates and AS_Execute are merged, sorted and joined with
            // commas.
            Assert.Equal("clientes,pedidos", kedimode.AS_GetProviderNames());
        }

        [Fact]
        public void AS_Execute_with_an_array_of_params_then_AS_GetParams_returns_them()
        {
            KEdImode kedimode = this.LoggedIn("ana");
            object parameters = new object[] { 1, 2 }, ownerData = null;
            kedimode.AS_Execute("clientes", "UPDATE", ref parameters, ref ownerData);
            Assert.Equal("UPDATE", ownerData);
            // The parameters that AS_Execute stored for this provider are returned unchanged.
            Assert.Equal(new object[] { 1, 2 }, (object[])kedimode.AS_GetParams("clientes", ref ownerData));
        }

        [Fact]
        public void AS_RowRequest_returns_the_row_with_that_key()
        {
            KEdImode kedimode = this.LoggedIn("ana");
            int errorCount;
            object ownerData = null;
            // Each row is an array whose first element acts as its key.
            kedimode.AS_ApplyUpdates("clientes", new object[] { new object[] { 1, "ana" }, new object[] { 2, "luis" } }, -1, out errorCount, ref ownerData);
            Assert.Equal(new object[] { 2, "luis" }, (object[])kedimode.AS_RowRequest("clientes", 2, 4, ref ownerData));
            Assert.Equal(4, ownerData);
        }

        [Fact]
        public void A_call_after_Dispose_throws_a_COMException()
        {
            KEdImode kedimode = this.LoggedIn("ana");
            kedimode.Dispose();
            // Any call after Dispose fails with COMException.
            Assert.Throws<COMException>(() => kedimode.BuscarFechaServidor());
            // The stand-in ends the session before the next test connects (see Clients).
            System.Threading.Thread.Sleep(500);
        }

        [Fact]
        public void After_a_lost_session_some_calls_reconnect_and_log_in_again_and_others_throw()
        {
            // Four clients with distinct users all lose their sessions when the host restarts.
            KEdImode sql = this.LoggedIn("ana"), records = this.LoggedIn("luis"), generic = this.LoggedIn("eva"), execute = this.LoggedIn("rosa");
            this.server.Restart();

            object dataOut;
            string error;
            Assert.Equal(0, sql.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
            Assert.Equal("ana", ((object[])dataOut)[0]);

            int recsOut;
            object parameters = "", ownerData = null;
            // The new session holds no records, so the result is empty.
            Assert.Equal(new object[0], (object[])records.AS_GetRecords("clientes", -1, out recsOut, 0, "", ref parameters, ref ownerData));

            // Generic is not retried after the lost session; it throws with the log-in-again
            // message.
            COMException thrown = Assert.Throws<COMException>(() => generic.Generic(new object[] { "x" }, out dataOut));
            Assert.EndsWith("por favor ingrese nuevamente", thrown.Message);

            parameters = new object[] { 1 };
            // AS_Execute throws as well instead of reconnecting.
            Assert.Throws<COMException>(() => execute.AS_Execute("clientes", "UPDATE", ref parameters, ref ownerData));
        }

        [Fact]
        public void A_fault_from_the_server_reaches_the_caller_as_a_COMException_with_its_message()
        {
            COMException thrown = Assert.Throws<COMException>(() => this.Connect().BuscarFechaServidor());
            Assert.Equal("La sesion no ha iniciado con ProgramLogin", thrown.Message);
        }

        [Fact]
        public void ProgramLogin_returns_0_with_the_error_when_the_server_cannot_be_reached()
        {
            // Not added to Clients because it never opens a session; it is disposed at the end of
            // the test.
            KEdImode kedimode = new KEdImode();
            kedimode.Set_Appserver("localhost", StandInServer.FreePort().ToString());
            object dataOut;
            string error;
            // The login still returns 0, so callers must also check the error string, as
            // example/Program.cs does.
            Assert.Equal(0, kedimode.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
            Assert.NotEmpty(error);
            kedimode.Dispose();
        }

        [Fact]
        public void Com_variants_are_mapped_as_the_comments_say()
        {
            KEdImode kedimode = this.LoggedIn("ana");
            object dataOut;
            kedimode.Generic(DBNull.Value, out dataOut);
            Assert.Equal(new object[] { "" }, (object[])dataOut);

            Assert.Equal(new object[] { "clientes", "" }, (object[])kedimode.AS_DataRequest("clientes", DBNull.Value));

            int recsOut, errorCount;
            object parameters = 5, ownerData = null;
            kedimode.AS_GetRecords("clientes", -1, out recsOut, 0, null, ref parameters, ref ownerData);
            Assert.Equal(new object[] { 5 }, (object[])ownerData);
            Assert.Equal("", parameters);

            Assert.Equal(DBNull.Value, kedimode.AS_ApplyUpdates("clientes", new object[] { "ana" }, -1, out errorCount, ref ownerData));
        }
    }
}
