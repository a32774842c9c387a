/*
 * Reads and writes string settings in a SendHO.ini file in the application's base directory,
 * through the Windows profile functions in kernel32. The file path is fixed when an instance is
 * created. Read treats a missing file or a missing key as an empty value.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using log4net;

namespace sendho
{
    class IniUtil
    {
        [DllImport("kernel32")]
        //読込
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32")]
        //書込
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// ログ初期化。
        /// </summary>
        private ILog log = LogManager.GetLogger(typeof(IniUtil));

        /// <summary> 
        /// ini
        /// </summary>
        private string iniFile = string.Empty;

        /// <summary> 
        /// ini読み込む
        /// </summary>
        public IniUtil()
        {
            iniFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "/SendHO.ini";
        }
        /// <summary>
        /// iniファイルに書く
        /// </summary>
        /// <param name="Section">セクション名</param>
        /// <param name="Key">キー名</param>
        /// <param name="Value">キー値</param>
        public void Write(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.iniFile);
        }

        /// <summary>
        /// iniファイルに読む
        /// </summary>
        /// <param name="Section">セクション名</param>
        /// <param name="Key">キー名</param>
        /// <returns>キー値</returns>
        public string Read(string Section, string Key)
        {
            // The buffer holds up to 1024 characters, the size passed to GetPrivateProfileString,
            // so a longer value is cut off.
            StringBuilder temp = new StringBuilder(1024);

            // Without the file the buffer stays empty. A missing key also yields the empty
            // default. The result is trimmed, so callers test for an empty string to detect an
            // absent setting.
            if (File.Exists(iniFile))
            {
                GetPrivateProfileString(Section, Key, "", temp, 1024, this.iniFile);
            }
            return temp.ToString().Trim();
        }
    }
}
