using System;
using System.IO;

namespace ZALLEVIO.Tool
{
    /// <summary>
    /// ini配置文件读取（托管代码，不调用Windows的配置文件API）
    /// </summary>
    public class iniFile
    {
        private string path;

        /// <summary>
        /// 配置文件路径
        /// </summary>
        public iniFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// 读取[section]中key的值，去掉首尾空白；文件、节或键不存在时返回空串
        /// </summary>
        public string GetValue(string section, string key)
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            bool inSection = false;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (inSection && eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return string.Empty;
        }
    }
}
