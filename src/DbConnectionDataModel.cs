/*
 * Holds the server, database, user name and password for one database connection.
 */
namespace MakeHokenryouKoujyoSinkokuPdf
{
    public class DbConnectionDataModel {
        public string ServerName;
        public string DbName;
        public string DbUserName;
        public string DbPassword;
    }
}
