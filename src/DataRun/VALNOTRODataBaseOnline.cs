/*
 * Runs scheduled jobs on an Oracle database that move table data through a shared file directory
 * and keep online orders, users, refunds and coupons up to date. WriteFile reads per-shop table
 * lists from VALNOTRO_SHOP and has DataFileUpload export each table's rows with TB_FLAG 0 as JSON
 * text files into a dated folder. The rows are flagged 2 during the export and 1 once it is done.
 * ReadFileToDataBase does the reverse: it loads JSON files from subfolders of VALNOTROUpload into
 * the table named in each file name, then moves each loaded file to a matching success folder.
 * Other jobs create order QR images, fill missing RSA key pairs, confirm refunds through the
 * WeChat Pay refund call, expire or release coupons, and send SMS to numbers read from a
 * spreadsheet. Most jobs build their own DBHelperOracle from the shared setting field and log
 * exceptions instead of throwing them.
 */
using DDTek.Oracle;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ThoughtWorks.QRCode.Codec;
using ZHWYKJ.File;

namespace DataRun
{
    /// <summary>
    /// 定时处理本地数据库准备好的线上数据
    /// </summary>
    public class VALNOTRODataBaseOnline
    {
        /// <summary>
        /// Supplies the connection strings and base directories read by the jobs in this class; it
        /// is created once for each instance and only read afterwards.
        /// </summary>
        SettingManager setting = new SettingManager();

        #region 上传本地数据到服务器

        /// <summary>
        /// 业务系统看不到线上的工作，需要自动定时处理
        /// </summary>
        public void WriteFile()
        {
            // Any failure while reading VALNOTRO_SHOP is logged under "UploadFile" and ends the
            // run. Failures for a single table are caught inside DataFileUpload, so one bad table
            // does not stop the remaining tables or shops.
            try
            {
                DBHelperOracle db = new DBHelperOracle(setting.OracleConnNST);
                string sql = "select ONLINE_TO_OFFLINE,SHOP_ID from VALNOTRO_SHOP";
                DataTable dtShop = db.ExecuteSelectCommand(sql);
                for (int i = 0; i < dtShop.Rows.Count; i++)
                {
                    string shopId = dtShop.Rows[i]["SHOP_ID"].ToString();
                    // ONLINE_TO_OFFLINE holds a comma-separated list of table names. For example,
                    // "YPDMK,RYDAB" gives two exports for that shop, while a null or empty value
                    // skips the shop.
                    string tableNames = dtShop.Rows[i]["ONLINE_TO_OFFLINE"].ToString();
                    if (!string.IsNullOrEmpty(tableNames))
                    {
                        // Split keeps empty entries and surrounding spaces. For example, "A,,B"
                        // yields an empty name in the middle, which fails the table-name check in
                        // DataFileUpload and is logged.
                        string[] tableNameArray = tableNames.Split(',');
                        for (int j = 0; j < tableNameArray.Length; j++)
                        {
                            string tableName = tableNameArray[j];
                            DataFileUpload(tableName, shopId);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.AddErrorLog("UploadFile", ex);
            }
        }
        
        /// <summary>
        /// 将本地数据批量生成文件并且上传到ftp
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="shopId"></param>
        private void DataFileUpload(string tableName, string shopId)
        {
            // The whole export sits in one try block. If an exception occurs after rows have been
            // moved to TB_FLAG 2, those rows stay at 2 and are exported again on the next run.
            try
            {
                DBHelperOracle db = new DBHelperOracle(setting.OracleConnNST);
                // Today's date in yyyyMMdd form names the export folder under VALNOTRODownload, so
                // each day's files are kept together.
                string ftpYmd = DateTime.Now.ToString("yyyyMMdd");
                //ftp总目录
                string ftpServerBase = setting.FileDirServer + "VALNOTRODownload/" + ftpYmd + "/";
                // The folder is created even when no rows turn out to be pending. DirectoryDelete
                // removes such empty folders on a later day, because it spares only today's
                // folder.
                if (!Directory.Exists(ftpServerBase))
                {
                    Directory.CreateDirectory(ftpServerBase);
                }
                //待读取的数据库表的字段
                string rows = "*";

                //线下的配码看不到，只能看到没有上线的配码，必须下载表头
                switch (tableName.ToUpper())
                {
                    // For YPDMK only these four columns are exported. Every other table falls
                    // through to "*" and exports all of its columns.
                    case "YPDMK":
                        rows = "SHOP_ID,YPID,YP_ONLINE_FLAG,YP_IMAGE";
                        break;
                    default:
                        break;

                }

                // The table name and the column list are pasted into the SQL text, because
                // identifiers cannot be bound as parameters. The name must start with a letter or
                // underscore and may contain only letters, digits, _, $, # or a dot. A failing
                // name is logged and skipped before any statement runs.
                if (!Regex.IsMatch(tableName, @"^[A-Za-z_][A-Za-z0-9_$#.]*$"))
                {
                    Log.AddErrorLog("UploadFile", "表名不合法：" + tableName);
                    return;
                }

                string sql = string.Format("select {1} from {0} where TB_FLAG=2 and SHOP_ID=:SHOP_ID",
                    tableName, rows);
                // This one parameter array binds SHOP_ID for the select and is reused for the
                // final update that sets TB_FLAG 1.
                OracleParameter[] op = new OracleParameter[] {
                    new OracleParameter(":SHOP_ID",shopId)
                };
                //先把待上传的数据标为2（上传中），只导出和标记这些数据，其间新写入的数据留到下次
                db.ExecuteNonQuery(string.Format("update {0} set TB_FLAG=2 where TB_FLAG=0 and SHOP_ID=:SHOP_ID", tableName), new OracleParameter(":SHOP_ID", shopId));
                // The select runs after the update that moves TB_FLAG 0 rows to 2. It therefore
                // reads the batch just marked, plus any rows left at 2 by an earlier run that
                // stopped before its final update. Rows written while the export is running keep
                // TB_FLAG 0 and wait for the next run.
                DataTable dt = db.ExecuteSelectCommand(sql, op);
                // An empty batch writes no file and changes no flags, because nothing was moved to
                // 2.
                if (dt == null || dt.Rows.Count <= 0)
                {
                    return;
                }
                dt = Utilities.CopyDt(dt);
                // Json.NET writes a DataTable as an array of row objects. ReadFileToDataBase reads
                // that same shape back with DeserializeObject<DataTable>.
                string json = JsonConvert.SerializeObject(dt);
                // The name is made of the shop id padded to at least three digits, the table name
                // and a seconds timestamp. For example, shop "7" and table YPDMK give
                // "007-YPDMK-<yyyyMMddHHmmss>.txt". The loader splits names on '-' to recover the
                // shop id and the table, and PadLeft never shortens a longer id.
                string fileName = shopId.PadLeft(3, '0') + "-" + tableName + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
                string localFile = ftpServerBase + fileName;
                // AppendAllText creates the file, or appends to an existing file that has the same
                // name.
                File.AppendAllText(localFile, json);

                //更新本地，上传过的数据标记
                sql = string.Format("update {0} set TB_FLAG=1,TB_RQ=SYSDATE where TB_FLAG=2 and SHOP_ID=:SHOP_ID", tableName);

                // Moves the exported batch from 2 to 1 and stamps TB_RQ. If this fails, only a log
                // entry is written, and the rows stay at 2 to be exported again in a new file next
                // time.
                bool flagRun = db.ExecuteNonQuery(sql, op);
                if (!flagRun)
                {
                    Log.AddErrorLog("更新数据失败", "将本地数据生成文件成功，运行sql失败，sql：" + sql);
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorLog("UploadFile", ex);
            }
        }
        #endregion

        #region 处理线上下载文件到本地数据库
        /// <summary>
        /// 下载ftp上的文件到本地，并将数据更新到数据
        /// </summary>
        public void ReadFileToDataBase()
        {
            try
            {
                // Empty dated folders from earlier days are removed under both the upload and the
                // download roots before any files are read.
                DirectoryDelete();
                DBHelperOracle dbOracle = new DBHelperOracle(setting.OracleConnNST);
                // Each subdirectory here is treated as one source folder, and its name is reused
                // for the matching folder under VALNOTROUploadSuccess.
                string ftpDataServerBase = setting.FileDirServer + "VALNOTROUpload/";//各地州系统文件目录
                string fileServerSuccessBase = setting.FileDirServer + "VALNOTROUploadSuccess/";//成功后移到的目录

                if (!Directory.Exists(ftpDataServerBase))
                {
                    Directory.CreateDirectory(ftpDataServerBase);
                }
                if (!Directory.Exists(fileServerSuccessBase))
                {
                    Directory.CreateDirectory(fileServerSuccessBase);
                }
                // Only subdirectories are walked, so files placed directly in VALNOTROUpload are
                // never read.
                DirectoryInfo d = new DirectoryInfo(ftpDataServerBase);
                DirectoryInfo[] dic = d.GetDirectories();
                foreach (DirectoryInfo dirInfo in dic)
                {
                    // An empty filter makes GetFileList return every file in the folder, or an
                    // empty array if the folder is gone.
                    FileInfo[] files = GetFileList(dirInfo.FullName, "");
                    // The reader and the stream are declared once per folder and reassigned for
                    // each file. The finally block closes them after every read attempt.
                    FileStream fileStream = null;
                    StreamReader sr = null;


                    if (!Directory.Exists(fileServerSuccessBase + dirInfo.Name))
                    {
                        Directory.CreateDirectory(fileServerSuccessBase + dirInfo.Name);
                    }
                    foreach (FileInfo file in files)
                    {
                        try
                        {
                            //得到每个文件，写到每个文件中
                            string content = string.Empty;
                            try
                            {
                                fileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read);
                                // EncodingManager.GetType chooses the encoding used to read each
                                // file's path.
                                sr = new StreamReader(fileStream, EncodingManager.GetType(file.FullName));
                                content = sr.ReadToEnd();
                            }
                            catch (Exception ex)
                            {
                                Log.AddErrorLog("DownloadFile", ex);
                                // The finally block still runs before the continue, so the handles
                                // are closed. The unreadable file stays where it is and is tried
                                // again next run.
                                continue;//读不出的文件留到下次
                            }
                            finally
                            {
                                if (sr != null)
                                {
                                    sr.Close();
                                }

                                if (fileStream != null)
                                {
                                    fileStream.Close();
                                }
                            }
                            // An empty file skips the database entirely and goes straight to the
                            // else branch, which moves it to the success folder.
                            if (!string.IsNullOrEmpty(content))
                            {
                                DataTable dt = JsonConvert.DeserializeObject<DataTable>(content);
                                DataColumn column = new DataColumn();
                                //获取文件名中的shopId赋值给datatable
                                column.DefaultValue = file.Name.Split('-')[0];
                                // If the JSON rows already carry SHOP_ID, the shop id from the
                                // file name goes into SHOP_ID_NST instead, leaving the row's own
                                // value untouched.
                                if (dt.Columns.Contains("SHOP_ID"))
                                {
                                    column.ColumnName = "SHOP_ID_NST";
                                }
                                else
                                {
                                    column.ColumnName = "SHOP_ID";
                                }
                                dt.Columns.Add(column);
                                // Loaded rows get TB_FLAG 1 and the current TB_RQ, so the export
                                // in DataFileUpload, which picks TB_FLAG 0, does not send them
                                // back. This branch expects a TB_RQ column as well; if it is
                                // missing, the exception is logged by the per-file catch and the
                                // file stays in place.
                                if (dt.Columns.Contains("TB_FLAG"))
                                {
                                    for (int i = 0; i < dt.Rows.Count; i++)
                                    {
                                        dt.Rows[i]["TB_FLAG"] = "1";//不再需要日后上传
                                        dt.Rows[i]["TB_RQ"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                }
                                else
                                {
                                    // When TB_FLAG is missing, both TB_FLAG and TB_RQ are added as
                                    // columns whose default values fill every row. TB_RQ is stored
                                    // as "yyyy-MM-dd HH:mm:ss" text.
                                    column = new DataColumn();
                                    column.DefaultValue = "1";
                                    column.ColumnName = "TB_FLAG";
                                    dt.Columns.Add(column);
                                    column = new DataColumn();
                                    column.DefaultValue = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                    column.ColumnName = "TB_RQ";
                                    dt.Columns.Add(column);
                                }
                                // The second '-' segment, upper-cased, names the target table. A
                                // file name without '-' throws here, and the per-file catch logs
                                // it and leaves the file in place.
                                string tableName = file.Name.Split('-')[1].ToUpper();
                                // This is the same identifier check as in the export. A rejected
                                // file is logged and left in place, so it is rejected again on
                                // every run.
                                if (!Regex.IsMatch(tableName, @"^[A-Za-z_][A-Za-z0-9_$#.]*$"))
                                {
                                    Log.AddErrorLog("ReadFileToDataBase", "表名不合法：" + tableName);
                                    continue;
                                }


                                // The boolean returned by BatchInsertUpdate alone decides whether
                                // the file is moved.
                                bool flagRun = dbOracle.BatchInsertUpdate(dt, tableName);


                                // Only a successful load moves the file. A failed load is logged
                                // and leaves the file in place, so it is loaded again next run.
                                if (flagRun)
                                {
                                    //修改成功后转移文件到成功目录下
                                    File.Move(file.FullName, fileServerSuccessBase + dirInfo.Name + "/" + file.Name);
                                }
                                else
                                {
                                    Log.AddErrorLog("ReadFileToDataBase", "入库sql失败");
                                }
                            }
                            else
                            {
                                // File.Move throws if the target name already exists in the
                                // success folder; the per-file catch logs this and leaves the file
                                // where it is.
                                File.Move(file.FullName, fileServerSuccessBase + dirInfo.Name + "/" + file.Name);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors from parsing, splitting the name, loading or moving are
                            // logged here, and processing goes on with the next file in the
                            // folder.
                            Log.AddErrorLog("DownloadFile", ex);
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorLog("ReadFileToDataBase", ex);
            }
        }

        /// <summary>
        /// 删除服务器中多余的文件夹
        /// </summary>
        private void DirectoryDelete()
        {
            try
            {
                // A folder is kept while it holds files or while its name is today's yyyyMMdd.
                // Only empty folders from other days are deleted.
                string dirPath = setting.FileDirServer + "/VALNOTROUpload/";
                string date = DateTime.Now.ToString("yyyyMMdd");
                DirectoryInfo d = new DirectoryInfo(dirPath);
                // If the upload root is missing, GetDirectories throws. The catch logs it, which
                // also skips the cleanup of the download root.
                DirectoryInfo[] direct = d.GetDirectories();
                foreach (DirectoryInfo item in direct)
                {
                    FileInfo[] files = item.GetFiles();
                    if (files.Length <= 0 && item.Name != date)
                    {
                        item.Delete();
                    }
                }
                dirPath = setting.FileDirServer + "/VALNOTRODownload/";
                d = new DirectoryInfo(dirPath);
                direct = d.GetDirectories();
                foreach (DirectoryInfo item in direct)
                {
                    FileInfo[] files = item.GetFiles();
                    if (files.Length <= 0 && item.Name != date)
                    {
                        item.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorLog("ReadFileToDataBase", ex);
            }
        }
        #endregion

        #region 处理线上二维码
        /// <summary>
        /// 定制处理已经支付但还没生成URL的订单二维码
        /// </summary>
        public void OrderQRCode()
        {
            try
            {
                DBHelperOracle db = new DBHelperOracle(setting.OracleConnNST);
                // Selects orders whose ORDER_FLAG is not '0' and that have no CODE_URL yet. Once
                // an order's URL is saved, it drops out of later runs.
                string sql = "select PH from SALE_ONLINE where ORDER_FLAG<>'0' and CODE_URL is null";
                DataTable dt = db.ExecuteSelectCommand(sql);
                // The relative form, OrderCode/<yyyy>/<yyyyMMdd>/, is what gets stored in
                // CODE_URL. The image itself is written under WebsiteDirServer + "Upload/".
                string localFileWebdir = "OrderCode/" + DateTime.Now.ToString("yyyy") + "/" + DateTime.Now.ToString("yyyyMMdd") + "/";
                string imgLocalDir = setting.WebsiteDirServer + "Upload/" + localFileWebdir;
                if (!Directory.Exists(imgLocalDir))
                {
                    Directory.CreateDirectory(imgLocalDir);
                }
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string ph = dt.Rows[i]["PH"].ToString();
                    // A millisecond timestamp plus the row index keeps names distinct within one
                    // run. For example, row 3 gives "<yyyyMMddHHmmssfff>3.jpg".
                    string fileName = DateTime.Now.ToString("yyyyMMddHHmmssfff") + i.ToString() + ".jpg";
                    string fileLocalUrl = imgLocalDir + fileName;
                    // The image encodes the order's PH. If creation fails, the row keeps a null
                    // CODE_URL and is tried again next run.
                    bool flagCreate = QRCodeCreate.Create(ph, "Byte", "H", "", fileLocalUrl);
                    if (flagCreate)
                    {
                        sql = "update SALE_ONLINE set CODE_URL=:CODE_URL where PH=:PH ";
                        OracleParameter[] op = new OracleParameter[] {
                                new OracleParameter(":PH",ph),
                                new OracleParameter(":CODE_URL",localFileWebdir+fileName),
                            };
                        // A failed update leaves the image on disk while CODE_URL stays null, so
                        // the next run writes a new image for the same PH.
                        flagCreate = db.ExecuteNonQuery(sql, op);
                        if (!flagCreate)
                        {
                            Log.AddErrorLog("OrderQRCode", "sql运行失败");
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.AddErrorLog("OrderQRCode", ex);
            }
        }
        #endregion

        #region 用户登陆线上生成公私钥
        /// <summary>
        /// 定时处理没有公钥和私钥的线上登陆用户
        /// </summary>
        public void PublickPrivate_Key()
        {
            // This job has no try/catch, so database or key-generation exceptions reach the caller
            // and stop the remaining rows.
            DBHelperOracle db = new DBHelperOracle(setting.OracleConnNST);
            // Only PRIVATE_KEY is tested, so a user that has a public key but no private key also
            // gets a new pair.
            string sql = "select SHOP_ID,RYID,NAME from RYDAB where PRIVATE_KEY is null";
            DataTable dt = db.ExecuteSelectCommand(sql);

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Each row gets a fresh key pair. The private key is converted from XML to PKCS#8,
                // and the public key is converted to PEM and then passed through
                // RSAPublicKeyFormatRemove before both are stored.
                RSAKey key = SecurityManager.RSAGenerateKeys();
                string privateKey= SecurityManager.RSAPrivateKeyXmlToPkcs8(key.PrivateKey);
                string publicKey = SecurityManager.RSAPublicKeyXmlToPem(key.PublicKey);
                publicKey = SecurityManager.RSAPublicKeyFormatRemove(publicKey);
                // The row is matched on SHOP_ID, RYID and NAME together, so every row sharing all
                // three values receives the same pair.
                sql = "update RYDAB set PRIVATE_KEY=:PRIVATE_KEY,PUBLIC_KEY=:PUBLIC_KEY where SHOP_ID=:SHOP_ID and RYID=:RYID and NAME=:NAME";
                OracleParameter[] op = new OracleParameter[] {
                    new OracleParameter(":SHOP_ID",dt.Rows[i]["SHOP_ID"].ToString()),
                     new OracleParameter(":RYID",dt.Rows[i]["RYID"].ToString()),
                      new OracleParameter(":NAME",dt.Rows[i]["NAME"].ToString()),
                    new OracleParameter(":PRIVATE_KEY",privateKey),
                    new OracleParameter(":PUBLIC_KEY",publicKey)
                };
                bool flagRun = db.ExecuteNonQuery(sql, op);
                if (!flagRun)
                {
                    Log.AddErrorLog("PublickPrivate_Key", "用户生成公钥私钥sql出错");
                }
            }
        }
        #endregion

        #region 退款确认
        /// <summary>
        /// 定时处理退款
        /// </summary>
        public void orderRefundConfirm()
        {
            try
            {
                DBHelperOracle db = new DBHelperOracle(setting.OracleConnNST);
                // Pending refunds are rows with FLAG_CONFIRM=0, joined to the sale by PH and to
                // the card by HYKBH. A refund without a matching HYK row is never selected.
                string sql = "select R.REFUND_ID,R.REFUND_FEE,R.PH,R.TRANSACTION_ID,R.TOTAL_FEE,S.SHOP_ID,R.HYKBH,H.HYKH,S.JF from SALE_ONLINE_BILL_REFUND R,SALE_ONLINE S,HYK H where S.PH=R.PH and R.HYKBH=H.HYKBH and R.FLAG_CONFIRM=0";
                DataTable dt = db.ExecuteSelectCommand(sql);


                // The payment settings are read once per run under "znxg". If no active row
                // exists, wxData is null, and each row's refund call then throws inside the
                // per-row catch and is logged.
                WxData wxData = GetWxData(FLAG_PAYMENT_ZNXG);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        string transactionId = dt.Rows[i]["TRANSACTION_ID"].ToString();
                        string refundFee = dt.Rows[i]["REFUND_FEE"].ToString();
                        string totalFee = dt.Rows[i]["TOTAL_FEE"].ToString();
                        string refundId = dt.Rows[i]["REFUND_ID"].ToString();
                        string ph = dt.Rows[i]["PH"].ToString();
                        string shopId = dt.Rows[i]["SHOP_ID"].ToString();
                        string hykbh = dt.Rows[i]["HYKBH"].ToString();
                        string hykh = dt.Rows[i]["HYKH"].ToString();
                        string jf = dt.Rows[i]["JF"].ToString();
                        string refundFlag = "2";// 退款状态(0-提交失败;1-全额退款;2-部分退款)

                        string orderStatusFlag = "4";
                        // When the refund equals the order total, REFUND_FLAG becomes 1 and
                        // ORDER_FLAG 5. Otherwise the refund is partial and the values stay 2 and
                        // 4.
                        if (Convert.ToDouble(refundFee) == Convert.ToDouble(totalFee))
                        {
                            refundFlag = "1";
                            orderStatusFlag = "5";
                        }
                        // Amounts are sent in fen as whole numbers, and the cast drops any
                        // fraction. For example, "25.50" gives "2550", and "12.345" gives 1234.
                        string txtTotalFee = ((int)(Convert.ToDecimal(totalFee) * 100)).ToString();  //订单金额,以分为单位
                        string txtRefundFee = ((int)(Convert.ToDecimal(refundFee) * 100)).ToString();  //退款金额,以分为单位
                        DataTable dtResult = WxAPI.WxPayApi.Refund("", transactionId, refundId, txtTotalFee, txtRefundFee,
                            wxData.MCH_ID, wxData.APP_ID, wxData.MCH_ID, wxData.MCH_KEY,
                            wxData.SSLCERT, wxData.SSLCERT_PASSWORD);

                        // An empty result writes nothing, and the refund stays at FLAG_CONFIRM 0
                        // to be sent again next run.
                        if (dtResult.Rows.Count > 0)
                        {
                            // return_code and result_code must both be SUCCESS, and a refund_id
                            // must come back. Otherwise the row is logged and left at FLAG_CONFIRM
                            // 0.
                            if (dtResult.Rows[0]["return_code"].ToString() != "SUCCESS")
                            {
                                Log.AddErrorLog("GroupBuy-wx_orderRefundConfirm", "退款时报错：refundId:" + refundId + "--------" + dtResult.Rows[0]["return_msg"].ToString());
                                continue;
                            }
                            if (dtResult.Rows[0]["result_code"].ToString() != "SUCCESS")
                            {
                                Log.AddErrorLog("GroupBuy-wx_orderRefundConfirm", "退款时报错：refundId:" + refundId + "------" + dtResult.Rows[0]["err_code_des"].ToString());
                                continue;
                            }
                            string refundIdWx = dtResult.Rows[0]["refund_id"].ToString();
                            if (string.IsNullOrEmpty(refundIdWx))
                            {
                                Log.AddErrorLog("GroupBuy-wx_orderRefundConfirm", "退款时报错：refundId:" + refundId + "------refundIdWx为空");
                                continue;
                            }

                            // Each key is a statement's SQL text, so the five statements collected
                            // here must all have distinct text. ExecuteNonQueryNum then runs them
                            // as one group.
                            Dictionary<string, OracleParameter[]> sqlStr = new Dictionary<string, OracleParameter[]>();

                            //会员卡异动表 SHOP_ID,INFO,HYKBH,HYKH,PH,JE,DJ,SL,HJJG,HJSX,RQ,BEIZHU,CZY,JF,JFZQ,JFQK,SJFK,ZSJE,ZKJE,DZKJE,YHKBH,LJJF,CJRQ,TB_FLAG)
                            //会员卡异动表插入数据
                            sql = "insert into HYK_FINANCE (SHOP_ID,INFO,PH,JE,HYKBH,HYKH,RQ,CZY,ZSJE,BEIZHU,TB_FLAG) values ";
                            sql += " (:SHOP_ID,:INFO,:PH,:JE,:HYKBH,:HYKH,SYSDATE,:CZY,:ZSJE,:BEIZHU,:TB_FLAG)";
                            // The HYK_FINANCE row records the refund amount with ZSJE 0 and
                            // TB_FLAG 0. If HYK_FINANCE is listed for the shop in
                            // ONLINE_TO_OFFLINE, DataFileUpload will export this row.
                            OracleParameter[] op = new OracleParameter[] {
                                    new OracleParameter(":SHOP_ID",shopId),
                                new OracleParameter(":INFO","销售退货"),
                                new OracleParameter(":PH",ph),
                                new OracleParameter(":JE",refundFee),
                                new OracleParameter(":HYKBH",hykbh),
                                new OracleParameter(":HYKH",hykh),
                                new OracleParameter(":CZY","系统退款"),
                                 new OracleParameter(":ZSJE","0"), //卡余额
                                new OracleParameter(":BEIZHU","微信退款"),
                                new OracleParameter(":TB_FLAG","0")
                            };
                            sqlStr.Add(sql, op);

                            sql = @"update SALE_ONLINE set REFUND_FEE=:REFUND_FEE,REFUND_TIME=SYSDATE,REFUND_FLAG=:REFUND_FLAG,ORDER_FLAG=:ORDER_FLAG where PH=:PH";
                            op = new OracleParameter[] {
                                    new OracleParameter(":PH",ph),
                                    new OracleParameter(":REFUND_FEE",refundFee),
                                new OracleParameter(":REFUND_FLAG",refundFlag),
                                new OracleParameter(":ORDER_FLAG",orderStatusFlag)
                                };
                            sqlStr.Add(sql, op);

                            //修改退款表的退款状态
                            sql = "update SALE_ONLINE_BILL_REFUND set FLAG_CONFIRM=1,REFUND_TRANSACTION_ID=:REFUND_TRANSACTION_ID,TIME_REFUND=SYSDATE where REFUND_ID=:REFUND_ID";
                            // This sets FLAG_CONFIRM to 1, which keeps the refund out of later
                            // runs. It also saves the refund id returned by the payment call.
                            op = new OracleParameter[] {
                                    new OracleParameter(":REFUND_TRANSACTION_ID",refundIdWx),
                                    new OracleParameter(":REFUND_ID",refundId),
                                };
                            sqlStr.Add(sql, op);
                            //退款完成退回积分，重新计算会员卡积分
                            sql = "update HYK set XYJF=XYJF-:JF,XFJF=XFJF-:JF where HYKBH=:HYKBH and TYBZ='否'";
                            // The sale's points JF are subtracted from both XYJF and XFJF, but
                            // only on cards whose TYBZ is '否'.
                            op = new OracleParameter[] {
                                    new OracleParameter(":HYKBH",hykbh),
                                new OracleParameter(":JF",jf)
                                };
                            sqlStr.Add(sql, op);
                            //添加积分记录
                            //退款后取消审核积分，会员卡积分表要插入卡余额，线上销售退款不开卡卡余额都为0
                            sql = @"insert into HYK_JFJL (SHOP_ID,HYKBH,HYKH,INFO,PH,RQ,CZY,JF,SYJF,BEIZHU,TB_FLAG) values( :SHOP_ID,:HYKBH,:HYKH,:INFO,:PH,SYSDATE,:CZY,:JF,(select XYJF from HYK where HYKBH=:HYKBH),:BEIZHU,:TB_FLAG)";
                            // The points are written with a leading minus sign. For example, jf
                            // "30" is stored as "-30". SYJF is filled by a subquery on the card's
                            // XYJF.
                            op = new OracleParameter[] {
                                    new OracleParameter(":SHOP_ID",shopId),
                                    new OracleParameter(":HYKBH",hykbh),
                                new OracleParameter(":HYKH",hykh),
                                new OracleParameter(":PH",ph),
                                 new OracleParameter(":INFO","销售退款"),
                                    new OracleParameter(":CZY","微信小程序"),
                                     new OracleParameter(":JF","-"+jf),
                                    new OracleParameter(":BEIZHU",""),
                                    new OracleParameter(":TB_FLAG","0")
                                };
                            sqlStr.Add(sql, op);

                            // A result of 0 or less triggers exactly one retry of the whole group.
                            // A second failure is only logged, even though the payment refund has
                            // already succeeded by this point.
                            int res = db.ExecuteNonQueryNum(sqlStr);
                            if (res <= 0)
                            {
                                res = db.ExecuteNonQueryNum(sqlStr);
                                if (res <= 0)
                                {
                                    Log.AddErrorLog("GroupBuy-wx_orderRefundConfirm", "退款成功，sql运行失败，请及时处理。");
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        Log.AddErrorLog("GroupBuy-orderConfirm", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorLog("GroupBuy-orderConfirm", ex);
            }
        }

        /// <summary>
        /// 直接调退款xml请求，请求时读微信的配置信息
        /// </summary>
        /// <param name="flagPayment"></param>
        /// <returns></returns>
        public WxData GetWxData(string flagPayment)
        {
            // Only rows with FLAG=1 for the given payment key qualify, and when several match, the
            // first row returned is used.
            string sql = "select APP_ID,APP_SECRET,MCH_ID,MCH_KEY,SSLCERT,SSLCERT_PASSWORD,NOTIFY_URL from WX_PARAM where FLAG_PAYMENT=:FLAG_PAYMENT and FLAG=1";
            OracleParameter[] op = new OracleParameter[] {
                new OracleParameter(":FLAG_PAYMENT",flagPayment)
            };
            // The settings come through OracleConnZHNY, unlike the other jobs, which use
            // OracleConnNST.
            DBHelperOracle db = new DBHelperOracle(setting.OracleConnZHNY);
            DataTable dt = db.ExecuteSelectCommand(sql, op);
            if (dt.Rows.Count <= 0)
            {
                return null;
            }
            WxData model = new WxData();
            model.APP_ID = dt.Rows[0]["APP_ID"].ToString();
            model.APP_SECRET = dt.Rows[0]["APP_SECRET"].ToString();
            model.MCH_ID = dt.Rows[0]["MCH_ID"].ToString();
            model.MCH_KEY = dt.Rows[0]["MCH_KEY"].ToString();
            // The certificate bytes are taken only when the column is non-null and its text form
            // is not empty; otherwise SSLCERT stays null. The cast requires the column to come
            // back as byte[].
            if (dt.Rows[0]["SSLCERT"] != DBNull.Value && !string.IsNullOrEmpty(dt.Rows[0]["SSLCERT"].ToString()))
            {
                model.SSLCERT = (byte[])dt.Rows[0]["SSLCERT"];
            }
            model.SSLCERT_PASSWORD = dt.Rows[0]["SSLCERT_PASSWORD"].ToString();
            model.NOTIFY_URL = dt.Rows[0]["NOTIFY_URL"].ToString();
            return model;
        }
        /// <summary>
        /// These are the values matched against WX_PARAM.FLAG_PAYMENT. The refund job passes
        /// FLAG_PAYMENT_ZNXG.
        /// </summary>
        public static string FLAG_PAYMENT_ZNXG = "znxg";
        public static string FLAG_PAYMENT_VALNOTRO = "valnotro";
        #endregion

        #region 电子券过期处理
        /// <summary>
        /// 电子券过期后更新电子券状态
        /// </summary>
        public void EcouponOver()
        {
            try
            {
                DBHelperOracle db = new DBHelperOracle(setting.OracleConnNST);
                // A single statement moves state-1 coupons whose TIME_LIMIT_END has passed to
                // state 3, with FLAG_OVER 1 and TIME_OVER set. Its result is not checked.
                string sql = "update VALNOTRO_ECOUPON set FLAG_STATE=3,FLAG_OVER=1,TIME_OVER=SYSDATE where FLAG_STATE=1 and TIME_LIMIT_END<=SYSDATE";
                db.ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                Log.AddErrorLog("EcouponOver", ex);
            }
        }

        /// <summary>
        /// 取消之前扣除的电子券
        /// </summary>
        public void EcouponReSet()
        {
            try
            {
                DBHelperOracle db = new DBHelperOracle(setting.OracleConnNST);
                // Coupons tied to sales still at ORDER_FLAG 0 with this FEE_TYPE are set back to
                // state 1. Oracle stores the empty strings written here as NULL.
                string sql = "select PH,ECOUPON_ID from SALE_ONLINE where FEE_TYPE='微支付' and ECOUPON_ID is not null and ORDER_FLAG=0";
                DataTable dt = db.ExecuteSelectCommand(sql);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string ecouponId = dt.Rows[i]["ECOUPON_ID"].ToString();
                    sql = "update VALNOTRO_ECOUPON set FLAG_STATE=1,FLAG_USED='',PH='',TIME_USE='' where ECOUPON_ID=:ECOUPON_ID";
                    OracleParameter[] op = new OracleParameter[] {
                        new OracleParameter(":ECOUPON_ID",ecouponId)
                    };
                    bool flagRun = db.ExecuteNonQuery(sql, op);
                    if (!flagRun)
                    {
                        Log.AddErrorLog("EcouponReSet", "取消扣除的优惠券sql失败");
                    }
                }


                // The same query is read again and the same reset runs over its fresh result.
                sql = "select PH,ECOUPON_ID from SALE_ONLINE where FEE_TYPE='微支付' and ECOUPON_ID is not null and ORDER_FLAG=0";
                dt = db.ExecuteSelectCommand(sql);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string ecouponId = dt.Rows[i]["ECOUPON_ID"].ToString();
                    sql = "update VALNOTRO_ECOUPON set FLAG_STATE=1,FLAG_USED='',PH='',TIME_USE='' where ECOUPON_ID=:ECOUPON_ID";
                    OracleParameter[] op = new OracleParameter[] {
                        new OracleParameter(":ECOUPON_ID",ecouponId)
                    };
                    bool flagRun = db.ExecuteNonQuery(sql, op);
                    if (!flagRun)
                    {
                        Log.AddErrorLog("EcouponReSet", "取消扣除的优惠券sql失败");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorLog("EcouponOver", ex);
            }
        }
        #endregion

        #region 发送短信

        public void SmsSend()
        {
            try
            {
                // Reads sheet "发送前" from a fixed workbook. The column "手机号码" holds the numbers to
                // send to.
                DataTable dt = ZHWYKJ.Office.ExcelManager.GetExcelData(@"G:\示例省\示例公司\线下店\04_设计方案\发送短信\短信发送.XLS", "发送前");
                int count = 0;
                DataTable dtAfter = dt.Clone();
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // count includes every row, even blank numbers and failed sends, so the final
                    // log entry reports rows read rather than messages sent.
                    count++;
                    string tel = dt.Rows[i]["手机号码"].ToString();
                    if (!string.IsNullOrEmpty(tel))
                    {
                        // A failed send is logged and skipped. Only successful rows are copied
                        // into dtAfter and appended to sb.
                        bool flagSend = SendSms.sendSms(tel, "", "示例商城", "SMS_TEMPLATE_CODE");
                        if (!flagSend)
                        {
                            Log.AddErrorLog("短信发送失败", "阿里云调用失败：" + tel);
                            continue;
                        }
                        Log.AddErrorLog("短信发送成功", "发送手机号码：" + tel);
                        dtAfter.ImportRow(dt.Rows[i]);
                        sb.Append(tel + ",");
                    }
                }
                Log.AddErrorLog("短信发送成功", "共：" + count.ToString());
                Log.AddErrorLog("短信发送成功", JsonConvert.SerializeObject(dt));
                Log.AddErrorLog("短信发送成功", sb.ToString());
                // The successful rows are written to sheet "发送后" of the same workbook.
                ZHWYKJ.Office.ExcelManager.WriteExcel(dtAfter, @"G:\示例省\示例公司\线下店\04_设计方案\发送短信\短信发送.XLS", "发送后");
            }
            catch (Exception ex)
            {
                Log.AddErrorLog("短信发送成功", ex);
            }
        }

        #endregion
        /// <summary>
        /// 查找文件的方法
        /// </summary>
        /// <param name="dir"> 要查找的路径 </param>
        /// <param name="filter"> 查找的类型 eg: *.* "*.cs"</param>
        public static System.IO.FileInfo[] GetFileList(string dir, string filter)
        {
            // A missing directory returns an empty array rather than throwing, so callers can loop
            // over the result without checking.
            System.IO.FileInfo[] allFile = new System.IO.FileInfo[0];
            if (!System.IO.Directory.Exists(dir))
            {
                return allFile;
            }
            System.IO.DirectoryInfo fileDir = new System.IO.DirectoryInfo(dir);
            // A null, empty or "*.*" filter lists every file. Any other value is passed to
            // GetFiles as a search pattern such as "*.cs".
            if (string.IsNullOrEmpty(filter) || filter == "*.*")
            {
                allFile = fileDir.GetFiles();
            }
            else
            {
                allFile = fileDir.GetFiles(filter);
            }
            return allFile;
        }
    }
    /// <summary>
    /// Holds one WX_PARAM row as filled by GetWxData. SSLCERT stays null when the column is empty.
    /// The refund call takes MCH_ID, APP_ID, MCH_KEY, SSLCERT and SSLCERT_PASSWORD from it, while
    /// APP_SECRET and NOTIFY_URL are filled but not used in this class.
    /// </summary>
    public class WxData
    {
        public string APP_ID { get; set; }
        public string APP_SECRET { get; set; }
        public string MCH_ID { get; set; }
        public string MCH_KEY { get; set; }
        public byte[] SSLCERT { get; set; }
        public string SSLCERT_PASSWORD { get; set; }
        public string NOTIFY_URL { get; set; }
    }
}
