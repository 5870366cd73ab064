namespace ZALLEVIO.Tool
{
    /// <summary>
    /// 数据类型转换
    /// </summary>
    public class DataConvert
    {
        /// <summary>
        /// 文本是整数时赋给value，否则value不变
        /// </summary>
        public static bool ToInt32(string text, ref int value)
        {
            int result;
            if (!int.TryParse(text, out result))
            {
                return false;
            }
            value = result;
            return true;
        }
    }
}
