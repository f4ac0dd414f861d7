/*
 * Starts the updater and supplies the static helpers its form uses. Main makes sure the Update
 * staging folder under the startup folder exists before showing frmMain. ReadUrlResult fetches
 * configuration text, and GetKeyData pulls single values out of it. DownFileData saves a file
 * while posting progress to a window as pDownMsg messages, and GetFileMD5Code hashes files so they
 * can be compared with expected values.
 */
using System;
using System.Net;
using System.IO;
using System.Windows.Forms;
namespace RedUpdate
{
	/// <summary>
	/// clsMain 的摘要说明。
	/// </summary>
	public class clsMain
	{
		public clsMain()
		{
		}

		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		public static extern int Sleep(int ms);
		[System.Runtime.InteropServices.DllImport("User32.dll")]       
		public static  extern int  SendMessage  ( IntPtr  hWnd,  int  msg,  uint  wParam,  uint  lParam ) ;
		/// <summary>
		/// Custom window message id for download progress: wParam carries bytes received so far and
		/// lParam the total length in bytes, as frmMain.WndProc reads them.
		/// </summary>
		public const int pDownMsg = 0x501;//自定义通知主窗体显示下载进度对话框

		/// <summary>
		/// 应用程序的主入口点。
		/// </summary>
		[STAThread]
		public static void Main() 
		{
			// The staging folder must exist before any download writes into it;
			// Directory.CreateDirectory also succeeds when the folder is already there.
			if(!CreateDir(pUpdateDir))
			{
				ShowError("无法创建下载目录，程序启动失败。");
				return;
			}
			Application.Run(new frmMain());
		}
		//建立更新所需要的目录
		public static bool CreateDir(string strDirName)
		{
			DirectoryInfo di = Directory.CreateDirectory(strDirName);
			return di.Exists;
		}
		//----------------------------------消息------------------------------------
		public  static void ShowMessage(string strMsg)
		{
			MessageBox.Show(strMsg,"[RedTrading]提示",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
		}
		public  static void ShowWarn(string strMsg)
		{
			MessageBox.Show(strMsg,"警告",MessageBoxButtons.OK,MessageBoxIcon.Warning);
		}
		public  static void ShowError(string strMsg)
		{
			MessageBox.Show(strMsg,"错误",MessageBoxButtons.OK,MessageBoxIcon.Error);
		}
		public  static void ShowURLError()
		{
			MessageBox.Show("无法获取数据，请检查网络连接是否正常。","错误",MessageBoxButtons.OK,MessageBoxIcon.Error);
		}
		//属性
		public static string pRedIniUrl
		{
			get
			{
				return "http://updates.example/RedIni/RedTrading.ini";
			}
		}
		public static string pRedUpdateVersion
		{
			get
			{
				return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString().Replace(".","");
			}
		}
		public static string pRedTradingVersion
		{
			get
			{
				string strRedTradingExePathName;
				strRedTradingExePathName = Application.StartupPath + "\\RedTrading.exe";
				if(File.Exists(strRedTradingExePathName))
				{
					System.Reflection.Assembly pAssembly;
					pAssembly = System.Reflection.Assembly.LoadFile(strRedTradingExePathName);
					return pAssembly.GetName().Version.ToString().Replace(".","");
				}
				// Returned when RedTrading.exe is not beside the updater; it has the same shape as
				// version 1.0.0.0.
				return "1000";
			}
		}
		//更新程序的地址
		public static  string pUpdateDir
		{
			get
			{
				return Application.StartupPath + "\\Update";
			}
		}
		//读取网页返回数据结果
		public static string ReadUrlResult(string strUrl)
		{
			string strData = "";
			try
			{
				WebRequest wReq = WebRequest.Create(strUrl);
				wReq.Credentials = CredentialCache.DefaultCredentials;
				WebResponse wRes = wReq.GetResponse();
				StreamReader sr = new StreamReader(wRes.GetResponseStream(), System.Text.Encoding.GetEncoding("utf-8"));
				strData = sr.ReadToEnd();
				wReq.GetResponse().Close();
			}
			catch(WebException we)
			{
				// Network failures are passed on to the caller rather than turned into an empty
				// result.
				throw we;
			}
			return strData;
		}
		public static bool DownFileData(IntPtr handle,string strDownUrl,string strPathName)
		{
			try
			{
				WebRequest wReq = WebRequest.Create(strDownUrl);
				WebResponse wRes = wReq.GetResponse();
				long lngStreamLength = wRes.ContentLength;
				long lngCurLength = 0;  //当前指针          
				Stream s = wRes.GetResponseStream();
				FileStream sw = new FileStream(strPathName, FileMode.Create);
				byte[] btArray = new byte[4096];
				int intSize = s.Read(btArray, 0, btArray.Length);//读取指定设备的数据
				while(intSize > 0)
				{
					lngCurLength += intSize;//计算当前流的进度
					Application.DoEvents();
					sw.Write(btArray, 0, intSize);
					intSize = s.Read(btArray, 0, btArray.Length);
					// SendMessage waits until the target window has handled the message, so the
					// progress text is updated before the next chunk is written. Both lengths are
					// cast to uint to fit the message parameters.
					SendMessage(handle,pDownMsg,(uint)lngCurLength,(uint)lngStreamLength);
				}
				sw.Flush();
				sw.Close();
				wRes.Close();
				// A final message reports the full length as received, so the shown progress ends
				// at the total.
				SendMessage(handle,pDownMsg,(uint)lngStreamLength,(uint)lngStreamLength);
				return true;
			}
			catch(WebException we)
			{
				throw we;
			}
		}
		public static string  GetFileMD5Code(string strPathName)
		{
			System.Text.StringBuilder MD5CodeString = new System.Text.StringBuilder();

			try
			{
				//创建文件流    
				FileStream FileToCheck = new FileStream(strPathName, FileMode.Open);

				//用加密服务生成哈希字节，建立MD5实例
				System.Security.Cryptography.MD5 MD5 = new System.Security.Cryptography.MD5CryptoServiceProvider();		
				byte[] FileMD5 = MD5.ComputeHash(FileToCheck);
				FileToCheck.Close();

				for(int i=0;i<FileMD5.Length;i++)
				{
					// X2 writes each of the 16 hash bytes as two uppercase hex digits, giving 32
					// characters. The configuration's MD5Code values are compared with this string
					// by plain equality, so they must match exactly, including case.
					MD5CodeString.Append(FileMD5[i].ToString("X2"));
				}
				return MD5CodeString.ToString();
			}
			catch
			{
				;
			}
			// Any failure, such as a missing or locked file, yields an empty string instead of an
			// exception.
			return "";			
		}
		//得到指定字符串
		public static string GetKeyData(string strData,string strKey1,string strKey2)
		{
			int intStart = 0;
			int intEnd = 0;
			intStart = strData.IndexOf(strKey1,0);
			if(intStart == -1)
			{
				return "";
			}
			// The end marker is searched only after the start key. Example: with
			// "RedTrading=1\r\n...", start key "RedTrading=" and end marker "\r\n", the start is 0
			// and the end is 12, so the one character from index 11, "1", is returned.
			intEnd = strData.IndexOf(strKey2,intStart+strKey1.Length);
			if(intEnd == -1)
			{
				// Without an end marker, for example on a last line with no line break, everything
				// after the key is returned.
				return strData.Substring(intStart+strKey1.Length);
			}
			intStart = intStart + strKey1.Length;
			return strData.Substring(intStart,intEnd - intStart);
		}
	}
}
