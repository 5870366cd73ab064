/*
 * Loads settings from setting.ini in the startup folder when an instance is constructed: Oracle
 * and SQL Server connection details, FTP details, the shop id and web-service values. Most entries
 * go through securitymanager.DESDecrypt with the class's key and IV, and the database entries are
 * assembled into connection strings. Each group is decrypted only when its leading entry is
 * non-empty; otherwise its fields keep the raw ini text or stay unset. Any exception is logged and
 * stops the reading of the remaining entries.
 */
using ZALLEVIO.Tool;
using System;
using System.Windows.Forms;

namespace DataRun
{
    /// <summary>
    /// 系统设置文件
    /// </summary>
    public class SettingManager
    {
        #region 变量定义
        /// <summary>
        /// 密钥
        /// </summary>
        public static string DES_KEY = "CHANGEKY";
        /// <summary>
        /// Used with DES_KEY in every decrypt call below; the ini values decrypt correctly only
        /// with the key and IV they were encrypted with.
        /// </summary>
        public static string DES_IV = "CHANGEIV";

        public iniFile ProfileFile;//配置文件
        public string OracleConnNST;// 系统使用连接数据库
        public string SqlServerConnNST;//系统备份链接数据库
        public string OracleConnZHNY;//综合营业连接数据库
        public string FtpIP, FtpDir, FtpUserName, FtpPass;//ftp信息
        /// <summary>
        /// Kept at 21 when the ini has no FtpPort entry, since the port conversion runs only inside
        /// the decrypt branch.
        /// </summary>
        public int FtpPort = 21;
        public string FileDirServer;// ftp备份目录
        public string WebsiteDirServer;// xml网站 相关备份
        public string ShopId;// 商家ID
        /// <summary>
        /// GetSetting always reassigns Appcode from the ini, so this value is replaced when the
        /// constructor runs unless an earlier read throws.
        /// </summary>
        public string Appcode = "123456789";
        public string PathTable;
        #endregion
        public SettingManager()
        {
            // The constructor reads the settings immediately, so every field is filled, or left at
            // its default, as soon as the object exists.
            ProfileFile = new iniFile(Application.StartupPath + "\\setting.ini");
            GetSetting();
        }

        public void GetSetting()
        {
            try
            {
                SecurityManager securitymanager = new SecurityManager();
                //系统使用链接数据库
                string dataServer = ProfileFile.GetValue("OracleDatabase", "ServerIP");
                string databaseName = ProfileFile.GetValue("OracleDatabase", "ServerName");
                string userName = ProfileFile.GetValue("OracleDatabase", "UserName");
                string password = ProfileFile.GetValue("OracleDatabase", "UserPass");
                // ServerIP decides for the whole group: when it is empty, none of the four values
                // is decrypted and OracleConnNST stays null.
                if (!string.IsNullOrEmpty(dataServer))
                {
                    //解密
                    dataServer = securitymanager.DESDecrypt(dataServer, DES_KEY, DES_IV);
                    databaseName = securitymanager.DESDecrypt(databaseName, DES_KEY, DES_IV);
                    userName = securitymanager.DESDecrypt(userName, DES_KEY, DES_IV);
                    password = securitymanager.DESDecrypt(password, DES_KEY, DES_IV);
                    // The port is fixed at 1521; only host, user, password and service name come
                    // from the ini.
                    this.OracleConnNST = string.Format("Host={0};Port=1521;User ID={1};Password={2};Service Name={3}", dataServer, userName, password, databaseName);
                }
                //综合营业链接数据库
                dataServer = ProfileFile.GetValue("OracleDatabaseZHNY", "ServerIP");
                databaseName = ProfileFile.GetValue("OracleDatabaseZHNY", "ServerName");
                userName = ProfileFile.GetValue("OracleDatabaseZHNY", "UserName");
                password = ProfileFile.GetValue("OracleDatabaseZHNY", "UserPass");
                // Same rule for the second Oracle database: an empty ServerIP leaves
                // OracleConnZHNY null.
                if (!string.IsNullOrEmpty(dataServer))
                {
                    //解密
                    dataServer = securitymanager.DESDecrypt(dataServer, DES_KEY, DES_IV);
                    databaseName = securitymanager.DESDecrypt(databaseName, DES_KEY, DES_IV);
                    userName = securitymanager.DESDecrypt(userName, DES_KEY, DES_IV);
                    password = securitymanager.DESDecrypt(password, DES_KEY, DES_IV);
                    this.OracleConnZHNY = string.Format("Host={0};Port=1521;User ID={1};Password={2};Service Name={3}", dataServer, userName, password, databaseName);
                }
                //备份链接数据库
                dataServer = ProfileFile.GetValue("SqlServerDatabase", "ServerIP");
                databaseName = ProfileFile.GetValue("SqlServerDatabase", "ServerName");
                userName = ProfileFile.GetValue("SqlServerDatabase", "UserName");
                password = ProfileFile.GetValue("SqlServerDatabase", "UserPass");
                if (!string.IsNullOrEmpty(dataServer))
                {
                    //解密
                    dataServer = securitymanager.DESDecrypt(dataServer, DES_KEY, DES_IV);
                    databaseName = securitymanager.DESDecrypt(databaseName, DES_KEY, DES_IV);
                    userName = securitymanager.DESDecrypt(userName, DES_KEY, DES_IV);
                    password = securitymanager.DESDecrypt(password, DES_KEY, DES_IV);
                    // SQL Server format: server, database, uid and pwd, with no port.
                    this.SqlServerConnNST = string.Format("server={0};database={1};uid={2};pwd={3}", dataServer, databaseName, userName, password);
                }
                //ftp信息
                string port = ProfileFile.GetValue("FtpInfo", "FtpPort");
                FtpIP = ProfileFile.GetValue("FtpInfo", "FtpIP");
                FtpUserName = ProfileFile.GetValue("FtpInfo", "FtpUserName");
                FtpDir = ProfileFile.GetValue("FtpInfo", "FtpDir");
                FtpPass = ProfileFile.GetValue("FtpInfo", "FtpPass");
                // The port entry decides for all FTP values: when it is empty, IP, user, directory
                // and password keep their raw ini text.
                if (!string.IsNullOrEmpty(port))
                {
                    port = securitymanager.DESDecrypt(port, DES_KEY, DES_IV);
                    FtpIP = securitymanager.DESDecrypt(FtpIP, DES_KEY, DES_IV);
                    FtpUserName = securitymanager.DESDecrypt(FtpUserName, DES_KEY, DES_IV);
                    FtpDir = securitymanager.DESDecrypt(FtpDir, DES_KEY, DES_IV);
                    FtpPass = securitymanager.DESDecrypt(FtpPass, DES_KEY, DES_IV);
                    DataConvert.ToInt32(port, ref FtpPort);
                }

                // These two directories are read as they stand and never decrypted.
                this.FileDirServer = ProfileFile.GetValue("FtpInfo", "FileDirServer");
                this.WebsiteDirServer = ProfileFile.GetValue("FtpInfo", "WebsiteDirServer");
                //店铺信息ShopId

                 ShopId = ProfileFile.GetValue("ShopInfo", "ShopId");
                if (!string.IsNullOrEmpty(ShopId))
                {
                    // An empty ShopId is left as read, without decrypting.
                    ShopId = securitymanager.DESDecrypt(ShopId, DES_KEY, DES_IV);
                    
                }
                //webservice
                Appcode = ProfileFile.GetValue("WebService", "Appcode");
                PathTable = ProfileFile.GetValue("WebService", "PathTable");
                //消息头
                if (!string.IsNullOrEmpty(Appcode))
                {
                    // PathTable is decrypted only when Appcode is non-empty; otherwise both keep
                    // their raw ini text.
                    PathTable = securitymanager.DESDecrypt(PathTable, DES_KEY, DES_IV);
                    Appcode = securitymanager.DESDecrypt(Appcode, DES_KEY, DES_IV);
                }
            }
            catch (Exception ex)
            {
                // Logged with an empty tag; fields read before the exception keep their values and
                // the rest stay at their defaults.
                Log.AddErrorLog("",ex);
            }
        }
    }
}
