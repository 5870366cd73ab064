/*
 * Appends error entries to a text file per day, named by date, inside an ErrorLog folder. When a
 * web request is in progress, that folder sits under the application root; otherwise it sits under
 * the executable's startup folder. One overload records an exception's message, source, throwing
 * method and stack trace. The other records a plain message. Both end each entry with a line of
 * asterisks and a blank line.
 */
using System;
using System.IO;

namespace DataRun
{
    public class Log
    {
        /// <summary>
        /// 异常
        /// </summary>
        public static void AddErrorLog(string methodName, Exception ex)
        {
            System.Text.StringBuilder logMsg = new System.Text.StringBuilder();
            logMsg.Append("错误时间：").AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            logMsg.Append("方法名：").AppendLine(methodName);
            logMsg.Append("错误消息：").AppendLine(ex.Message);
            logMsg.Append("错误源头：").AppendLine(ex.Source);
            // TargetSite is null for an exception that was never thrown; the line is then left empty.
            logMsg.Append("错误方法：").AppendLine(Convert.ToString(ex.TargetSite));
            logMsg.Append("堆栈跟踪：").AppendLine(ex.StackTrace);
            logMsg.AppendLine("************************************************************************************************************************************");
            logMsg.AppendLine();
            string filePath = string.Empty;
            // HttpContext.Current is set only while a web request is being handled, so outside a
            // request the Windows Forms startup path is used.
            if (System.Web.HttpContext.Current != null)
                filePath = System.Web.HttpContext.Current.Server.MapPath("~/") + @"ErrorLog";
            else
                filePath = System.Windows.Forms.Application.StartupPath + @"\ErrorLog";
            // The folder is created on first use; File.AppendAllText then creates the day's file
            // or adds to it.
            if (!Directory.Exists(filePath)) Directory.CreateDirectory(filePath);
            // Example: an error logged on 2 March 2024 is written to ErrorLog/2024-03-02.txt.
            string fileUrl = filePath + "/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            File.AppendAllText(fileUrl, logMsg.ToString());
        }
        /// <summary>
        ///错误
        /// </summary>
        public static void AddErrorLog(string methodName, string ex)
        {
            // Writes the same entry layout as the exception overload, but with a caller-supplied
            // message and no source or stack details.
            System.Text.StringBuilder logMsg = new System.Text.StringBuilder();
            logMsg.Append("错误时间：").AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            logMsg.Append("方法名：").AppendLine(methodName);
            logMsg.Append("错误消息：").AppendLine(ex);
            logMsg.AppendLine("************************************************************************************************************************************");
            logMsg.AppendLine();
            string filePath = string.Empty;
            if (System.Web.HttpContext.Current != null)
                filePath = System.Web.HttpContext.Current.Server.MapPath("~/") + @"ErrorLog";
            else
                filePath = System.Windows.Forms.Application.StartupPath + @"\ErrorLog";
            if (!Directory.Exists(filePath)) Directory.CreateDirectory(filePath);
            string fileUrl = filePath + "/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            File.AppendAllText(fileUrl, logMsg.ToString());
        }

     

    }
}
