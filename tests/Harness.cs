using System.Diagnostics;
using System.Reflection;
using Microsoft.Data.Sqlite;
using SqlServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Runs the built program under Mono as the payroll system starts it, against the SQL Server
/// stand-in started here on a free port with a fresh data folder.
/// </summary>
public static class Harness
{
    public static readonly string Exe = typeof(Harness).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Exe").Value;
    public static readonly string TraceLog = Path.Combine(Path.GetDirectoryName(Exe), "trace.log");
    private static readonly string Root = Directory.CreateTempSubdirectory("hokenryou").FullName;
    private static readonly TdsServer Server = StartServer();

    public const string Settings = @"
INSERT INTO NMCM_MANAGEMENT_SETTING (entry, value) VALUES ('KYUUYO_SIHARAISYA_NAME1', '株式会社見本  ');
INSERT INTO NMCM_MANAGEMENT_SETTING (entry, value) VALUES ('KYUUYO_SIHARAISYA_NAME2', '本社');
INSERT INTO INDM_HOUJIN_NUM_SETTING (HOUJIN_NUM) VALUES ('1234567890123');
INSERT INTO NMCM_INSURANCE_COMPANY VALUES ('01', '見本生命');
INSERT INTO NMCM_FAMILY_RELATION VALUES ('1', '妻', 1);";

    private static TdsServer StartServer()
    {
        var server = new TdsServer(Path.Combine(Root, "data"), 0);
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        server.Start();
        return server;
    }

    /// <summary>A new database with the schema, the settings and the given rows.</summary>
    public static string Database(string name, string rows)
    {
        string dir = Path.Combine(Root, "data");
        TdsServer.RunScript(dir, name, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
        TdsServer.RunScript(dir, name, Settings + rows);
        return name;
    }

    /// <summary>A declaration of employee 1234 with the given columns set; the rest stay NULL.</summary>
    public static string Declaration(int year, string columns = "", string values = "") =>
        $"INSERT INTO NMCD_PREMIUM_EXEMPTION (NENDO, SYAIN_CODE, SIMEI, RECORD_STATUS{columns}) VALUES ({year}, '1234', '山田太郎', 1{values});\n";

    /// <summary>A detail line of declaration 1, in the section named without its KNAME_NMC_HOKEN_ prefix.</summary>
    public static string Detail(string section, int no, int amount, string newOld = "NULL", string jisin = "NULL", string start = "NULL", int year = 2016) =>
        "INSERT INTO NMCD_PREMIUM_EXEMPTION_DETAILS (ID, NENDO, SYAIN_CODE, SECTION, MEISAI_NO, HOKEN_KAISYA, HOKEN_SYURUI, UKETIRININ_TUDUKIGARA, NEW_OLD_KBN, HOKENRYOU_KINGAKU, SHIHARAI_KAISI_DATE, JISIN_JOKEN_KBN, RECORD_STATUS) " +
        $"VALUES (1, {year}, '1234', 'KNAME_NMC_HOKEN_{section}', {no}, '01', '種類{no}', '1', {newOld}, {amount}, {start}, {jisin}, 1);\n";

    public static object Scalar(string database, string sql)
    {
        using var conn = new SqliteConnection($"Data Source={Path.Combine(Root, "data", database + ".db")}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    public static string PdfFolder(string database) => Path.Combine(Root, "pdf", database);

    /// <summary>Starts the program as the README does and returns what it printed.</summary>
    public static string Run(params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["MONO_IOMAP"] = "all";
        start.ArgumentList.Add(Exe);
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(output.Trim(), process.ExitCode.ToString());
        return output;
    }

    /// <summary>Runs the program for employee 1234 and the year against the database.</summary>
    public static string Export(string database, int year) =>
        Run("/7", "/" + year, "/1234", "/" + PdfFolder(database), "/127.0.0.1," + Server.Port, "/" + database, "/sa", "/pw");

    /// <summary>The pages of the only output file, each after the file's title.</summary>
    public static string[] Pages(string database)
    {
        string text = File.ReadAllText(Directory.GetFiles(PdfFolder(database)).Single());
        return text.Split("=== page ").Skip(1).ToArray();
    }

    public static string TraceSince(long length)
    {
        using var stream = new FileStream(TraceLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Position = length;
        return new StreamReader(stream).ReadToEnd();
    }

    public static long TraceLength() => File.Exists(TraceLog) ? new FileInfo(TraceLog).Length : 0;
}
