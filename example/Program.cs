// Plays the legacy COM client's part: the client creates KEdImode through ProgId KEdImodeBD.KEdImode.
// Run: mono Example.exe HOST PORT USER PASSWORD [SQL statement]
using System;
using KEdImodeBD;

namespace Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            // The using block disposes the client when Main ends, including on the early return.
            using (KEdImode kedimode = new KEdImode())
            {
                // Host and port go in as strings, before any other call on the client.
                kedimode.Set_Appserver(args[0], args[1]);
                object dataOut;
                string error;
                int login = kedimode.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error);
                Console.WriteLine("ProgramLogin: " + login + " " + error);
                // A login can return 0 with a non-empty error when the server cannot be reached,
                // so both values are checked.
                if (login != 0 || error != "")
                {
                    return;
                }
                Console.WriteLine("BuscarFechaServidor: " + kedimode.BuscarFechaServidor());

                // "SELECT 1" is sent when no fifth argument is given.
                int result = kedimode.EjecutarSQL(new object[] { args.Length > 4 ? args[4] : "SELECT 1" }, out dataOut, out error);
                Console.WriteLine("EjecutarSQL: " + result + " " + error + string.Join(" | ", (object[])dataOut));

                int errorCount;
                object ownerData = null;
                // OwnerData is passed by ref, so it must be a variable; here it starts as null.
                kedimode.AS_ApplyUpdates("clientes", new object[] { "ana", "luis" }, -1, out errorCount, ref ownerData);
                Console.WriteLine("AS_ApplyUpdates: " + errorCount + " errors");

                int recsOut;
                object parameters = DBNull.Value;
                object records = kedimode.AS_GetRecords("clientes", -1, out recsOut, 0, null, ref parameters, ref ownerData);
                Console.WriteLine("AS_GetRecords: " + recsOut + " records: " + string.Join(", ", (object[])records));
            }
        }
    }
}
