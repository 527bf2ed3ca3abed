/*
 * Builds a throwaway environment for the end-to-end tests. It has a temp folder with a .env and a
 * company database created from busy_company.sql. In MSSQL mode it adds a separate SqlServer.dll
 * process, on a free local port, serving that file. Run rewrites .env from Env before each start,
 * so tests can change settings between runs. Query and Execute open SQLite files directly for
 * setup and checks. Dispose stops the server and deletes both the temp folder and the company's
 * folder under BusyLedgerCreate's output.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Busy.Tests
{
    // A working folder with a .env and a sample company made from stubs/busy_company.sql, in which the built
    // programs are started as their users start them: dotnet <Name>.dll <token> <company>
    internal sealed class Workspace : IDisposable
    {
        /// <summary>
        /// Walks up from the test binaries' folder to the folder that holds src, stubs and tests.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
        /// <summary>
        /// The test project's output path relative to the project. It is reused to find each
        /// program's build output in the same configuration.
        /// </summary>
        static readonly string Output = Path.GetRelativePath(Path.Combine(Root, "tests", "Busy.Tests"), AppContext.BaseDirectory);
        public static readonly string LedgerCreateFolder = Path.Combine(Root, "src", "BusyLedgerCreate", Output);
        public static readonly string LedgerCreate = Path.Combine(LedgerCreateFolder, "BusyLedgerCreate.dll");
        public static readonly string BillByBill = Path.Combine(Root, "src", "BusyBillByBillDataFetch", Output, "BusyBillByBillDataFetch.dll");
        /// <summary>
        /// These hex strings are given to the programs as ENCRYPTION_KEY and INITIALIZATION_VECTOR
        /// and used by Decrypt. The 64 hex digits make a 32-byte AES key.
        /// </summary>
        public const string Key = "000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f";
        public const string IV = "0f0e0d0c0b0a09080706050403020100";

        public readonly string Folder = Directory.CreateTempSubdirectory("busy-").FullName;
        /// <summary>
        /// A random company code per workspace keeps tests apart inside the shared BusyLedgerCreate
        /// output folder.
        /// </summary>
        public readonly string Company = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string CompanyFile;
        public readonly Dictionary<string, string> Env;
        private readonly Process sqlServer;

        public Workspace(string mode = "LOCAL")
        {
            // APP_DATA_PATH points at BusyLedgerCreate's output folder, which is why ledgers land
            // there and Dispose removes the company's folder from it.
            Env = new Dictionary<string, string>
            {
                ["AUTH_TOKEN"] = "test-token",
                ["MODE"] = mode,
                ["BUSY_COMPANY_DATA_PATH"] = Path.Combine(Folder, "data"),
                ["FINANCIAL_YEAR_LAST_DIGITS"] = "25",
                ["LEDGER_START_DATE"] = "01-04-2025",
                ["APP_DATA_PATH"] = LedgerCreateFolder,
                ["ENCRYPTION_KEY"] = Key,
                ["INITIALIZATION_VECTOR"] = IV
            };
            // Follows the two open paths with year 25. MSSQL mode uses Busy<company>_db12025 as a
            // .db file in the sql folder the server serves. LOCAL mode uses
            // <data>/<company>/db12025.bds.
            CompanyFile = mode == "MSSQL" ? Path.Combine(Folder, "sql", $"Busy{Company}_db12025.db") : Path.Combine(Folder, "data", Company, "db12025.bds");
            Directory.CreateDirectory(Path.GetDirectoryName(CompanyFile));
            Execute(CompanyFile, File.ReadAllText(Path.Combine(Root, "stubs", "busy_company.sql")));

            // MSSQL: the SQL Server stand-in on a free port of this machine
            if (mode == "MSSQL")
            {
                // Binding port 0 lets the system choose a free port. The port is then released and
                // handed to the server.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                sqlServer = Start(Path.Combine(Root, "stubs", "SqlServer", Output, "SqlServer.dll"), port.ToString(), Path.GetDirectoryName(CompanyFile));
                // Blocks until the server's first line arrives, so no program starts before it is
                // listening.
                Assert.StartsWith("Listening", sqlServer.StandardOutput.ReadLine());
                // host,port is the SqlClient form for a server on a non-default port.
                Env["MSSQL_SERVER_NAME"] = "127.0.0.1," + port;
                Env["MSSQL_SERVER_PASSWORD"] = "test";
            }
        }

        public string LedgerFolder => Path.Combine(LedgerCreateFolder, Company, "ledger");

        public string PartyDb => Path.Combine(LedgerFolder, "party_information.db");

        public (int ExitCode, string Output) Run(string program, params string[] args)
        {
            File.WriteAllLines(Path.Combine(Folder, ".env"), Env.Select(e => $"{e.Key}={e.Value}"));
            using (Process process = Start(program, args))
            {
                // Stdout and then stderr are joined into the one string the tests search.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        public static List<object[]> Query(string db, string sql)
        {
            List<object[]> rows = new List<object[]>();
            using (SQLiteConnection connection = new SQLiteConnection($"Data Source={db};Version=3;FailIfMissing=True;"))
            {
                connection.Open();
                using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        // GetValues fills the row with typed values, which is why tests compare
                        // against strings, doubles and longs.
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        public static void Execute(string db, string sql)
        {
            // Without FailIfMissing, Execute creates a missing file. The constructor relies on
            // this to build the company database.
            using (SQLiteConnection connection = new SQLiteConnection($"Data Source={db};Version=3;"))
            {
                connection.Open();
                using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        private Process Start(string program, params string[] args)
        {
            // The programs run as dotnet <dll> <args> in Folder, where they find the .env written
            // by Run.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(program);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            return Process.Start(start);
        }

        public void Dispose()
        {
            sqlServer?.Kill();
            sqlServer?.Dispose();
            // Releases pooled SQLite handles so the database files can be deleted.
            SQLiteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
            if (Directory.Exists(Path.Combine(LedgerCreateFolder, Company)))
            {
                Directory.Delete(Path.Combine(LedgerCreateFolder, Company), true);
            }
        }
    }
}
