/*
 * Lists the user accounts of a Windows domain or machine through the WinNT directory provider and
 * returns one string per user.
 */
using System.DirectoryServices;
using System.Collections;

namespace LanriZo.Domain
{
	/// <summary>
	/// CysabexDomainTools 的摘要说明。
	/// </summary>
	public class CysabexDomainTools
	{


        #region 方法

        public static ArrayList EnumUsers(string DomainName)
        {
            ArrayList ac = new ArrayList();
            try
            {
                DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + DomainName);
                string Username;
                string FullName;
                string dec; //备注
                foreach (DirectoryEntry child in localMachine.Children)
                {
                    if (child.SchemaClassName == "User")
                    {
                        Username = child.Name.ToString();
                        FullName = System.Convert.ToString(child.Properties["FullName"].Value);
                        dec = System.Convert.ToString(child.Properties["Description"].Value);
                        // Each entry joins name, full name and description with CRLF, so callers
                        // split on "\r\n" to get three parts; an unset property becomes an empty
                        // string through Convert.ToString.
                        ac.Add(Username + "\r\n" + FullName + "\r\n" + dec);
                    }
                    child.Dispose();
                }
                localMachine.Dispose();
            }
            catch
            { }
            // Any exception during enumeration is swallowed, so the list may hold only the users
            // read before the failure, or none.
            return ac;
        }
        #endregion

    }
}
