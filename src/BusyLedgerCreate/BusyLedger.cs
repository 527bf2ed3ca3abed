/*
 * Builds encrypted ledger PDFs for parties read through a COM accounting object, and keeps a
 * per-company SQLite file of their balances, company details and groups. Main checks the two
 * command-line arguments against values loaded from .env and opens the company database. It then
 * walks the party recordset and compares each rounded balance with the stored one. For a changed
 * party it calls GenerateLedgerPDF, which has the COM object write the PDF and then calls
 * EncryptPdfFile; only a full success upserts the party row. Company and group rows are copied at
 * most once per run, and the run ends by stamping last_update_date.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Threading.Tasks;
using DotNetEnv; // Required for .env file loading
using System.Collections.Generic;

namespace BusyLedgerCreate
{
    /// <summary>
    /// Holds only static methods and no fields, so all state moves between them as locals and
    /// arguments.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Expects args[0] to be a token and args[1] a company code. The token must equal
        /// AUTH_TOKEN from the environment, and the code selects both the company that is opened
        /// and the output folder.
        /// </summary>
        static async Task Main(string[] args)
        {
            // Validate session
            if (args.Length < 2)
            {
                Console.WriteLine("Error: session is required.");
                // Environment.Exit ends the process here, so args[0] and args[1] below are read
                // only when both exist.
                Environment.Exit(1);
            }
            string authTokenArg = args[0]; // Auth token passed as an argument
            // The code is used unchanged as a folder name under the program's base directory,
            // giving BaseDirectory/<code>/ledger for the SQLite file and PDFs.
            string busyCompanyCode = args[1];

            // Logs the company code before the token check, so it is printed even for a rejected
            // run.
            Console.WriteLine("CompCode = " + busyCompanyCode);
            // Load environment variables from .env file
            Env.Load();
            // If AUTH_TOKEN is unset this is null, and since args[0] is never null the check below
            // then rejects every argument.
            string authTokenEnv = Environment.GetEnvironmentVariable("AUTH_TOKEN"); // Auth token in .env

            // String != is an ordinal, case-sensitive comparison, so tokens differing only in case
            // are rejected.
            if (authTokenEnv != authTokenArg)
            {
                Console.WriteLine("Error: Invalid session.");
                Environment.Exit(1); // Exit if session validation fails
            }

            Console.WriteLine("session validated successfully.");

            // Load environment variables
            string busyExePath = Environment.GetEnvironmentVariable("BUSY_EXE_PATH");
            // Every value below is read after Env.Load, so .env entries are visible here and also
            // to the ENCRYPTION_KEY and INITIALIZATION_VECTOR reads inside GenerateLedgerPDF.
            string mssqlServerName = Environment.GetEnvironmentVariable("MSSQL_SERVER_NAME");
            // The username is fixed in code; only the server name and password come from the
            // environment.
            string mssqlServerUsername = "SA"; // Static username
            string mssqlServerPassword = Environment.GetEnvironmentVariable("MSSQL_SERVER_PASSWORD");
            string busyCompanyDataPath = Environment.GetEnvironmentVariable("BUSY_COMPANY_DATA_PATH");
            // Only the exact string "MSSQL" selects the server connection; any other value,
            // including an unset variable, takes the local data path.
            string mode = Environment.GetEnvironmentVariable("MODE");
            // Passed through as text, unparsed, as one of the ledger arguments in
            // GenerateLedgerPDF.
            string ledgerStartDate = Environment.GetEnvironmentVariable("LEDGER_START_DATE");

            Console.WriteLine("Configuration loaded successfully from .env file");

            // Variables to track whether company data and busy groups data have been updated
            bool companyDataUpdated = false;
            // Both flags start false and are set after the first copy, so company and group rows
            // are copied at most once per run. They are copied only when at least one party needs
            // a new PDF.
            bool busyGroupsUpdated = false;

            // Initialize Busy COM object
            // Where no Busy is registered (Linux), take the Busy2L21 stand-in that ships with the program
            Type busyType = Type.GetTypeFromProgID("Busy2L21.CFixedInterFace") ?? Type.GetType("Busy2L21.CFixedInterFace, Busy2L21");
            // The object is late-bound through dynamic, so every member call on it is resolved at
            // run time. If neither type lookup succeeds, busyType is null and CreateInstance
            // throws, ending the run before any database work.
            dynamic g_FI = Activator.CreateInstance(busyType);

            // Determine connection mode (MSSQL or Local DB)
            dynamic RS;
            // Both branches pass the same executable path and company code; they differ only in
            // server credentials versus a local data folder.
            if (mode == "MSSQL")
            {
                // The server name, the fixed username and the password are passed to OpenCSDB.
                g_FI.OpenCSDB(busyExePath, mssqlServerName, mssqlServerUsername, mssqlServerPassword, busyCompanyCode);
            }
            else
            {
                // The local branch passes BUSY_COMPANY_DATA_PATH instead of server credentials.
                g_FI.OpenDB(busyExePath, busyCompanyDataPath, busyCompanyCode);
            }
            // Printed once either open call returns; no return value from OpenCSDB or OpenDB is
            // checked here.
            Console.WriteLine("Connection successful");

            // Query to fetch party ledger data
            string SQLPartyLedger = @"
                            SELECT 
                                Master.Name AS PartyName,
                                Master.Code,
                                Master.whatsappno,
                                Master.GroupName,
                                SUM(IIF(Master.OpnBal IS NULL, 0, Master.OpnBal) + IIF(Master.PartyBal IS NULL, 0, Master.PartyBal)) AS Closing
                            FROM
                                (SELECT
                                    M1.Name,
                                    M1.Code,
                                    MAI.whatsappno,
                                    (SELECT F1.D1 FROM Folio1 AS F1 WHERE F1.Mastercode = M1.Code) AS OpnBal,
                                    (SELECT SUM(T2.Value1) FROM Tran2 AS T2 WHERE T2.Mastercode1 = M1.Code) AS PartyBal,
                                    Parent.Name AS GroupName
                                FROM
                                    ((Master1 AS M1
                                INNER JOIN
                                    Masteraddressinfo AS MAI ON M1.Code = MAI.Mastercode)
                                LEFT JOIN
                                    Master1 AS Parent ON M1.ParentGrp = Parent.Code)
                                WHERE
                                    M1.Mastertype = 2 AND MAI.whatsappno IS NOT NULL AND MAI.whatsappno <> ''
                                ) AS Master
                            GROUP BY
                                Master.Name,
                                Master.Code,
                                Master.whatsappno,
                                Master.GroupName;";
            // The query yields one row per party with a non-empty whatsappno. Closing is the
            // Folio1.D1 opening value plus the sum of Tran2.Value1, with nulls counted as 0. For
            // example, an opening of 500 with transactions of -200 and 50 gives 350. The inner
            // join drops parties without an address row, while the left join keeps parties without
            // a parent group, whose GroupName is then null.
            RS = g_FI.GetRecordset(SQLPartyLedger);
            string SQLCompanyPrintName = "SELECT PrintName FROM Company";
            dynamic RSCompany = g_FI.GetRecordsetFromCompanyDB(SQLCompanyPrintName);
            // Only the first Company row's PrintName is read, and an empty result falls back to
            // the literal name. The value is written into every party row this run upserts.
            string printName = (RSCompany.RecordCount > 0) ? RSCompany.Fields["PrintName"].Value.ToString() : "Unknown Company"; // Fetch the comp name

            // Create central database
            string companyFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, busyCompanyCode, "ledger");
            // CreateDirectory also creates any missing parent folders, so the company folder and
            // its ledger subfolder appear together on a first run.
            if (!Directory.Exists(companyFolderPath))
            {
                Directory.CreateDirectory(companyFolderPath);
            }
            // Each company code gets its own SQLite file, so parties of different companies never
            // share a table.
            string dbPath = Path.Combine(companyFolderPath, "party_information.db");

            // System.Data.SQLite creates the file when it does not exist, so the first run starts
            // from an empty database and the CREATE TABLE IF NOT EXISTS statements below leave
            // existing tables and data untouched.
            using (var connection = new SQLiteConnection($"Data Source={dbPath};Version=3;"))
            {
                connection.Open();

                // Create tables if they do not exist
                using (var command = new SQLiteCommand(connection))
                {
                    // The UNIQUE constraint on party_master_code is the conflict target for the
                    // party upsert below. file_name stores the GUID used as the base name of the
                    // party's PDF files.
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS party_information (
                                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                                party_name TEXT,
                                                balance_type TEXT,
                                                balance REAL,
                                                comp_print_name TEXT,
                                                party_master_code TEXT UNIQUE,
                                                whatsapp_no TEXT,
                                                group_name TEXT,
                                                status TEXT,
                                                data_type TEXT DEFAULT 'ledger',
                                                updated_at DATETIME,
                                                created_at DATETIME,
                                                file_name TEXT
                                              );;";
                    command.ExecuteNonQuery();

                    // busy_group_id is UNIQUE so that re-copying groups on each run updates names
                    // instead of adding duplicate rows.
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS busy_groups (
                                                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                                                        busy_group_id TEXT UNIQUE,
                                                        busy_group_name TEXT
                                                      );";
                    command.ExecuteNonQuery();

                    // PrintName is UNIQUE and is the conflict key for the company upsert, so a
                    // company whose print name changes gets a second row rather than an update.
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS company_data (
                                                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                                                        PrintName TEXT UNIQUE,
                                                        GSTNO TEXT,
                                                        Address1 TEXT,
                                                        Address2 TEXT,
                                                        Email TEXT,
                                                        TelNo TEXT
                                                       );";
                    command.ExecuteNonQuery();
                }
            }
            // Process party ledger data
            if (RS.RecordCount > 0)
            {
                // Each pass handles one party and always reaches RS.MoveNext at the end. The party
                // code has slashes and backslashes removed, for example "A/12" becomes "A12",
                // because it serves as both the SQLite key and a folder name.
                while (!RS.EOF)
                {
                    // Fetch the partymaster code from Busy
                    string code = RS.Fields["Code"].Value.ToString().Replace("/", "").Replace("\\", "");
                    // This starting value is always overwritten by the balance comparison below.
                    bool shouldGeneratePdf = true;

                    // Query SQLite for the party information
                    decimal sqliteBalance = 0;
                    // Assigned in both branches of the reader check, so it is definitely set
                    // before use.
                    string uuid;

                    // A separate short-lived connection is opened for each party lookup. The
                    // SQLite file is never held open across COM calls or PDF generation.
                    using (var connection = new SQLiteConnection($"Data Source={dbPath};Version=3;"))
                    {
                        connection.Open();

                        // Reusing the stored file_name keeps a party's PDF path stable across
                        // runs, so a regenerated ledger replaces the earlier files.
                        string selectUuidQuery = "SELECT file_name, balance FROM party_information WHERE party_master_code = @partyMasterCode";
                        using (var command = new SQLiteCommand(selectUuidQuery, connection))
                        {
                            command.Parameters.AddWithValue("@partyMasterCode", code);
                            using (var reader = command.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    uuid = reader.GetString(0); // Get UUID from SQLite
                                    // The stored balance is the rounded absolute value written on
                                    // an earlier run. A party not yet in the table keeps 0 here.
                                    sqliteBalance = reader.GetDecimal(1); // Get balance from SQLite
                                }
                                else
                                {
                                    // This new GUID is persisted only if a ledger is created and
                                    // the upsert runs. Otherwise it is discarded and the next run
                                    // generates another.
                                    uuid = Guid.NewGuid().ToString(); // Generate a new UUID if not found
                                }
                            }
                        }
                    }

                    // Get the balance from Busy for comparison
                    decimal busyBalance = Math.Round(Math.Abs(Convert.ToDecimal(RS.Fields["Closing"].Value)), 2);

                    // generate pdf only if there is change in balance
                    if (sqliteBalance != busyBalance)
                    {
                        // busyBalance is the absolute Closing rounded to two places, for example
                        // -1234.567 becomes 1234.57. The comparison therefore looks only at
                        // magnitude, while the sign is stored separately as balance_type.
                        shouldGeneratePdf = true;
                    }
                    else
                    {
                        // An unchanged balance skips the PDF, the party upsert and the one-time
                        // company and group copy for this party.
                        shouldGeneratePdf = false;
                    }

                    // Proceed with file path generation and PDF creation if needed
                    if (shouldGeneratePdf)
                    {
                        // Each party gets its own folder named by its cleaned code, holding only
                        // its encrypted ledger once generation succeeds.
                        string partyFolderPath = Path.Combine(companyFolderPath, code);
                        if (!Directory.Exists(partyFolderPath))
                        {
                            Directory.CreateDirectory(partyFolderPath);
                        }

                        // Always use the existing UUID from the database if available
                        // The file path will be the same every time, so it will overwrite the existing file
                        string ledgerFilePath = Path.Combine(partyFolderPath, uuid ?? "");

                        // Generate a new ledger PDF, overwriting the old one if it exists
                        bool ledgerCreated = GenerateLedgerPDF(g_FI, RS, ledgerFilePath, ledgerStartDate);

                        // Insert or update party information in SQLite, once its encrypted ledger is written; else a later run tries again
                        if (ledgerCreated)
                        {
                            // This upsert is skipped when generation fails, so the stored balance
                            // keeps its old value and the next run's comparison again sees a
                            // difference.
                            using (var connection = new SQLiteConnection($"Data Source={dbPath};Version=3;"))
                            {
                                connection.Open();
                                // On a conflict, party_name, comp_print_name and created_at keep
                                // their first inserted values. Only the columns listed after DO
                                // UPDATE SET are refreshed.
                                string insertOrUpdateQuery = @"INSERT INTO party_information (party_name, balance_type, balance, comp_print_name, party_master_code, whatsapp_no, group_name, status, updated_at, created_at, file_name)
                                                   VALUES (@partyName, @balanceType, @balance, @compPrintName, @partyMasterCode, @whatsappNo, @groupName, @status, @updatedAt, @createdAt, @fileName)
                                                   ON CONFLICT(party_master_code) DO UPDATE SET
                                                   balance = @balance,
                                                   balance_type = @balanceType,
                                                   whatsapp_no = @whatsappNo,
                                                   group_name = @groupName,
                                                   status = @status,
                                                   updated_at = @updatedAt,
                                                   file_name = @fileName;";
                                using (var command = new SQLiteCommand(insertOrUpdateQuery, connection))
                                {
                                    command.Parameters.AddWithValue("@partyName", RS.Fields["PartyName"].Value.ToString().Trim());
                                    // The sign comes from the raw, unrounded Closing; zero or
                                    // positive becomes "Dr". For example, -350 gives "Cr" with
                                    // balance 350.
                                    command.Parameters.AddWithValue("@balanceType", Convert.ToDecimal(RS.Fields["Closing"].Value) < 0 ? "Cr" : "Dr"); // Negative for Credit, Positive for Debit
                                    command.Parameters.AddWithValue("@balance", busyBalance);
                                    command.Parameters.AddWithValue("@compPrintName", printName);
                                    command.Parameters.AddWithValue("@partyMasterCode", code);
                                    command.Parameters.AddWithValue("@whatsappNo", RS.Fields["whatsappno"].Value.ToString().Trim());
                                    command.Parameters.AddWithValue("@groupName", RS.Fields["GroupName"].Value.ToString().Trim());
                                    // Every new or updated row is marked pending again.
                                    command.Parameters.AddWithValue("@status", "pending");
                                    // Local time from DateTime.Now; createdAt matters only on the
                                    // first insert, since the conflict branch leaves created_at
                                    // alone.
                                    command.Parameters.AddWithValue("@updatedAt", DateTime.Now);
                                    command.Parameters.AddWithValue("@createdAt", DateTime.Now);
                                    // Stores the same GUID used for the file path, linking the row
                                    // to <guid>_encrypted.pdf in the party folder.
                                    command.Parameters.AddWithValue("@fileName", uuid);
                                    command.ExecuteNonQuery();
                                }
                            }
                        }

                        // Insert or update company data in SQLite
                        if (!companyDataUpdated)
                        {
                            // This copy sits inside the shouldGeneratePdf branch but not inside
                            // the ledgerCreated check, so it runs on the first changed party even
                            // when that party's PDF failed.
                            string companyDataQuery = "SELECT PrintName, GSTNO, Address1, Address2, Email, TelNo FROM Company;";
                            dynamic RSCompanyData = g_FI.GetRecordsetFromCompanyDB(companyDataQuery);

                            using (var connection = new SQLiteConnection($"Data Source={dbPath};Version=3;"))
                            {
                                connection.Open();
                                // Every Company row is upserted by PrintName, so repeated runs
                                // refresh the other columns in place.
                                if (RSCompanyData.RecordCount > 0)
                                {
                                    while (!RSCompanyData.EOF)
                                    {
                                        string insertOrUpdateCompanyQuery = @"INSERT INTO company_data (PrintName, GSTNO, Address1, Address2, Email, TelNo)
                                                                  VALUES (@PrintName, @GSTNO, @Address1, @Address2, @Email, @TelNo)
                                                                  ON CONFLICT(PrintName) DO UPDATE SET
                                                                  GSTNO = @GSTNO, Address1 = @Address1, Address2 = @Address2, 
                                                                  Email = @Email, TelNo = @TelNo;";

                                        using (var command = new SQLiteCommand(insertOrUpdateCompanyQuery, connection))
                                        {
                                            command.Parameters.AddWithValue("@PrintName", RSCompanyData.Fields["PrintName"].Value.ToString());
                                            command.Parameters.AddWithValue("@GSTNO", RSCompanyData.Fields["GSTNO"].Value.ToString());
                                            command.Parameters.AddWithValue("@Address1", RSCompanyData.Fields["Address1"].Value.ToString());
                                            command.Parameters.AddWithValue("@Address2", RSCompanyData.Fields["Address2"].Value.ToString());
                                            command.Parameters.AddWithValue("@Email", RSCompanyData.Fields["Email"].Value.ToString());
                                            command.Parameters.AddWithValue("@TelNo", RSCompanyData.Fields["TelNo"].Value.ToString());
                                            command.ExecuteNonQuery();
                                        }
                                        // Advancing inside the loop is what lets EOF become true
                                        // and end the loop.
                                        RSCompanyData.MoveNext();
                                    }
                                }
                                // Releasing the COM recordset once its rows are copied frees its
                                // runtime wrapper now instead of leaving it to finalization.
                                if (System.Runtime.InteropServices.Marshal.IsComObject(RSCompanyData))
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(RSCompanyData);
                            }
                            // Set even when the Company query returned no rows, so the copy is not
                            // retried for later parties in this run.
                            companyDataUpdated = true;
                        }

                        // Insert or update busy groups data in SQLite
                        if (!busyGroupsUpdated)
                        {
                            // Only Master1 rows with Mastertype 1 are copied; their Code and Name
                            // become busy_group_id and busy_group_name.
                            string SQLBusyGroups = @"SELECT Code AS busy_group_id, Name AS busy_group_name FROM Master1 WHERE Mastertype = 1;";
                            dynamic RSBusyGroups = g_FI.GetRecordset(SQLBusyGroups);

                            if (RSBusyGroups.RecordCount > 0)
                            {
                                while (!RSBusyGroups.EOF)
                                {
                                    string busyGroupId = RSBusyGroups.Fields["busy_group_id"].Value.ToString();
                                    string busyGroupName = RSBusyGroups.Fields["busy_group_name"].Value.ToString();

                                    // A new connection is opened for each group row rather than
                                    // one for the whole loop.
                                    using (var connection = new SQLiteConnection($"Data Source={dbPath};Version=3;"))
                                    {
                                        connection.Open();

                                        string insertOrUpdateBusyGroupsQuery = @"INSERT INTO busy_groups (busy_group_id, busy_group_name)
                                                                     VALUES (@busyGroupId, @busyGroupName)
                                                                     ON CONFLICT(busy_group_id) DO UPDATE SET
                                                                     busy_group_name = @busyGroupName;";
                                        using (var command = new SQLiteCommand(insertOrUpdateBusyGroupsQuery, connection))
                                        {
                                            command.Parameters.AddWithValue("@busyGroupId", busyGroupId);
                                            command.Parameters.AddWithValue("@busyGroupName", busyGroupName);
                                            command.ExecuteNonQuery();
                                        }
                                    }
                                    // Advancing here ends the loop once EOF is reached.
                                    RSBusyGroups.MoveNext();
                                }
                            }
                            if (System.Runtime.InteropServices.Marshal.IsComObject(RSBusyGroups))
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(RSBusyGroups);
                            // Set after the copy even if no group rows came back, so the groups
                            // query runs at most once per run.
                            busyGroupsUpdated = true;
                        }
                    }
                    else
                    {
                        // Logged once per unchanged party, so a run with no changes prints this
                        // once per party.
                        Console.WriteLine("No changes detected; skipping PDF generation and database update.");
                    }

                    // Move to the next record
                    RS.MoveNext();
                }
            }
            else
            {
                // Even with no party rows, the run still reaches the last-update stamp below and
                // the COM release.
                Console.WriteLine("No records found.");
            }
            // Insert or update last_update_date in SQLite
            InsertOrUpdateLastUpdateDate(dbPath);

            // Release COM objects
            if (System.Runtime.InteropServices.Marshal.IsComObject(RS))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(RS);
            // The recordset is released before the object it was obtained from.
            if (System.Runtime.InteropServices.Marshal.IsComObject(g_FI))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(g_FI);
        }

        // Function to generate PDFs
        static bool GenerateLedgerPDF(dynamic g_FI, dynamic RS1, string ledgerFilePath, string ledgerStartDate)
        {
            // Returns true only when the COM call reports success, encryption succeeds, the
            // encrypted file exists and the plain PDF is deleted. Every other path, including any
            // exception, logs the problem and returns false.
            try
            {
                // Prepare arguments
                var arguments = new List<object>{
                    "placeholder",                                // Placeholder for dno_curr
                    RS1.Fields["PartyName"].Value,               // Party name
                    ledgerStartDate,                             // E_Date
                    DateTime.Now.ToString("dd-MM-yyyy")                           // Compare3Date
                };
                // The list is turned into an object array for the late-bound COM call.
                var args = arguments.ToArray();

                // Trim the path
                ledgerFilePath = ledgerFilePath.Trim();
                // Trim removes leading and trailing whitespace; the path is already built from the
                // folder and GUID, so normally nothing changes.
                Console.WriteLine("Trimmed Wt_path: " + ledgerFilePath);

                // Ask Busy to create the ledger file at the given path
                bool attachmentPathResult = g_FI.GetAttachmentPathForEmailQuery(19, args, ledgerFilePath);
                // Optional: Output to indicate success
                Console.WriteLine("GetAttachmentPathForEmailQuery result: " + attachmentPathResult.ToString());

                // The COM call is given a path without an extension, and the code below expects
                // the file at that path plus ".pdf". For example, ledger/A12/<guid> yields
                // <guid>.pdf, encrypted into <guid>_encrypted.pdf.
                if (attachmentPathResult)
                {
                    Console.WriteLine("Ledger Created");
                    string encryptedFilePath = ledgerFilePath + "_encrypted.pdf";
                    string filePath = ledgerFilePath + ".pdf";
                    // Key and IV are read from the environment on each call. A missing variable
                    // passes null, which makes EncryptPdfFile fail and return false.
                    bool encrypted = EncryptPdfFile(filePath, encryptedFilePath, Environment.GetEnvironmentVariable("ENCRYPTION_KEY"), Environment.GetEnvironmentVariable("INITIALIZATION_VECTOR"));

                    // Check if this run encrypted the file before deleting the original
                    if (encrypted && File.Exists(encryptedFilePath))
                    {
                        Console.WriteLine("Encrypted file created successfully. Deleting the original file.");
                        // If Delete throws, the catch blocks below return false; the encrypted
                        // file is kept and the party row is not updated.
                        File.Delete(filePath); // Delete the original file after successful encryption
                        Console.WriteLine("Original file deleted successfully.");
                        return true;
                    }
                    else
                    {
                        // Falls through to the final return false, so the caller skips the party
                        // upsert and a later run retries this party.
                        Console.WriteLine("Encrypted file not found. Skipping deletion of the original file.");
                    }
                }
                else
                {
                    // A false result from the COM call also returns false, leaving no party row
                    // update.
                    Console.WriteLine("Ledger Not Created");
                }

            }
            catch (COMException comEx)
            {
                // COMException is caught before the general Exception handler, so COM failures get
                // their own log label.
                Console.WriteLine("COM Exception: " + comEx.Message);
                Console.WriteLine("Stack Trace: " + comEx.StackTrace);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("Stack Trace: " + ex.StackTrace);
            }
            // Reached by every path that did not return true above.
            return false;
        }
        // Function to encrypt the PDF file using AES CBC
        private static bool EncryptPdfFile(string filePath, string encryptedFilePath, string encryptionKey, string iv)
        {
            // Decodes hex key and IV, then streams the PDF through AES-CBC into a new file,
            // replacing any earlier one. Returns false on any exception, such as a missing input
            // file, a bad hex string or a wrong key or IV size. 32 hex characters give a 16-byte
            // AES-128 key and 64 give AES-256. The IV must decode to 16 bytes.
            try
            {
                // Convert the encryption key and IV from hex strings to byte arrays
                byte[] key = StringToByteArray(encryptionKey);
                // Both values go through the same decoder, so they follow the same
                // two-hex-characters-per-byte format.
                byte[] ivBytes = StringToByteArray(iv);

                // Read the file as a stream (memory-efficient for large files)
                using (FileStream inputFileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // Create an instance of AES in CBC mode
                    using (Aes aesAlg = Aes.Create())
                    {
                        // Setting a key whose length AES does not accept throws here; the
                        // exception is caught below and gives false.
                        aesAlg.Key = key;
                        aesAlg.IV = ivBytes; // Set the IV
                        // PKCS7 always pads to a full 16-byte block. For example, a 1000-byte PDF
                        // becomes 1008 bytes, and a 1024-byte PDF gets a whole extra block, giving
                        // 1040 bytes.
                        aesAlg.Padding = PaddingMode.PKCS7;
                        aesAlg.Mode = CipherMode.CBC;  // Set mode to CBC

                        // Create the encryptor
                        ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                        // Write the encrypted data to the output file
                        using (FileStream encryptedFileStream = new FileStream(encryptedFilePath, FileMode.Create, FileAccess.Write))
                        {
                            // Only ciphertext is written; the IV is not stored in the file, so
                            // decrypting needs the same INITIALIZATION_VECTOR value.
                            using (CryptoStream cryptoStream = new CryptoStream(encryptedFileStream, encryptor, CryptoStreamMode.Write))
                            {
                                // Disposing the CryptoStream at the end of this block writes the
                                // final padded block, and it happens before the file stream closes
                                // because of the nesting order.
                                inputFileStream.CopyTo(cryptoStream); // Stream the file into the encryption process
                            }
                        }
                    }
                }

                // Reached only after all streams have been disposed, so the output file is
                // complete when true is returned.
                Console.WriteLine("PDF file encrypted successfully.");
                return true;
            }
            catch (Exception e)
            {
                // The caller treats false as no encryption and keeps the plain PDF.
                Console.WriteLine("Error while encrypting PDF: " + e.Message);
                return false;
            }
        }


        /// <summary>
        /// Keeps a single row with id 1 holding the run's local date and time as text, creating the
        /// table on first use. Its created_at and updated_at columns come from SQLite
        /// CURRENT_TIMESTAMP, which is UTC, so they can differ from the local date and time
        /// columns.
        /// </summary>
        static void InsertOrUpdateLastUpdateDate(string dbPath)
        {
            // Get the current date and time
            string currentDate = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); // ISO format
            // Formatted with the invariant culture, so the strings look like 2024-01-31 and
            // 14:05:09 whatever the machine's regional settings.
            string currentTime = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);   // 24-hour format

            // Uses its own connection on the same file the party data went to.
            using (var connection = new SQLiteConnection($"Data Source={dbPath};Version=3;"))
            {
                connection.Open();

                // Check if the last_update_date table exists, create it if it doesn't
                string checkTableQuery = "SELECT name FROM sqlite_master WHERE type='table' AND name='last_update_date';";
                using (var command = new SQLiteCommand(checkTableQuery, connection))
                {
                    // ExecuteScalar returns null when sqlite_master has no matching row, which is
                    // the signal to create the table.
                    object result = command.ExecuteScalar();

                    // If the table doesn't exist, create it
                    if (result == null)
                    {
                        // This table is created here rather than with the others at startup, so it
                        // exists only after this method first runs.
                        string createTableQuery = @"CREATE TABLE last_update_date (
                                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                                date TEXT,
                                                time TEXT,
                                                created_at TEXT DEFAULT CURRENT_TIMESTAMP,
                                                updated_at TEXT DEFAULT CURRENT_TIMESTAMP
                                            );";
                        using (var createCommand = new SQLiteCommand(createTableQuery, connection))
                        {
                            createCommand.ExecuteNonQuery();
                            Console.WriteLine("last_update_date table created successfully.");
                        }
                    }
                }

                // Now check if an entry with id = 1 exists, update if it does, insert if it doesn't
                string checkRecordQuery = "SELECT COUNT(1) FROM last_update_date WHERE id = 1;";
                using (var command = new SQLiteCommand(checkRecordQuery, connection))
                {
                    // COUNT(1) over the primary key is 0 or 1, so this chooses between update and
                    // insert.
                    int recordExists = Convert.ToInt32(command.ExecuteScalar());

                    // Only the date, time and updated_at columns change; created_at keeps the
                    // first run's value.
                    if (recordExists > 0)
                    {
                        // If the record exists, update the date and time
                        string updateQuery = @"UPDATE last_update_date 
                                       SET date = @date, time = @time, updated_at = CURRENT_TIMESTAMP 
                                       WHERE id = 1;";
                        using (var updateCommand = new SQLiteCommand(updateQuery, connection))
                        {
                            updateCommand.Parameters.AddWithValue("@date", currentDate);
                            updateCommand.Parameters.AddWithValue("@time", currentTime);
                            updateCommand.ExecuteNonQuery();
                            Console.WriteLine("Updated date and time in last_update_date table for id = 1.");
                        }
                    }
                    else
                    {
                        // If the record doesn't exist, insert it with id = 1
                        string insertQuery = @"INSERT INTO last_update_date (id, date, time, created_at, updated_at)
                                       VALUES (1, @date, @time, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);";
                        // The insert gives id 1 explicitly, so later runs find and update this row
                        // instead of adding new ones.
                        using (var insertCommand = new SQLiteCommand(insertQuery, connection))
                        {
                            insertCommand.Parameters.AddWithValue("@date", currentDate);
                            insertCommand.Parameters.AddWithValue("@time", currentTime);
                            insertCommand.ExecuteNonQuery();
                            Console.WriteLine("Inserted current date and time into last_update_date table with id = 1.");
                        }
                    }
                }
            }
        }


        // Helper function to convert hex string to byte array
        private static byte[] StringToByteArray(string hex)
        {
            // Reads two hex characters per byte, upper or lower case, for example "0aFF" gives
            // 0x0A and 0xFF. A null string throws on Length, an odd length makes the last
            // Substring throw, and a non-hex pair throws a FormatException; EncryptPdfFile catches
            // all three.
            int numberChars = hex.Length;
            // Integer division gives one byte per character pair.
            byte[] bytes = new byte[numberChars / 2];
            for (int i = 0; i < numberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }
    }
}
