/*
 * Drives the library from the command line: prints its version, round-trips a cell address,
 * classifies a number format, optionally opens and closes a workbook read-only, then shows a
 * message box.
 */
using System;
using System.IO;
using System.IO.Packaging;

// Does the host program's part: xmlDocsA32 <cell address> <number format> [workbook.xlsx]
internal static class Program
{
	private static unsafe void Main(string[] args)
	{
		int row, column;
		string next;

		Console.WriteLine("xmlDocsA32 version " + Module1.GetLibVersion());

		Module1.ConvertCellAddress(args[0], &row, &column);
		// The parsed row is 1-based but is passed 0-based here, while the 1-based column lands one
		// to the right: B3 gives row 3, column 2, then C3.
		Module1.ConvertToCellAddress(row - 1, column, &next);
		Console.WriteLine(args[0] + ": row " + row + ", column " + column + "; next column: " + next);

		string kind = Module1.IsDateFormatString(args[1]) ? "date" : Module1.IsTimeFormatString(args[1]) ? "time" : "other";
		Console.WriteLine(args[1] + ": " + kind + " format");

		if (args.Length > 2)
		{
			ExcelHandle.xlPackage = Package.Open(args[2], FileMode.Open, FileAccess.Read);
			Console.WriteLine(args[2] + ": CloseExcel2007File returned " + Module1.CloseExcel2007File());
		}

		char* line = stackalloc char[64];
		// At most 63 characters are copied before the terminator, so a long address is cut short.
		Module1.stringtochar("Cell " + args[0] + " read by xmlDocsA32", line, 64);
		Module1.alert(line);
	}
}
