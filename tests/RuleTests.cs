/*
 * Checks how the export lays declaration data onto form pages: rows per page in each section,
 * where totals land, era dates and check marks, spouse income boxes, what is left off before 2016,
 * and how the print count enters the QR data. Each test builds one database, exports employee 1234
 * and reads the output through Harness.Pages. Lines are matched whole, with their newline, so that
 * a value cannot match inside a longer one.
 */
using Xunit;
using static Tests.Harness;

namespace Tests;

/// <summary>The rules that the export rests on, seen in the output file.</summary>
public class RuleTests
{
    [Fact]
    public void EachSectionFillsItsRowsPerPageAndItsTotalsOnItsLastPage()
    {
        // Each total column gets a distinct value, so the page it lands on can be told apart.
        string rows = Declaration(2016,
            ", IPPAN_SEIMEI_NEW_HOKEN_GOUKEI, KAIGO_IRYOU_HOKEN_GOUKEI, KOJIN_NENKIN_NEW_HOKEN_GOUKEI, SEIMEI_HOKEN_KOUJYOGAKU, JISIN_HOKEN_GOUKEI, SYAKAI_HOKEN_KOUJYOGAKU",
            ", 111, 222, 333, 444, 555, 666");
        // Rows per section; at 4, 2, 3, 2 and 2 rows per page, the pension's 7 rows need ceil(7/3)
        // = 3 pages, which sets the page count.
        var counts = new Dictionary<string, int> { ["IPPAN_SEIMEI"] = 4, ["KAIGO_IRYOU"] = 3, ["KOJIN_NENKIN"] = 7, ["JISIN"] = 3, ["SYAKAI"] = 3 };
        int section = 0;
        foreach (var (name, count) in counts)
        {
            // Section numbers 1 to 5, in the order listed, give amounts such as 3007 for the
            // seventh pension row, so every amount names its section and row.
            section++;
            for (int no = 1; no <= count; no++)
                rows += Detail(name, no, section * 1000 + no);
        }
        string db = Database("pages", rows);

        Assert.Equal("0\n", Export(db, 2016));

        string[] pages = Pages(db);
        Assert.Equal(3, pages.Length);
        // 4 general life rows fill page 1 alone, so its totals are there; 7 individual pension rows
        // take 3 pages, and the life insurance deduction follows them.
        Assert.Contains("一般の生命保険_A: 111\n", pages[0]);
        Assert.Contains("一般の生命保険_支払った保険料の金額[3]: 1004\n", pages[0]);
        Assert.DoesNotContain("一般の生命保険", pages[1]);
        // Each total is paired with the zero-based page it must appear on, which is its section's
        // last page; for example, care/medical's 3 rows at 2 per page end on page index 1. The
        // loop also checks that no other page shows that total.
        foreach (var (total, last) in new[] { ("介護医療_C: 222", 1), ("個人年金_D: 333", 2), ("生命保険料控除額: 444", 2), ("Ｂ: 555", 1), ("社会保険_合計: 666", 1) })
        {
            for (int p = 0; p < pages.Length; p++)
                Assert.Equal(p == last, pages[p].Contains(total + "\n"));
        }
        // Rows per page: care/medical 2, individual pension 3, earthquake 2, social 2.
        Assert.Contains("介護医療_支払った保険料の金額[1]: 2002\n", pages[0]);
        // The third care/medical row starts again at index 0 on page 2.
        Assert.Contains("介護医療_支払った保険料の金額[0]: 2003\n", pages[1]);
        Assert.Contains("個人年金_支払った保険料の金額[2]: 3003\n", pages[0]);
        // Pension rows 4 to 6 reuse indexes 0 to 2 on page 2, and row 7 is index 0 on page 3.
        Assert.Contains("個人年金_支払った保険料の金額[2]: 3006\n", pages[1]);
        Assert.Contains("個人年金_支払った保険料の金額[0]: 3007\n", pages[2]);
        Assert.Contains("地震保険_支払った保険料の金額[1]: 4002\n", pages[0]);
        Assert.Contains("地震保険_支払った保険料の金額[0]: 4003\n", pages[1]);
        Assert.Contains("社会保険_支払った保険料の金額[1]: 5002\n", pages[0]);
        Assert.Contains("社会保険_支払った保険料の金額[0]: 5003\n", pages[1]);
        // Page 3 carries only the seventh pension row, at index 0.
        Assert.DoesNotContain("[1]", pages[2]);
    }

    [Fact]
    public void EraDatesAndMarks()
    {
        // For general life and pension, division 0 marks 新, 1 marks 旧 and 2 marks neither; for
        // earthquake, 1 marks 地震 and 0 marks 旧長期. The pension start dates fall on both sides of
        // the January 1989 era change.
        string rows = Declaration(2016, ", HAIGUUSYA_BIRTHDAY", ", '1990-03-04'")
            + Detail("IPPAN_SEIMEI", 1, 100, newOld: "0") + Detail("IPPAN_SEIMEI", 2, 100, newOld: "1") + Detail("IPPAN_SEIMEI", 3, 100, newOld: "2")
            + Detail("KOJIN_NENKIN", 1, 100, newOld: "1", start: "'1988-06-15'") + Detail("KOJIN_NENKIN", 2, 100, newOld: "0", start: "'1989-02-01'")
            + Detail("JISIN", 1, 100, jisin: "1") + Detail("JISIN", 2, 100, jisin: "0") + Detail("JISIN", 3, 100, jisin: "2");
        string db = Database("era", rows);

        Assert.Equal("0\n", Export(db, 2016));

        string[] pages = Pages(db);
        string page = pages[0];
        // 1988-06-15 is Shōwa 63 and 1989-02-01 is Heisei 1, printed with two digits; the
        // 1990-03-04 birthday is Heisei 2, marked in the 平成 box with a zero-padded year, month and
        // day.
        foreach (string line in new[]
        {
            "一般の生命保険_区分_新[0]: ○", "一般の生命保険_区分_旧[1]: ○", "個人年金_区分_旧[0]: ○", "個人年金_区分_新[1]: ○",
            "個人年金_支払期間_年[0]: 昭和63", "個人年金_支払期間_月[0]: 06", "個人年金_支払期間_日[0]: 15", "個人年金_支払期間_年[1]: 平成01",
            "地震保険_区分_地震[0]: ○", "地震保険_区分_旧長期[1]: ○",
            "配偶者の生年月日_平成: ○", "配偶者の生年月日_年: 02", "配偶者の生年月日_月: 03", "配偶者の生年月日_日: 04",
        })
            Assert.Contains(line + "\n", page);
        // The third general life row, division 2, sits at index 2 on page 1 and gets no mark; each
        // row marks only one column.
        Assert.DoesNotContain("[2]: ○", page);
        Assert.DoesNotContain("一般の生命保険_区分_新[1]", page);
        Assert.DoesNotContain("地震保険_区分_旧長期[0]", page);
        Assert.DoesNotContain("配偶者の生年月日_昭和", page);
        // The third earthquake line, on page 2, has a division that marks neither column.
        Assert.DoesNotContain("地震保険_区分", pages[1]);
    }

    [Fact]
    public void SpouseIncomeBoxes()
    {
        // Unset income columns stay NULL and their boxes are left out; set amounts print with
        // thousands separators.
        string db = Database("spouse", Declaration(2016,
            ", KYUUYO_SYUUNYUU_KINGAKU, ZATU_NENKIN_SYUUNYUU_KINGAKU, ZATU_SYUUNYUU_KINGAKU, ZATU_HITUYOU_KEIHI, HIKYOJYUSYA_HAIGUUSYA, HAIGUUSYA_SEIKEIWO_ITUNISURU_JIJITU, HAIGUUSYA_SYOTOKU_GOUKEI",
            ", 1234567, 600000, 50000, 1200, 1, 380000, 0"));

        Assert.Equal("0\n", Export(db, 2016));

        string page = Pages(db).Single();
        Assert.Contains("配偶者の合計所得_①a: 1,234,567\n", page);
        // ③a adds pension income to other miscellaneous income: 600,000 + 50,000 = 650,000, and ③b
        // shows the 1,200 of expenses.
        Assert.Contains("配偶者の合計所得_③a: 650,000\n", page);
        Assert.Contains("配偶者の合計所得_③b: 1,200\n", page);
        Assert.Contains("配偶者の非居住者である配偶者: ○\n", page);
        Assert.Contains("配偶者の生計を一にする事実: 380,000\n", page);
        // An amount of zero still prints, unlike NULL.
        Assert.Contains("配偶者特別控除額: 0\n", page);
        Assert.DoesNotContain("配偶者の合計所得_①b", page);
        Assert.DoesNotContain("配偶者の合計所得_②a", page);
    }

    [Fact]
    public void YearBefore2016PrintsNoCorporateNumberNorBirthday()
    {
        // The settings hold a corporate number and the declaration has a spouse birthday, yet for
        // 2015 neither may print.
        string db = Database("heisei27", Declaration(2015, ", HAIGUUSYA_BIRTHDAY", ", '1980-05-05'"));

        Assert.Equal("0\n", Export(db, 2015));

        string page = Pages(db).Single();
        Assert.Contains("あなたの氏名: 山田太郎\n", page);
        Assert.DoesNotContain("法人番号", page);
        Assert.DoesNotContain("生年月日", page);
    }

    [Fact]
    public void PrintCountInTheQrDataKeepsTwoDigits()
    {
        // A print count of 99 becomes 100 after this run, and the QR data keeps only its last two
        // digits, 00.
        string db = Database("printcount", Declaration(2016, ", PRINT_COUNT", ", 99"));

        Assert.Equal("0\n", Export(db, 2016));

        Assert.Contains("QR1 QR(corQRDataTypeNum): 20161234900\n", Pages(db).Single());
        Assert.Equal(100L, Scalar(db, "SELECT PRINT_COUNT FROM NMCD_PREMIUM_EXEMPTION"));
    }
}
