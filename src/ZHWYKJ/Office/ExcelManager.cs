using System.Data;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace ZHWYKJ.Office
{
    /// <summary>
    /// Excel(.XLS)读写
    /// </summary>
    public class ExcelManager
    {
        /// <summary>
        /// 读取工作表，第一行为列名
        /// </summary>
        public static DataTable GetExcelData(string path, string sheetName)
        {
            DataTable dt = new DataTable(sheetName);
            IWorkbook workbook;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                workbook = new HSSFWorkbook(fs);
            }
            ISheet sheet = workbook.GetSheet(sheetName);
            IRow header = sheet.GetRow(sheet.FirstRowNum);
            if (header == null)
            {
                return dt;
            }
            DataFormatter formatter = new DataFormatter();
            for (int c = 0; c < header.LastCellNum; c++)
            {
                dt.Columns.Add(formatter.FormatCellValue(header.GetCell(c)));
            }
            for (int r = sheet.FirstRowNum + 1; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                if (row == null)
                {
                    continue;
                }
                DataRow dr = dt.NewRow();
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    dr[c] = formatter.FormatCellValue(row.GetCell(c));
                }
                dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>
        /// 把表写入同一工作簿的工作表（先写列名行），工作表已有则替换，其它工作表保留
        /// </summary>
        public static bool WriteExcel(DataTable dt, string path, string sheetName)
        {
            IWorkbook workbook;
            try
            {
                // 打开已有工作簿（Mono的MONO_IOMAP下File.Exists认不出相对的Windows路径，直接打开）
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    workbook = new HSSFWorkbook(fs);
                }
            }
            catch (FileNotFoundException)
            {
                workbook = new HSSFWorkbook();
            }
            int index = workbook.GetSheetIndex(sheetName);
            if (index >= 0)
            {
                workbook.RemoveSheetAt(index);
            }
            ISheet sheet = workbook.CreateSheet(sheetName);
            IRow header = sheet.CreateRow(0);
            for (int c = 0; c < dt.Columns.Count; c++)
            {
                header.CreateCell(c).SetCellValue(dt.Columns[c].ColumnName);
            }
            for (int r = 0; r < dt.Rows.Count; r++)
            {
                IRow row = sheet.CreateRow(r + 1);
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    row.CreateCell(c).SetCellValue(dt.Rows[r][c].ToString());
                }
            }
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fs);
            }
            return true;
        }
    }
}
