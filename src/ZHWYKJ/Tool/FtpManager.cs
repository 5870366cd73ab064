using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using DataRun;

namespace ZHWYKJ.Tool
{
    /// <summary>
    /// FTP操作：一个实例对应服务器上的一个目录
    /// </summary>
    public class FtpManager
    {
        private string ftpUri;
        private NetworkCredential credential;

        /// <summary>
        /// ip、端口、远程目录（FTP根目录下，可多级）、用户名、密码
        /// </summary>
        public FtpManager(string ip, int port, string remoteDir, string userName, string password)
        {
            ftpUri = "ftp://" + ip + ":" + port + "/" + remoteDir.Trim('/') + "/";
            credential = new NetworkCredential(userName, password);
        }

        private FtpWebRequest Create(string name, string method)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(ftpUri + name);
            request.Credentials = credential;
            request.Method = method;
            request.UseBinary = true;
            request.UsePassive = true;
            request.KeepAlive = false;
            return request;
        }

        private bool Run(string name, string method, string logName)
        {
            try
            {
                using (Create(name, method).GetResponse())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorLog(logName, ex);
                return false;
            }
        }

        /// <summary>
        /// 远程目录下是否有此子目录
        /// </summary>
        public bool CheckDirectoryExist(string name)
        {
            return Array.IndexOf(GetChildDirectoryList(), name) >= 0;
        }

        /// <summary>
        /// 在远程目录下建子目录，已存在不算失败
        /// </summary>
        public bool CreateDirectory(string name)
        {
            return CheckDirectoryExist(name) || Run(name, WebRequestMethods.Ftp.MakeDirectory, "FtpManager.CreateDirectory");
        }

        /// <summary>
        /// 上传本地文件到远程目录，文件名不变
        /// </summary>
        public bool UploadFile(string localPath)
        {
            try
            {
                FtpWebRequest request = Create(Path.GetFileName(localPath), WebRequestMethods.Ftp.UploadFile);
                byte[] data = System.IO.File.ReadAllBytes(localPath);
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorLog("FtpManager.UploadFile", ex);
                return false;
            }
        }

        /// <summary>
        /// 远程目录下的名称列表（子目录和文件）
        /// </summary>
        public string[] GetChildDirectoryList()
        {
            List<string> names = new List<string>();
            try
            {
                using (WebResponse response = Create("", WebRequestMethods.Ftp.ListDirectory).GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length > 0)
                        {
                            names.Add(Path.GetFileName(line));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddErrorLog("FtpManager.GetChildDirectoryList", ex);
            }
            return names.ToArray();
        }

        /// <summary>
        /// 下载远程文件到本地路径，本地目录不存在时创建
        /// </summary>
        public bool DownloadFile(string remoteName, string localPath)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                using (WebResponse response = Create(remoteName, WebRequestMethods.Ftp.DownloadFile).GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (FileStream file = new FileStream(localPath, FileMode.Create))
                {
                    stream.CopyTo(file);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.AddErrorLog("FtpManager.DownloadFile", ex);
                return false;
            }
        }

        /// <summary>
        /// 删除远程文件
        /// </summary>
        public bool DeleteFile(string remoteName)
        {
            return Run(remoteName, WebRequestMethods.Ftp.DeleteFile, "FtpManager.DeleteFile");
        }
    }
}
