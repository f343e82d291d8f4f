/*
 * Turns one employee's premium-exemption record for one year (Nendo, SyainCode) into a PDF and
 * registers the file in the database. Export reads three result sets over one SQL Server
 * connection: the header row joined to its detail rows, the KYUUYO management settings, and the
 * corporate-number setting. It then drives the CrDraw/CrForm COM objects page by page.
 * GetPageCount has to run before the per-section setters, because it fills the p_* page counts
 * that they compare against. After printing, a single transaction inserts a file-list row and
 * writes its id and an incremented PRINT_COUNT back onto the header row. PDF_Path, AppCd, Nendo
 * and SyainCode are read from public fields and must be set before Export is called.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Reflection;
using CoReportsU;
using CoReportsCoreU;
using System.Runtime.InteropServices;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Veldeto.Callanix.PMS.Commons.Utilities;

namespace MakeHokenryouKoujyoSinkokuPdf
{
    /// <summary>
    /// PDF作成クラス
    /// </summary>
    public class PdfCreator
    {
        /// <summary>
        /// pdfを保存するフォルダ
        /// </summary>
        public string PDF_Path;

        /// <summary>
        /// アプリケーションコード
        /// </summary>
        public int AppCd;

        /// <summary>
        /// 年度
        /// </summary>
        public int Nendo;

        /// <summary>
        /// 社員番号
        /// </summary>
        public string SyainCode;

        /// <summary>所得税_給与所得者の保険料控除申告書兼給与所得者の配偶者特別控除申告書 </summary>
        private const string DOCUMENT_TITLE = "給与所得者の保険料控除申告書 兼 給与所得者の配偶者特別控除申告書";
        /// <summary>出力ファイル名フォーマット</summary>
        private const string FILE_NAME_FORMATTER = "{0}_{1}_保険料控除申告書_{2}.pdf";
        /// <summary>
        /// Id of the header row chosen by the query's MAX(ID) subquery. Export sets it, and
        /// UpdateTransactionTableFileId uses it to pick which row receives the file id.
        /// </summary>
        private int ID;

        /// <summary>
        /// Built once per Export call from the connection model. Both the read phase and the file
        /// registration open their own connections with it.
        /// </summary>
        private string ConnectionString;
        /// <summary>
        /// Captured at the start of Export, so the timestamp in the file name matches the moment
        /// the run began, not the moment the file was written.
        /// </summary>
        private DateTime OutputDate;
        /// <summary>
        /// Full path returned by CreateOutputFileName. The same path is passed to the form library
        /// as its output target and later to the file registration.
        /// </summary>
        private string OutputFileName;

        /// <summary>
        /// Path of the form-definition file that sits under the entry assembly's Form folder. Its
        /// name depends on the Japanese-era year of Nendo.
        /// </summary>
        private string FormFilePath;

        /// <summary>
        /// Number of list cells per page in each detail section. These values drive both the page
        /// count and the row offsets, so they have to match the number of list rows laid out in the
        /// form.
        /// </summary>
        private int RowCount_ippan_seimei = 4;
        private int RowCount_kaigo_iryou = 2;
        private int RowCount_kojin_nenkin = 3;
        private int RowCount_jisin = 2;
        private int RowCount_syakai = 2;
        /// <summary>
        /// Pages needed by each section, as set by GetPageCount. A section with no rows gets 0, so
        /// "p == p_x - 1" never matches and its totals stay blank.
        /// </summary>
        private int p_ippan = 1;
        private int p_kaigo = 1;
        private int p_kojin = 1;
        /// <summary>
        /// Largest page count among the general life, care/medical and individual pension sections.
        /// The combined life-insurance deduction amount is printed on that page.
        /// </summary>
        private int p_seimei = 1;
        private int p_jisin = 1;
        private int p_syakai = 1;

        /// <summary>
        /// 帳票出力
        /// </summary>
        /// <param name="dbConn">DB接続設定</param>
        /// <returns>
        /// 0:正常終了
        /// 1:例外エラー
        /// 2:保存フォルダが存在しない
        /// 3:データ件数が0件
        /// </returns>
        public int Export(DbConnectionDataModel dbConn)
        {
            // Taken before anything else so that the file name built later shares a single
            // instant.
            OutputDate = DateTime.Now;
            ConnectionString = GetDbConnectionString(dbConn);

            // The form file is located next to the entry assembly, not relative to the current
            // working directory.
            Assembly self = Assembly.GetEntryAssembly();
            string dir_path = System.IO.Path.GetDirectoryName(self.Location);
            // Only the era year of January 1 of Nendo is used. For Nendo 2016 the Japanese
            // calendar gives era year 28, so ret[1] is "28" and the form name ends in
            // "平成28年分.crf".
            string[] ret = GetDatetimeString(string.Format("{0}/1/1", Nendo));
            FormFilePath = System.IO.Path.Combine(dir_path, string.Format(@"Form\保険料控除申告書_平成{0}年分.crf", ret[1]));

            DataTable dt, dtKanri, dtHoujin;

            // 帳票データ取得
            using(var conn = new SqlConnection(ConnectionString))
            {
                // All three reads share this connection, which is closed before any PDF work
                // starts.
                conn.Open();
                dt = GetData(conn);
                dtKanri = GetData_Kanri(conn);
                dtHoujin = GetData_Houjin(conn);
            }

            // The header row is inner-joined, so zero rows means no active record exists for this
            // year and employee. Nothing is written and no file is registered.
            if (dt.Rows.Count == 0) 
            {
                return (int)ErrorCode.NOT_EXIST_DATA;
            }
            else
            {
                // Every row carries the same hh.ID, because the detail rows are left-joined onto
                // one header, so the first row is enough.
                ID = int.Parse(dt.Rows[0]["ID"].ToString());
                // The path includes a millisecond timestamp, so repeated runs for the same
                // employee and year produce separate files rather than overwriting one.
                OutputFileName = CreateOutputFileName(Nendo, SyainCode);
                // The target folder is checked after CreateOutputFileName has already tried to
                // create it, so this returns code 2 only when it still does not exist.
                if (!Directory.Exists(Path.GetDirectoryName(OutputFileName)))
                {
                    return (int)ErrorCode.NOT_EXIST_DIRECTORY;
                }

                // pdf作成
                bool hasError = false;
                // The first failure is logged with the employee number and the full exception
                // text, then swallowed.
                try
                {
                    CreatePDF(OutputFileName, dt, dtKanri, dtHoujin);
                }
                catch (Exception es)
                {
                    Logger.Write(string.Format("社員番号:{0}の処理中に例外が発生しました。\r\n{1}",
                        SyainCode, ExceptionHelper.ExceptionToString(es)), "Exception");
                    hasError = true;
                }
                // After a logged failure the PDF is built once more outside any try block. If this
                // second attempt throws, the exception leaves Export and the file is not
                // registered.
                if (hasError)
                {
                    Logger.Write(string.Format("社員番号:{0}のPDF作成時に例外エラーが発生したため、再作成", SyainCode));
                    CreatePDF(OutputFileName, dt, dtKanri, dtHoujin);

                }

                // pdfファイル登録
                UpdateFileData(OutputFileName);

                // Reaching this line means the PDF was produced and its file row and the header
                // update were committed together.
                return (int)ErrorCode.NONE;
            }
        }

        /// <summary>
        /// 会社保険管理情報データ取得
        /// </summary>
        /// <param name="conn">DB接続</param>
        /// <returns>出力データ</returns>
        private DataTable GetData_Kanri(SqlConnection conn)
        {
            // Runs the settings query with no parameters. The returned entry/value table is later
            // searched by GetKanriValue.
            string query = this.GetQuery_Kanri();
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = query;

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds);
            DataTable dt = ds.Tables[0];

            return dt;
        }

        /// <summary>
        /// SQLを生成
        /// </summary>
        /// <returns>
        /// 会社保険管理情報データ取得SQL
        /// </returns>
        private string GetQuery_Kanri()
        {
            // Fetches every setting whose entry starts with KYUUYO. SetHeaderFieldData picks out
            // the payer name, postal code and address entries from this table.
            string query = @"SELECT
	            entry
                ,value				
            FROM NMCM_MANAGEMENT_SETTING
            WHERE entry LIKE 'KYUUYO%'";

            return query;
        }

        /// <summary>
        /// 法人会社番号取得
        /// </summary>
        /// <param name="conn">DB接続</param>
        /// <returns>出力データ</returns>
        private DataTable GetData_Houjin(SqlConnection conn)
        {
            // Fetches the corporate number table. Only its first row is used, and an empty table
            // leaves the printed number blank.
            string query = this.GetQuery_Houjin();
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = query;

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds);
            DataTable dt = ds.Tables[0];

            return dt;
        }

        /// <summary>
        /// SQLを生成
        /// </summary>
        /// <returns>
        /// 法人会社番号取得SQL
        /// </returns>
        private string GetQuery_Houjin()
        {
            string query = @"SELECT
                                    HOUJIN_NUM
                               FROM INDM_HOUJIN_NUM_SETTING";

            return query;
        }

        /// <summary>
        /// 帳票データ取得
        /// </summary>
        /// <param name="conn">DB接続</param>
        /// <returns>出力データ</returns>
        private DataTable GetData(SqlConnection conn)
        {
            // Returns the header-plus-detail rows for the current Nendo and SyainCode. Only rows
            // with status 1 take part.
            string query = this.GetQuery();
            SqlCommand cmd = conn.CreateCommand();
            cmd.CommandText = query;
            // Values are passed as typed parameters, so the employee code is never spliced into
            // the SQL text.
            AddInParameter(cmd, "@NENDO", SqlDbType.Int, Nendo);
            AddInParameter(cmd, "@SYAIN_CODE", SqlDbType.NVarChar, SyainCode);
            AddInParameter(cmd, "@RECORD_STATUS", SqlDbType.Int, 1);

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds);
            DataTable dt = ds.Tables[0];

            return dt;
        }

        /// <summary>
        /// SQLを生成
        /// </summary>
        /// <returns>
        /// 帳票データ取得SQL
        /// </returns>
        private string GetQuery()
        {
            // The subquery keeps only the highest ID among active records per year and employee,
            // so older versions are ignored. Detail rows are left-joined with a non-null amount,
            // so a header with no details still returns one row, with a null mSECTION. Relation
            // names join only where HONNIN_FLG = 1. Rows arrive ordered by section and detail
            // number, which fixes the order in which rows fill the list cells. The m columns are
            // aliased (mSECTION, HOKEN_KAISYA_NAME_SONOTA) so they do not clash with header
            // columns or the insurance-company name.
            string query = @"SELECT
                hh.ID
	            ,h.SYAIN_CODE
                ,h.NENDO
				,h.SYAIN_CODE
				,h.SIMEI
				,h.FURIGANA
				,h.JYUUSYO
				,h.IPPAN_SEIMEI_HOKEN_GOUKEI
				,h.KOJIN_NENKIN_HOKEN_GOUKEI
				,h.IPPAN_SEIMEI_HOKEN_KEISANGO
				,h.KOJIN_NENKIN_HOKEN_KEISANGO
				,h.SEIMEI_HOKEN_KOUJYOGAKU
				,h.JISIN_HOKEN_GOUKEI
				,h.KYUTYOUKI_SONGAI_HOKEN_GOUKEI
				,h.JISIN_HOKEN_KEISANGO
				,h.KYUTYOUKI_SONGAI_HOKEN_KEISANGO
				,h.JISIN_HOKEN_KOUJYOGAKU
				,h.KOKUMINNENKIN_SHIHARAIGAKU
				,h.SYAKAI_HOKEN_KOUJYOGAKU
				,h.DOKURITU_GYOUSEI_HOUJIN_KAKEKIN
				,h.KOJIN_NENKIN_KANYUUSYA_KAKEKIN
				,h.SINSIN_SYOUGAISYA_KAKEKIN
				,h.SYOUKIBO_KOUJYOGAKU
				,h.GOUKEI_SYOTOKU_MITUMORIGAKU
				,h.HAIGUUSYA_SIMEI
				,h.HAIGUUSYA_FURIGANA
				,h.HAIGUUSYA_BIRTHDAY
				,h.HAIGUUSYA_JYUUSYO
				,h.HIKYOJYUSYA_HAIGUUSYA
				,h.HAIGUUSYA_SEIKEIWO_ITUNISURU_JIJITU
				,h.KYUUYO_SYUUNYUU_KINGAKU
				,h.KYUUYO_KOUJYOGAKU
				,h.KYUUYO_SYOTOKU_KINGAKU
				,h.JIGYOU_SYUUNYUU_KINGAKU
				,h.JIGYOU_HITUYOU_KEIHI
				,h.JIGYOU_SYOTOKU_KINGAKU
				,h.ZATU_NENKIN_SYUUNYUU_KINGAKU
				,h.ZATU_NENKIN_KOUJYOGAKU
				,h.ZATU_NENKIN_SYOTOKU_KINGAKU
				,h.ZATU_SYUUNYUU_KINGAKU
				,h.ZATU_HITUYOU_KEIHI
				,h.ZATU_SYOTOKU_KINGAKU
				,h.ZATU_SYOTOKU_KINGAKU_GOUKEI
				,h.HAITOU_SYUUNYUU_KINGAKU
				,h.HAITOU_HITUYOU_KEIHI
				,h.HAITOU_SYOTOKU_KINGAKU
				,h.FUDOUSAN_SYUUNYUU_KINGAKU
				,h.FUDOUSAN_HITUYOU_KEIHI
				,h.FUDOUSAN_SYOTOKU_KINGAKU
				,h.TAISYOKU_SYUUNYUU_KINGAKU
				,h.TAISYOKU_KOUJYOGAKU
				,h.TAISYOKU_SYOTOKU_KINGAKU
				,h.SONOTA_SYUUNYUU_KINGAKU
				,h.SONOTA_HITUYOU_KEIHI
				,h.SONOTA_TOKUBETU_KOUJYOGAKU
				,h.SONOTA_SYOTOKU_KINGAKU
				,h.HAIGUUSYA_SYOTOKU_GOUKEI
				,h.HAIGUUSYA_TOKUBETU_KOUJYOGAKU
                ,h.PRINT_COUNT
                ,h.DATA_HENKOU_FLG
                ,h.KAIGO_IRYOU_HOKEN_GOUKEI
                ,h.KAIGO_IRYOU_HOKEN_KEISANGO
                ,h.IPPAN_SEIMEI_NEW_HOKEN_GOUKEI
                ,h.IPPAN_SEIMEI_NEW_HOKEN_KEISANGO
                ,h.IPPAN_SEIMEI_OLD_HOKEN_GOUKEI
                ,h.IPPAN_SEIMEI_OLD_HOKEN_KEISANGO
                ,h.KOJIN_NENKIN_NEW_HOKEN_GOUKEI
                ,h.KOJIN_NENKIN_NEW_HOKEN_KEISANGO
                ,h.KOJIN_NENKIN_OLD_HOKEN_GOUKEI
                ,h.KOJIN_NENKIN_OLD_HOKEN_KEISANGO
                ,m.SECTION as mSECTION
                ,m.MEISAI_NO as mMEISAI_NO
                ,m.HOKEN_KAISYA
				,m.HOKEN_KAISYA_NAME as HOKEN_KAISYA_NAME_SONOTA
				,m.HOKEN_SYURUI
				,m.HOKEN_SHIHARAISAKI_MEISYOU
				,m.HOKEN_KIKAN
				,m.KEIYAKUSYA_SIMEI
				,m.UKETIRININ_SIMEI
				,m.UKETIRININ_TUDUKIGARA
                ,m.NEW_OLD_KBN
				,m.HOKENRYOU_KINGAKU
				,m.SHIHARAI_KAISI_DATE
				,m.JISIN_JOKEN_KBN
                ,th.TUDUKIGARA_NAME as TUDUKIGARA_NAME
                ,hk.HOKEN_KAISYA_NAME
            FROM (
                SELECT
                    NENDO
                    ,SYAIN_CODE
                    ,MAX(ID) AS ID
                FROM NMCD_PREMIUM_EXEMPTION
                WHERE NENDO = @NENDO
                 AND SYAIN_CODE = @SYAIN_CODE
                 AND RECORD_STATUS = @RECORD_STATUS
                GROUP BY NENDO, SYAIN_CODE) AS hh
            INNER JOIN NMCD_PREMIUM_EXEMPTION AS h
             ON h.ID = hh.ID
             AND h.RECORD_STATUS = @RECORD_STATUS
            LEFT JOIN NMCD_PREMIUM_EXEMPTION_DETAILS AS m ON m.ID = hh.ID
                                                AND h.NENDO = m.NENDO
                                                AND h.SYAIN_CODE = m.SYAIN_CODE
                                                AND m.RECORD_STATUS = @RECORD_STATUS
                                                AND m.HOKENRYOU_KINGAKU IS NOT NULL
            LEFT JOIN NMCM_INSURANCE_COMPANY As hk ON m.HOKEN_KAISYA = hk.HOKEN_KAISYA_CODE
            LEFT JOIN NMCM_FAMILY_RELATION AS th ON m.UKETIRININ_TUDUKIGARA = th.TUDUKIGARA_CODE AND th.HONNIN_FLG = 1 
            WHERE h.NENDO = @NENDO
                AND h.SYAIN_CODE = @SYAIN_CODE
                AND h.RECORD_STATUS = @RECORD_STATUS
            ORDER BY m.SECTION, m.MEISAI_NO";

            return query;
        }

        /// <summary>
        /// 出力ファイル名を作成
        /// </summary>
        /// <param name="nendo">年度</param>
        /// <param name="syain_code">社員番号</param>
        /// <returns>出力先ファイルパス</returns>
        private string CreateOutputFileName(int nendo, string syain_code)
        {
            // The name is built as year, employee code, a fixed label and OutputDate formatted
            // from two-digit year down to milliseconds (yyMMddHHmmssfff), with a .pdf extension.
            string dir_path = this.PDF_Path;
            string filename = string.Format(FILE_NAME_FORMATTER, nendo, syain_code, OutputDate.ToString("yyMMddHHmmssfff"));
            string file_path = System.IO.Path.Combine(dir_path, filename);

            // The parent folder of the path is created when the full path is not an existing
            // directory.
            if (!Directory.Exists(file_path))
                Directory.CreateDirectory(Path.GetDirectoryName(file_path));

            return file_path;
        }

        /// <summary>
        /// PDF作成
        /// </summary>
        /// <param name="output_path">出力先パス</param>
        /// <param name="dt">出力データ</param>
        /// <param name="dtKanri">会社保険管理情報データ</param>
        /// <param name="dtHoujin">法人会社番号</param>
        private void CreatePDF(string output_path, DataTable dt, DataTable dtKanri, DataTable dtHoujin)
        {
            // Both COM objects are held in locals so the finally blocks can release them whatever
            // happens in between.
            CrDrawClass CrDraw = null;
            CrForm CrForm = null;
            int ret = 0;

            // One view is reused for every section by changing RowFilter. Each filtered view shows
            // only that section's rows, in query order.
            DataView view = new DataView(dt);
            int pageCount = this.GetPageCount(view);

            // StartOption(1, path) opens the output target. A non-zero result aborts before any
            // form is opened, so there is nothing to close yet.
            CrDraw = new CrDrawClass();
            CrDraw.Initialize();
            CrDraw.Flags = 1;
            ret = CrDraw.StartOption(1, output_path);
            if (!ret.Equals(0))
                throw new ApplicationException("StartOptionでエラーが発生しました。");

            try
            {
                try
                {
                    // Everything from here until EndOption sits inside the catch that calls
                    // AbortOption. Any failure therefore cancels the output started above.
                    CrForm = CrDraw.OpenForm(FormFilePath);
                    try
                    {
                        // Printer scale, PDF properties, layer visibility and the form size are
                        // applied once, before the first page is filled.
                        this.SetPrinterConfig(CrDraw.Printer);
                        this.SetPdfOptionValue(CrDraw, DOCUMENT_TITLE);

                        this.SetLayerOption(CrForm);
                        CrDraw.Printer.SetFormSize(CrForm);

                        // Header fields are set only once. Only the detail layer is cleared on
                        // each page, so the header values repeat on every page.
                        this.SetHeaderFieldData(CrForm, dt.Rows[0], dtKanri, dtHoujin);
                        // The loop stops at the first page whose PrintOut fails, so its error
                        // code is the one checked below.
                        for (int p = 0; p < pageCount && ret.Equals(0); p++)
                        {
                            // Clears the previous page's detail cells, so a section with fewer
                            // rows on this page does not show leftover values.
                            CrForm.CrLayers["データ_明細"].ClearAllFields();
                            this.SetPagecountFieldData(CrForm, p, pageCount);

                            // Each RowFilter must be set right before its setter is called,
                            // because the setters index the view by position. For example, view[0]
                            // and view[RowCount*p + i] refer to rows of the current section only.
                            view.RowFilter = "mSECTION = 'KNAME_NMC_HOKEN_IPPAN_SEIMEI'";
                            this.SetMeisaiFieldData_ippan_seimei(CrForm, view, p);

                            view.RowFilter = "mSECTION = 'KNAME_NMC_HOKEN_KAIGO_IRYOU'";
                            this.SetMeisaiFieldData_kaigo_iryou(CrForm, view, p);

                            view.RowFilter = "mSECTION = 'KNAME_NMC_HOKEN_KOJIN_NENKIN'";
                            this.SetMeisaiFieldData_kojin_nenkin(CrForm, view, p);

                            // The combined life deduction is printed only on the last page that
                            // any of the three life-related sections needs. For example, with
                            // p_ippan 2, p_kaigo 1 and p_kojin 1, p_seimei is 2 and the amount
                            // appears on page index 1.
                            if (p == p_seimei - 1)
                            {
                                CrForm.CrObjects["生命保険料控除額"].Text = dt.Rows[0]["SEIMEI_HOKEN_KOUJYOGAKU"].ToString();
                            }

                            view.RowFilter = "mSECTION = 'KNAME_NMC_HOKEN_JISIN'";
                            this.SetMeisaiFieldData_jisin(CrForm, view, p);

                            view.RowFilter = "mSECTION = 'KNAME_NMC_HOKEN_SYAKAI'";
                            this.SetMeisaiFieldData_syakai(CrForm, view, p);

                            // The spouse and small-business block comes from the header row alone,
                            // so it is filled on the first page only.
                            if (p == 0)
                                this.SetMeisaiFieldData_haigusya_tokubetu(CrForm, dt.Rows[0]);
                            
                            // Each call emits the current page. The loop condition stops at the
                            // first non-zero result.
                            ret = CrForm.PrintOut();
                        }

                        if (!ret.Equals(0))
                            throw new ApplicationException("PrintOutでエラーが発生しました。(" + ret + ")");
                    }
                    finally
                    {
                        // The form is closed and its COM reference released even when filling or
                        // printing throws. Only after that is EndOption called on the draw object.
                        CrForm.Close();
                        Marshal.ReleaseComObject(CrForm);
                        CrForm = null;
                    }

                    // EndOption finalizes the output. A non-zero result is turned into an
                    // exception, which the catch below converts into AbortOption plus a rethrow.
                    ret = CrDraw.EndOption();
                    if (!ret.Equals(0))
                        throw new ApplicationException("EndOptionでエラーが発生しました。");
                }
                catch
                {
                    // Cancels the output started by StartOption and then rethrows, so Export still
                    // sees the original exception.
                    CrDraw.AbortOption();
                    throw;
                }
            }
            finally
            {
                // Runs on every path after StartOption has succeeded, so the draw COM object is
                // always released once the try is entered.
                Marshal.ReleaseComObject(CrDraw);
                CrDraw = null;
            }
        }

        /// <summary>
        /// 各明細の行数からページ数を取得
        /// </summary>
        /// <param name="view">データビュー</param>
        /// <returns>ページ数</returns>
        private int GetPageCount(DataView view)
        {
            // Starts at 1, so a record with no detail rows still prints a single page holding the
            // header and spouse data.
            int pageCount = 1;

            // 一般の生命保険の行数取得
            view.RowFilter = "mSECTION = 'KNAME_NMC_HOKEN_IPPAN_SEIMEI'";
            // This is ceiling division. With 5 general life rows and 4 cells per page: 5/4 = 1
            // plus 1 for the remainder, giving 2 pages. Zero rows gives 0 pages.
            p_ippan = (view.Count / this.RowCount_ippan_seimei) + ((view.Count % this.RowCount_ippan_seimei) > 0 ? 1 : 0);
            pageCount = p_ippan > pageCount ? p_ippan : pageCount;

            // 介護医療保険料控除額の行数取得
            view.RowFilter = "mSECTION = 'KNAME_NMC_HOKEN_KAIGO_IRYOU'";
            p_kaigo = (view.Count / this.RowCount_kaigo_iryou) + ((view.Count % this.RowCount_kaigo_iryou) > 0 ? 1 : 0);
            pageCount = p_kaigo > pageCount ? p_kaigo : pageCount;
            // p_seimei is built in two steps. Here it is the larger of general life and
            // care/medical, and after the pension section it is the largest of all three.
            p_seimei = p_kaigo > p_ippan ? p_kaigo : p_ippan;

            // 個人年金の行数取得
            view.RowFilter = "mSECTION = 'KNAME_NMC_HOKEN_KOJIN_NENKIN'";
            p_kojin = (view.Count / this.RowCount_kojin_nenkin) + ((view.Count % this.RowCount_kojin_nenkin) > 0 ? 1 : 0);
            pageCount = p_kojin > pageCount ? p_kojin : pageCount;
            p_seimei = p_kojin > p_seimei ? p_kojin : p_seimei;

            // 地震保険の行数取得
            view.RowFilter = "mSECTION = 'KNAME_NMC_HOKEN_JISIN'";
            p_jisin = (view.Count / this.RowCount_jisin) + ((view.Count % this.RowCount_jisin) > 0 ? 1 : 0);
            pageCount = p_jisin > pageCount ? p_jisin : pageCount;

            // 社会保険料控除の行数取得
            view.RowFilter = "mSECTION = 'KNAME_NMC_HOKEN_SYAKAI'";
            p_syakai = (view.Count / this.RowCount_syakai) + ((view.Count % this.RowCount_syakai) > 0 ? 1 : 0);
            pageCount = p_syakai > pageCount ? p_syakai : pageCount;

            // The total page count is the largest per-section page count, never less than 1. For
            // example, 5 general life rows and 3 earthquake rows with 2 cells each give max(2, 2)
            // = 2 pages.
            return pageCount;
        }

        /// <summary>
        /// プリンター設定
        /// </summary>
        /// <param name="printer">プリンター設定</param>
        public void SetPrinterConfig(CoReportsCoreU.CrPrinter printer)
        {
            // A print scale of 100 is passed to the printer object before the form size is
            // applied.
            printer.PrintScale = 100; // 印刷倍率
        }

        /// <summary>
        /// PDF文書情報設定
        /// </summary>
        /// <param name="draw">draw情報</param>
        /// <param name="document_title">文書タイトル</param>
        public void SetPdfOptionValue(CrDraw draw, string document_title)
        {
            // Option 0 receives the document title. The remaining indices get fixed values that
            // the form library interprets.
            draw.set_OptionValue(0, document_title);
            draw.set_OptionValue(1, "");
            draw.set_OptionValue(2, "");
            draw.set_OptionValue(3, "");
            draw.set_OptionValue(4, "CoReports FormEditor");
            draw.set_OptionValue(5, "CoReports CrDraw");
            draw.set_OptionValue(6, 0);
            draw.set_OptionValue(7, false);
            draw.set_OptionValue(8, 96);
            draw.set_OptionValue(9, 0);
            draw.set_OptionValue(10, 0);
        }

        /// <summary>
        /// レイヤー出力可否設定
        /// </summary>
        /// <param name="form">フォーム</param>
        private void SetLayerOption(CrForm form)
        {
            // Each named layer must exist in the form file. All four are marked for output so that
            // headers, details, lines and fixed text appear in the PDF.
            form.CrLayers["データ_ヘッダー"].VisibleAtPrint = true;
            form.CrLayers["データ_明細"].VisibleAtPrint = true;
            form.CrLayers["罫線"].VisibleAtPrint = true;
            form.CrLayers["固定文字"].VisibleAtPrint = true;
        }

        /// <summary>
        /// ページ情報設定
        /// </summary>
        /// <param name="form">フォーム</param>
        /// <param name="p">ページ数</param>
        /// <param name="pageCount">総ページ数</param>
        private void SetPagecountFieldData(CrForm form, int p, int pageCount)
        {
            // p is zero-based, so the pre-increment turns the first of three pages into "1/3".
            form.CrObjects["ページ"].Text = ++p + "/" + pageCount;
        }

        /// <summary>
        /// ヘッダーデータ設定
        /// </summary>
        /// <param name="form">フォーム</param>
        /// <param name="drHeader">ヘッダー情報</param>
        /// <param name="dtKanri">会社保険管理情報データ</param>
        /// <param name="dtHoujin">法人会社番号</param>
        private void SetHeaderFieldData(CrForm form, DataRow drHeader,DataTable dtKanri,DataTable dtHoujin)
        {
            // Each setting defaults to empty, and GetKanriValue also returns empty for a missing
            // entry, so an absent setting prints a blank instead of failing.
            string payerName1 = string.Empty;
            string payerName2 = string.Empty;
            string payerPostal = string.Empty;
            string payerAddress1 = string.Empty;
            string payerAddress2 = string.Empty;
            string houjinNum = string.Empty;

            payerName1 = GetKanriValue(dtKanri, "KYUUYO_SIHARAISYA_NAME1");
            payerName2 = GetKanriValue(dtKanri, "KYUUYO_SIHARAISYA_NAME2");
            payerPostal = GetKanriValue(dtKanri, "KYUUYO_SIHARAISYA_YUUBIN_BANGOU");
            payerAddress1 = GetKanriValue(dtKanri, "KYUUYO_SIHARAISYA_JUUSYO1");
            payerAddress2 = GetKanriValue(dtKanri, "KYUUYO_SIHARAISYA_JUUSYO2");

            // An empty corporate-number table leaves houjinNum empty.
            if (dtHoujin.Rows.Count > 0)
            {
                houjinNum = dtHoujin.Rows[0]["HOUJIN_NUM"].ToString();
            }

            form.CrObjects["給与の支払者の名称"].Text = payerName1 + " " + payerName2;
            form.CrObjects["給与の支払者の所在地"].Text = payerPostal + "\r\n" + payerAddress1 + payerAddress2;
            // The corporate-number field is written only for years from 2016 onward. Earlier years
            // leave that form object untouched.
            if (Nendo >= 2016)
            {
                form.CrObjects["給与の支払者の法人番号"].Text = houjinNum;
            }

            form.CrObjects["あなたのフリガナ"].Text = drHeader["FURIGANA"].ToString();
            form.CrObjects["あなたの氏名"].Text = drHeader["SIMEI"].ToString();
            form.CrObjects["あなたの住所"].Text = drHeader["JYUUSYO"].ToString();

            // PRINT_COUNT holds the number of prints registered so far. A null or non-numeric
            // value counts as 0, so the first print is numbered 01.
            string printCount = drHeader["PRINT_COUNT"].ToString();
            int num;
            if (!int.TryParse(printCount, out num))
                num = 0;
            
            // The next print number is shown as exactly two digits. 4 becomes "05", 9 becomes
            // "10", and 123 becomes 124, which is cut to "24".
            printCount = (num + 1).ToString();
            printCount = printCount.Length > 2 ? printCount.Substring(printCount.Length - 2) : printCount.PadLeft(2, '0');

            // The barcode text joins year, employee code, a literal 9 and the two-digit print
            // number. Year 2016, code "00123" and a count of 4 give "201600123905".
            string barcode = Nendo + SyainCode + "9" + printCount;

            form.CrObjects["バーコード内容"].Text = barcode;
            // The QR code is set to numeric mode and carries the same text as the printed barcode
            // content.
            form.CrObjects["QR1"].CrQR.DataType = corQRDataType.corQRDataTypeNum;   //数字モード
            form.CrObjects["QR1"].CrQR.Data = barcode;
            form.CrObjects["修正なし"].Visible = false;
        }

        /// <summary>
        /// Looks up a setting row by its entry name and returns its value with trailing spaces
        /// removed. If no entry matches it returns an empty string, and if several match the first
        /// one is used.
        /// </summary>
        private string GetKanriValue(DataTable dtKanri,string entry)
        {
            DataRow[] rows = dtKanri.Select(string.Format("entry = '{0}'", entry));
            if (rows.Length == 0)
                return string.Empty;
            
            return rows[0]["value"].ToString().TrimEnd();
        }

        /// <summary>
        /// 明細①ー1データ設定 一般の生命保険
        /// </summary>
        /// <param name="form">フォーム</param>
        /// <param name="view">一般の生命保険データビュー</param>
        /// <param name="p">ページ数</param>
        private void SetMeisaiFieldData_ippan_seimei(CrForm form, DataView view, int p)
        {
            // Section totals are taken from view[0], since the header columns repeat on every
            // joined row. They are printed only on this section's last page.
            if (p == p_ippan - 1)
            {
                form.CrObjects["一般の生命保険_A"].Text = view[0]["IPPAN_SEIMEI_NEW_HOKEN_GOUKEI"].ToString();
                form.CrObjects["一般の生命保険_B"].Text = view[0]["IPPAN_SEIMEI_OLD_HOKEN_GOUKEI"].ToString();
                form.CrObjects["一般の生命保険_①"].Text = view[0]["IPPAN_SEIMEI_NEW_HOKEN_KEISANGO"].ToString();
                form.CrObjects["一般の生命保険_②"].Text = view[0]["IPPAN_SEIMEI_OLD_HOKEN_KEISANGO"].ToString();
                form.CrObjects["一般の生命保険_③"].Text = view[0]["IPPAN_SEIMEI_HOKEN_GOUKEI"].ToString();
                form.CrObjects["一般の生命保険_計算後"].Text = view[0]["IPPAN_SEIMEI_HOKEN_KEISANGO"].ToString();
            }

            // Fills up to RowCount_ippan_seimei list cells for page p. The loop stops early once
            // the section runs out of rows.
            for (int i = 0; i < this.RowCount_ippan_seimei; i++)
            {
                // Maps a cell index to a row index. On page index 1, cell 2 reads row 4*1 + 2 = 6
                // of the filtered view.
                int ri = this.RowCount_ippan_seimei * p + i;
                if (ri >= view.Count)
                    break;

                // Company code "99" takes its name from the free-text detail column. Any other
                // code uses the name joined from the insurance-company table.
                if(view[ri]["HOKEN_KAISYA"].ToString() != "99")
                    form.CrObjects["一般の生命保険_保険会社の名称"].get_CrListCell(0, i).Text = view[ri]["HOKEN_KAISYA_NAME"].ToString();
                else
                    form.CrObjects["一般の生命保険_保険会社の名称"].get_CrListCell(0, i).Text = view[ri]["HOKEN_KAISYA_NAME_SONOTA"].ToString();
                form.CrObjects["一般の生命保険_保険の種類"].get_CrListCell(0, i).Text = view[ri]["HOKEN_SYURUI"].ToString();
                form.CrObjects["一般の生命保険_保険期間"].get_CrListCell(0, i).Text = view[ri]["HOKEN_KIKAN"].ToString();
                form.CrObjects["一般の生命保険_契約者の氏名"].get_CrListCell(0, i).Text = view[ri]["KEIYAKUSYA_SIMEI"].ToString();
                form.CrObjects["一般の生命保険_受取人の氏名"].get_CrListCell(0, i).Text = view[ri]["UKETIRININ_SIMEI"].ToString();
                form.CrObjects["一般の生命保険_受取人の続柄"].get_CrListCell(0, i).Text = view[ri]["TUDUKIGARA_NAME"].ToString();
                // Category "0" marks the new-type column and "1" marks the old-type column. Any
                // other value leaves both unmarked.
                if (view[ri]["NEW_OLD_KBN"].ToString() == "0")
                    form.CrObjects["一般の生命保険_区分_新"].get_CrListCell(0, i).Text = "○";
                else if (view[ri]["NEW_OLD_KBN"].ToString() == "1")
                    form.CrObjects["一般の生命保険_区分_旧"].get_CrListCell(0, i).Text = "○";
                form.CrObjects["一般の生命保険_支払った保険料の金額"].get_CrListCell(0, i).Text = view[ri]["HOKENRYOU_KINGAKU"].ToString();
           }
        }

        /// <summary>
        /// 明細①ー2データ設定 介護医療
        /// </summary>
        /// <param name="form">フォーム</param>
        /// <param name="view">介護医療保険データビュー</param>
        /// <param name="p">ページ数</param>
        private void SetMeisaiFieldData_kaigo_iryou(CrForm form, DataView view, int p)
        {
            // Care/medical totals are taken from the first row of this section and printed on its
            // last page only.
            if (p == p_kaigo - 1)
            {
                form.CrObjects["介護医療_C"].Text = view[0]["KAIGO_IRYOU_HOKEN_GOUKEI"].ToString();
                form.CrObjects["介護医療_計算後"].Text = view[0]["KAIGO_IRYOU_HOKEN_KEISANGO"].ToString();
            }

            // Uses two cells per page. The cells get the same company-name rule as the other
            // insurance sections, but no new/old marks.
            for (int i = 0; i < this.RowCount_kaigo_iryou; i++)
            {
                int ri = this.RowCount_kaigo_iryou * p + i;
                if (ri >= view.Count)
                    break;

                if(view[ri]["HOKEN_KAISYA"].ToString() != "99")
                    form.CrObjects["介護医療_保険会社の名称"].get_CrListCell(0, i).Text = view[ri]["HOKEN_KAISYA_NAME"].ToString();
                else
                    form.CrObjects["介護医療_保険会社の名称"].get_CrListCell(0, i).Text = view[ri]["HOKEN_KAISYA_NAME_SONOTA"].ToString();
                form.CrObjects["介護医療_保険の種類"].get_CrListCell(0, i).Text = view[ri]["HOKEN_SYURUI"].ToString();
                form.CrObjects["介護医療_保険期間"].get_CrListCell(0, i).Text = view[ri]["HOKEN_KIKAN"].ToString();
                form.CrObjects["介護医療_契約者の氏名"].get_CrListCell(0, i).Text = view[ri]["KEIYAKUSYA_SIMEI"].ToString();
                form.CrObjects["介護医療_受取人の氏名"].get_CrListCell(0, i).Text = view[ri]["UKETIRININ_SIMEI"].ToString();
                form.CrObjects["介護医療_受取人の続柄"].get_CrListCell(0, i).Text = view[ri]["TUDUKIGARA_NAME"].ToString();
                form.CrObjects["介護医療_支払った保険料の金額"].get_CrListCell(0, i).Text = view[ri]["HOKENRYOU_KINGAKU"].ToString();
            }
        }

        /// <summary>
        /// 明細①ー3データ設定 個人年金
        /// </summary>
        /// <param name="form">フォーム</param>
        /// <param name="view">個人年金保険データビュー</param>
        /// <param name="p">ページ数</param>
        private void SetMeisaiFieldData_kojin_nenkin(CrForm form, DataView view, int p)
        {
            // Pension totals for the new type, the old type and the combined amount are printed on
            // the section's last page only.
            if (p == p_kojin - 1)
            {
                form.CrObjects["個人年金_D"].Text = view[0]["KOJIN_NENKIN_NEW_HOKEN_GOUKEI"].ToString();
                form.CrObjects["個人年金_E"].Text = view[0]["KOJIN_NENKIN_OLD_HOKEN_GOUKEI"].ToString();
                form.CrObjects["個人年金_④"].Text = view[0]["KOJIN_NENKIN_NEW_HOKEN_KEISANGO"].ToString();
                form.CrObjects["個人年金_⑤"].Text = view[0]["KOJIN_NENKIN_OLD_HOKEN_KEISANGO"].ToString();
                form.CrObjects["個人年金_⑥"].Text = view[0]["KOJIN_NENKIN_HOKEN_GOUKEI"].ToString();
                form.CrObjects["個人年金_計算後"].Text = view[0]["KOJIN_NENKIN_HOKEN_KEISANGO"].ToString();
            }

            for (int i = 0; i < this.RowCount_kojin_nenkin; i++)
            {
                int ri = this.RowCount_kojin_nenkin * p + i;
                if (ri >= view.Count)
                    break;

                if (view[ri]["HOKEN_KAISYA"].ToString() != "99")
                    form.CrObjects["個人年金_保険会社の名称"].get_CrListCell(0, i).Text = view[ri]["HOKEN_KAISYA_NAME"].ToString();
                else
                    form.CrObjects["個人年金_保険会社の名称"].get_CrListCell(0, i).Text = view[ri]["HOKEN_KAISYA_NAME_SONOTA"].ToString();

                form.CrObjects["個人年金_保険の種類"].get_CrListCell(0, i).Text = view[ri]["HOKEN_SYURUI"].ToString();
                form.CrObjects["個人年金_保険期間"].get_CrListCell(0, i).Text = view[ri]["HOKEN_KIKAN"].ToString();
                form.CrObjects["個人年金_契約者の氏名"].get_CrListCell(0, i).Text = view[ri]["KEIYAKUSYA_SIMEI"].ToString();
                form.CrObjects["個人年金_受取人の氏名"].get_CrListCell(0, i).Text = view[ri]["UKETIRININ_SIMEI"].ToString();
                form.CrObjects["個人年金_受取人の続柄"].get_CrListCell(0, i).Text = view[ri]["TUDUKIGARA_NAME"].ToString();
                if (view[ri]["NEW_OLD_KBN"].ToString() == "0")
                    form.CrObjects["個人年金_区分_新"].get_CrListCell(0, i).Text = "○";
                else if (view[ri]["NEW_OLD_KBN"].ToString() == "1")
                    form.CrObjects["個人年金_区分_旧"].get_CrListCell(0, i).Text = "○";
                form.CrObjects["個人年金_支払った保険料の金額"].get_CrListCell(0, i).Text = view[ri]["HOKENRYOU_KINGAKU"].ToString();

                // The payment start date is split into era, era year, month and day.
                string[] ret = GetDatetimeString(view[ri]["SHIHARAI_KAISI_DATE"].ToString());

                // An empty era means the date was missing or could not be parsed, and then the
                // three date cells stay blank. Otherwise era and year share one cell, for example
                // "平成" + "28".
                if (ret[0] != string.Empty)
                {
                    form.CrObjects["個人年金_支払期間_年"].get_CrListCell(0, i).Text = ret[0] + ret[1];
                    form.CrObjects["個人年金_支払期間_月"].get_CrListCell(0, i).Text = ret[2];
                    form.CrObjects["個人年金_支払期間_日"].get_CrListCell(0, i).Text = ret[3];
                }
            }
        }

        /// <summary>
        /// Returns four strings: era name, two-digit era year, month and day, all formatted with a
        /// Japanese-calendar culture.
        /// </summary>
        private string[] GetDatetimeString(string value)
        {
            // All four parts start empty, so callers can test ret[0] to detect a missing or
            // unparseable value.
            string[] ret = new string[] { string.Empty, string.Empty, string.Empty, string.Empty };

            if (string.IsNullOrEmpty(value))
                return ret;

            // The culture's calendar is switched to the Japanese calendar, so "gg" yields the era
            // name and "yy" the year within that era, not the Gregorian year.
            CultureInfo ci = new CultureInfo("ja-JP", true);
            ci.DateTimeFormat.Calendar = new JapaneseCalendar();

            DateTime datetime;
            // The string is parsed with the current culture. Only the output formatting uses the
            // Japanese culture.
            if(DateTime.TryParse(value, out datetime))
            {
                // January 1, 2016 gives "平成", "28", "01" and "01".
                ret[0] = datetime.ToString("gg", ci);
                ret[1] = datetime.ToString("yy", ci);
                ret[2] = datetime.ToString("MM", ci);
                ret[3] = datetime.ToString("dd", ci);

                return ret;
            }
            else
                return ret;
        }

        /// <summary>
        /// 明細②データ設定 配偶者特別控除
        /// </summary>
        /// <param name="form">フォーム</param>
        /// <param name="drHeader">ヘッダー情報</param>
        private void SetMeisaiFieldData_haigusya_tokubetu(CrForm form, DataRow drHeader)
        {
            // These fields are copied as stored text, without number formatting, unlike the income
            // figures further down.
            form.CrObjects["企業共済_独法"].Text = drHeader["DOKURITU_GYOUSEI_HOUJIN_KAKEKIN"].ToString();
            form.CrObjects["企業共済_個人型年金"].Text = drHeader["KOJIN_NENKIN_KANYUUSYA_KAKEKIN"].ToString();
            form.CrObjects["企業共済_心身障害者"].Text = drHeader["SINSIN_SYOUGAISYA_KAKEKIN"].ToString();
            form.CrObjects["企業共済_合計"].Text = drHeader["SYOUKIBO_KOUJYOGAKU"].ToString();
            form.CrObjects["配偶者の見積額"].Text = drHeader["GOUKEI_SYOTOKU_MITUMORIGAKU"].ToString();
            form.CrObjects["配偶者のフリガナ"].Text = drHeader["HAIGUUSYA_FURIGANA"].ToString();

            // Spouse birth-date fields are filled only for 2016 and later, and only when the
            // stored date parses.
            if (Nendo >= 2016)
            {
                string[] ret = GetDatetimeString(drHeader["HAIGUUSYA_BIRTHDAY"].ToString());
                if (ret[0] != string.Empty)
                {
                    // Meiji, Taisho and Showa get their own marks. Any other era falls through to
                    // the last box.
                    if (ret[0] == "明治")
                        form.CrObjects["配偶者の生年月日_明治"].Text = "○";
                    else if (ret[0] == "大正")
                        form.CrObjects["配偶者の生年月日_大正"].Text = "○";
                    else if (ret[0] == "昭和")
                        form.CrObjects["配偶者の生年月日_昭和"].Text = "○";
                    else
                        form.CrObjects["配偶者の生年月日_平成"].Text = "○";

                    form.CrObjects["配偶者の生年月日_年"].Text = ret[1];
                    form.CrObjects["配偶者の生年月日_月"].Text = ret[2];
                    form.CrObjects["配偶者の生年月日_日"].Text = ret[3];
                }
            }

            form.CrObjects["配偶者の氏名"].Text = drHeader["HAIGUUSYA_SIMEI"].ToString();
            form.CrObjects["配偶者の住所"].Text = drHeader["HAIGUUSYA_JYUUSYO"].ToString();
            // Only the value "1" marks the non-resident box and fills the shared-livelihood
            // amount. That amount is parsed as a decimal, so an empty value there throws.
            if (drHeader["HIKYOJYUSYA_HAIGUUSYA"].ToString() == "1")
            {
                form.CrObjects["配偶者の非居住者である配偶者"].Text = "○";
                form.CrObjects["配偶者の生計を一にする事実"].Text = decimal.Parse(drHeader["HAIGUUSYA_SEIKEIWO_ITUNISURU_JIJITU"].ToString()).ToString("#,##0");
            }

            // Each income figure is either left blank or parsed and printed with thousands
            // separators. For example "1234567" becomes "1,234,567". A non-numeric value throws a
            // parse exception.
            form.CrObjects["配偶者の合計所得_①a"].Text = drHeader["KYUUYO_SYUUNYUU_KINGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["KYUUYO_SYUUNYUU_KINGAKU"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_①b"].Text = drHeader["KYUUYO_KOUJYOGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["KYUUYO_KOUJYOGAKU"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_①a-b"].Text = drHeader["KYUUYO_SYOTOKU_KINGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["KYUUYO_SYOTOKU_KINGAKU"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_②a"].Text = drHeader["JIGYOU_SYUUNYUU_KINGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["JIGYOU_SYUUNYUU_KINGAKU"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_②b"].Text = drHeader["JIGYOU_HITUYOU_KEIHI"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["JIGYOU_HITUYOU_KEIHI"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_②a-b"].Text = drHeader["JIGYOU_SYOTOKU_KINGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["JIGYOU_SYOTOKU_KINGAKU"].ToString()).ToString("#,##0");

            // Line ③a adds the miscellaneous-pension and other miscellaneous incomes. 600000 and
            // 150000 print as "750,000", and the cell stays blank only when both are empty.
            int sum = 0;
            // Both operands are parsed as int, not decimal, so a value with a fractional part or
            // beyond the int range throws here.
            if (drHeader["ZATU_NENKIN_SYUUNYUU_KINGAKU"].ToString() == string.Empty && drHeader["ZATU_SYUUNYUU_KINGAKU"].ToString() == string.Empty)
                form.CrObjects["配偶者の合計所得_③a"].Text = string.Empty;
            else
            {
                if (drHeader["ZATU_NENKIN_SYUUNYUU_KINGAKU"].ToString() != string.Empty)
                    sum = int.Parse(drHeader["ZATU_NENKIN_SYUUNYUU_KINGAKU"].ToString());
                if (drHeader["ZATU_SYUUNYUU_KINGAKU"].ToString() != string.Empty)
                    sum += int.Parse(drHeader["ZATU_SYUUNYUU_KINGAKU"].ToString());
                form.CrObjects["配偶者の合計所得_③a"].Text = sum.ToString("#,##0");
            }

            // The sum is reset so that ③b, built from the pension deduction and the necessary
            // expenses, does not carry over ③a's total.
            sum = 0;
            if (drHeader["ZATU_NENKIN_KOUJYOGAKU"].ToString() == string.Empty && drHeader["ZATU_HITUYOU_KEIHI"].ToString() == string.Empty)
                form.CrObjects["配偶者の合計所得_③b"].Text = string.Empty;
            else
            {
                if (drHeader["ZATU_NENKIN_KOUJYOGAKU"].ToString() != string.Empty)
                    sum = int.Parse(drHeader["ZATU_NENKIN_KOUJYOGAKU"].ToString());
                if (drHeader["ZATU_HITUYOU_KEIHI"].ToString() != string.Empty)
                    sum += int.Parse(drHeader["ZATU_HITUYOU_KEIHI"].ToString());
                form.CrObjects["配偶者の合計所得_③b"].Text = sum.ToString("#,##0");
            }

            // The net miscellaneous total is taken from its own column, not computed from the ③a
            // and ③b sums above.
            form.CrObjects["配偶者の合計所得_③a-b"].Text = drHeader["ZATU_SYOTOKU_KINGAKU_GOUKEI"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["ZATU_SYOTOKU_KINGAKU_GOUKEI"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_④a"].Text = drHeader["HAITOU_SYUUNYUU_KINGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["HAITOU_SYUUNYUU_KINGAKU"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_④b"].Text = drHeader["HAITOU_HITUYOU_KEIHI"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["HAITOU_HITUYOU_KEIHI"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_④a-b"].Text = drHeader["HAITOU_SYOTOKU_KINGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["HAITOU_SYOTOKU_KINGAKU"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_⑤a"].Text = drHeader["FUDOUSAN_SYUUNYUU_KINGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["FUDOUSAN_SYUUNYUU_KINGAKU"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_⑤b"].Text = drHeader["FUDOUSAN_HITUYOU_KEIHI"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["FUDOUSAN_HITUYOU_KEIHI"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_⑤a-b"].Text = drHeader["FUDOUSAN_SYOTOKU_KINGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["FUDOUSAN_SYOTOKU_KINGAKU"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_⑥a"].Text = drHeader["TAISYOKU_SYUUNYUU_KINGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["TAISYOKU_SYUUNYUU_KINGAKU"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_⑥b"].Text = drHeader["TAISYOKU_KOUJYOGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["TAISYOKU_KOUJYOGAKU"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_⑥a-b"].Text = drHeader["TAISYOKU_SYOTOKU_KINGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["TAISYOKU_SYOTOKU_KINGAKU"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_⑦a"].Text = drHeader["SONOTA_SYUUNYUU_KINGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["SONOTA_SYUUNYUU_KINGAKU"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_うち特別控除額"].Text = drHeader["SONOTA_TOKUBETU_KOUJYOGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["SONOTA_TOKUBETU_KOUJYOGAKU"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_⑦b"].Text = drHeader["SONOTA_HITUYOU_KEIHI"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["SONOTA_HITUYOU_KEIHI"].ToString()).ToString("#,##0");
            form.CrObjects["配偶者の合計所得_⑦a-b"].Text = drHeader["SONOTA_SYOTOKU_KINGAKU"].ToString() == string.Empty ? string.Empty : decimal.Parse(drHeader["SONOTA_SYOTOKU_KINGAKU"].ToString()).ToString("#,##0");
            // The spouse's total income is copied as stored text, without formatting.
            form.CrObjects["配偶者の合計所得"].Text = drHeader["HAIGUUSYA_SYOTOKU_GOUKEI"].ToString();
            // The spouse special deduction is written only when a total income exists, and an
            // empty deduction value is shown as "0".
            if (drHeader["HAIGUUSYA_SYOTOKU_GOUKEI"].ToString() != string.Empty)
            {
                string haigusya_tokubetu = drHeader["HAIGUUSYA_TOKUBETU_KOUJYOGAKU"].ToString() == string.Empty ? "0" : drHeader["HAIGUUSYA_TOKUBETU_KOUJYOGAKU"].ToString();
                form.CrObjects["配偶者特別控除額"].Text = haigusya_tokubetu;
            }
        }

        /// <summary>
        /// 明細③データ設定 地震保険
        /// </summary>
        /// <param name="form">フォーム</param>
        /// <param name="view">地震保険データビュー</param>
        /// <param name="p">ページ数</param>
        private void SetMeisaiFieldData_jisin(CrForm form, DataView view, int p)
        {
            // Earthquake totals come from the first row of this section and are printed on its
            // last page only.
            if (p == p_jisin - 1)
            {
                form.CrObjects["Ｂ"].Text = view[0]["JISIN_HOKEN_GOUKEI"].ToString();
                form.CrObjects["Ｃ"].Text = view[0]["KYUTYOUKI_SONGAI_HOKEN_GOUKEI"].ToString();
                form.CrObjects["地震保険料控除額_B"].Text = view[0]["JISIN_HOKEN_KEISANGO"].ToString();
                form.CrObjects["地震保険料控除額_C"].Text = view[0]["KYUTYOUKI_SONGAI_HOKEN_KEISANGO"].ToString();
                form.CrObjects["地震保険料控除額"].Text = view[0]["JISIN_HOKEN_KOUJYOGAKU"].ToString();
            }

            // Two cells per page. Condition "1" marks the earthquake column and "0" marks the old
            // long-term column, and other values mark neither.
            for (int i = 0; i < this.RowCount_jisin; i++)
            {
                int ri = this.RowCount_jisin * p + i;
                if (ri >= view.Count)
                    break;

                if (view[ri]["HOKEN_KAISYA"].ToString() != "99")
                    form.CrObjects["地震保険_保険会社の種類"].get_CrListCell(0, i).Text = view[ri]["HOKEN_KAISYA_NAME"].ToString();
                else
                    form.CrObjects["地震保険_保険会社の種類"].get_CrListCell(0, i).Text = view[ri]["HOKEN_KAISYA_NAME_SONOTA"].ToString();
                form.CrObjects["地震保険_保険の種類"].get_CrListCell(0, i).Text = view[ri]["HOKEN_SYURUI"].ToString();
                form.CrObjects["地震保険_保険期間"].get_CrListCell(0, i).Text = view[ri]["HOKEN_KIKAN"].ToString();
                form.CrObjects["地震保険_契約者の氏名"].get_CrListCell(0, i).Text = view[ri]["KEIYAKUSYA_SIMEI"].ToString();
                form.CrObjects["地震保険_受取人の氏名"].get_CrListCell(0, i).Text = view[ri]["UKETIRININ_SIMEI"].ToString();
                form.CrObjects["地震保険_受取人の続柄"].get_CrListCell(0, i).Text = view[ri]["TUDUKIGARA_NAME"].ToString();

                if (view[ri]["JISIN_JOKEN_KBN"].ToString() == "1")
                    form.CrObjects["地震保険_区分_地震"].get_CrListCell(0, i).Text = "○";
                else if (view[ri]["JISIN_JOKEN_KBN"].ToString() == "0")
                    form.CrObjects["地震保険_区分_旧長期"].get_CrListCell(0, i).Text = "○";
                
                form.CrObjects["地震保険_支払った保険料の金額"].get_CrListCell(0, i).Text = view[ri]["HOKENRYOU_KINGAKU"].ToString();
            }
        }

        /// <summary>
        /// 明細③データ設定 社会保険料控除額
        /// </summary>
        /// <param name="form">フォーム</param>
        /// <param name="view">社会保険データビュー</param>
        /// <param name="p">ページ数</param>
        private void SetMeisaiFieldData_syakai(CrForm form, DataView view, int p)
        {
            // The social-insurance total is printed on the section's last page only.
            if (p == p_syakai - 1)
                form.CrObjects["社会保険_合計"].Text = view[0]["SYAKAI_HOKEN_KOUJYOGAKU"].ToString();

            // Social-insurance rows fill their cells from the type, payee, person and relation
            // columns, with no company-name lookup.
            for (int i = 0; i < this.RowCount_syakai; i++)
            {
                int ri = this.RowCount_syakai * p + i;
                if (ri >= view.Count)
                    break;
                form.CrObjects["社会保険_社会保険の名称"].get_CrListCell(0, i).Text = view[ri]["HOKEN_SYURUI"].ToString();
                form.CrObjects["社会保険_支払先の名称"].get_CrListCell(0, i).Text = view[ri]["HOKEN_SHIHARAISAKI_MEISYOU"].ToString();
                form.CrObjects["社会保険_負担する人の氏名"].get_CrListCell(0, i).Text = view[ri]["UKETIRININ_SIMEI"].ToString();
                form.CrObjects["社会保険_負担する人の続柄"].get_CrListCell(0, i).Text = view[ri]["TUDUKIGARA_NAME"].ToString();
                form.CrObjects["社会保険_支払った保険料の金額"].get_CrListCell(0, i).Text = view[ri]["HOKENRYOU_KINGAKU"].ToString();
            }
        }

        #region < PDF保存処理 >
        /// <summary>
        /// PDFファイル登録
        /// </summary>
        /// <param name="outputFilePath">PDF保存フルパス</param>
        private void UpdateFileData(string outputFilePath)
        {
            // Opens and closes a connection before the file model is built, so an unreachable
            // database makes this method throw before any insert is attempted.
            using (var conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
            }

            //PDFファイルモデル作成
            FileDataModel file = CreateFileModel(outputFilePath);
            
            //DBに更新
            int file_id = 0;

            // The file insert and the header update share one connection and transaction, so both
            // commit together or not at all.
            using (var conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    // The insert hands the new file id back through file_id. If no id comes back,
                    // file_id stays 0, and that 0 is what the update writes.
                    InsertFile(file, ref file_id, conn, trans);
                    UpdateTransactionTableFileId(file_id, conn, trans);

                    // If either command throws, Commit is never reached and disposing the
                    // transaction rolls back both statements.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// PDFファイルモデル作成
        /// </summary>
        /// <param name="file_path">PDFファイルパス</param>
        /// <returns>PDFファイルモデル</returns>
        private FileDataModel CreateFileModel(string file_path)
        {
            // Splits the path into a base name and an extension without the dot. "x_y.pdf" gives
            // "x_y" and "pdf". The timestamps and size are read only when the file exists.
            FileDataModel file = new FileDataModel();

            //拡張子
            string extension = System.IO.Path.GetExtension(file_path);
            string filename = System.IO.Path.GetFileName(file_path);
            // A path with no extension keeps its full file name and an empty extension.
            if (!string.IsNullOrEmpty(extension))
            {
                filename = System.IO.Path.GetFileNameWithoutExtension(filename);
                extension = extension.Replace(".", string.Empty);
            }
            file.file_name = filename;
            file.extension = extension;

            //ファイル情報
            System.IO.FileInfo fInfo = new System.IO.FileInfo(file_path);
            // When the file is absent, the dates and size keep whatever values the model starts
            // with.
            if (fInfo.Exists)
            {
                file.file_create_date = fInfo.CreationTime;
                file.file_update_date = fInfo.LastWriteTime;
                file.size = fInfo.Length;
            }

            return file;
        }

        private int InsertFile(FileDataModel file, ref int file_id, SqlConnection conn, SqlTransaction trans)
        {
            //SQL作成
            string query = @"INSERT INTO NMCM_FILE_LIST (
                app_cd,
                file_name,
                real_file_name,
                extension,
                file_create_date,
                file_update_date,
                size,
                insert_user,
                insert_date,
                update_date,
                record_status
            ) VALUES (
                @app_cd,
                @file_name,
                @real_file_name,
                @extension,
                @file_create_date,
                @file_update_date,
                @size,
                @insert_user,
                @insert_date,
                @insert_date,
                @record_status
            )
            SET @file_id = @@IDENTITY";

            SqlCommand cmd = conn.CreateCommand();
            cmd.Transaction = trans;
            cmd.CommandText = query;
            AddInParameter(cmd, "@app_cd", SqlDbType.Int, this.AppCd);
            AddInParameter(cmd, "@file_name", SqlDbType.NVarChar, file.file_name);
            AddInParameter(cmd, "@real_file_name", SqlDbType.NVarChar, file.GetFileName());
            AddInParameter(cmd, "@extension", SqlDbType.NVarChar, file.extension);
            AddInDatetimeParameter(cmd, "@file_create_date", file.file_create_date);
            AddInDatetimeParameter(cmd, "@file_update_date", file.file_update_date);
            AddInParameter(cmd, "@size", SqlDbType.BigInt, file.size);
            AddInParameter(cmd, "@insert_user", SqlDbType.NVarChar, Program.ProductName);
            AddInParameter(cmd, "@insert_date", SqlDbType.DateTime, DateTime.Now);
            AddInParameter(cmd, "@record_status", SqlDbType.Int, 1);
            // The output parameter receives @@IDENTITY from the same batch. The insert date is
            // also used as the update date.
            AddOutParameter(cmd, "@file_id", SqlDbType.Int, 4);

            //実行
            int ret = cmd.ExecuteNonQuery();

            //file_id
            if (ret > 0 && cmd.Parameters["@file_id"].Value != DBNull.Value)
                file_id = int.Parse(cmd.Parameters["@file_id"].Value.ToString());

            // The id is copied into file_id only when a row was inserted and the output value is
            // not null.
            return ret;
        }

        private int UpdateTransactionTableFileId(int file_id, SqlConnection conn, SqlTransaction trans)
        {
            //SQL作成
            string query = @"UPDATE NMCD_PREMIUM_EXEMPTION
                        SET
                         PDF_FILE_ID = @file_id,
                         PRINT_COUNT = ISNULL(PRINT_COUNT, 0) + 1,
                         UPDATE_USER = @update_user,
                         UPDATE_DATE = @update_date
                        WHERE ID = @ID
                        AND NENDO = @NENDO
                        AND SYAIN_CODE = @SYAIN_CODE
                        AND RECORD_STATUS = 1";

            // Links the new file id to the header row chosen at read time, matched by ID, year,
            // employee and active status. It also adds 1 to PRINT_COUNT, treating NULL as 0, so
            // the next run's barcode number moves forward.
            SqlCommand cmd = conn.CreateCommand();
            cmd.Transaction = trans;
            cmd.CommandText = query;
            AddInParameter(cmd, "@ID", SqlDbType.Int, ID);
            AddInParameter(cmd, "@NENDO", SqlDbType.Int, Nendo);
            AddInParameter(cmd, "@SYAIN_CODE", SqlDbType.NVarChar, SyainCode);
            AddInParameter(cmd, "@file_id", SqlDbType.Int, file_id);
            AddInParameter(cmd, "@update_user", SqlDbType.NVarChar, Program.ProductName);
            AddInDatetimeParameter(cmd, "@update_date", DateTime.Now);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds a typed parameter and then sets its value through the name indexer. The name
        /// therefore has to match the placeholder used in the SQL text.
        /// </summary>
        private void AddInParameter(SqlCommand cmd, string name, SqlDbType type, object value)
        {
            cmd.Parameters.Add(name, type);
            cmd.Parameters[name].Value = value;
        }

        /// <summary>
        /// Adds a parameter with an explicit size and marks it as output, so its value can be read
        /// after execution.
        /// </summary>
        private void AddOutParameter(SqlCommand cmd, string name, SqlDbType type, int size)
        {
            cmd.Parameters.Add(name, type, size);
            cmd.Parameters[name].Direction = ParameterDirection.Output;
        }

        /// <summary>
        /// DateTime.MinValue is stored as NULL, so an unset date does not reach the DateTime column
        /// as a real value.
        /// </summary>
        private void AddInDatetimeParameter(SqlCommand cmd, string name, DateTime value)
        {
            cmd.Parameters.Add(name, SqlDbType.DateTime);
            if (value == DateTime.MinValue)
                cmd.Parameters[name].Value = DBNull.Value;
            else
                cmd.Parameters[name].Value = value;
        }
        #endregion

        /// <summary>
        /// Builds a SQL Server connection string that uses the model's user name and password with
        /// integrated security turned off.
        /// </summary>
        private string GetDbConnectionString(DbConnectionDataModel dbConn)
        {
            // Each model value is inserted into the string as it is, with no escaping.
            string connectionString = string.Format(
                "Database={0};Server={1};uid={2};pwd={3};Integrated Security=false;", 
                dbConn.DbName, dbConn.ServerName, dbConn.DbUserName, dbConn.DbPassword);

            return connectionString;
        }
    }
}
