/*
 * Prepares text for a single-quoted SQL literal by removing every case-insensitive occurrence of
 * "drop table " and then doubling each single quote; null is returned unchanged.
 */
using System;

namespace LanriZo.Data
{
    /// <summary>
    /// SQL语句处理类
    /// </summary>
    public class SQLTool
    {
        /// <summary>
        /// 处理带有单引号的SQLZ字符
        /// </summary>
        /// <param name="text"></param>
        public static string GetDataStr(string text)
        {
            if (text == null)
            {
                return text;
            }
            // The lowercase check only skips the regex when the phrase is absent; the replacement
            // ignores case, so "DROP TABLE x" becomes "x".
            if (text.ToLower().IndexOf("drop table ") != -1)
            {
                text = System.Text.RegularExpressions.Regex.Replace(text, "drop table ", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            // Doubling keeps the quote inside the literal: "it's" becomes "it''s".
            return text.Replace("'","''");
        }
    }
}
