using System.Data;
using System.Globalization;
using System.Text;
using Keykey.Models;

namespace Keykey.Services;

/// <summary>The table's columns, its date stamps, and the CSV text that files and the vault hold.</summary>
public static class CsvService
{
    public static readonly string[] Columns =
    [
        nameof(Account.Service), "URL", nameof(Account.Who), nameof(Account.Username), nameof(Account.Email),
        nameof(Account.Password), nameof(Account.Security), nameof(Account.Note), "Created", "Modified",
    ];

    public static string FormatDate(DateTime time) => time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads CSV whose first record is the header. Header names are matched to Columns in any order
    /// and case; unknown names are ignored and missing columns stay empty.
    /// </summary>
    public static DataTable Parse(string text)
    {
        var table = new DataTable();
        foreach (string c in Columns)
        {
            table.Columns.Add(c, typeof(string));
        }

        var records = ReadRecords(text);
        if (records.Count == 0)
        {
            return table;
        }

        // the column each header field fills, or null for an unknown name
        var map = records[0].Select(h => Columns.FirstOrDefault(c => c.Equals(h.Trim(), StringComparison.OrdinalIgnoreCase))).ToArray();
        if (map.All(c => c is null))
        {
            throw new InvalidDataException("The CSV header names none of the known columns.");
        }

        foreach (var record in records.Skip(1))
        {
            var row = table.NewRow();
            for (int i = 0; i < record.Count && i < map.Length; i++)
            {
                if (map[i] is { } c)
                {
                    row[c] = record[i];
                }
            }

            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>The header and every row that is not deleted, each line ending "\r\n".</summary>
    public static string Write(DataTable table)
    {
        var sb = new StringBuilder();
        AppendLine(sb, Columns);
        foreach (DataRow row in table.Rows)
        {
            if (row.RowState != DataRowState.Deleted)
            {
                AppendLine(sb, Columns.Select(c => Convert.ToString(row[c]) ?? ""));
            }
        }

        return sb.ToString();
    }

    private static void AppendLine(StringBuilder sb, IEnumerable<string> fields) =>
        sb.Append(string.Join(",", fields.Select(f => f.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + f.Replace("\"", "\"\"") + "\"" : f))).Append("\r\n");

    /// <summary>Splits CSV into records of fields; blank lines are skipped, line breaks in values become "\n".</summary>
    private static List<List<string>> ReadRecords(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        bool quoted = false, blank = true;

        void EndRecord()
        {
            if (!blank)
            {
                record.Add(field.ToString());
                records.Add(record);
            }

            record = [];
            field.Clear();
            blank = true;
        }

        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            char next = i + 1 < text.Length ? text[i + 1] : '\0';
            if (quoted && ch == '"' && next == '"')
            {
                field.Append('"');
                i++;
            }
            else if (ch == '"')
            {
                quoted = !quoted;
                blank = false;
            }
            else if (ch is '\r' or '\n')
            {
                i += ch == '\r' && next == '\n' ? 1 : 0;
                if (quoted)
                {
                    field.Append('\n');
                }
                else
                {
                    EndRecord();
                }
            }
            else if (ch == ',' && !quoted)
            {
                record.Add(field.ToString());
                field.Clear();
                blank = false;
            }
            else
            {
                field.Append(ch);
                blank = false;
            }
        }

        if (quoted)
        {
            throw new InvalidDataException("A quoted field is never closed.");
        }

        EndRecord();
        return records;
    }
}
