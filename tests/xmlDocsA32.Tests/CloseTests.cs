/*
 * Tests closing in two states: a package being written, with an unfinished worksheet and a loaded
 * workbook document, must close with 1 and leave both parts readable as XML. The reopened
 * read-only package also closes with 1, and a repeat close returns 0.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Xml;
using Xunit;

public class CloseTests
{
	[Fact]
	public void ClosesWrittenWorkbookThenReadOne()
	{
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
		try
		{
			// The opener's part: a new package, a worksheet being written with an open row, and a loaded workbook part.
			ExcelHandle.xlPackage = Package.Open(path, FileMode.Create);
			PackagePart sheet = ExcelHandle.xlPackage.CreatePart(new Uri("/xl/worksheets/sheet1.xml", UriKind.Relative), "application/xml");
			ExcelHandle.streamWorksheet = new StreamWriter(sheet.GetStream());
			ExcelHandle.streamWorksheet.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\"><c r=\"A1\"><v>42</v></c>");
			// These flags mark sheetData and the row as still open; the reload below parses only
			// if closing writes their end tags and the worksheet's.
			ExcelHandle.sheetdatastart = true;
			ExcelHandle.columndatastart = true;
			// The workbook part starts empty; the sheets check after reopening passes only if
			// closing saves this document into it.
			ExcelHandle.documentPart = ExcelHandle.xlPackage.CreatePart(new Uri("/xl/workbook.xml", UriKind.Relative), "application/xml");
			ExcelHandle.doc = new XmlDocument();
			ExcelHandle.doc.LoadXml("<workbook><sheets/></workbook>");
			ExcelHandle.Create = 1;

			Assert.Equal(1, Module1.CloseExcel2007File());
			Assert.Null(ExcelHandle.doc);
			Assert.Equal(0, ExcelHandle.Create);

			ExcelHandle.xlPackage = Package.Open(path, FileMode.Open, FileAccess.Read);
			XmlDocument written = Load(ExcelHandle.xlPackage, "/xl/worksheets/sheet1.xml");
			Assert.Equal("42", written.DocumentElement["sheetData"]["row"]["c"]["v"].InnerText);
			Assert.NotNull(Load(ExcelHandle.xlPackage, "/xl/workbook.xml").DocumentElement["sheets"]);

			Assert.Equal(1, Module1.CloseExcel2007File());
			// A repeat close, with no fresh package opened, returns 0 rather than 1.
			Assert.Equal(0, Module1.CloseExcel2007File());
		}
		finally
		{
			File.Delete(path);
		}
	}

	/// <summary>
	/// Reads a part as XML; a missing part or malformed content throws and fails the test.
	/// </summary>
	private static XmlDocument Load(Package package, string part)
	{
		XmlDocument doc = new XmlDocument();
		using (Stream stream = package.GetPart(new Uri(part, UriKind.Relative)).GetStream(FileMode.Open, FileAccess.Read))
		{
			doc.Load(stream);
		}
		return doc;
	}
}
