/*
 * Checks command-line switches and the presence of two DLLs next to the executable before opening
 * the main window. OnStartup sets logging on by default, then passes each argument to
 * CheckComandLineArgument, which may change blnWriteLog and shows an error for anything it does
 * not recognise. Any rejected argument shuts the application down. It then builds the paths of
 * DynamicDataDisplay.dll and SMS_API.dll from the executing assembly's folder and, if either is
 * missing, shows one message naming what is absent and shuts down. Only when every check passes is
 * Window1 created, so blnWriteLog already holds its final value when that window exists.
 */
using System;
using System.Windows;
using System.Reflection;
using System.IO;

namespace SMS_API_DemoApplication
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// ログ出力を行うか否かを示すフラグ（ヘッダーを出力するか否か）
        /// true: ログを出力する / false: ログを出力しない
        /// </summary>
        public static bool blnWriteLog { get; private set; }

        /// <summary>
        /// アプリケーション終了時に発生するイベント
        /// </summary>
        /// <param name="e"></param>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }
        /// <summary>
        /// アプリケーション起動時に発生するイベント
        /// </summary>
        /// <param name="e"></param>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            String app_path;
            int last_dir_index;

            bool blnDynamicDataDisplayExists;
            bool blnSMS_APIExists;
            String strDynamicDataDisplayFullPath;
            String strSMS_APIFullPath;

            // デフォルトではログ出力するように設定
            blnWriteLog = true;

            // Arguments are applied in order, so with "/log-off /log-on" the last one wins and
            // logging stays on; the first unknown argument stops startup even if earlier ones were
            // valid.
            foreach (string arg_str in e.Args)
            {
                if (!CheckComandLineArgument(arg_str))
                {
                    // Shutdown is requested, and the return keeps the rest of this method,
                    // including creating Window1, from running.
                    this.Shutdown();
                    return;
                }
            }
            
            // DynamicDataDisplay.dllファイルの存在チェックを行う
            app_path = Assembly.GetExecutingAssembly().Location;
            // The folder part keeps its trailing backslash: for "C:\App\Demo.exe" the index is 6,
            // and Substring(0, 7) gives "C:\App\", onto which each DLL name is appended.
            last_dir_index = app_path.LastIndexOf(@"\");
            strDynamicDataDisplayFullPath = app_path.Substring(0, last_dir_index + 1) + "DynamicDataDisplay.dll";
            strSMS_APIFullPath = app_path.Substring(0, last_dir_index + 1) + "SMS_API.dll";
            
            blnDynamicDataDisplayExists = File.Exists(strDynamicDataDisplayFullPath);
            blnSMS_APIExists = File.Exists(strSMS_APIFullPath);
            
            // The case where both files are missing is tested first, so the user sees one message
            // naming both DLLs.
            if((!blnDynamicDataDisplayExists) && (!blnSMS_APIExists)){
            	MessageBox.Show("\"DynamicDataDisplay.dll\" and \"SMS_API.dll\" are not found!!" + "\r\n" + 
            	                "You need to put these files in the same directory of the application." + "\r\n" + 
            	                "Please refer to readme.txt attached to CD-ROM in order to know where these files are.");
                this.Shutdown();
                return;
            }
            
            if(!blnDynamicDataDisplayExists){
            	MessageBox.Show("\"DynamicDataDisplay.dll\" is not found!!" + "\r\n" + 
            	                "You need to put the file in the same directory of the application." + "\r\n" + 
            	                "Please refer to readme.txt attached to CD-ROM in order to know where the file is.");
                this.Shutdown();
                return;
            }
            
            if(!blnSMS_APIExists){
            	MessageBox.Show("\"SMS_API.dll\" is not found!!" + "\r\n" + 
            	                "You need to put the file in the same directory of the application." + "\r\n" + 
            	                "Please refer to readme.txt attached to CD-ROM in order to know where the file is.");
                this.Shutdown();
                return;
            }
            
            // This is reached only when every argument and both DLL checks have passed.
            Window1 wnd1 = new Window1();
            wnd1.Show();
        }
        
        /// <summary>
        /// コマンドライン引数を処理する
        /// </summary>
        /// <param name="arg">コマンドライン引数</param>
        private Boolean CheckComandLineArgument(string arg)
        {
            // flag stays true only for the two recognised switches; matching is exact and
            // case-sensitive, so "/LOG-ON" or "log-on" falls to the default branch.
            bool flag = true;
            switch (arg)
            {
            //ログを出力する
			case "/log-on":
                blnWriteLog = true;
                break;
            //ログを出力しない
			case "/log-off":
                blnWriteLog = false;
                break;
            //いずれにも当てはまらない
            default:
                {
            		MessageBox.Show("A command line argument is wrong." + Environment.NewLine + 
            		                "Please enter a right command line argument.",
            		                "Wrong argument!", 
            		                MessageBoxButton.OK, 
            		                MessageBoxImage.Error);
                    flag = false;
                    break;
                }
 			}
            return flag;
        }
    }
}
