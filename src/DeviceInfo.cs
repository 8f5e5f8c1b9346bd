/**
 * @file DeviceInfo.cs
 */
using System;
using System.Collections.Specialized;
using System.Text;
using System.IO;
using Microsoft.Win32;

/// <summary>
/// 製品情報取得クラス(デバイスマネージャ情報から取得する)
/// </summary>
internal class DeviceInfo
{
    /// <summary>
    /// 製品情報取得
    /// </summary>
    /// <param name="VID">VendorID</param>
    /// <param name="PID">ProductID</param>
    /// <param name="GUID">GUID</param>
    public static bool GetDeviceInfo(out UInt16[] VID, out UInt16[] PID, out string[] GUID)
    {
        //インストールフォルダ名
        string stRoot = @"C:\Windows\System32\DriverStore\FileRepository";
        // The FileRepository folder is preferred and DRVSTORE is the fallback; if neither exists,
        // the method fails early.
        if(Directory.Exists(stRoot))
        {	// Windows 7 以降（WOW64）
        }
        else if(Directory.Exists(@"C:\WINDOWS\system32\DRVSTORE"))
        {	//Windows XP
        	stRoot = @"C:\WINDOWS\system32\DRVSTORE";
        }
        else
        {
            // On failure each output is a one-element array holding a default value (0 or null),
            // so callers still get non-null arrays when false is returned.
            VID = new UInt16[1];
            PID = new UInt16[1];
            GUID = new string[1];
            return false;
        }

        // レジストリの InfName を検索パターンにする（再帰検索）
        string stDevInf = (string)Registry.GetValue(
        		@"HKEY_LOCAL_MACHINE\SOFTWARE\Caltetix\SMS_API","InfName","*IntraOralXrayImageSensor.inf");
        // Registry.GetValue returns the given default pattern when InfName is absent under an
        // existing key, and null when the key itself is missing; the null branch falls back to
        // that same pattern.
        string[] stFiles;
        if(stDevInf!=null)
        	stFiles = GetFilesMostDeep(stRoot, stDevInf);
        else
        	stFiles = GetFilesMostDeep(stRoot, "*IntraOralXrayImageSensor.inf");
        
        //配列を初期化
        VID = new UInt16[stFiles.Length];
        // The three arrays are parallel: index i of each holds the values read from the i-th file
        // in stFiles.
        PID = new UInt16[stFiles.Length];
        GUID = new string[stFiles.Length];

        // When no file matches, the arrays are empty and the method still returns true.
        int nPos = 0;
        foreach (string stFilePath in stFiles)
        {	//ドライバファイル解析
            GetDriverInfo(stFilePath, out VID[nPos], out PID[nPos], out GUID[nPos]);
            nPos++;
        }
        // true means only that a driver store folder was found; the arrays may hold zero entries.
        return true;    // OK
    }

    /// <summary>
    /// 再帰的にファイルを探すメソッド
    /// </summary>
    /// <param name="stRootPath">操作対象パス</param>
    /// <param name="stPattern">検索パターン</param>
    /// <returns></returns>
    private static string[] GetFilesMostDeep(string stRootPath, string stPattern)
    {
        //検索文字列格納用StringCollection
        StringCollection stringCollection = new StringCollection();
        //配列
        string[] stArray;
        //ファイル検索
        foreach(string s in Directory.GetFiles(stRootPath, stPattern)) {
            // Matches in this folder come first, then each subfolder's results, giving a
            // depth-first list in the order the file system returns them.
            stringCollection.Add(s);
        }
        //ファイル検索（再帰）
        foreach(string s in Directory.GetDirectories(stRootPath)) {
            // Every subfolder is visited, and a folder that cannot be read makes GetFiles or
            // GetDirectories throw all the way up to GetDeviceInfo.
            string[] stArray2 = GetFilesMostDeep(s, stPattern);
            if (stArray2 != null) {
                stringCollection.AddRange(stArray2);
            }
        }
        stArray = new string[stringCollection.Count];
        // 未ソート
        stringCollection.CopyTo(stArray, 0);
        return stArray;
    }
    /// <summary>
    /// 製品情報のドライバファイル読み取り
    /// </summary>
    /// <param name="strFilePath">ドライバファイルのパス</param>
    /// <param name="VID">VendorID</param>
    /// <param name="PID">ProductID</param>
    /// <param name="GUID">GUID</param>
    private static void GetDriverInfo(string strFilePath, out UInt16 VID, out UInt16 PID, out string GUID)
    {
        //解析用エンコーディング 日本語
        Encoding encoding = Encoding.GetEncoding("shift_jis");
        //ファイル読み込み
        string stData = File.ReadAllText(strFilePath, encoding);

        //GUID取得
        string stGUID = stData.Substring(stData.IndexOf("{", stData.IndexOf("DeviceInterfaceGUIDs")) + 1, 36);
        //VID取得
        string stVID = stData.Substring(stData.IndexOf("VID_") + 4, 4);

        //PID取得
        string stPID = stData.Substring(stData.IndexOf("PID_") + 4, 4);

        //出力パラメータに格納
        VID =  Convert.ToUInt16(stVID, 16);
        // Each ID is the four characters after the first "VID_" or "PID_", read as hex, so
        // "VID_1A2B" gives 0x1A2B = 6699. GUID is the 36 characters after the first "{" that
        // follows "DeviceInterfaceGUIDs", which is the GUID without braces. If a marker is
        // missing, IndexOf returns -1, so Substring yields other text or throws, and Convert may
        // then throw FormatException.
        PID =  Convert.ToUInt16(stPID, 16);
        GUID = stGUID;
    }
}
