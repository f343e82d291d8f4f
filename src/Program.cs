/*
 * Console entry point that builds one PDF: it validates the command-line arguments, copies the app
 * code, year, employee code and output path into a PdfCreator, and passes the database settings to
 * its Export. The process exit code is Export's result, or an ErrorCode value when the arguments
 * are invalid or an exception occurs, and the same number is also written to standard output.
 * Exceptions caught in Main are logged through Application_ThreadException, wrapped with the
 * employee code. Any exception that escapes is logged by the domain-wide UnhandledException
 * handler registered first.
 */
using Veldeto.Callanix.PMS.Commons.Utilities;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System;
using System.Reflection;
using System.Threading;

namespace MakeHokenryouKoujyoSinkokuPdf
{
    /// <summary>
    /// エラーコード
    /// </summary>
    enum ErrorCode
    {
        NONE                = 0,    // エラーなし
        INVALID_ARGUMENTS   = 1,    // 不正なコマンドライン引数
        NOT_EXIST_DIRECTORY = 2,    // 存在しないディレクトリ
        NOT_EXIST_DATA      = 3,    // 存在しないデータ
        EXCEPTION           = 4,    // 例外発生
    }
    
    class Program
    {
        /// <summary>
        /// Set at the start of Main to the executing assembly's simple name, before the arguments
        /// are checked.
        /// </summary>
        internal static string ProductName;

        [STAThread]
        static int Main(string[] args)
        {
            // 全スレッドの未処理例外ハンドラ
            Thread.GetDomain().UnhandledException += new UnhandledExceptionEventHandler(Application_UnhandledException);

            // Starts as EXCEPTION (4). It is replaced by INVALID_ARGUMENTS (1) when the arguments
            // are bad, or by Export's result on the normal path.
            int ret = (int)ErrorCode.EXCEPTION;
            PdfCreator pdf = null;
            // Declared outside the try so the catch can name the employee in its log message. It
            // is still empty if the failure happens before the arguments are parsed.
            string syain_code = string.Empty;
            try
            {
                // 製品名取得
                Assembly assembly = Assembly.GetExecutingAssembly();
                ProductName = assembly.GetName().Name;

                DbConnectionDataModel dbConn = new DbConnectionDataModel();
                string pdfPath = string.Empty;
                string app_cd = string.Empty;
                string nendo = string.Empty;

                // Each output is filled only when the first eight arguments are present and
                // non-empty. Otherwise they keep the empty defaults set above.
                bool result = CheckCommandArgument(args, ref app_cd, ref nendo, ref syain_code, ref pdfPath, ref dbConn);
                if (!result)
                {
                    // 引数が不正な場合
                    ret = (int)ErrorCode.INVALID_ARGUMENTS;
                    // The code is printed as well as returned, so a caller reading standard output
                    // sees the same value as one reading the exit status.
                    Console.WriteLine(ret);
                    return ret;
                }

                // PDF作成開始ログ出力
                Logger.Write(string.Format("保険料控除申告：PDF出力開始 対象社員コード：{0}", syain_code));
                pdf = new PdfCreator();
                pdf.AppCd = Int32.Parse(app_cd);
                pdf.Nendo = Int32.Parse(nendo);
                pdf.SyainCode = syain_code;
                pdf.PDF_Path = pdfPath;
                // The int from Export is used unchanged as the exit code.
                ret = pdf.Export(dbConn);
            }
            catch (Exception ex)
            {
                //例外が起きると中断されるのでここで処理
                ret = (int)ErrorCode.EXCEPTION;
                // ログの出力
                Application_ThreadException(null, new ThreadExceptionEventArgs(
                    new Exception(string.Format("社員コード:{0}の処理中に例外が発生しました。", syain_code), ex)));
            }
            finally
            {
                pdf = null;
            }

            Console.WriteLine(ret);
            return ret;
        }

        /// <summary>
        /// 引数のバリデーションチェック
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static bool CheckCommandArgument(string[] args, ref string app_cd, ref string nendo, ref string syain_code, ref string pdfPath, ref DbConnectionDataModel dbConn)
        {
            // Needs at least eight non-empty arguments: app code, year, employee code, PDF path,
            // server, database, user and password, in that order; any extra arguments are ignored.
            if (args.Length < 8 || Array.IndexOf(args, string.Empty, 0, 8) >= 0)
            {
                // Reached when fewer than eight arguments are given or any of the first eight is
                // empty.
                Logger.Write(string.Format("コマンドライン引数を指定してください。args.length={0}", args.Length));
                return false;
            }

            // コマンドライン引数解析
            app_cd = args[0].Substring(1);
            // Each argument loses its first character, so "a2024" gives nendo "2024". A
            // one-character argument becomes empty and is rejected by the check below.
            nendo = args[1].Substring(1);
            syain_code = args[2].Substring(1);
            pdfPath = args[3].Substring(1);
            dbConn.ServerName = args[4].Substring(1);
            dbConn.DbName = args[5].Substring(1);
            dbConn.DbUserName = args[6].Substring(1);
            dbConn.DbPassword = args[7].Substring(1);

            int num; // ダミー用
            // The app code and year are only test-parsed here, which is what lets Main call
            // Int32.Parse on them without throwing. An empty password still passes this check.
            if (
                !Int32.TryParse(app_cd, out num) ||
                !Int32.TryParse(nendo, out num) ||
                string.IsNullOrEmpty(syain_code) ||
                string.IsNullOrEmpty(pdfPath) ||
                string.IsNullOrEmpty(dbConn.ServerName) ||
                string.IsNullOrEmpty(dbConn.DbName) ||
                string.IsNullOrEmpty(dbConn.DbUserName))
            {
                // Logs the employee code after its first character has been removed, not the raw
                // argument.
                Logger.Write(string.Format("コマンドライン引数が不正です。args.length={0},args[2]={1}", args.Length, syain_code));
                return false;
            }

            return true;
        }

        /// <summary>
        /// 通常の例外を処理するハンドラです
        /// </summary>
        /// <param name="sender">例外が送信されたオブジェクト。通常は、"ターゲット"と呼ばれるオブジェクトです。</param>
        /// <param name="e">送信されたイベントに関する情報を含むオブジェクト。通常は、"イベント引数"と呼ばれるオブジェクトです。例外を処理したとき発生したメソッドに返されるパラメータです。処理方法によっては、メソッドが実行される前に値が設定されている場合があります。</param>
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // The sender is ignored. Main calls this with a null sender and a wrapped exception
            // that carries the original as its inner exception.
            if (e.Exception != null)
            {
                Logger.Write(string.Format("処理中に例外が発生しました。\r\n{0}", ExceptionHelper.ExceptionToString(e.Exception)), @"Exception");
            }
        }

        /// <summary>
        /// キャッチされなかった例外を処理するハンドラです
        /// </summary>
        /// <param name="sender">例外が送信されたオブジェクト。通常は、"ターゲット"と呼ばれるオブジェクトです。</param>
        /// <param name="e">送信されたイベントに関する情報を含むオブジェクト。通常は、"イベント引数"と呼ばれるオブジェクトです。例外を処理したとき発生したメソッドに返されるパラメータです。処理方法によっては、メソッドが実行される前に値が設定されている場合があります。</param>
        static void Application_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // 例外のキャスト
            Exception ex = e.ExceptionObject as Exception;
            // ExceptionObject is typed as object. If it is not an Exception, the cast yields null
            // and nothing is logged.
            if (ex != null)
            {
                Logger.Write(string.Format("処理中に例外が発生しました。\r\n{0}", ExceptionHelper.ExceptionToString(ex)), @"Exception");
            }
        }
    }
}
