/*
 * Provides static helpers for a Windows program: character-set checks on strings, recursive folder
 * copying, a drive list, GZip compression of byte arrays, pinyin initials for Chinese text,
 * trimming the process working set, starting and stopping services, writing a firewall registry
 * entry and checking for the Administrator role. Most helpers that touch the system swallow
 * exceptions and report failure as false, null or a blank. The pinyin path runs GetChineseCode,
 * then GetOneChineseCode for each character, then GetPinyinInitial with a four-digit GB2312
 * region/position code. The helpers hold no shared state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using System.IO.Compression;

using System.Runtime.InteropServices;

using System.ServiceProcess;
using Microsoft.Win32;

using System.Security.Principal;

namespace LanriZo
{
    /// <summary>
    /// Every member is static, so the class is used without creating an instance.
    /// </summary>
    public class CysabexTools
    {
        #region 释放内存
        /// <summary>
        /// Native Win32 call used by ClearMemory; passing -1 for both sizes asks Windows to remove
        /// as many pages as it can from the process working set.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize")]
        private static extern int SetProcessWorkingSetSize(IntPtr hProcess, IntPtr dwMinimumWorkingSetSize, IntPtr dwMaximumWorkingSetSize);
        /// <summary>
        /// Returns a pseudo-handle for the current process, which does not need to be closed.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
        private static extern IntPtr GetCurrentProcess();
        #endregion

        #region 字符串验证
        /// <summary>
        /// 验证输入的字符串是否为数字或大小写英文字母或点号. -- 常规验证,比较快
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsLetter(string str)
        {
            // Null and empty input are rejected before the loop, so an empty string is never
            // treated as valid.
            if (str == null) return false;
            if (str.Length == 0) return false;
            for (int i = 0; i < str.Length; i++)
            {
                // Each character is lowercased and then encoded as ASCII, so 'A'–'Z' fall into the
                // lowercase range, and any non-ASCII character becomes '?' (63), which lies
                // outside both ranges and is rejected.
                string ss = str[i].ToString().ToLower();
                byte[] byStr = System.Text.Encoding.ASCII.GetBytes(ss);
                int chrTemp = Convert.ToInt32(byStr[0]);
                // 48–57 are the ASCII digits and 97–122 are the lowercase letters; any other code
                // is accepted only if it is a dot.
                if ((chrTemp < 48 || chrTemp > 57) && (chrTemp < 97 || chrTemp > 122))
                {
                    if (chrTemp == 46 && str[i].ToString() == ".") continue;
                    return false;
                }
            }
            // Dots are allowed inside the string but not as its first or last character, so "a.b"
            // passes while ".ab" and "ab." fail.
            if (str.Substring(str.Length - 1) == "." || str[0].ToString() == ".") return false;
            return true;
        }
        /// <summary>
        /// 验证输入的字符串是否为数字或大小写英文字母或点号. -- 可验证新加的字符串
        /// </summary>
        /// <param name="str"></param>
        /// <param name="fix_str"></param>
        /// <returns></returns>
        public static bool IsLetter(string str, string[] fix_str)
        {
            if (str == null) return false;
            if (str.Length == 0) return false;
            // A null list of extra characters counts as empty, so this overload then behaves like
            // the one-argument version.
            if (fix_str == null) fix_str = new string[] { };
            List<string> ls_fix = new List<string>(fix_str);
            for (int i = 0; i < str.Length; i++)
            {
                string ss = str[i].ToString().ToLower();
                // Each entry is compared with one lowercased character, so only single-character,
                // lowercase entries can ever match. For example, {"-"} lets "a-b" pass, while an
                // entry of "ab" matches nothing.
                if (!ls_fix.Contains(ss))
                {
                    byte[] byStr = System.Text.Encoding.ASCII.GetBytes(ss);
                    int chrTemp = Convert.ToInt32(byStr[0]);
                    if ((chrTemp < 48 || chrTemp > 57) && (chrTemp < 97 || chrTemp > 122))
                    {
                        if (chrTemp == 46 && str[i].ToString() == ".") continue;
                        return false;
                    }
                }
            }
            // The leading/trailing dot rule still applies even when "." is listed in fix_str.
            if (str.Substring(str.Length - 1) == "." || str[0].ToString() == ".") return false;
            return true;
        }
        /// <summary>
        /// 验证输入的字符串是否为中文或数字或大小写英文字母或空格或点号. -- 常规验证,比较快
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsChineseOrLetterOrNumeric(string str)
        {
            if (str == null) return false;
            if (str.Length == 0) return false;
            for (int i = 0; i < str.Length; i++)
            {
                string ss = str[i].ToString().ToLower();
                // As in IsLetter, characters are lowercased and any non-ASCII character is encoded
                // as '?' (63); the checks below tell that case apart from a real question mark.
                byte[] byStr = System.Text.Encoding.ASCII.GetBytes(ss);
                int chrTemp = Convert.ToInt32(byStr[0]);
                if ((chrTemp < 48 || chrTemp > 57) && (chrTemp < 97 || chrTemp > 122))
                {
                    // A space is accepted here; a dot is accepted on the next line.
                    if (chrTemp == 32 && str[i].ToString() == " ") continue;
                    if (chrTemp == 46 && str[i].ToString() == ".") continue;
                    // Only a code of 63 from a character that is not itself "?" and lies in
                    // U+4E00–U+9FA5 (the basic CJK ideograph block) survives. A real '?', a
                    // non-Chinese non-ASCII character, or any other symbol returns false.
                    if (chrTemp != 63 || ss == "?" || str[i] < '\u4e00' || str[i] > '\u9fa5') return false;
                }
            }
            if (str.Substring(str.Length - 1) == "." || str[0].ToString() == ".") return false;
            return true;
        }
        /// <summary>
        /// 验证输入的字符串是否为中文或数字或大小写英文字母或空格或点号. -- 可验证新加的字符串
        /// </summary>
        /// <param name="str"></param>
        /// <param name="fix_str"></param>
        /// <returns></returns>
        public static bool IsChineseOrLetterOrNumeric(string str, string[] fix_str)
        {
            if (str == null) return false;
            if (str.Length == 0) return false;
            if (fix_str == null) fix_str = new string[] { };
            List<string> ls_fix = new List<string>(fix_str);
            for (int i = 0; i < str.Length; i++)
            {
                string ss = str[i].ToString().ToLower();
                // A character listed in fix_str skips every check. A Chinese character does not
                // need to be listed, because the rule below already accepts it.
                if (!ls_fix.Contains(ss))
                {
                    byte[] byStr = System.Text.Encoding.ASCII.GetBytes(ss);
                    int chrTemp = Convert.ToInt32(byStr[0]);
                    if ((chrTemp < 48 || chrTemp > 57) && (chrTemp < 97 || chrTemp > 122))
                    {
                        if (chrTemp == 32 && str[i].ToString() == " ") continue;
                        if (chrTemp == 46 && str[i].ToString() == ".") continue;
                        if (chrTemp != 63 || ss == "?" || str[i] < '\u4e00' || str[i] > '\u9fa5') return false;
                    }
                }
            }
            // Leading and trailing dots are rejected even if they appear in fix_str.
            if (str.Substring(str.Length - 1) == "." || str[0].ToString() == ".") return false;
            return true;
        }
        #endregion


        /// <summary>
        /// 文件夹复制
        /// </summary>
        /// <param name="sourceDirName"></param>
        /// <param name="destDirName"></param>
        public static void DirectoryCopy(string sourceDirName, string destDirName)
        {
            // Both paths get a trailing backslash so the prefix removal below leaves a clean
            // relative path. An empty string makes Substring throw, and so does null.
            if (sourceDirName.Substring(sourceDirName.Length - 1) != "\\") sourceDirName = sourceDirName + "\\";
            if (destDirName.Substring(destDirName.Length - 1) != "\\") destDirName = destDirName + "\\";
            // A missing source returns silently, with nothing created at the destination.
            if (!Directory.Exists(sourceDirName)) return;
            if (!Directory.Exists(destDirName)) Directory.CreateDirectory(destDirName);

            // The whole source tree is listed up front, and every subfolder is created before any
            // file is copied, so each file copy's target folder already exists.
            string[] folders = Directory.GetDirectories(sourceDirName, "*.*", SearchOption.AllDirectories);
            // The relative part of each path is made by removing the source prefix with string
            // replacement and then appending it to the destination root.
            foreach (string folder in folders) Directory.CreateDirectory(destDirName + folder.Replace(sourceDirName, ""));
            string[] files = Directory.GetFiles(sourceDirName, "*.*", SearchOption.AllDirectories);
            // Existing destination files are overwritten because of the true argument.
            foreach (string file in files) File.Copy(file, destDirName + file.Replace(sourceDirName, ""), true);
        }

        #region 获取本机磁盘列表
        /// <summary>
        /// 获取磁盘列表
        /// </summary>
        /// <returns></returns>
        public static Queue<string> DriveList()
        {
            // Returns the root name of each drive that DriveInfo reports, in the order it reports
            // them; the drives are not checked for readiness.
            DriveInfo[] dirs = DriveInfo.GetDrives();
            Queue<string> que = new Queue<string>();
            for (int i = 0; i < dirs.Length; i++)
            {
                que.Enqueue(dirs[i].Name);
            }
            return que;
        }
        #endregion

        #region Gzip方式压缩/解压缩
        public static byte[] DataDecompress(byte[] data)
        {
            byte[] bReturn;
            // The input is copied into its own stream and rewound to the start so the GZip reader
            // sees the whole buffer. A null data argument throws here.
            MemoryStream ms = new MemoryStream();
            ms.Write(data, 0, data.Length);
            ms.Position = 0;
            // The leaveOpen flag is true, so closing the GZip stream leaves ms to be closed on its
            // own below.
            GZipStream zip = new GZipStream(ms, CompressionMode.Decompress, true);
            byte[] buffer = new byte[1024];
            MemoryStream retms = new MemoryStream();
            // Reads in 1024-byte chunks until Read returns 0, which marks the end of the
            // decompressed data, and collects them in retms. Corrupt input throws from Read.
            int n = zip.Read(buffer, 0, buffer.Length);
            while (n > 0)
            {
                retms.Write(buffer, 0, n);
                n = zip.Read(buffer, 0, buffer.Length);
            }
            zip.Close();
            zip.Dispose();
            ms.Close();
            ms.Dispose();
            bReturn = retms.ToArray();
            retms.Close();
            retms.Dispose();
            return bReturn;
        }
        public static byte[] DataCompress(byte[] data)
        {
            byte[] bReturn;
            MemoryStream ms = new MemoryStream();
            // The leaveOpen flag is true so ms stays usable after the GZip stream is closed.
            GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true);
            zip.Write(data, 0, data.Length);
            // The GZip stream must be closed before ToArray, because closing it writes the
            // remaining compressed data and the footer into ms. Reading ms earlier would give
            // truncated output.
            zip.Close();
            zip.Dispose();
            bReturn = ms.ToArray();
            ms.Close();
            ms.Dispose();

            return bReturn;
        }
        #endregion

        #region 获取中文拼音首字母
        /// <summary>
        /// 取出文本的拼音字母
        /// </summary>
        /// <param name="IndexTxt">要转换的文本</param>
        /// <returns></returns>
        public static string GetChineseCode(string IndexTxt)
        {
            // The result starts as null, so an empty input returns null rather than "". A null
            // input throws inside the try, which is swallowed, so it also returns null.
            string myReturnStr = null;
            try
            {
                for (int i = 0; i < IndexTxt.Length; i++)
                {
                    // Works on one UTF-16 code unit at a time. A null result for one character
                    // adds nothing, so that character simply drops out of the result.
                    myReturnStr += GetOneChineseCode(IndexTxt.Substring(i, 1));
                }
            }
            catch
            {
            }
            return myReturnStr;
        }
        /// <summary>
        /// 取出单字的拼音字母
        /// </summary>
        /// <param name="OneIndexTxt"></param>
        /// <returns></returns>
        public static string GetOneChineseCode(string OneIndexTxt)
        {
            try
            {
                // Characters below 256 (ASCII and Latin-1) are returned unchanged. Convert.ToChar
                // throws for a string that is not exactly one character long, and the catch then
                // returns null.
                if (Convert.ToChar(OneIndexTxt) >= '\0' && Convert.ToChar(OneIndexTxt) < 256)
                {
                    return OneIndexTxt;
                }
                else
                {
                    // If the gb2312 encoding is unavailable, the exception is caught and null is
                    // returned.
                    Encoding gb2312 = Encoding.GetEncoding("gb2312");
                    byte[] unicode = Encoding.Unicode.GetBytes(OneIndexTxt);
                    byte[] gbbytes = Encoding.Convert(Encoding.Unicode, gb2312, unicode);
                    // Subtracts 160 from each of the first two GB2312 bytes to get region and
                    // position, pads each to two digits and joins them. For example, bytes 176 and
                    // 161 give 16 and 01, so the code is 1601. A character that encodes to fewer
                    // than two bytes throws here and returns null.
                    return GetPinyinInitial(Convert.ToInt32(string.Format("{0:D2}", Convert.ToInt16(gbbytes[0]) - 160) + string.Format("{0:D2}", Convert.ToInt16(gbbytes[1]) - 160)));
                }
            }
            catch
            {
                return null;
            }
        }
        private static string GetPinyinInitial(int GBCode)
        {
            try
            {
                // Codes 1601–5589 fall into consecutive half-open ranges, each mapped to one
                // uppercase letter. The letters I, U and V have no range.
                if (GBCode >= 1601 && GBCode < 1637) return "A";
                if (GBCode >= 1637 && GBCode < 1833) return "B";
                if (GBCode >= 1833 && GBCode < 2078) return "C";
                if (GBCode >= 2078 && GBCode < 2274) return "D";
                if (GBCode >= 2274 && GBCode < 2302) return "E";
                if (GBCode >= 2302 && GBCode < 2433) return "F";
                if (GBCode >= 2433 && GBCode < 2594) return "G";
                if (GBCode >= 2594 && GBCode < 2787) return "H";
                if (GBCode >= 2787 && GBCode < 3106) return "J";
                if (GBCode >= 3106 && GBCode < 3212) return "K";
                if (GBCode >= 3212 && GBCode < 3472) return "L";
                if (GBCode >= 3472 && GBCode < 3635) return "M";
                if (GBCode >= 3635 && GBCode < 3722) return "N";
                if (GBCode >= 3722 && GBCode < 3730) return "O";
                if (GBCode >= 3730 && GBCode < 3858) return "P";
                if (GBCode >= 3858 && GBCode < 4027) return "Q";
                if (GBCode >= 4027 && GBCode < 4086) return "R";
                if (GBCode >= 4086 && GBCode < 4390) return "S";
                if (GBCode >= 4390 && GBCode < 4558) return "T";
                if (GBCode >= 4558 && GBCode < 4684) return "W";
                if (GBCode >= 4684 && GBCode < 4925) return "X";
                if (GBCode >= 4925 && GBCode < 5249) return "Y";
                if (GBCode >= 5249 && GBCode <= 5589) return "Z";
                
                // Codes 5601–8794 are looked up by position in the letter string. The letter
                // returned here is lowercase, unlike the uppercase letters returned by the ranges
                // above.
                if (GBCode >= 5601 && GBCode <= 8794)
                {
                    string str = "cjwgnspgcenegypbtwxzdxykygtpjnmjqmbsgzscyjsyyfpggbzgydywjkgaljswkbjqhyjwpdzlsgmrybywwccgznkydgttngjeyekzydcjnmcylqlypyqbqrpzslwbdgkjfyxjwcltbncxjjjjcxdtqsqzycdxxhgckbphffsspybgmxjbbyglbhlssmzmpjhsojnghdzcdklgjhsgqzhxqgkezzwymcscjnyetxadzpmdssmzjjqjyzcjjfwqjbdzbjgdnzcbwhgxhqkmwfbpbqdtjjzkqhylcgxfptyjyyzpsjlfchmqshgmmxsxjpkdcmbbqbefsjwhwwgckpylqbgldlcctnmaeddksjngkcsgxlhzaybdbtsdkdylhgymylcxpycjndqjwxqxfyyfjlejbzrwccqhqcsbzkymgplbmcrqcflnymyqmsqtrbcjthztqfrxchxmcjcjlxqgjmshzkbswxemdlckfsydsglycjjssjnqbjctyhbftdcyjdgwyghqfrxwckqkxebpdjpxjqsrmebwgjlbjslyysmdxlclqkxlhtjrjjmbjhxhwywcbhtrxxglhjhfbmgykldyxzpplggpmtcbbajjzyljtyanjgbjflqgdzyqcaxbkclecjsznslyzhlxlzcghbxzhznytdsbcjkdlzayffydlabbgqszkggldndnyskjshdlxxbcghxyggdjmmzngmmccgwzszxsjbznmlzdthcqydbdllscddnlkjyhjsycjlkohqasdhnhcsgaehdaashtcplcpqybsdmpjlpcjaqlcdhjjasprchngjnlhlyyqyhwzpnccgwwmzffjqqqqxxaclbhkdjxdgmmydjxzllsygxgkjrywzwyclzmcsjzldbndcfcxyhlschycjqppqagmnyxpfrkssbjlyxyjjglnscmhcwwmnzjjlhmhchsyppttxrycsxbyhcsmxjsxnbwgpxxtaybgajcxlypdccwqocwkccsbnhcpdyznbcyytyckskybsqkkytqqxfcwchcwkelcqbsqyjqcclmthsywhmktlkjlychwheqjhtjhppqpqscfymmcmgbmhglgsllysdllljpchmjhwljcyhzjxhdxjlhxrswlwzjcbxmhzqxsdzpmgfcsglsdymjshxpjxomyqknmyblrthbcftpmgyxlchlhlzylxgsssscclsldclepbhshxyyfhbmgdfycnjqwlqhjjcywjztejjdhfblqxtqkwhdchqxagtlxljxmsljhdzkzjecxjcjnmbbjcsfywkbjzghysdcpqyrsljpclpwxsdwejbjcbcnaytmgmbapclyqbclzxcbnmsggfnzjjbzsfqyndxhpcqkzczwalsbccjxpozgwkybsgxfcfcdkhjbstlqfsgdslqwzkxtmhsbgzhjcrglyjbpmljsxlcjqqhzmjczydjwbmjklddpmjegxyhylxhlqyqhkycwcjmyhxnatjhyccxzpcqlbzwwwtwbqcmlbmynjcccxbbsnzzljpljxyztzlgcldcklyrzzgqtgjhhgjljaxfgfjzslcfdqzlclgjdjcsnclljpjqdcclcjxmyzftsxgcgsbrzxjqqcczhgyjdjqqlzxjyldlbcyamcstylbdjbyregklzdzhldszchznwczcllwjqjjjkdgjcolbbzppglghtgzcygezmycnqcycyhbhgxkamtxyxnbskyzzgjzlqjdfcjxdygjqjjpmgwgjjjpkjsbgbmmcjssclpqpdxcdyykypcjddyygywchjrtgcnyqldkljczzgzccjgdyksgpzmdlcphnjafyzdjcnmwescsglbtzcgmsdllyxqsxsbljsbbsgghfjlwpmzjnlyywdqshzxtyywhmcyhywdbxbtlmswyyfsbjcbdxxlhjhfpsxzqhfzmqcztqcxzxrdkdjhnnyzqqfnqdmmgnydxmjgdhcdycbffallztdltfkmxqzdngeqdbdczjdxbzgsqqddjcmbkxffxmkdmcsychzcmljdjynhprsjmkmpcklgdbqtfzswtfgglyplljzhgjjgypzltcsmcnbtjbhfkdhbyzgkpbbymtdlsxsbnpdkleycjnycdykzddhqgsdzsctarlltkzlgecllkjljjaqnbdggghfjtzqjsecshalqfmmgjnlyjbbtmlycxdcjpldlpcqdhsycbzsckbzmsljflhrbjsnbrgjhxpdgdjybzgdlgcsezgxlblgyxtwmabchecmwyjyzlljjshlgndjlslygkdzpzxjyyzlpcxszfgwyydlyhcljscmbjhblyjlycblydpdqysxktbytdkdxjypcnrjmfdjgklccjbctbjddbblblcdqrppxjcglzcshltoljnmdddlngkaqakgjgyhheznmshrphqqjchgmfprxcjgdychghlyrzqlcngjnzsqdkqjymszswlcfqjqxgbggxmdjwlmcrnfkkfsyyljbmqammmycctbshcptxxzzsmphfshmclmldjfyqxsdyjdjjzzhqpdszglssjbckbxyqzjsgpsxjzqznqtbdkwxjkhhgflbcsmdldgdzdblzkycqnncsybzbfglzzxswmsccmqnjqsbdqsjtxxmbldxcclzshzcxrqjgjylxzfjphymzqqydfqjjlcznzjcdgzygcdxmzysctlkphtxhtlbjxjlxscdqccbbqjfqzfsltjbtkqbsxjjljchczdbzjdczjccprnlqcgpfczlclcxzdmxmphgsgzgszzqjxlwtjpfsyaslcjbtckwcwmytcsjjljcqlwzmalbxyfbpnlschtgjwejjxxglljstgshjqlzfkcgnndszfdeqfhbsaqdgylbxmmygszldydjmjjrgbjgkgdhgkblgkbdmbylxwcxyttybkmrjjzxqjbhlmhmjjzmqasldcyxyqdlqcafywyxqhz";
                    string gbvalue = GBCode.ToString();
                    // The region (first two digits) minus 56, times 94 positions per region, plus
                    // the position (last two digits) gives a 1-based index. For example, 5601
                    // gives 0*94+1 = 1, the first letter, and 5701 gives 1*94+1 = 95.
                    int pos = (Convert.ToInt16(gbvalue.Substring(0, 2)) - 56) * 94 + Convert.ToInt16(gbvalue.Substring(gbvalue.Length - 2, 2));
                    return (str.Substring(pos - 1, 1));
                }
            }
            catch
            {
            }
            // Codes outside both blocks, such as 5590–5600, and any lookup that throws give a
            // single space.
            return " ";
        }
        #endregion

        #region 运行释放内存
        /// <summary>
        /// 优化内存使用
        /// </summary>
        public static void ClearMemory()
        {
            try
            {
                // The return value is ignored, and any failure to call the native function, such
                // as on a platform without kernel32, is swallowed.
                SetProcessWorkingSetSize(GetCurrentProcess(), (IntPtr)(-1), (IntPtr)(-1));
            }
            catch
            {
            }
        }
        #endregion

        #region 操作系统服务
        public static bool SystemServiceStart(string ServiceName)
        {
            // Returns true only when Start returns without throwing. It does not wait for the
            // service to reach the Running state.
            bool Result = false;
            ServiceController sc = null;
            try
            {
                sc = new ServiceController(ServiceName);
                sc.Start();
                Result = true;
            }
            catch
            {
            }
            // The controller is released whether Start succeeded or failed.
            if (sc != null)
            {
                sc.Close();
                sc.Dispose();
            }
            return Result;
        }

        public static bool SystemServiceStop(string ServiceName)
        {
            // Returns true only when Stop returns without throwing. A missing service, a service
            // that is already stopped or a lack of rights gives false.
            bool Result = false;
            ServiceController sc = null;
            try
            {
                sc = new ServiceController(ServiceName);
                sc.Stop();
                Result = true;
            }
            catch
            {
            }
            if (sc != null)
            {
                sc.Close();
                sc.Dispose();
            }
            return Result;
        }
        #endregion

        #region 防火墙加入程序异常
        public static bool FireWallSetException(string appPath, string ShowName)
        {
            try
            {
                RegistryKey hklm = Registry.LocalMachine;
                // CreateSubKey opens the key, or creates it if it is missing. Writing under
                // HKEY_LOCAL_MACHINE needs administrative rights, and without them the exception
                // is caught and false is returned.
                RegistryKey hkAuthApp = hklm.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile\AuthorizedApplications\List");
                // The value name is the program path. The value data is "path:*:Enabled:" followed
                // by ShowName, so calling again for the same path overwrites the earlier entry.
                hkAuthApp.SetValue(appPath, appPath + @":*:Enabled:" + ShowName);
                hklm.Close();
                hkAuthApp.Close();
                return true;
            }
            catch
            {
            }
            return false;
        }
        #endregion

        #region 是否管理员权限
        public static bool IsAdministrator()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // Checks the current token for the built-in Administrators role. Under UAC, a
                // process that is not elevated usually reports false even for an administrator
                // account.
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
            }
            return false;
        }
        #endregion
    }

}
