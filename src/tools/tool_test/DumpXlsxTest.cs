/*
 * Tests the DumpXlsx command-line tool end to end by building workbooks with ClosedXML in a
 * per-test temporary folder, running the compiled DLL through dotnet, and checking its exit code,
 * its stdout and stderr, and the text files it writes. Run launches the tool with that folder as
 * its working directory. That is why relative names such as book.xlsx and the default out folder
 * resolve inside it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using ClosedXML.Excel;
using Xunit;

// Runs the built DumpXlsx as a process on workbooks made in a temporary folder.
public class DumpXlsxTest : IDisposable {
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets its own empty folder, and
	/// Dispose deletes it recursively.
	/// </summary>
	private readonly string dir = Directory.CreateTempSubdirectory("DumpXlsx").FullName;

	public void Dispose() {
		Directory.Delete(dir, true);
	}

	//----------------------------------------------------------------
	// Helpers
	//----------------------------------------------------------------
	private string[] Run(out int exitCode, out string stderr, params string[] args) {
		var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
		info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DumpXlsx.dll"));
		foreach (string a in args) {
			info.ArgumentList.Add(a);
		}
		using (var p = Process.Start(info)) {
			// Stderr is read asynchronously while stdout is drained. If both were read in turn, a
			// child that fills the unread pipe's buffer would block, and the test would hang.
			var err = p.StandardError.ReadToEndAsync();
			string stdout = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			exitCode = p.ExitCode;
			stderr = err.Result;
			// RemoveEmptyEntries drops the empty piece after the final newline, so each element is
			// one sheet line.
			return stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries);
		}
	}

	private string MakeBook(string name, Action<IXLWorksheet> fill) {
		string path = Path.Combine(dir, name);
		// Creates any subfolder in the name, as needed for sub/book.xlsx.
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		using (var book = new XLWorkbook()) {
			// The one sheet is always named Sheet, so its dump lands in Sheet.txt.
			fill(book.AddWorksheet("Sheet"));
			book.SaveAs(path);
		}
		return path;
	}

	private string[] Dumped(string path) {
		return File.ReadAllLines(Path.Combine(dir, path));
	}

	//----------------------------------------------------------------
	// Dump: every sheet to out/<book>/<sheet>.txt, one line per sheet on stdout
	//----------------------------------------------------------------
	[Fact]
	public void DumpsEverySheet() {
		using (var book = new XLWorkbook()) {
			var s = book.AddWorksheet("Data");
			s.Cell("A1").Value = "a,b";
			s.Cell("B1").Value = "say \"hi\"";
			s.Cell("D1").FormulaA1 = "2*3";
			s.Cell("A3").Value = " t\tx ";
			s.Cell("B3").Value = "  ";
			book.AddWorksheet("Two").Cell("A1").Value = "z";
			book.SaveAs(Path.Combine(dir, "book.xlsx"));
		}
		string[] lines = Run(out int exitCode, out _, "book.xlsx");
		Assert.Equal(0, exitCode);
		Assert.Equal(new[] { "book.xlsx\tData", "book.xlsx\tTwo" }, lines);
		// The comma, double quotes and tab turn into ?, while outer spaces are trimmed. The empty
		// C1 still takes a column, but the whitespace-only B3 adds nothing after t?x. The empty
		// row 2 writes no line at all.
		Assert.Equal(new[] { "a?b,say ?hi?,,6", "t?x" }, Dumped("out/book/Data.txt"));
		Assert.Equal(new[] { "z" }, Dumped("out/book/Two.txt"));
	}

	[Fact]
	public void FormulaPrintsTheValueCachedInTheFile() {
		string path = MakeBook("book.xlsx", s => {
			s.Cell("B2").Value = 120;
			s.Cell("B3").FormulaA1 = "B2*2";
			s.Cell("C3").FormulaA1 = "B2+1";
		});
		// Injects a cached value of 999 after B3's formula in the sheet XML. The entry is deleted
		// and recreated because its content is replaced whole.
		using (var zip = ZipFile.Open(path, ZipArchiveMode.Update)) {
			var entry = zip.GetEntry("xl/worksheets/sheet1.xml");
			string xml;
			using (var r = new StreamReader(entry.Open())) {
				xml = r.ReadToEnd();
			}
			entry.Delete();
			using (var w = new StreamWriter(zip.CreateEntry(entry.FullName).Open())) {
				w.Write(xml.Replace("<x:f>B2*2</x:f>", "<x:f>B2*2</x:f><x:v>999</x:v>"));
			}
		}
		Run(out _, out _, "book.xlsx");
		// B3 prints the cached 999 rather than 240, while C3, which has no cached value, prints
		// 121. Row 1 is empty, so it is absent.
		Assert.Equal(new[] { ",120", ",999,121" }, Dumped("out/book/Sheet.txt"));
	}

	//----------------------------------------------------------------
	// -a0 … -a4, -a: the address after each value, but not after 0 or an empty value
	//----------------------------------------------------------------
	[Theory]
	[InlineData("-a0", "0,x,,y")]
	[InlineData("-a1", "0,x \"B2\",,y \"D2\"")]
	[InlineData("-a2", "0,x \"'Sheet'!B2\",,y \"'Sheet'!D2\"")]
	[InlineData("-a3", "0,x \"'[book.xlsx]Sheet'!B2\",,y \"'[book.xlsx]Sheet'!D2\"")]
	[InlineData("-a", "0,x \"'sub\\[book.xlsx]Sheet'!B2\",,y \"'sub\\[book.xlsx]Sheet'!D2\"")]
	public void AddsTheAddress(string option, string expected) {
		// The 0 in A2 and the blank C2 never get an address. The dump folder is named after the
		// file alone, without sub.
		MakeBook("sub/book.xlsx", s => {
			s.Cell("A2").Value = 0;
			s.Cell("B2").Value = "x";
			s.Cell("C2").Value = " ";
			s.Cell("D2").Value = "y";
		});
		Run(out _, out _, option, "sub/book.xlsx");
		Assert.Equal(new[] { expected }, Dumped("out/book/Sheet.txt"));
	}

	//----------------------------------------------------------------
	// -c: a cell starting with # or // ends its row
	//----------------------------------------------------------------
	[Theory]
	[InlineData(new[] { "-c", "book.xlsx" }, new[] { "a" })]
	[InlineData(new[] { "book.xlsx" }, new[] { "a,#b,c", "//d,e" })]
	public void LineComments(string[] args, string[] expected) {
		// With -c, row 1 stops before #b, and row 2 starts with //d, so it yields no line.
		MakeBook("book.xlsx", s => {
			s.Cell("A1").Value = "a";
			s.Cell("B1").Value = "#b";
			s.Cell("C1").Value = "c";
			s.Cell("A2").Value = "//d";
			s.Cell("B2").Value = "e";
		});
		Run(out _, out _, args);
		Assert.Equal(expected, Dumped("out/book/Sheet.txt"));
	}

	//----------------------------------------------------------------
	// -o<folder>
	//----------------------------------------------------------------
	[Fact]
	public void WritesToTheOutputFolder() {
		MakeBook("book.xlsx", s => s.Cell("A1").Value = "a");
		// The folder is attached to the option with no space between them.
		Run(out int exitCode, out _, "-oresult", "book.xlsx");
		Assert.Equal(0, exitCode);
		Assert.Equal(new[] { "a" }, Dumped("result/book/Sheet.txt"));
		// Once -o is given, the default out folder is never created.
		Assert.False(Directory.Exists(Path.Combine(dir, "out")));
	}

	//----------------------------------------------------------------
	// Usage and errors
	//----------------------------------------------------------------
	[Theory]
	[InlineData()]
	[InlineData("-x", "book.xlsx")]
	[InlineData("-a5", "book.xlsx")]
	[InlineData("-cx", "book.xlsx")]
	[InlineData("-o", "book.xlsx")]
	public void BadArgumentsPrintTheUsage(params string[] args) {
		Run(out int exitCode, out string stderr, args);
		Assert.Equal(1, exitCode);
		Assert.Contains("USAGE:", stderr);
	}

	[Fact]
	public void ErrorsPrintTheirMessage() {
		Run(out int exitCode, out string stderr, "none.xlsx");
		Assert.Equal(1, exitCode);
		Assert.Equal("none.xlsxが開けません。", stderr.Trim());

		MakeBook("book.xlsx", s => s.Cell("A1").Value = "a");
		File.WriteAllText(Path.Combine(dir, "file"), "");
		Run(out exitCode, out stderr, "-ofile", "book.xlsx");
		Assert.Equal(1, exitCode);
		// A plain file named file blocks creating the folder file/book. Path.Combine gives the
		// platform's separator, matching the message.
		Assert.Equal(Path.Combine("file", "book") + "フォルダが作成出来ません。", stderr.Trim());
	}
}
