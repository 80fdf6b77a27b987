/*
 * Dumps every worksheet of each xlsx/xlsm workbook named on the command line as comma-separated
 * text, one .txt per sheet under a folder named after the book. Main reads leading dash options
 * into the static fields and then hands each remaining argument to ProcessFile, which reads those
 * fields. For each sheet a "path<TAB>sheet" line goes to standard output. Failing to open a book
 * or to create a folder or file prints a message and exits with code 1, as does bad usage.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using ClosedXML.Excel;

class DumpXlsx {
	private const string VERSION = "20170622";

	// オプション
	private static int	opt_addr	= 0;		// 0:アドレスを付与しない, 1:"セル位置", 2:"'シート名'!セル位置", 3:"'[ブック名]シート名'!セル位置", 4:"'パス名[ブック名]シート名'!セル位置"
	private static bool	opt_delCmt	= false;	// #,又は,//で始まるセルを行コメントの開始と見なして、その行の、それ以降のセルを削除する
	private static string	opt_outDir	= "out";	// 出力フォルダ

	//----------------------------------------------------------------
	// メイン
	//----------------------------------------------------------------
	private static void Main(string[] args) {
		// Declared outside the loop so that, once the options end, it indexes the first file name.
		int arg;
		for (arg = 0; arg < args.Length; arg++) {
			string s = args[arg];
			// An argument shorter than two characters or not starting with '-' ends option
			// parsing, so a lone "-" counts as a file name.
			if (s.Length < 2 || s[0] != '-') {
				break;
			}
			switch (s[1]) {
			case 'a':
				{
					string a = s.Substring(2);
					// A bare "-a" means level 4; "-a2" sets 2, while "-a5" or "-ax" shows usage. A
					// later option overrides an earlier one.
					if (a == "") {
						a = "4";
					}
					if (!Int32.TryParse(a, out opt_addr) || opt_addr < 0 || opt_addr > 4) {
						Usage();
					}
				}
				break;
			case 'c':
				if (s.Substring(2) != "") {
					Usage();
				}
				opt_delCmt = true;
				break;
			case 'o':
				{
					string a = s.Substring(2);
					if (a == "") {
						Usage();
					}
					opt_outDir = a;
				}
				break;
			default:
				Usage();
				break;
			}
		}
		// No file names were given.
		if (arg == args.Length) {
			Usage();
		}

		for (; arg < args.Length; arg ++) {
			ProcessFile(args[arg]);
		}
	}

	//----------------------------------------------------------------
	// 使い方を表示して終了
	//----------------------------------------------------------------
	private static void Usage() {
		Console.Error.WriteLine("DumpXlsx.exe - xlsx/xlsmファイルのシートデータをダンプするツール(.NET版) ({0})", VERSION);
		Console.Error.WriteLine("Copyright (C) 2016-2017 Hanako Example");
		Console.Error.WriteLine("");
		Console.Error.WriteLine("USAGE:");
		Console.Error.WriteLine("  DumpXlsx.exe [option ...] filename [filename ...]");
		Console.Error.WriteLine("");
		Console.Error.WriteLine("OPTIONS:");
		Console.Error.WriteLine("  -a0          セルの文字列に、アドレスを付与しません。(デフォルト)");
		Console.Error.WriteLine("  -a1          セルの文字列に、「セル名」を付与します。");
		Console.Error.WriteLine("  -a2          セルの文字列に、「'シート名'!セル名」を付与します。");
		Console.Error.WriteLine("  -a3          セルの文字列に、「'[ブック名]シート名'!セル名」を付与します。");
		Console.Error.WriteLine("  -a4          セルの文字列に、「'パス名[ブック名]シート名'!セル名」を付与します。");
		Console.Error.WriteLine("  -a           -a4 と同じです。");
		Console.Error.WriteLine("  -c           セルの文字列が\"#\",又は,\"//\"で開始していたら、行コメントの開始と見なして、その行の、それ以降のセルを削除します。");
		Console.Error.WriteLine("               このオプションを指定しなければ、行コメントも削除せずに出力します。");
		Console.Error.WriteLine("               垂直コメント(=行コメント内の\"#～#\"でマークされた列を削除する)を使う場合は、このオプションを指定しないで下さい。");
		Console.Error.WriteLine("               ※垂直コメントを削除する機能は、DeleteVerticalComment.awkが提供する機能です。当ツールが提供する機能ではありません。");
		Console.Error.WriteLine("  -oフォルダ名 出力フォルダを設定します。");
		Console.Error.WriteLine("               このオプションを指定しなければ、outフォルダに出力します。");
		Console.Error.WriteLine("");
		Console.Error.WriteLine("EXAMPLE:");
		Console.Error.WriteLine("  DumpXlsx.exe -a2 Sample1.xlsx Sample2.xlsm");
		Console.Error.WriteLine("  Sample1.xlsxとSample2.xlsmを読み込んで、各シートのデータをoutフォルダに出力します。");
		Console.Error.WriteLine("  同時に、「ブックのパス名(タブ)シート名」を、標準出力へ出力します。");
		Environment.Exit(1);
	}
	
	//----------------------------------------------------------------
	// ファイルを処理する
	//----------------------------------------------------------------
	private static void ProcessFile(string bookPath) {
		string bookDir = Path.GetDirectoryName(bookPath);
		// For a bare file name the directory is "", so no separator is added and level 4 prefixes
		// nothing before "[".
		if (bookDir != "" && !bookDir.EndsWith("\\") && !bookDir.EndsWith("/")) {
			bookDir += "\\";
		}
		string bookName = Path.GetFileName(bookPath);

		XLWorkbook book = null;
		try {
			book = new XLWorkbook(bookPath, XLEventTracking.Disabled);
		} catch (Exception) {
			Console.Error.WriteLine("{0}が開けません。", bookPath);
			Environment.Exit(1);
		}
		// Disposes the workbook once all of its sheets are written.
		using (book) {
			string bookOutDir = Path.Combine(opt_outDir, Path.GetFileNameWithoutExtension(bookName));
			try {
				Directory.CreateDirectory(bookOutDir);
			} catch (Exception) {
				Console.Error.WriteLine("{0}フォルダが作成出来ません。", bookOutDir);
				Environment.Exit(1);
			}
	
			foreach (var sheet in book.Worksheets) {
				string sheetName = sheet.Name;
				Console.WriteLine(bookPath + "\t" + sheetName);
				string outPath = Path.Combine(bookOutDir, sheetName + ".txt");
				StreamWriter w = null;
				try {
					w = new StreamWriter(outPath, false, Encoding.Default);
				} catch (Exception) {
					Console.Error.WriteLine("{0}が作成出来ません。", outPath);
					Environment.Exit(1);
				}
				using (w) {
					// Rows with no used cells are never visited.
					foreach (var r in sheet.RowsUsed(false)) {
						var cols = new List<string>();
						int lastColumn = 0;
						foreach (var cell in r.CellsUsed()) {
							// A cached string value is taken as is; any other value is formatted
							// by GetString.
							string value = cell.CachedValue as string;
							if (value == null) {
								value = cell.GetString();
							}
							value = value.Trim();
							// With -c, a cell starting with "#" or "//" stops the row, so it and
							// every later cell are dropped, while earlier cells are still written.
							if (opt_delCmt) {
								if (value.StartsWith("#")) {
									break;
								}
								if (value.StartsWith("//")) {
									break;
								}
							}
							var addr = cell.Address;
							int column = addr.ColumnNumber;
							// Columns must strictly increase within a row; otherwise the exception
							// ends the run.
							if (lastColumn >= column) {
								throw new ApplicationException();
							}
							// Pads skipped columns: with lastColumn 2 and column 5, empty strings
							// are added for columns 3 and 4, and lastColumn ends at 5.
							while (++lastColumn < column) {
								cols.Add("");
							}
							StringBuilder s = new StringBuilder();
							if (!String.IsNullOrEmpty(value)) {
								foreach (char c in value) {
									// Replacing commas, quotes and control characters with '?'
									// keeps each row a single line that splits cleanly on commas.
									if (Char.IsControl(c) || c == ',' || c == '"') {
										s.Append('?');
									} else {
										s.Append(c);
									}
								}
								// Empty cells and cells whose text is exactly "0" get no address.
								// For example, with -a2, "abc" in B3 of Sheet1 becomes: abc
								// "'Sheet1'!B3".
								if (s.ToString() != "0") {
									if (opt_addr >= 1) {
										s.Append(' ');
										s.Append('"');
										if (opt_addr >= 2) {
											s.Append('\'');
											if (opt_addr >= 3) {
												if (opt_addr >= 4) {
													s.Append(bookDir);
												}
												s.Append('[');
												s.Append(bookName);
												s.Append(']');
											}
											s.Append(sheetName);
											s.Append('\'');
											s.Append('!');
										}
										s.Append(addr.ToString());
										s.Append('"');
									}
								}
							}
							cols.Add(s.ToString());
						}
						string row = String.Join(",", cols);
						// Trailing empty cells are dropped, and a row that ends up empty, such as
						// one cut by a comment in its first cell, is not written.
						row = row.TrimEnd(',');
						if (row != "") {
							w.WriteLine(row);
						}
					}
				}
			}
		}
	}
}
