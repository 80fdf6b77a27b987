using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using ClosedXML.Excel;
using Xunit;

// Runs the built DumpXlsx as a process on workbooks made in a temporary folder.
public class DumpXlsxTest : IDisposable {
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
			var err = p.StandardError.ReadToEndAsync();
			string stdout = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			exitCode = p.ExitCode;
			stderr = err.Result;
			return stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries);
		}
	}

	private string MakeBook(string name, Action<IXLWorksheet> fill) {
		string path = Path.Combine(dir, name);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		using (var book = new XLWorkbook()) {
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
		Assert.Equal(new[] { ",120", ",999,121" }, Dumped("out/book/Sheet.txt"));
	}
}
