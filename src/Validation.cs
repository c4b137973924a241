/*
 * Checks a scanned barcode in two stages before use. Local applies the model's validation mode: a
 * required substring, the sample barcode's length, and a ban on control characters. Interlock
 * builds an expected previous-stage file name from the model's pattern and requires that file
 * inside the configured folder and recent enough. Depending on the interlock mode, it also
 * requires a passing CSV row or the pass text. Both stages reject by throwing, and Interlock
 * returns a status message on success.
 */
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace PrintingPro;

public static class Validation
{
    public static void Local(ProductModel m, string barcode)
    {
        // Mode names must match exactly; an unknown mode throws before any check runs.
        var rules = m.Validation switch
        {
            "Length + Must contain" => (Length: true, Contains: true),
            "Must contain only" => (Length: false, Contains: true),
            "Length only" => (Length: true, Contains: false),
            "No additional validation" => (Length: false, Contains: false),
            _ => throw new Exception("Unknown barcode validation mode.")
        };

        // Runs before the length check, so a scan from another model reports the wrong model
        // instead of a length error.
        if (rules.Contains && !barcode.Contains(m.Contains, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Wrong model: barcode must contain '" + m.Contains + "'.");
        // Expected length comes from the sample barcode: a 12-character sample rejects an
        // 11-character scan.
        if (rules.Length && barcode.Length != m.Sample.Length)
            throw new Exception($"Invalid length: expected {m.Sample.Length}, received {barcode.Length}.");
        // This check applies in every mode, including "No additional validation".
        if (barcode.Any(char.IsControl))
            throw new Exception("Barcode contains unsupported control characters.");
    }

    public static string Interlock(ProductModel m, string barcode)
    {
        if (!m.InterlockEnabled) return "Format PASS; interlock disabled";
        if (barcode.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 && m.FilePattern.Contains("{BARCODE}"))
            throw new Exception("Barcode cannot be used as a filename.");
        // Placeholders are case-sensitive and the date parts use today's local date, so
        // "{MODEL}_{BARCODE}_{yyyy}{MM}{dd}.csv" names only a file stamped with the current day.
        string expectedName = m.FilePattern
            .Replace("{BARCODE}", barcode)
            .Replace("{MODEL}", m.Name)
            .Replace("{yyyy}", DateTime.Now.ToString("yyyy"))
            .Replace("{MM}", DateTime.Now.ToString("MM"))
            .Replace("{dd}", DateTime.Now.ToString("dd"));
        // The trailing separator stops a sibling such as C:\Data2 from passing the prefix test for
        // root C:\Data.
        string root = Path.GetFullPath(m.Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(root, expectedName));
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Interlock filename must remain inside its configured folder.");
        if (!File.Exists(path)) throw new Exception("Previous-stage record not found: " + expectedName);
        // Zero or a negative value turns the age limit off; with 7, a file last written 8 days ago
        // is rejected.
        if (m.MaximumAgeDays > 0 && File.GetLastWriteTime(path) < DateTime.Now.AddDays(-m.MaximumAgeDays))
            throw new Exception("Previous-stage record is too old.");

        // Modes other than the two named ones fall through to a text search of the whole file.
        if (m.InterlockMode == "File exists") return "Previous-stage file found";

        if (m.InterlockMode == "CSV lookup")
        {
            using var reader = new TextFieldParser(path);
            reader.SetDelimiters(",");
            reader.HasFieldsEnclosedInQuotes = true;
            // The first row holds the headers; an empty file gives none, which ends in column not
            // found.
            string[] headers = reader.ReadFields() ?? Array.Empty<string>();
            int barcodeColumn = Array.FindIndex(headers, x => x.Trim().Equals(m.CsvBarcodeColumn, StringComparison.OrdinalIgnoreCase));
            int resultColumn = Array.FindIndex(headers, x => x.Trim().Equals(m.CsvResultColumn, StringComparison.OrdinalIgnoreCase));
            if (barcodeColumn < 0 || resultColumn < 0) throw new Exception("CSV barcode/result column not found.");

            var matches = new List<string>();
            while (!reader.EndOfData)
            {
                string[] fields = reader.ReadFields() ?? Array.Empty<string>();
                // Rows too short to hold both columns are skipped. Barcodes are compared exactly
                // and case-sensitively after trimming.
                if (fields.Length <= Math.Max(barcodeColumn, resultColumn) || fields[barcodeColumn].Trim() != barcode) continue;
                matches.Add(fields[resultColumn].Trim());
            }
            // Exactly one matching row is required, so duplicate records are refused.
            if (matches.Count != 1) throw new Exception(matches.Count == 0 ? "Barcode not found in previous stage." : "Multiple previous-stage records found.");
            // PassText is a comma-separated list, such as "PASS, OK", compared ignoring case.
            if (!m.PassText.Split(',').Select(x => x.Trim()).Contains(matches[0], StringComparer.OrdinalIgnoreCase))
                throw new Exception("Previous-stage result is not accepted: " + matches[0]);
            return "Format PASS; previous stage PASS";
        }

        // LineNumber counts from 1 and values below 1 mean the first line; a line past the end
        // yields empty content.
        string content = m.InterlockMode == "Specific line"
            ? File.ReadLines(path).Skip(Math.Max(1, m.LineNumber) - 1).FirstOrDefault() ?? ""
            : File.ReadAllText(path);
        if (!content.Contains(m.PassText, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Previous-stage PASS text was not found.");
        return "Format PASS; previous stage PASS";
    }
}
