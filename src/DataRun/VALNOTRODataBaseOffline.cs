/*
 * Exchanges table data between a local SQL Server database and an FTP server, as JSON files, in
 * both directions. UploadFile first resends export files left over from earlier runs and prunes
 * empty date folders. It then asks an HTTP endpoint which tables to export; for each table, unsent
 * rows are written to a file under UploadFtp/yyyyMMdd, flagged as sent, uploaded, and the file is
 * moved to UploadFtpSuccess. DownloadFile fetches this shop's files from VALNOTRODownload into
 * DownloadFtp, then loads each one into the table named in its file name. A file stays in its
 * pending folder until it is fully processed, so the next run retries it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ZHWYKJ.File;
using ZHWYKJ.Tool;

namespace DataRun
{
    /// <summary>
    /// 线下
    /// </summary>
    public class VALNOTRODataBaseOffline
    {
        /// <summary>
        /// Shared by every method here as the source of the shop id, app code, connection string,
        /// endpoint path and FTP credentials.
        /// </summary>
        private SettingManager setting = new SettingManager();

        #region 上传

        public void UploadFile()
        {
            try
            {
                #region 快照文件上传FTP

                // Resending leftovers comes first, so folders that this step empties can be
                // removed by DirectoryDelete right after.
                FileUploadFtp();
                #endregion

                DirectoryDelete();
                string shopId = setting.ShopId;
                string timestamp = DateTime_TimeStamp.GetTimeStamp();
                Dictionary<string, string> dicParams = new Dictionary<string, string>();
                dicParams.Add("tmp_flag", "同步至线上");
                dicParams.Add("tmp_timestamp", timestamp);
                dicParams.Add("tmp_appcode", setting.Appcode);
                string paramsStr = JsonConvert.SerializeObject(dicParams);
                // A new random 8-character DES key is made on each call and encrypts the
                // parameters. The key is then RSA-encrypted with the key from public.ini, so the
                // form carries the shop id, the ciphertext and the wrapped key.
                string desKey = SecurityManager.DESGenerateString(8);
                SecurityManager sm = new SecurityManager();
                paramsStr = sm.DESEncrypt(paramsStr, desKey);
                string publicKey = this.GetPublicKey();
                desKey = SecurityManager.RSAEncrypt(desKey, publicKey);
                string[] formKeys ={ "tmp_shopId","tmp_params","tmp_key" };
                string[] formValues = new string[] { shopId, paramsStr, desKey };
                string uploadFilepath = setting.PathTable;
                // The response must be JSON whose "data" value is a comma-separated list of table
                // names, e.g. "A,B" leads to DataFileUpload("A") and then DataFileUpload("B"). If
                // "data" is absent, the exception is caught and logged below.
                string fileRes = FileUpload.HttpUploadFileSingle(uploadFilepath, formKeys, formValues);
                JObject obj = (JObject)JsonConvert.DeserializeObject(fileRes);
                string jsonData = obj["data"].ToString();

                if (!string.IsNullOrEmpty(jsonData))
                {
                    string[] tableList = jsonData.Split(',');
                    for (int i = 0; i < tableList.Length; i++)
                    {
                        // Each table has its own try block, so one failing table is logged and the
                        // rest are still exported.
                        try
                        {
                            DataFileUpload(tableList[i], shopId);
                        }
                        catch (Exception ex)
                        {
                            Log.AddErrorLog("UploadFile-tables[i]:" + tableList[i], ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorLog("UploadFile", ex);
            }
        }

        private void DataFileUpload(string tableName, string shopId)
        {
            // The name is put into SQL with string.Format, so only word characters and dots pass
            // (e.g. "dbo.Orders"). Anything else is logged and the table is skipped.
            if (string.IsNullOrEmpty(tableName) || !Regex.IsMatch(tableName, @"^[\w\.]+$"))
            {
                Log.AddErrorLog("DataFileUpload", "表名无效：" + tableName);
                return;
            }

            DBHelperSqlServer sqlserver = new DBHelperSqlServer(setting.SqlServerConnNST);

            string dateNow = DateTime.Now.ToString("yyyyMMdd");

            //先把待上传的数据标为2（上传中），只导出和标记这些数据，其间新写入的数据留到下次
            sqlserver.ExecuteNonQuery(string.Format("update {0} set TB_FLAG=2 where TB_FLAG=0", tableName));
            // Rows left at 2 by an earlier run, where the final update failed, are picked up here
            // again with the new ones.
            string sqlStr = string.Format("select * from {0} where TB_FLAG=2", tableName);
            DataTable dt = sqlserver.ExecuteSelectCommand(sqlStr);
            // With no rows to send, no file is written and nothing is uploaded.
            if (dt == null || dt.Rows.Count <= 0)
            {
                return;
            }

            dt = Utilities.CopyDt(dt);

            string dataJson = JsonConvert.SerializeObject(dt);


            string dirPath = Application.StartupPath + "/UploadFtp/" + dateNow + "/";
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            // For shop "7" and table "Orders" this gives "007-Orders-<yyyyMMddHHmmss>.txt". Ids
            // longer than three characters are not cut. DownloadFile reads the table name back as
            // the second dash-separated part, and the name check above keeps '-' out of table
            // names.
            string filename = shopId.PadLeft(3, '0') + "-" + tableName + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
            string filePath = dirPath + filename;
            System.IO.File.AppendAllText(filePath, dataJson);

            //修改数据

            sqlStr = string.Format("update {0} set TB_FLAG=1,TB_RQ=GetDate() where TB_FLAG=2", tableName);

            // Rows are flagged as sent once the file exists locally, before any upload. From here
            // on, the file in UploadFtp is the only pending copy, and FileUploadFtp resends it if
            // the upload below fails.
            bool flag = sqlserver.ExecuteNonQuery(sqlStr);

            if (!flag)
            {
                Log.AddErrorLog("更新数据失败", "将本地数据生成文件成功，运行sql失败，sql：" + sqlStr);
            }

            Log.AddErrorLog("", "setting.FtpIP:" + setting.FtpIP);
            Log.AddErrorLog("", "setting.FtpPort:" + setting.FtpPort);
            Log.AddErrorLog("", "setting.FtpUserName:" + setting.FtpUserName);

            // Each FtpManager is bound to one remote directory. The date folder is created under
            // VALNOTROUpload, and a second manager rooted in that folder does the upload.
            FtpManager ftp = new FtpManager(setting.FtpIP, setting.FtpPort, "VALNOTROUpload", setting.FtpUserName, setting.FtpPass);
            if (!ftp.CheckDirectoryExist(dateNow))
            {
                ftp.CreateDirectory(dateNow);
            }
            ftp = new FtpManager(setting.FtpIP, setting.FtpPort, "VALNOTROUpload/" + dateNow, setting.FtpUserName, setting.FtpPass);
            flag = ftp.UploadFile(dirPath + filename);
            // On failure the file stays in UploadFtp/<date>, which marks it as still pending.
            if (!flag)
            {
                Log.AddErrorLog("上传失败", "将本地数据生成文件成功，ftp上传失败，文件：" + dirPath + filename);
                return;
            }

            string sucDirPath = Application.StartupPath + "/UploadFtpSuccess/" + dateNow + "/";

            if (!Directory.Exists(sucDirPath))
            {
                Directory.CreateDirectory(sucDirPath);
            }

            // The file is moved only after a successful upload, so nothing in UploadFtpSuccess is
            // resent.
            System.IO.File.Move(dirPath + filename, sucDirPath + filename);
        }

        private void FileUploadFtp()
        {
            //之前几天上传失败的文件留在各自日期的目录下，一并重传
            DirectoryInfo root = new DirectoryInfo(Application.StartupPath + "/UploadFtp/");
            // When UploadFtp does not exist yet, an empty array skips the loop.
            foreach (DirectoryInfo d in root.Exists ? root.GetDirectories() : new DirectoryInfo[0])
            {
                // The folder name is reused as the date of the remote folder and of the success
                // folder, so a resent file lands under the date it was created, not under today.
                string dateNow = d.Name;
                string dirPath = Application.StartupPath + "/UploadFtp/" + dateNow + "/";
                FileInfo[] files = GetFileList(dirPath, "");
                if (files.Length <= 0)
                {
                    continue;
                }

                string sucDirPath = Application.StartupPath + "/UploadFtpSuccess/" + dateNow + "/";

                if (!Directory.Exists(sucDirPath))
                {
                    Directory.CreateDirectory(sucDirPath);
                }

                Log.AddErrorLog("", "setting.FtpIP:" + setting.FtpIP);
                Log.AddErrorLog("", "setting.FtpPort:" + setting.FtpPort);
                Log.AddErrorLog("", "setting.FtpUserName:" + setting.FtpUserName);

                FtpManager ftp = new FtpManager(setting.FtpIP, setting.FtpPort, "VALNOTROUpload", setting.FtpUserName, setting.FtpPass);
                ftp.CreateDirectory(dateNow);

                ftp = new FtpManager(setting.FtpIP, setting.FtpPort, "VALNOTROUpload/" + dateNow, setting.FtpUserName, setting.FtpPass);
                foreach (var file in files)
                {
                    bool flag = ftp.UploadFile(file.FullName);
                    if (!flag)
                    {
                        Log.AddErrorLog("上传失败", "将本地数据生成文件成功，ftp上传失败，文件：" + file.FullName);
                        // A failed file stays where it is for the next run; the other files in the
                        // folder are still tried.
                        continue;
                    }

                    System.IO.File.Move(file.FullName, sucDirPath + file.Name);
                }
            }
        }

        /// <summary>
        /// Removes date folders under UploadFtp that hold no files. Today's folder is kept even
        /// when empty.
        /// </summary>
        private void DirectoryDelete()
        {
            string dirPath = Application.StartupPath + "/UploadFtp/";
            if (!Directory.Exists(dirPath))
            {
                return;
            }

            string dateNow = DateTime.Now.ToString("yyyyMMdd");

            DirectoryInfo root = new DirectoryInfo(dirPath);
            foreach (DirectoryInfo d in root.GetDirectories())
            {
                FileInfo[] files = d.GetFiles();
                if (files.Length <= 0 && d.Name != dateNow)
                {
                    d.Delete();
                }
            }

        }

        #endregion

        #region 下载

        /// <summary>
        /// Runs in two phases: download every matching remote file, then import every local file.
        /// Files from earlier runs that failed to import are also retried in the second phase.
        /// </summary>
        public void DownloadFile()
        {
            try
            {
                DBHelperSqlServer sqlserver = new DBHelperSqlServer(setting.SqlServerConnNST);
                string filepath = Application.StartupPath + "/DownloadFtp/";
                if (!Directory.Exists(filepath))
                {
                    Directory.CreateDirectory(filepath);
                }
                string filepathSuccess = Application.StartupPath + "/DownloadFtpSuccess/";
                if (!Directory.Exists(filepathSuccess))
                {
                    Directory.CreateDirectory(filepathSuccess);
                }
                FtpManager ftp = new FtpManager(setting.FtpIP, setting.FtpPort, "VALNOTRODownload", setting.FtpUserName, setting.FtpPass);
                // The child entries of VALNOTRODownload are taken as date folders, and the entries
                // inside each of those as file names.
                String[] dateDirs = ftp.GetChildDirectoryList();
                for (int i = 0; i < dateDirs.Length; i++)
                {
                    ftp = new FtpManager(setting.FtpIP, setting.FtpPort, "VALNOTRODownload/" + dateDirs[i], setting.FtpUserName, setting.FtpPass);
                    String[] fileNames = ftp.GetChildDirectoryList();
                    foreach (string item in fileNames)
                    {
                        // Only names that start with the shop id exactly as stored in settings are
                        // fetched.
                        if (!string.IsNullOrEmpty(item) && item.StartsWith(setting.ShopId))
                        {
                            string localFile = filepath + dateDirs[i] + "/" + item;
                            // Entry names come from the server, so the combined path must resolve
                            // inside DownloadFtp. A name such as "../x" is logged and skipped.
                            if (!IsInsideFolder(filepath, localFile))
                            {
                                Log.AddErrorLog("DownloadFile", "文件路径无效：" + dateDirs[i] + "/" + item);
                                continue;
                            }
                            // The remote copy is deleted only after a successful download, so a
                            // failed download is tried again on the next run.
                            bool flag = ftp.DownloadFile(item, localFile);
                            if (flag)
                            {
                                ftp.DeleteFile(item);
                            }
                        }
                    }

                }

                DirectoryInfo root = new DirectoryInfo(filepath);
                DirectoryInfo[] dir = root.GetDirectories();
                foreach (DirectoryInfo d in dir)
                {
                    FileInfo[] files = GetFileList(d.FullName, "");
                    FileStream fileStream = null;
                    StreamReader sr = null;
                    if (!Directory.Exists(filepathSuccess + d.Name))
                    {
                        Directory.CreateDirectory(filepathSuccess + d.Name);
                    }
                    foreach (var file in files)
                    {
                        try
                        {
                            string content = string.Empty;
                            try
                            {
                                fileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read);
                                // The encoding is detected per file, before the text is read.
                                sr = new StreamReader(fileStream, EncodingManager.GetType(file.FullName));
                                content = sr.ReadToEnd();
                            }
                            catch (Exception ex)
                            {
                                Log.AddErrorLog("DownloadFile", ex);
                                // The finally block still closes the streams before the loop moves
                                // on.
                                continue;//读不出的文件留到下次
                            }
                            finally
                            {
                                if (sr != null) sr.Close();
                                if (fileStream != null) fileStream.Close();
                            }


                            if (!string.IsNullOrEmpty(content))
                            {
                                // The content is expected to be a JSON array of row objects, which
                                // Json.NET turns into a DataTable.
                                DataTable table = JsonConvert.DeserializeObject<DataTable>(content);

                                // Each imported row is stamped TB_FLAG "1" with the current time.
                                // The upload side exports only rows with TB_FLAG 0, so imported
                                // rows are not sent back.
                                if (table.Columns.Contains("TB_FLAG"))
                                {
                                    for (int i = 0; i < table.Rows.Count; i++)
                                    {
                                        table.Rows[i]["TB_FLAG"] = "1";
                                        table.Rows[i]["TB_RQ"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                }
                                else
                                {
                                    // Columns added with a DefaultValue give that value to the
                                    // rows already in the table.
                                    DataColumn column = new DataColumn();
                                    column.DefaultValue = "1";
                                    column.ColumnName = "TB_FLAG";
                                    table.Columns.Add(column);

                                    column = new DataColumn();
                                    column.DefaultValue = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                    column.ColumnName = "TB_RQ";
                                    table.Columns.Add(column);

                                }
                                // The JLH column is dropped in either casing, so the file's values
                                // for it are not written to the table.
                                if (table.Columns.Contains("JLH"))
                                {
                                    table.Columns.Remove("JLH");
                                }
                                if (table.Columns.Contains("jlh"))
                                {
                                    table.Columns.Remove("jlh");
                                }


                                // The target table is the second dash-separated part of the file
                                // name, e.g. "007-Orders-<stamp>.txt" gives "Orders". On failure
                                // the file stays in DownloadFtp for the next run.
                                bool flag = sqlserver.BatchInsertUpdate(table, file.Name.Split('-')[1]);
                                if (flag)
                                {
                                    System.IO.File.Move(file.FullName, filepathSuccess + d.Name + "/" + file.Name);
                                }
                                else
                                {
                                    Log.AddErrorLog("DownloadFile", "入库sql失败");
                                }
                            }
                            else
                            {
                                // A file with no content is moved to the root of
                                // DownloadFtpSuccess, so it is not read again.
                                System.IO.File.Move(file.FullName, filepathSuccess + "/" + file.Name);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.AddErrorLog("DownloadFile", ex);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Log.AddErrorLog("UploadFile", ex);
            }


        }

        #endregion

        /// <summary>
        /// Reads public.ini, decrypts it with the fixed DES key and IV from SettingManager, and
        /// formats the result as an RSA public key for UploadFile. A missing file throws to the
        /// caller.
        /// </summary>
        public string GetPublicKey()
        {
            string fileName = Application.StartupPath + "/public.ini";
            FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            StreamReader sr = new StreamReader(fileStream, EncodingManager.GetType(fileName));
            string content = sr.ReadToEnd();
            if (sr != null) sr.Close();
            if (fileStream != null) fileStream.Close();

            SecurityManager sm = new SecurityManager();
            content = sm.DESDecrypt(content, SettingManager.DES_KEY, SettingManager.DES_IV);
            content = SecurityManager.RSAPublicKeyFormat(content);


            return content;
        }

        public void RSA()
        {
            RSAKey rsaKey = SecurityManager.RSAGenerateKeys();
            string privateKey = SecurityManager.RSAPrivateKeyXmlToPkcs8(rsaKey.PrivateKey);
            string publicKey = SecurityManager.RSAPublicKeyXmlToPem(rsaKey.PublicKey);
            publicKey = SecurityManager.RSAPublicKeyFormatRemove(publicKey);



        }

        /// <summary>
        /// A separator is appended to the base, so "…\DownloadFtpX\a" does not pass as being inside
        /// "…\DownloadFtp". The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns an empty array when the folder is missing. An empty filter or "*.*" lists every
        /// file, otherwise the filter is used as a search pattern. The callers here pass "".
        /// </summary>
        public static FileInfo[] GetFileList(string dir, string filter)
        {
            FileInfo[] names = new FileInfo[0];
            if (!Directory.Exists(dir))
            {
                return names;
            }
            DirectoryInfo root = new DirectoryInfo(dir);
            if (string.IsNullOrEmpty(filter) || filter == "*.*")
            {
                names = root.GetFiles();
            }
            else
            {
                names = root.GetFiles(filter);
            }

            return names;

        }
    }
}
