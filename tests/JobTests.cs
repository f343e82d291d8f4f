/*
 * Drives the program end to end through Harness.Export or Harness.Run, with one test per outcome:
 * a two-page export, the file registration and declaration stamp, rejected arguments, a missing
 * declaration and a form that fails. Each test builds its own named database with Harness.Database
 * and runs the program as a process. It then checks the printed result code and inspects the
 * output folder, the table rows through Harness.Scalar, or the trace log from a length taken
 * before the run. Tests run one at a time, so trace lengths and the shared server see only one run
 * at once.
 */
using Xunit;
using static Tests.Harness;

namespace Tests;

/// <summary>One test for each job of the program.</summary>
public class JobTests
{
    /// <summary>
    /// Extra declaration columns, matched in order with SpouseAndTotalValues: the spouse name and
    /// birthday, which belong on the first page only, and the general life total, which belongs on
    /// the section's last page only.
    /// </summary>
    private const string SpouseAndTotal = ", HAIGUUSYA_SIMEI, HAIGUUSYA_BIRTHDAY, IPPAN_SEIMEI_NEW_HOKEN_GOUKEI";
    private const string SpouseAndTotalValues = ", '山田花子', '1980-05-05', 150000";

    [Fact]
    public void ExportFillsHeaderOnEveryPageAndDetailsPageByPage()
    {
        string rows = Declaration(2016, SpouseAndTotal, SpouseAndTotalValues);
        // Five general life rows with amounts 10001 to 10005; at four rows per page, row 5 moves
        // to page 2 as index 0, and that is what makes a second page.
        for (int no = 1; no <= 5; no++)
            rows += Detail("IPPAN_SEIMEI", no, 10000 + no, newOld: "0");
        // One row in each other section keeps those sections on page 1, so page 2 holds only index
        // 0 entries.
        foreach (string section in new[] { "KAIGO_IRYOU", "KOJIN_NENKIN", "JISIN", "SYAKAI" })
            rows += Detail(section, 1, 20000);
        string db = Database("export", rows);

        Assert.Equal("0\n", Export(db, 2016));

        string file = Directory.GetFiles(PdfFolder(db)).Single();
        // The file name is the year, the employee code and the form title, followed by a 15-digit
        // number.
        Assert.Matches(@"/2016_1234_保険料控除申告書_\d{15}\.pdf$", file);
        Assert.StartsWith("給与所得者の保険料控除申告書 兼 給与所得者の配偶者特別控除申告書", File.ReadAllText(file));
        string[] pages = Pages(db);
        Assert.Equal(2, pages.Length);
        Assert.Contains("ページ: 1/2\n", pages[0]);
        Assert.Contains("ページ: 2/2\n", pages[1]);
        foreach (string page in pages)
        {
            Assert.Contains("給与の支払者の名称: 株式会社見本 本社\n", page);
            Assert.Contains("あなたの氏名: 山田太郎\n", page);
            // The QR data holds the year and employee code and ends with the print count this run
            // writes, 01 for a first print.
            Assert.Contains("QR1 QR(corQRDataTypeNum): 20161234901\n", page);
        }
        Assert.DoesNotContain("一般の生命保険_A:", pages[0]);
        Assert.Contains("一般の生命保険_A: 150000\n", pages[1]);
        Assert.Contains("配偶者の氏名: 山田花子\n", pages[0]);
        Assert.DoesNotContain("配偶者の氏名", pages[1]);
        Assert.Contains("一般の生命保険_支払った保険料の金額[3]: 10004\n", pages[0]);
        Assert.Contains("一般の生命保険_支払った保険料の金額[0]: 10005\n", pages[1]);
        // Row 1 stays on page 1, and no section reaches index 1 on page 2.
        Assert.DoesNotContain("10001", pages[1]);
        Assert.DoesNotContain("[1]", pages[1]);
    }

    [Fact]
    public void RegisterAddsTheFileRowAndStampsTheDeclaration()
    {
        string db = Database("register", Declaration(2016) + Detail("SYAKAI", 1, 1000));

        Assert.Equal("0\n", Export(db, 2016));

        var file = new FileInfo(Directory.GetFiles(PdfFolder(db)).Single());
        string name = Path.GetFileNameWithoutExtension(file.Name);
        Assert.Equal(1L, Scalar(db, "SELECT COUNT(*) FROM NMCM_FILE_LIST"));
        // SQLite turns the comparisons into 1 inside the concatenation, so the last two fields
        // check that a creation date was set and that the insert and update dates are equal.
        Assert.Equal($"7|{name}|{name}.pdf|pdf|{file.Length}|MakeHokenryouKoujyoSinkokuPdf|1|1|1",
            Scalar(db, "SELECT app_cd || '|' || file_name || '|' || real_file_name || '|' || extension || '|' || size || '|' || insert_user || '|' || record_status"
                + " || '|' || (file_create_date IS NOT NULL) || '|' || (insert_date = update_date) FROM NMCM_FILE_LIST"));
        // The join on PDF_FILE_ID proves the declaration points at the new file row, and
        // PRINT_COUNT goes from NULL to 1.
        Assert.Equal("1|1|MakeHokenryouKoujyoSinkokuPdf|1",
            Scalar(db, "SELECT e.PDF_FILE_ID || '|' || e.PRINT_COUNT || '|' || e.UPDATE_USER || '|' || (e.UPDATE_DATE IS NOT NULL)"
                + " FROM NMCD_PREMIUM_EXEMPTION e JOIN NMCM_FILE_LIST f ON f.file_id = e.PDF_FILE_ID"));
    }

    [Theory]
    [InlineData(new string[0], "コマンドライン引数を指定してください。args.length=0")]
    [InlineData(new[] { "/1", "/abc", "/1234", "/pdf", "/server", "/db", "/sa", "/pw" }, "コマンドライン引数が不正です。")]
    public void ArgumentCheckPrintsOneAndLogsWhy(string[] args, string logged)
    {
        // Only trace text written after this length is searched, so messages from earlier runs
        // cannot satisfy the check.
        long before = TraceLength();

        // Run already asserts that the printed text equals the exit code; 1 means the arguments
        // were rejected, here because none were given or because the year is abc.
        Assert.Equal("1\n", Run(args));

        Assert.Contains(logged, TraceSince(before));
    }

    [Fact]
    public void NoDeclarationPrintsThree()
    {
        // Employee 1234 has a 2016 declaration whose RECORD_STATUS is 0, and one for 2015.
        string db = Database("nodeclaration", Declaration(2016) + "UPDATE NMCD_PREMIUM_EXEMPTION SET RECORD_STATUS = 0;" + Declaration(2015));

        // 3 means the requested year has no declaration with RECORD_STATUS 1; the active 2015 row
        // shows that another year does not count.
        Assert.Equal("3\n", Export(db, 2016));

        // The export folder does not have to exist when nothing is produced.
        Assert.False(Directory.Exists(PdfFolder(db)) && Directory.GetFiles(PdfFolder(db)).Any());
        Assert.Equal(0L, Scalar(db, "SELECT COUNT(*) FROM NMCM_FILE_LIST"));
    }

    [Fact]
    public void FailureIsRetriedOnceThenPrintsFourAndRegistersNothing()
    {
        // There is no form file for 2014 (平成26年分).
        string db = Database("failure", Declaration(2014) + Detail("SYAKAI", 1, 1000, year: 2014));
        long before = TraceLength();

        Assert.Equal("4\n", Export(db, 2014));

        // Here the folder must exist, because GetFiles would throw otherwise, but it holds no
        // file.
        Assert.Empty(Directory.GetFiles(PdfFolder(db)));
        Assert.Equal(0L, Scalar(db, "SELECT COUNT(*) FROM NMCM_FILE_LIST"));
        // The declaration is not stamped either: PRINT_COUNT is still NULL.
        Assert.Equal(DBNull.Value, Scalar(db, "SELECT PRINT_COUNT FROM NMCD_PREMIUM_EXEMPTION"));
        string log = TraceSince(before);
        // The log must show the per-employee exception, a notice that the PDF is being made again,
        // and then the outer handler's exception wrapping the same FileNotFoundException.
        Assert.Matches(@"\[Exception\] 社員番号:1234の処理中に例外が発生しました。\r?\n.*FileNotFoundException", log);
        Assert.Contains("社員番号:1234のPDF作成時に例外エラーが発生したため、再作成", log);
        Assert.Matches(@"\[Exception\] 処理中に例外が発生しました。\r?\nSystem.Exception: 社員コード:1234の処理中に例外が発生しました。[\s\S]*FileNotFoundException", log);
    }
}
