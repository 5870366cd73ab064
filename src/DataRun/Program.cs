using System;
using System.Collections.Generic;

namespace DataRun
{
    /// <summary>
    /// 启动：按命令行给出的顺序把每个作业运行一次（定时由系统计划任务cron重复）
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            VALNOTRODataBaseOnline online = null;
            VALNOTRODataBaseOffline offline = null;
            Func<VALNOTRODataBaseOnline> on = () => online ?? (online = new VALNOTRODataBaseOnline());
            Func<VALNOTRODataBaseOffline> off = () => offline ?? (offline = new VALNOTRODataBaseOffline());
            Dictionary<string, Action> jobs = new Dictionary<string, Action>
            {
                { "WriteFile", () => on().WriteFile() },
                { "ReadFileToDataBase", () => on().ReadFileToDataBase() },
                { "OrderQRCode", () => on().OrderQRCode() },
                { "PublickPrivate_Key", () => on().PublickPrivate_Key() },
                { "orderRefundConfirm", () => on().orderRefundConfirm() },
                { "EcouponOver", () => on().EcouponOver() },
                { "EcouponReSet", () => on().EcouponReSet() },
                { "SmsSend", () => on().SmsSend() },
                { "UploadFile", () => off().UploadFile() },
                { "DownloadFile", () => off().DownloadFile() },
            };
            if (args.Length == 0 || !Array.TrueForAll(args, jobs.ContainsKey))
            {
                Console.WriteLine("DataRun JOB [JOB ...]，作业：" + string.Join(" ", jobs.Keys));
                return 1;
            }
            foreach (string job in args)
            {
                jobs[job]();
            }
            return 0;
        }
    }
}
