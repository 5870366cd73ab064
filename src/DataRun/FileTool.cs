/*
 * Writes content to a text file in UploadFtp/<yyyyMMdd>/ under the startup folder and returns the
 * full path, passing the bare file name back through fileName.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace DataRun
{
    public class FileTool
    { /// <summary>
      /// 创建本地文件
      /// </summary>
      /// <param name="shopId">店铺ID</param>
      /// <param name="tableName">表名</param>
      /// <returns></returns>
        public static string WriteFile(string shopId, string tableName, string content, ref string fileName)
        {
            string fileDir = Application.StartupPath;
            string Folder = "/UploadFtp/";
            string dir = fileDir + Folder + DateTime.Now.ToString("yyyyMMdd") + "/";
            Directory.CreateDirectory(dir);
            // The timestamp is only precise to the second, so two calls for the same shop and
            // table within one second append to the same file.
            fileName = shopId + "_" + tableName + "_" + System.DateTime.Now.ToString("yyyyMMddHHmmss")+".txt";
            //新建本地文件存放数据
            string localFileName = dir + fileName;
            File.AppendAllText(localFileName, content);
            return localFileName;
        }
    }
}
