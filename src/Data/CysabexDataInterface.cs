using System.Data;

namespace LanriZo.Data
{
    /// <summary>
    /// 数据接口
    /// </summary>
    public interface CysabexDataInterface
    {
        /// <summary>
        /// 设置连接入口
        /// </summary>
        /// <param name="conntxt">数据连接入口</param>
        void SetConn(string conntxt);
        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="SqlCmdText"></param>
        /// <returns></returns>
        DataSet DSList(string SqlCmdText);
        /// <summary>
        /// 获取数据表
        /// </summary>
        /// <param name="SqlCmdText"></param>
        /// <returns></returns>
        DataTable DTList(string SqlCmdText);
        /// <summary>
        /// 获取数据表
        /// </summary>
        /// <param name="SqlCmdText">要查找的数据表</param>
        /// <param name="Items">要查找的列</param>
        /// <param name="Values">要匹配的值（要匹配的值的级数要和Items的级数对应）</param>
        /// <returns>返回查询后的数据表</returns>
        DataTable DTList(string SqlCmdText, string[] Items, object[] Values);

        /// <summary>
        /// 获取数据表
        /// </summary>
        /// <param name="SqlCmdText"></param>
        /// <returns></returns>
        DataTable DTList(string SqlCmdText, int StartNum, int MaxNum);
        /// <summary>
        /// 获取表内容数量
        /// </summary>
        /// <param name="TableName"></param>
        /// <returns></returns>
        int GetDataTableCount(string TableName);
        /// <summary>
        /// 获取表内容数量
        /// </summary>
        /// <param name="TableName">要查找的表</param>
        /// <param name="WhereStr">要筛选的条件</param>
        /// <returns></returns>
        int GetDataTableCount(string TableName, string WhereStr);
        /// <summary>
        /// 提交数据表，以便更新
        /// </summary>
        /// <param name="UpdateDt"></param>
        /// <param name="TableName"></param>
        /// <param name="SqlCmdText"></param>
        /// <returns></returns>
        bool DbUpDate(DataTable UpdateDt, string TableName, string SqlCmdText);
        /// <summary>
        /// 修改数据库内容
        /// </summary>
        /// <param name="SqlCmdText">修改语句</param>
        /// <returns></returns>
        bool ModifyDataBase(string SqlCmdText);
        /// <summary>
        /// 修改数据库内容
        /// </summary>
        /// <param name="SqlCmdText">要修改的语句</param>
        /// <param name="Items">要修改的数据列</param>
        /// <param name="Values">要替换的值(依次对应)</param>
        /// <returns></returns>
        bool ModifyDataBase(string SqlCmdText, string[] Items, object[] Values);
        /// <summary>
        /// 插入新记录
        /// </summary>
        /// <example>
        /// <string Name="TableName">表名</string>
        /// <string[] Items = new string[] { "列名", "列名" };
        /// <object[] values = new object[] { 值数组, 与列名数组位置对应 };
        /// </example>
        /// <param name="TableName">要操作的表名</param>
        /// <param name="Items">要操作的项目</param>
        /// <param name="Values">要传入的值</param>
        /// <returns></returns>
        bool InsertData(string TableName, string[] Items, object[] Values);
        /// <summary>
        /// 修改数据,包含主键，参数是数组形式
        /// </summary>
        /// <example>
        /// <string Name="TableName">要修改的表名</string>
        /// <string Name="WhereName">主索引的名称</string>
        /// <string Name="WhereValue">主索引的值</string>
        /// <string Name="Items[]">修改的列名(数组)</string>
        /// <object Name="values">这些列名相对应的值(数组与列名数组匹配)</object>
        /// </example>
        /// <param name="TableName">要修改的表名</param>
        /// <param name="WhereName">主键名</param>
        /// <param name="WhereValue">主键值</param>
        /// <param name="Items">要修改的列名</param>
        /// <param name="values">要修改的值的数组</param>
        /// <returns></returns>
        bool ModifyData(string TableName, string WhereName, string WhereValue, string[] Items, object[] values);
    }
}
