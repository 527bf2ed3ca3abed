/*
 * End-to-end tests of BusyLedgerCreate. Each test builds a Workspace and runs the program with the
 * test token and the workspace's company. It then reads party_information, company_data,
 * busy_groups and last_update_date from the party database, and the ledger files from the
 * company's ledger folder. Changes between runs are made by writing rows into the company's SQLite
 * file. The helpers decrypt a ledger with the workspace's key and IV and count exact output lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Busy.Tests
{
    public class LedgerCreateTests
    {
        /// <summary>
        /// The ledger period is expected to end on the run's day in dd-MM-yyyy. It starts at
        /// LEDGER_START_DATE from the workspace's .env.
        /// </summary>
        static readonly string Today = DateTime.Now.ToString("dd-MM-yyyy");

        // One run records each party with a WhatsApp number, its encrypted ledger, the company, the groups and the run's date
        [Theory]
        [InlineData("LOCAL")]
        [InlineData("MSSQL")]
        public void RecordsThePartiesAndTheirEncryptedLedgers(string mode)
        {
            using (Workspace workspace = new Workspace(mode))
            {
                (int exitCode, string output) = workspace.Run(Workspace.LedgerCreate, "test-token", workspace.Company);

                Assert.True(exitCode == 0, output);
                List<object[]> parties = Workspace.Query(workspace.PartyDb, "SELECT party_master_code, party_name, balance, balance_type, group_name, comp_print_name, whatsapp_no, status, file_name FROM party_information ORDER BY party_master_code");
                // Take(8) leaves out file_name, which is checked through the files on disk below.
                // Balance is a positive double, and Dr or Cr gives its side.
                Assert.Equal(new object[] { "201", "Shree Ganesh Plants", 9500.0, "Dr", "Sundry Debtors", "Green Leaf Nursery", "919800000001", "pending" }, parties[0].Take(8));
                Assert.Equal(new object[] { "202", "Patil Agro Traders", 1500.0, "Cr", "Sundry Debtors", "Green Leaf Nursery", "919800000002", "pending" }, parties[1].Take(8));
                Assert.Equal(2, parties.Count);
                foreach (object[] party in parties)
                {
                    // Ledgers live at <ledger folder>/<party code>/<file_name>. Only the
                    // _encrypted.pdf copy may remain; the plain .pdf must be gone.
                    string file = Path.Combine(workspace.LedgerFolder, (string)party[0], (string)party[8]);
                    Assert.False(File.Exists(file + ".pdf"));
                    string pdf = Decrypt(file + "_encrypted.pdf");
                    Assert.StartsWith("%PDF-", pdf);
                    Assert.Contains($"Ledger of {party[1]}", pdf);
                    Assert.Contains($"01-04-2025 to {Today}", pdf);
                }
                Assert.Equal(new object[] { "Green Leaf Nursery", "27ABCDE1234F1Z5", "Plot 12, Market Yard", "Pune 411037", "accounts@greenleaf.example", "020-24260000" }, Workspace.Query(workspace.PartyDb, "SELECT PrintName, GSTNO, Address1, Address2, Email, TelNo FROM company_data").Single());
                Assert.Equal(new object[] { "116", "Sundry Debtors" }, Workspace.Query(workspace.PartyDb, "SELECT busy_group_id, busy_group_name FROM busy_groups").Single());
                // Row 1 holds the run's date as yyyy-MM-dd, a different format from the dd-MM-yyyy
                // used in the ledger.
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), Workspace.Query(workspace.PartyDb, "SELECT date FROM last_update_date WHERE id = 1").Single()[0]);
            }
        }

        // A party's row and ledger are rewritten only when its balance changes, under the same file name
        [Fact]
        public void RewritesOnlyThePartiesWhoseBalanceChanged()
        {
            using (Workspace workspace = new Workspace())
            {
                workspace.Run(Workspace.LedgerCreate, "test-token", workspace.Company);
                // A rewrite would change file_name or balance, so comparing these columns shows
                // whether a party was touched.
                string fileNames = "SELECT party_master_code, file_name, balance FROM party_information ORDER BY party_master_code";
                List<object[]> before = Workspace.Query(workspace.PartyDb, fileNames);

                (int exitCode, string output) = workspace.Run(Workspace.LedgerCreate, "test-token", workspace.Company);
                Assert.Equal(0, exitCode);
                // Neither balance changed, so the skip line must appear once for each of the two
                // parties.
                Assert.Equal(2, Occurrences(output, "No changes detected; skipping PDF generation and database update."));
                Assert.Equal(before, Workspace.Query(workspace.PartyDb, fileNames));

                // A new voucher line of 0.50 for party 201
                Workspace.Execute(workspace.CompanyFile, "INSERT INTO Tran2 VALUES (201, 0.5)");
                (exitCode, output) = workspace.Run(Workspace.LedgerCreate, "test-token", workspace.Company);
                Assert.Equal(0, exitCode);
                Assert.Equal(1, Occurrences(output, "No changes detected; skipping PDF generation and database update."));
                List<object[]> after = Workspace.Query(workspace.PartyDb, fileNames);
                // Party 201's balance becomes 9500 + 0.5 = 9500.5 but its file name stays. Its
                // folder then holds only the re-encrypted file, and party 202 is untouched.
                Assert.Equal(new object[] { "201", before[0][1], 9500.5 }, after[0]);
                Assert.Equal(before[1], after[1]);
                Assert.Equal(new[] { before[0][1] + "_encrypted.pdf" }, Directory.GetFiles(Path.Combine(workspace.LedgerFolder, "201")).Select(Path.GetFileName));
            }
        }

        // Without ENCRYPTION_KEY the plain PDF that Busy wrote stays and the party keeps its old balance, so the next run tries again
        [Fact]
        public void KeepsTheOldBalanceWhenTheLedgerCannotBeEncrypted()
        {
            using (Workspace workspace = new Workspace())
            {
                workspace.Run(Workspace.LedgerCreate, "test-token", workspace.Company);
                // The file name is read after the first run so that the plain PDF path can be
                // checked later.
                string file = Path.Combine(workspace.LedgerFolder, "201", (string)Workspace.Query(workspace.PartyDb, "SELECT file_name FROM party_information WHERE party_master_code = '201'").Single()[0]);
                string balance = "SELECT balance FROM party_information WHERE party_master_code = '201'";
                Workspace.Execute(workspace.CompanyFile, "INSERT INTO Tran2 VALUES (201, 1000)");

                // Env is written to .env on every Run, so removing the key here affects only the
                // runs that follow.
                workspace.Env.Remove("ENCRYPTION_KEY");
                (int exitCode, string output) = workspace.Run(Workspace.LedgerCreate, "test-token", workspace.Company);
                Assert.Equal(0, exitCode);
                Assert.Contains("Encrypted file not found. Skipping deletion of the original file.", output);
                Assert.StartsWith("%PDF-", File.ReadAllText(file + ".pdf"));
                // The balance stays 9500 despite the 1000 voucher, so the next run still sees a
                // change to act on.
                Assert.Equal(9500.0, Workspace.Query(workspace.PartyDb, balance).Single()[0]);

                workspace.Env["ENCRYPTION_KEY"] = Workspace.Key;
                // With the key restored, the retry records 9500 + 1000 = 10500 and deletes the
                // leftover plain PDF.
                Assert.Equal(0, workspace.Run(Workspace.LedgerCreate, "test-token", workspace.Company).ExitCode);
                Assert.Equal(10500.0, Workspace.Query(workspace.PartyDb, balance).Single()[0]);
                Assert.False(File.Exists(file + ".pdf"));
            }
        }

        // A company with no party that has a WhatsApp number records nothing but the run's date
        [Fact]
        public void StampsTheRunWhenNoPartyHasAWhatsAppNumber()
        {
            using (Workspace workspace = new Workspace())
            {
                // Blanking every WhatsApp number leaves no party to record.
                Workspace.Execute(workspace.CompanyFile, "UPDATE MasterAddressInfo SET WhatsAppNo = ''");
                (int exitCode, string output) = workspace.Run(Workspace.LedgerCreate, "test-token", workspace.Company);

                Assert.Equal(0, exitCode);
                Assert.Contains("No records found.", output);
                Assert.Empty(Workspace.Query(workspace.PartyDb, "SELECT * FROM party_information"));
                Assert.Single(Workspace.Query(workspace.PartyDb, "SELECT * FROM last_update_date WHERE id = 1"));
            }
        }

        /// <summary>
        /// AES-CBC decryption with the workspace's hex key and IV. DecryptCbc strips the default
        /// PKCS7 padding. Latin1 maps each byte to one char, so the PDF's text can be searched.
        /// </summary>
        static string Decrypt(string path)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromHexString(Workspace.Key);
                return Encoding.Latin1.GetString(aes.DecryptCbc(File.ReadAllBytes(path), Convert.FromHexString(Workspace.IV)));
            }
        }

        /// <summary>
        /// Counts only whole lines that equal the text after trimming. A trailing \r or padding
        /// does not matter, and lines that merely contain the text are not counted.
        /// </summary>
        static int Occurrences(string text, string line)
        {
            return text.Split('\n').Count(l => l.Trim() == line);
        }
    }
}
