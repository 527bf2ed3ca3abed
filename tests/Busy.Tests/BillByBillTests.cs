/*
 * End-to-end tests of BusyBillByBillDataFetch in MSSQL mode. Each test first runs BusyLedgerCreate
 * so that the party database exists, then runs the bill-by-bill program. It checks the program's
 * console output and the bill_by_bill rows read back with Workspace.Query. Each case is set up by
 * writing extra vouchers into the company's SQLite file before a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Busy.Tests
{
    public class BillByBillTests
    {
        /// <summary>
        /// Gives the expected days_until_due: whole days from the given date to today, truncated by
        /// the cast, plus one. A date equal to today gives 1.
        /// </summary>
        static long DaysSince(DateTime date)
        {
            return (long)(DateTime.Today - date).TotalDays + 1;
        }

        // MODE=MSSQL: after BusyLedgerCreate, each open reference of the company becomes a bill_by_bill row, with its paise,
        // also where two parties share a reference number
        [Fact]
        public void InsertsTheOpenBills()
        {
            using (Workspace workspace = new Workspace("MSSQL"))
            {
                // Adds an opening reference ' 1' of -700.5 for party 202. The third expected row
                // shows it as reference '1' with a positive 700.5.
                Workspace.Execute(workspace.CompanyFile, "INSERT INTO Tran3 VALUES (202, '2025-04-01', 1, ' 1', -700.5, '2025-05-01', 4, 1, 1)");
                // The ledger run must succeed first, so that a later failure points at the
                // bill-by-bill step.
                Assert.Equal(0, workspace.Run(Workspace.LedgerCreate, "test-token", workspace.Company).ExitCode);
                (int exitCode, string output) = workspace.Run(Workspace.BillByBill, "test-token", workspace.Company);

                // Using the output as the message shows what the program printed when it exits
                // non-zero.
                Assert.True(exitCode == 0, output);
                Assert.Contains("New data inserted for Reference_Number 1", output);
                Assert.Contains("New data inserted for Reference_Number 15", output);
                // Ordering by master_code and then id puts party 201's two references before party
                // 202's, which fixes the indexes below.
                List<object[]> bills = Workspace.Query(workspace.PartyDb, "SELECT account_name, transaction_date, transaction_type, reference_number, total_reference_amount, total_pending_amount, is_due, due_date, days_until_due, master_code FROM bill_by_bill ORDER BY master_code, id");
                Assert.Equal(new object[] { "Shree Ganesh Plants", "01-04-2025", "Opening Balance", "1", 1500.0, 1500.0, "YES", "01-05-2025", DaysSince(new DateTime(2025, 4, 1)), "201" }, bills[0]);
                // Reference 15 has 8000 of its 12000 still pending and is_due NO, because its due
                // date is in 2099.
                Assert.Equal(new object[] { "Shree Ganesh Plants", "10-06-2025", "Sale", "15", 12000.0, 8000.0, "NO", "10-06-2099", DaysSince(new DateTime(2025, 6, 10)), "201" }, bills[1]);
                Assert.Equal(new object[] { "Patil Agro Traders", "01-04-2025", "Opening Balance", "1", 700.5, 700.5, "YES", "01-05-2025", DaysSince(new DateTime(2025, 4, 1)), "202" }, bills[2]);
                Assert.Equal(3, bills.Count);
            }
        }

        // Same data is reported as matching; a payment against a reference updates its pending amount, and a reference
        // paid in full is removed
        [Fact]
        public void UpdatesAReferenceWhoseDataChanged()
        {
            using (Workspace workspace = new Workspace("MSSQL"))
            {
                workspace.Run(Workspace.LedgerCreate, "test-token", workspace.Company);
                // These first two runs fill bill_by_bill, so the third run, with no new data, must
                // report a match.
                workspace.Run(Workspace.BillByBill, "test-token", workspace.Company);

                (int exitCode, string output) = workspace.Run(Workspace.BillByBill, "test-token", workspace.Company);
                Assert.Equal(0, exitCode);
                Assert.Contains("Data matches for Reference_Number 15", output);

                // A payment of 1000 against reference 15, and one of 1500 that pays reference 1 in full
                Workspace.Execute(workspace.CompanyFile, "INSERT INTO Tran3 VALUES (201, '2025-08-01', 19, ' 9', 1000, '2025-08-01', 2, 2, 1); INSERT INTO Tran3 VALUES (201, '2025-08-02', 19, ' 10', 1500, '2025-08-02', 1, 2, 1)");
                (exitCode, output) = workspace.Run(Workspace.BillByBill, "test-token", workspace.Company);
                Assert.Equal(0, exitCode);
                Assert.Contains("Data mismatch for Reference_Number 15", output);
                Assert.Contains("Paid bills removed: 1", output);
                // Reference 1 is gone, and reference 15 keeps its 12000 total with 8000 - 1000 =
                // 7000 pending.
                Assert.Equal(new object[] { "15", 12000.0, 7000.0 }, Workspace.Query(workspace.PartyDb, "SELECT reference_number, total_reference_amount, total_pending_amount FROM bill_by_bill").Single());
            }
        }
    }
}
