/*
 * Plays, loops and stops audio files by sending MCI command strings to winmm. Each method first
 * converts the path to its short 8.3 form with GetShortPathName, which is then placed unquoted in
 * the command. stopMusic sends stop and close using the same short path, so it has to receive the
 * path that was given to a play method.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;



namespace LanriZo.Sound
{
    /// <summary>
    /// ZenroTor音频播放组件
    /// </summary>
    public class CysabexSoundPlay
    {
        /// <summary>
        /// 导入API
        /// </summary>
        [DllImport("winmm.dll")]
        public static extern int mciSendString(string m_strCmd, string m_strReceive, int m_v1, int m_v2);

        /// <summary>
        /// Returns the number of characters copied without the terminator, the size needed when the
        /// buffer is too small, or zero on failure such as a missing file.
        /// </summary>
        [DllImport("Kernel32", CharSet = CharSet.Auto)]
        static extern
          int GetShortPathName(string path, System.Text.StringBuilder shortPath, int shortPathLength);

        /// <summary>
        /// 播放语音
        /// </summary>
        /// <param name="name"></param>
        public void playMusic(string name)
        {
            try
            {
                System.Text.StringBuilder shortPath = new System.Text.StringBuilder(80);

                // The first attempt uses an 80-character buffer; a larger return value means the
                // short path did not fit, so capacity is raised to that value and the call is
                // repeated.
                int length = GetShortPathName(name, shortPath, shortPath.Capacity);
                if (length > shortPath.Capacity)
                {
                    shortPath.Capacity = length;
                    length = GetShortPathName(name, shortPath, shortPath.Capacity);
                }
                // A zero length means the path could not be resolved, and this is reported as
                // FileNotFoundException carrying the given name.
                if (length == 0)
                {
                    throw new System.IO.FileNotFoundException(null, name);
                }

                name = shortPath.ToString();

                // An empty string of length zero is passed as the return buffer, so no reply text
                // is read; the MCI return code is also ignored.
                string tem = string.Empty;

                mciSendString("play " + name  , tem, tem.Length, 0);
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }
        /// <summary>
        /// 重复播放语音
        /// </summary>
        /// <param name="name"></param>
        public void playMusicRepeatly(string name)
        {
            try
            {
                System.Text.StringBuilder shortPath = new System.Text.StringBuilder(80);

                int length = GetShortPathName(name, shortPath, shortPath.Capacity);
                if (length > shortPath.Capacity)
                {
                    shortPath.Capacity = length;
                    length = GetShortPathName(name, shortPath, shortPath.Capacity);
                }
                if (length == 0)
                {
                    throw new System.IO.FileNotFoundException(null, name);
                }

                name = shortPath.ToString();

                string tem = string.Empty;

                // The repeat flag keeps replaying the file until a stop command is sent for the
                // same name.
                mciSendString("play " + name +" repeat", tem, tem.Length, 0);
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// 停止播放语音
        /// </summary>
        /// <param name="name"></param>
        public void stopMusic(string name)
        {
            System.Text.StringBuilder shortPath = new System.Text.StringBuilder(80);

            int length = GetShortPathName(name, shortPath, shortPath.Capacity);
            if (length > shortPath.Capacity)
            {
                shortPath.Capacity = length;
                GetShortPathName(name, shortPath, shortPath.Capacity);
            }

            name = shortPath.ToString();

            string tem = string.Empty;

            mciSendString("stop " + name, tem, tem.Length, 0);
            // Closing after stopping releases the device that play opened, so the next play of
            // this file opens it again.
            mciSendString("close " + name, tem, tem.Length, 0);
        }
       
    }
}
