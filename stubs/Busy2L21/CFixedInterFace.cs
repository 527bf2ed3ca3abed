// Stand-in for Busy's COM interface Busy2L21.CFixedInterFace. Busy is a Windows host program and is not
// rebuilt here: this opens the company's data (a SQLite file, or the company's database on SQL Server),
// runs the SQL it is given there as it is, and writes the ledger report as a plain PDF.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Text;

namespace Busy2L21
{
    public class CFixedInterFace
    {
        private DbConnection connection;

        // Open the company's local data: <data path>/<company>/db120<year>.bds
        public void OpenDB(string busyExePath, string companyDataPath, string companyCode)
        {
            string dbPath = Path.Combine(companyDataPath, companyCode, $"db120{Environment.GetEnvironmentVariable("FINANCIAL_YEAR_LAST_DIGITS")}.bds");
            connection = new SQLiteConnection($"Data Source={dbPath};Version=3;FailIfMissing=True;");
            connection.Open();
        }

        // Open the company's database on SQL Server: Busy<company>_db120<year>
        public void OpenCSDB(string busyExePath, string serverName, string userName, string password, string companyCode)
        {
            string dbName = $"Busy{companyCode}_db120{Environment.GetEnvironmentVariable("FINANCIAL_YEAR_LAST_DIGITS")}";
            connection = new SqlConnection($"Server={serverName};Database={dbName};User Id={userName};Password={password};");
            connection.Open();
        }

        public Recordset GetRecordset(string sql)
        {
            return new Recordset(connection, sql);
        }

        public Recordset GetRecordsetFromCompanyDB(string sql)
        {
            return new Recordset(connection, sql);
        }

        // Busy's ledger report of party args[1] from args[2] to args[3], written to <path>.pdf
        public bool GetAttachmentPathForEmailQuery(int reportType, object[] args, string path)
        {
            string text = $"BT /F1 14 Tf 50 780 Td (Ledger of {PdfText(args[1])}) Tj 0 -24 Td (Period {PdfText(args[2])} to {PdfText(args[3])}) Tj ET";
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };

            // Objects, then the table of their offsets
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append($"{offset:D10} 00000 n \n");
            }
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllText(path + ".pdf", pdf.ToString(), Encoding.Latin1);
            return true;
        }

        private static string PdfText(object value)
        {
            return value.ToString().Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }

    // Stand-in for the ADO recordset that Busy returns: the rows are read at once, fields named without regard to case
    public class Recordset
    {
        private readonly List<Dictionary<string, Field>> rows = new List<Dictionary<string, Field>>();
        private int position;

        public Recordset(DbConnection connection, string sql)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Dictionary<string, Field> row = new Dictionary<string, Field>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = new Field { Value = reader.GetValue(i) };
                        }
                        rows.Add(row);
                    }
                }
            }
        }

        public int RecordCount => rows.Count;

        public bool EOF => position >= rows.Count;

        public Dictionary<string, Field> Fields => rows[position];

        public void MoveNext()
        {
            position++;
        }
    }

    public class Field
    {
        public object Value { get; set; }
    }
}
