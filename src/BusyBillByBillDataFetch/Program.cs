/*
 * Keeps a per-company SQLite table of open bills in step with an accounting database, which it
 * reads from SQL Server or from an Access file depending on the MODE variable. Main checks that
 * the first argument equals AUTH_TOKEN from the .env file. It builds the file paths and the SQL
 * Server database name from the company code and the financial-year digits, then prepares the
 * bill_by_bill table. Before fetching, it copies every stored row id into a temp table,
 * paid_bills. Each source reader passes its grouped rows to UpsertBillByBillRecord, which inserts
 * or updates by (reference_number, master_code, transaction_type) and strikes the matched id off
 * paid_bills. Ids still left after the fetch are deleted, and one SQLite connection opened in Main
 * carries the temp table through all of these calls.
 */
using System;
using System.Data.OleDb; // Namespace for OLEDB connection to Microsoft Access databases
using System.Data.SqlClient; // Namespace for SQL Server connection
using System.Data.SQLite; // Namespace for SQLite connection
using System.IO; // Namespace for file paths
using DotNetEnv; // Namespace for loading .env variables

namespace BusyBillByBillDataGet
{
    /// <summary>
    /// Holds no fields; everything passes through parameters, and the only shared state is the
    /// SQLite connection and the temp table that lives on it.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Expects args[0] to be the session token and args[1] the company code. It ends with exit
        /// code 1 on a missing or wrong token, and any exception from a connection or query
        /// propagates and ends the run.
        /// </summary>
        static void Main(string[] args)
        {
            // Step 1: Validate the session.
            if (args.Length < 2)
            {
                // With fewer than two arguments the process exits here, so args[0] and args[1]
                // below are never read out of range.
                Console.WriteLine("Error: session is required.");
                Environment.Exit(1);
            }

            string token = args[0]; // The authentication token passed as the first argument
            // The company code feeds three things: the SQLite folder, the SQL Server database name
            // and the Access file path.
            string busyCompanyCode = args[1]; // The Busy company code passed as the second argument

            // Load the .env file
            Env.Load();

            // Fetch the authentication token from the environment
            string authToken = Environment.GetEnvironmentVariable("AUTH_TOKEN");

            // This is an ordinal string comparison, so the token must match exactly. If AUTH_TOKEN
            // is not set, authToken is null and no passed token equals it, so the run stops.
            if (authToken != token)
            {
                Console.WriteLine("Error: Invalid session.");
                Environment.Exit(1);
            }

            Console.WriteLine("Session validated successfully.");

            // Step 2: Connection strings and environment variables
            string busyExePath = Environment.GetEnvironmentVariable("BUSY_EXE_PATH");
            string serverName = Environment.GetEnvironmentVariable("MSSQL_SERVER_NAME");
            // The SQL Server login name is fixed in code; only the server name and the password
            // come from the environment.
            string userName = "SA"; // Static username for SQL Server
            string password = Environment.GetEnvironmentVariable("MSSQL_SERVER_PASSWORD");
            string busyDataPath = Environment.GetEnvironmentVariable("BUSY_COMPANY_DATA_PATH");
            // Only the exact value "MSSQL" selects SQL Server in the branch below; any other
            // value, including an unset variable, takes the Access path.
            string dataSource = Environment.GetEnvironmentVariable("MODE");
            string appDataPath = Environment.GetEnvironmentVariable("APP_DATA_PATH");
            string financeYearLastDigits = Environment.GetEnvironmentVariable("FINANCIAL_YEAR_LAST_DIGITS");
            // For example, company code "0001" with year digits "24" gives the database name
            // "Busy0001_db12024".
            string mssqlDbName = $"Busy{busyCompanyCode}_db120{financeYearLastDigits}";
            string sqlite3DbName = "party_information.db";
            // A backslash is used as the separator, and the Access path below is joined by plain
            // concatenation rather than Path.Combine.
            string pathSeparator = "\\";

            // SQLite connection to create the database
            string sqliteDbPath = Path.Combine(appDataPath, busyCompanyCode, "ledger", sqlite3DbName); // Combine the path with the folder name and file name

            // For example, data path "D:\Data", company "0001" and digits "24" give
            // "D:\Data\0001\db12024.bds".
            string accessDbPath = $"{busyDataPath}{pathSeparator}{busyCompanyCode}{pathSeparator}db120{financeYearLastDigits}.bds";
            Console.WriteLine("SqLite Db Path." + sqliteDbPath);

            // Opening can create the database file but not its folders, so
            // appDataPath\<company>\ledger must already exist. Disposing this connection at the
            // end also drops the temp table made in Step 4.
            using (SQLiteConnection sqliteConnection = new SQLiteConnection($"Data Source={sqliteDbPath};Version=3;"))
            {
                sqliteConnection.Open();

                // Step 3: Create table if it doesn't exist; a table of an older run, with reference_number unique on its own, is made again
                string oldTableQuery = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = 'bill_by_bill'";
                // ExecuteScalar returns the stored CREATE statement, or null when the table is
                // absent. Convert.ToString turns null into an empty string, so the Contains check
                // below is simply false on a first run.
                using (SQLiteCommand oldTableCommand = new SQLiteCommand(oldTableQuery, sqliteConnection))
                {
                    // This matches the exact text of the older single-column constraint. Dropping
                    // the table loses every stored row, and the fetch below then inserts all open
                    // bills again under new ids.
                    if (Convert.ToString(oldTableCommand.ExecuteScalar()).Contains("reference_number TEXT UNIQUE"))
                    {
                        oldTableCommand.CommandText = "DROP TABLE bill_by_bill";
                        oldTableCommand.ExecuteNonQuery();
                    }
                }
                // IF NOT EXISTS keeps an existing table and its rows. The three-column UNIQUE key
                // lets one reference number appear for different parties or transaction types, and
                // it is the same key UpsertBillByBillRecord looks rows up by.
                string createTableQuery = @"CREATE TABLE IF NOT EXISTS bill_by_bill (
                                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                                            account_name TEXT,
                                            transaction_date TEXT,
                                            transaction_type TEXT,
                                            reference_number TEXT,
                                            total_reference_amount REAL,
                                            total_pending_amount REAL,
                                            is_due TEXT,
                                            due_date TEXT,
                                            days_until_due INTEGER,
                                            master_code TEXT,
                                            UNIQUE (reference_number, master_code, transaction_type)
                                           );";
                using (SQLiteCommand createTableCommand = new SQLiteCommand(createTableQuery, sqliteConnection))
                {
                    // This must run before Step 4, because the snapshot selects from bill_by_bill.
                    createTableCommand.ExecuteNonQuery();
                }

                // Step 4: Note the stored bills; each one that Busy still returns as open is struck off in Step 7
                using (SQLiteCommand paidBillsCommand = new SQLiteCommand("CREATE TEMP TABLE paid_bills AS SELECT id FROM bill_by_bill", sqliteConnection))
                {
                    // The snapshot is taken before any fetch, so rows inserted during this run are
                    // never in paid_bills and cannot be deleted in Step 9. A TEMP table is visible
                    // only on this connection, which is why the same connection object is passed
                    // to the fetch methods.
                    paidBillsCommand.ExecuteNonQuery();
                }

                // Both branches feed rows to the same upsert, so the strike-off logic in Step 9 is
                // the same whichever source is used.
                if (dataSource == "MSSQL")
                {
                    RunBillByBillQueryMSSQL(serverName, userName, password, mssqlDbName, sqliteConnection);
                }
                else
                {
                    RunBillByBillQueryAccess(accessDbPath, sqliteConnection);
                }

                // Step 9: Remove the bills that Busy no longer returns, as they are paid in full
                using (SQLiteCommand deletePaidCommand = new SQLiteCommand("DELETE FROM bill_by_bill WHERE id IN (SELECT id FROM paid_bills)", sqliteConnection))
                {
                    // This line runs only when the fetch returned normally. An exception thrown in
                    // either query method leaves Main before this point, so a failed fetch never
                    // removes stored bills. ExecuteNonQuery returns the number of rows deleted,
                    // and that count is printed.
                    Console.WriteLine($"Paid bills removed: {deletePaidCommand.ExecuteNonQuery()}");
                }
            }
        }

        /// <summary>
        /// Opens a SQL Server connection with SQL authentication to the company database and
        /// streams the grouped open-bill rows into the SQLite table one row at a time.
        /// </summary>
        static void RunBillByBillQueryMSSQL(string serverName, string username, string password, string mssqlDbName, SQLiteConnection sqliteConnection)
        {
            // The user, password and database name are placed into the connection string by
            // interpolation.
            string serverConnectionString = $"Server={serverName};Database={mssqlDbName};User Id={username};Password={password};";
            using (SqlConnection serverConnection = new SqlConnection(serverConnectionString))
            {
                serverConnection.Open();

                // Step 5: Execute the main query from the SQL Server database
                string query = @"
                        WITH TransactionDetails AS (
                            SELECT 
                                (SELECT Name FROM Master1 WHERE Code = TRAN3.MasterCode1) AS Account_Name,
                                TRAN3.Date,
                                CASE WHEN TRAN3.Vchtype = 1 THEN 'Opening Balance' ELSE 'Sale' END AS Transaction_Type,
                                LTRIM(TRAN3.[No]) AS Reference_Number,
                                TRAN3.Value1 * -1 AS Reference_Amount,
                                DATEDIFF(D, TRAN3.Date, GETDATE()) + 1 AS Days_Until_Due,
                                DATEDIFF(D, TRAN3.Date, TRAN3.duedate) + 1 AS Days_Past_Due,
                                (SELECT SUM(Value1 * -1) FROM Tran3 AS t3 WHERE t3.RefCode = TRAN3.RefCode) AS Pending_Amount,
                                TRAN3.duedate AS Due_Date,
                                Master1.Code AS Master_Code
                            FROM 
                                Tran3
                            INNER JOIN 
                                Master1 ON Master1.Code = TRAN3.MasterCode1
                            INNER JOIN 
                                MasterAddressInfo ON Master1.Code = MasterAddressInfo.MasterCode
                            WHERE 
                                TRAN3.Method = 1 
                                AND TRAN3.Value1 < 0 
                                AND TRAN3.RecType = 1
                        ),
                        PartyBalances AS (
                            SELECT
                                M1.Code AS Master_Code,
                                (SELECT F1.D1 FROM Folio1 AS F1 WHERE F1.MasterCode = M1.Code) AS Opening_Balance,
                                (SELECT SUM(T2.Value1) FROM Tran2 AS T2 WHERE T2.MasterCode1 = M1.Code) AS Party_Balance
                            FROM
                                Master1 AS M1
                            INNER JOIN
                                MasterAddressInfo AS MAI ON M1.Code = MAI.MasterCode
                            LEFT JOIN
                                Master1 AS Parent ON M1.ParentGrp = Parent.Code
                            WHERE
                                M1.MasterType = 2
                        )
                        SELECT 
                            TD.Account_Name AS Account_Name,
                            CONVERT(VARCHAR, TD.Date, 105) AS Transaction_Date,
                            TD.Transaction_Type AS Transaction_Type,
                            TD.Reference_Number AS Reference_Number,
                            SUM(TD.Reference_Amount) AS Total_Reference_Amount,
                            SUM(TD.Pending_Amount) AS Total_Pending_Amount,
                            CASE WHEN (TD.Days_Past_Due - TD.Days_Until_Due) < 1 THEN 'YES' ELSE 'NO' END AS Is_Due,
                            CONVERT(VARCHAR, TD.Due_Date, 105) AS Due_Date,
                            CONVERT(INT, TD.Days_Until_Due) AS Days_Until_Due,
                            PB.Master_Code AS Master_Code
                        FROM 
                            TransactionDetails TD
                        INNER JOIN 
                            PartyBalances PB ON TD.Master_Code = PB.Master_Code
                        GROUP BY 
                            TD.Account_Name, 
                            TD.Date, 
                            TD.Transaction_Type, 
                            TD.Reference_Number, 
                            TD.Due_Date, 
                            TD.Days_Until_Due, 
                            TD.Days_Past_Due,
                            PB.Master_Code
                        HAVING 
                            SUM(TD.Pending_Amount) <> 0 
                        ORDER BY 
                            TD.Date, 
                            TD.Reference_Number;
                        ;";
                // TransactionDetails keeps Tran3 rows with Method 1, RecType 1 and a negative
                // Value1, negated so that amounts come out positive. Pending_Amount sums every
                // Tran3 row with the same RefCode, so other rows under that RefCode offset it. The
                // PartyBalances join limits rows to masters with MasterType 2 that have address
                // info. HAVING drops groups whose pending sum is zero or NULL. Style 105 formats
                // dates as dd-mm-yyyy.
                using (SqlCommand command = new SqlCommand(query, serverConnection))
                {
                    // Each row read here triggers SQLite statements on the other connection before
                    // the next row is read, so the source rows are never held in memory together.
                    SqlDataReader reader = command.ExecuteReader();

                    // Step 6: Iterate through the result set
                    while (reader.Read())
                    {
                        string accountName = reader["Account_Name"].ToString();
                        string transactionDate = reader["Transaction_Date"].ToString();
                        string transactionType = reader["Transaction_Type"].ToString();
                        string referenceNumber = reader["Reference_Number"].ToString();
                        // Both sums cannot be NULL at this point: Value1 is filtered to negatives,
                        // and HAVING removes NULL pending sums.
                        double totalReferenceAmount = Convert.ToDouble(reader["Total_Reference_Amount"]);
                        double totalPendingAmount = Convert.ToDouble(reader["Total_Pending_Amount"]);
                        string isDue = reader["Is_Due"].ToString();
                        string dueDate = reader["Due_Date"].ToString();
                        // Days_Until_Due counts the days from the bill date to today, inclusive,
                        // so it changes on every calendar day.
                        int daysUntilDue = Convert.ToInt32(reader["Days_Until_Due"]);
                        // This equals TD.Master_Code through the join condition, so it identifies
                        // the same party as the account name.
                        string masterCode = reader["Master_Code"].ToString();

                        // Step 7: Check if the Reference_Number exists in the SQLite database
                        UpsertBillByBillRecord(sqliteConnection, accountName, transactionDate, transactionType, referenceNumber, totalReferenceAmount, totalPendingAmount, isDue, dueDate, daysUntilDue, masterCode);
                    }
                }
            }
        }
        
        /// <summary>
        /// Reads the same kind of open-bill rows from the company's .bds file through the Jet 4.0
        /// OLE DB provider and passes each row to the same upsert as the SQL Server path.
        /// </summary>
        static void RunBillByBillQueryAccess(string accessDbPath, SQLiteConnection sqliteConnection)
        {
            // The provider opens the .bds file as an Access database; the path is the one built in
            // Main.
            string accessConnectionString = $"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={accessDbPath};Jet OLEDB:Database Password=YOUR_ACCESS_DB_PASSWORD;";
            using (OleDbConnection accessConnection = new OleDbConnection(accessConnectionString))
            {
                accessConnection.Open();

                // Step 5: Execute the main query from the Access database
                string query = @"
                                    SELECT 
                                        V.AccountName AS Account_Name,
                                        V.mastercode1,
                                        FORMAT(V.Date, 'dd-mm-yyyy') AS Formatted_Date,
                                        V.TYPE AS Transaction_Type,
                                        V.Refno AS Reference_Number,
                                        SUM(V.RefAmt1) AS Total_Reference_Amount,
                                        SUM(V.pendingAmt1) AS Total_Pending_Amount,
                                        IIf((V.Difday - V.Duedays) < 1, 'YES', 'NO') AS Is_Due,
                                        FORMAT(V.duedate, 'dd-mm-yyyy') AS Due_Date,
                                        V.Duedays AS Days_Until_Due,
                                        V.whatsappno
                                    FROM 
                                        (SELECT 
                                            (SELECT Name FROM Master1 WHERE Code = T3.MasterCode1) AS AccountName,
                                            T3.MasterCode1 AS mastercode1,
                                            T3.Date,
                                            IIf(T3.Vchtype = 1, 'OpBl', 'SALE') AS TYPE,
                                            LTrim(CStr(T3.No)) AS Refno,
                                            T3.Value1 * -1 AS RefAmt1,
                                            (DateDiff('d', T3.Date, Date()) + 1) AS Duedays,
                                            (DateDiff('d', T3.Date, T3.duedate) + 1) AS Difday,
                                            (SELECT Sum(T3_1.Value1 * -1) FROM Tran3 AS T3_1 WHERE T3_1.RefCode = T3.RefCode) AS pendingAmt1,
                                            T3.duedate,
                                            M1.whatsappno
                                        FROM 
                                            (Tran3 AS T3
                                            INNER JOIN Masteraddressinfo AS M1 ON T3.MasterCode1 = M1.Mastercode)
                                        WHERE 
                                            T3.Method = 1 
                                            AND T3.Value1 < 0 
                                            AND T3.RecType = 1
                                        ) AS V  
                                    GROUP BY 
                                        V.AccountName, 
                                        V.mastercode1,
                                        V.Date, 
                                        V.TYPE, 
                                        V.Refno, 
                                        V.duedate, 
                                        V.Duedays, 
                                        V.Difday,
                                        V.whatsappno
                                    HAVING 
                                        SUM(V.pendingAmt1) <> 0 
                                    ORDER BY 
                                        V.Date, 
                                        V.Refno;";
                // This mirrors the SQL Server query using Jet functions (IIf, DateDiff('d'),
                // Date(), FORMAT). It labels types 'OpBl' and 'SALE', so transaction_type values,
                // which are part of the SQLite key, differ between the two modes. There is no
                // MasterType filter here; parties come only through the Masteraddressinfo join.
                using (OleDbCommand command = new OleDbCommand(query, accessConnection))
                {
                    // Rows are consumed while the connection is open, and each one is upserted
                    // before the next is read, as in the SQL Server path.
                    OleDbDataReader reader = command.ExecuteReader();

                    // Step 6: Iterate through the result set
                    while (reader.Read())
                    {
                        string accountName = reader["Account_Name"].ToString();
                        // The date column is aliased Formatted_Date in this query, unlike
                        // Transaction_Date in the SQL Server query. FORMAT with 'dd-mm-yyyy' gives
                        // the same day-month-year text as style 105.
                        string transactionDate = reader["Formatted_Date"].ToString();
                        string transactionType = reader["Transaction_Type"].ToString();
                        string referenceNumber = reader["Reference_Number"].ToString();
                        double totalReferenceAmount = Convert.ToDouble(reader["Total_Reference_Amount"]);
                        double totalPendingAmount = Convert.ToDouble(reader["Total_Pending_Amount"]);
                        string isDue = reader["Is_Due"].ToString();
                        string dueDate = reader["Due_Date"].ToString();
                        // Duedays is DateDiff from the bill date to Date() plus one, the same
                        // inclusive day count the SQL Server path stores.
                        int daysUntilDue = Convert.ToInt32(reader["Days_Until_Due"]);
                        // The party code comes straight from Tran3.MasterCode1, since this query
                        // has no PartyBalances join.
                        string masterCode = reader["mastercode1"].ToString();

                        // Step 7: Check if the Reference_Number exists in the SQLite database
                        UpsertBillByBillRecord(sqliteConnection, accountName, transactionDate, transactionType, referenceNumber, totalReferenceAmount, totalPendingAmount, isDue, dueDate, daysUntilDue, masterCode);
                    }
                }
            }
        }
        
        /// <summary>
        /// Looks up the row by (reference_number, master_code, transaction_type). If a row is
        /// found, it strikes that row's id off paid_bills and updates the row only when one of five
        /// compared fields differs; otherwise it inserts a new row. When two grouped source rows
        /// share a key, the second finds the row the first wrote and overwrites any differing
        /// fields, so the later row in the query's ORDER BY wins.
        /// </summary>
        static void UpsertBillByBillRecord(SQLiteConnection sqliteConnection, string accountName, string transactionDate, string transactionType, string referenceNumber, double totalReferenceAmount, double totalPendingAmount, string isDue, string dueDate, int daysUntilDue, string masterCode)
        {
            // Check if the Reference_Number exists in the SQLite database for this party and transaction type
            string checkQuery = "SELECT total_reference_amount, total_pending_amount, is_due, due_date, days_until_due, id FROM bill_by_bill WHERE reference_number = @reference_number AND master_code = @master_code AND transaction_type = @transaction_type";
            // All values are bound as parameters, so quotes or other characters in reference
            // numbers reach SQLite as data.
            using (SQLiteCommand checkCommand = new SQLiteCommand(checkQuery, sqliteConnection))
            {
                checkCommand.Parameters.AddWithValue("@reference_number", referenceNumber);
                checkCommand.Parameters.AddWithValue("@master_code", masterCode);
                checkCommand.Parameters.AddWithValue("@transaction_type", transactionType);
                using (SQLiteDataReader sqliteReader = checkCommand.ExecuteReader())
                {
                    // The UNIQUE key allows at most one stored row, so a single Read is enough.
                    if (sqliteReader.Read())
                    {
                        // Busy still returns this bill as open: strike it off the paid bills
                        using (SQLiteCommand openBillCommand = new SQLiteCommand("DELETE FROM paid_bills WHERE id = @id", sqliteConnection))
                        {
                            // Column 5 is the id selected in checkQuery. Removing it from
                            // paid_bills keeps Step 9 from deleting a bill the source still
                            // returns.
                            openBillCommand.Parameters.AddWithValue("@id", sqliteReader.GetInt64(5));
                            openBillCommand.ExecuteNonQuery();
                        }

                        // Step 8: Compare the fields
                        double storedTotalReferenceAmount = sqliteReader.GetDouble(0);
                        double storedTotalPendingAmount = sqliteReader.GetDouble(1);
                        // is_due and due_date are read as strings in the same dd-mm-yyyy and
                        // YES/NO text that the source queries produce.
                        string storedIsDue = sqliteReader.GetString(2);
                        string storedDueDate = sqliteReader.GetString(3);
                        // days_until_due grows by one each calendar day, so a bill stored on an
                        // earlier day fails this comparison and is rewritten on the next run even
                        // when its amounts are unchanged.
                        int storedDaysUntilDue = sqliteReader.GetInt32(4);

                        // account_name and transaction_date are not compared, so a change in only
                        // those two columns is written only when one of these five fields also
                        // differs. SQLite REAL holds an 8-byte double, so an amount written from a
                        // double reads back as the same value.
                        bool isMatch = storedTotalReferenceAmount == totalReferenceAmount &&
                                       storedTotalPendingAmount == totalPendingAmount &&
                                       storedIsDue == isDue &&
                                       storedDueDate == dueDate &&
                                       storedDaysUntilDue == daysUntilDue;

                        if (isMatch)
                        {
                            Console.WriteLine($"Data matches for Reference_Number {referenceNumber}");
                        }
                        else
                        {
                            // The message is printed before the update runs.
                            Console.WriteLine($"Data mismatch for Reference_Number {referenceNumber}");
                            // Update the existing record
                            string updateQuery = @"UPDATE bill_by_bill SET 
                                                        total_reference_amount = @total_reference_amount,
                                                        total_pending_amount = @total_pending_amount,
                                                        is_due = @is_due,
                                                        due_date = @due_date,
                                                        days_until_due = @days_until_due,
                                                        account_name = @account_name,
                                                        transaction_date = @transaction_date,
                                                        transaction_type = @transaction_type,
                                                        master_code = @master_code
                                                    WHERE reference_number = @reference_number AND master_code = @master_code AND transaction_type = @transaction_type";
                            // The WHERE clause uses the same three-column key as the lookup, so
                            // only the row found above changes. Setting master_code and
                            // transaction_type again writes back the values they already hold.
                            using (SQLiteCommand updateCommand = new SQLiteCommand(updateQuery, sqliteConnection))
                            {
                                updateCommand.Parameters.AddWithValue("@total_reference_amount", totalReferenceAmount);
                                updateCommand.Parameters.AddWithValue("@total_pending_amount", totalPendingAmount);
                                updateCommand.Parameters.AddWithValue("@is_due", isDue);
                                updateCommand.Parameters.AddWithValue("@due_date", dueDate);
                                updateCommand.Parameters.AddWithValue("@days_until_due", daysUntilDue);
                                updateCommand.Parameters.AddWithValue("@account_name", accountName);
                                updateCommand.Parameters.AddWithValue("@transaction_date", transactionDate);
                                updateCommand.Parameters.AddWithValue("@transaction_type", transactionType);
                                updateCommand.Parameters.AddWithValue("@master_code", masterCode);
                                updateCommand.Parameters.AddWithValue("@reference_number", referenceNumber);
                                updateCommand.ExecuteNonQuery();
                            }
                        }
                    }
                    else
                    {
                        // Reached when no stored row has this key, either because the bill is new
                        // or because it was inserted under a different key.
                        Console.WriteLine($"New data inserted for Reference_Number {referenceNumber}");
                        // Insert the new record
                        string insertQuery = @"INSERT INTO bill_by_bill 
                                                   (account_name, transaction_date, transaction_type, reference_number, total_reference_amount, 
                                                    total_pending_amount, is_due, due_date, days_until_due, master_code)
                                               VALUES 
                                                   (@account_name, @transaction_date, @transaction_type, @reference_number, @total_reference_amount, 
                                                    @total_pending_amount, @is_due, @due_date, @days_until_due, @master_code)";
                        // The lookup just above found no row with this key on this connection, so
                        // the insert satisfies the UNIQUE constraint. The new id is not in
                        // paid_bills, so Step 9 keeps the row.
                        using (SQLiteCommand insertCommand = new SQLiteCommand(insertQuery, sqliteConnection))
                        {
                            insertCommand.Parameters.AddWithValue("@account_name", accountName);
                            insertCommand.Parameters.AddWithValue("@transaction_date", transactionDate);
                            insertCommand.Parameters.AddWithValue("@transaction_type", transactionType);
                            insertCommand.Parameters.AddWithValue("@reference_number", referenceNumber);
                            insertCommand.Parameters.AddWithValue("@total_reference_amount", totalReferenceAmount);
                            insertCommand.Parameters.AddWithValue("@total_pending_amount", totalPendingAmount);
                            insertCommand.Parameters.AddWithValue("@is_due", isDue);
                            insertCommand.Parameters.AddWithValue("@due_date", dueDate);
                            insertCommand.Parameters.AddWithValue("@days_until_due", daysUntilDue);
                            insertCommand.Parameters.AddWithValue("@master_code", masterCode);
                            // id is left out of the column list, so AUTOINCREMENT assigns it.
                            insertCommand.ExecuteNonQuery();
                        }
                    }
                }
            }
        }
    }
}
