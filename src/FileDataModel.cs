/*
 * Holds one file's metadata as public fields and builds its full name from the name and extension,
 * and the Serializable attribute lets standard serializers persist it.
 */
using System;

namespace MakeHokenryouKoujyoSinkokuPdf
{
    /// <summary>
    /// ファイル情報を格納するデータモデルクラス
    /// </summary>
    [Serializable]
    public class FileDataModel
    {
        /// <summary>
        /// The parameterless constructor chains to the numbered one, so no starts at 0.
        /// </summary>
        public FileDataModel() : this(0)
        {

        }

        public FileDataModel(int no)
        {
            this.no = no;
        }

        public int file_id = -1;
        public int no;
        public string file_name;
        public string extension;
        public DateTime file_create_date;
        public DateTime file_update_date;
        public long size;
        public DateTime insert_date;
        public DateTime update_date;
        public int record_status;

        /// <summary>
        /// 拡張子付きファイル名取得メソッド
        /// </summary>
        /// <returns>string.拡張子付きファイル名</returns>
        public string GetFileName()
        {
            // A missing name yields an empty string even when an extension is set.
            if (string.IsNullOrEmpty(file_name))
                return string.Empty;

            if (string.IsNullOrEmpty(extension))
                return file_name;

            // For example, report and pdf give report.pdf.
            return string.Format("{0}.{1}", file_name, extension);
        }
    }
}
