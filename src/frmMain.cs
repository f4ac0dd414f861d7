/*
 * Shows a small status window while a background thread updates RedTrading. The thread reads the
 * remote configuration and checks that updating is enabled. It then compares the MD5 hashes of the
 * local RedDll.dll, NPOI.dll and RedTrading.exe with the expected ones and downloads any file that
 * differs into the Update folder. Only when all steps succeed does CopyFiles put the staged files
 * in place. Progress arrives as pDownMsg messages handled in WndProc.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.IO;
namespace RedUpdate
{
	/// <summary>
	/// frmMain 的摘要说明。
	/// </summary>
	public class frmMain : System.Windows.Forms.Form
	{
		/// <summary>
		/// Raw configuration text downloaded by UpdateProg. CheckRedIni and every download method
		/// read their keys from it, so it must be filled before they run.
		/// </summary>
		private string pRedIni="";
		private System.Threading.Thread pUpdateThread;
		private System.Windows.Forms.Label labMsg;
		private System.Windows.Forms.Label labTitle;
		private System.Windows.Forms.Timer timer1;
		/// <summary>
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.IContainer components;

		public frmMain()
		{
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();
		}
		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
			this.labMsg = new System.Windows.Forms.Label();
			this.labTitle = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// labMsg
			// 
			this.labMsg.Location = new System.Drawing.Point(43, 57);
			this.labMsg.Name = "labMsg";
			this.labMsg.Size = new System.Drawing.Size(438, 23);
			this.labMsg.TabIndex = 0;
			this.labMsg.Text = "label1";
			this.labMsg.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// labTitle
			// 
			this.labTitle.Location = new System.Drawing.Point(43, 29);
			this.labTitle.Name = "labTitle";
			this.labTitle.Size = new System.Drawing.Size(438, 23);
			this.labTitle.TabIndex = 1;
			this.labTitle.Text = "label1";
			this.labTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// timer1
			// 
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// frmMain
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.ClientSize = new System.Drawing.Size(524, 109);
			this.Controls.Add(this.labTitle);
			this.Controls.Add(this.labMsg);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "RedTrading更新程序";
			this.Load += new System.EventHandler(this.frmMain_Load);
			this.ResumeLayout(false);

		}
		#endregion

		protected override void WndProc(ref Message m)
		{
			if(m.Msg == clsMain.pDownMsg)
			{
				//下载通知
				int intCur=0,intTotal =0;
				// Both sizes are converted from bytes to whole kilobytes by integer division. For
				// example, lParam 10240 and wParam 4096 show 10 KB total and 4 KB received.
				intTotal = m.LParam.ToInt32();
				intTotal = intTotal/1024;	//当前下载总量
				intCur = m.WParam.ToInt32();
				intCur = intCur/1024;		//当前已下载量
				string strMsg = "正在下载 " + intTotal.ToString() + " KB 数据，正在获取第 " + intCur.ToString() + " KB，请稍候...";
				ShowMsg(strMsg);
			}
			base.WndProc(ref m);
		}

		#region 基础方法
		private void frmMain_Load(object sender, System.EventArgs e)
		{
			labMsg.Text = "";
			labTitle.Text = "";
			// Turns off the cross-thread check, so the worker thread can set label text and read
			// this.Handle without an exception.
			Control.CheckForIllegalCrossThreadCalls = false;
			StartUpdateThread();
		}
		private void StartUpdateThread()
		{
			// The null check keeps the updater to one worker thread. Marking it as a background
			// thread lets the process end when the form closes, even if the thread is still
			// running.
			if(pUpdateThread == null)
			{
				pUpdateThread=new Thread(new ThreadStart(UpdateProg));
				pUpdateThread.IsBackground=true;
				pUpdateThread.Start();
			}
		}
		#endregion

		private void UpdateProg()
		{
			ShowTitle("正在读取运行配置信息");
			clsMain.Sleep(500);
			ShowMsg("请稍候...");
			pRedIni = clsMain.ReadUrlResult(clsMain.pRedIniUrl);
			// The remaining steps run only when the configuration contains RedTrading=1.
			if(!CheckRedIni())
			{
				ShowTitle("获取运行配置信息失败");
				ShowNetErrMsg();
				return;
			}

			ShowTitle("正在更新下载程序");
			ShowMsg("请稍侯...");
			// Each download only stages files in the Update folder. A failure at any step returns
			// before CopyFiles, so the installed files stay untouched.
			if(!RedDll())
			{
				ShowNetErrMsg();
				return;
			}
			ShowTitle("正在更新NPOI组件");
			ShowMsg("请稍候...");
			if(!NPOIDll())
			{
				ShowNetErrMsg();
				return;
			}
			ShowTitle("正在更新主程序");
			ShowMsg("请稍候...");
			if(!RedTrading())
			{
				ShowTitle("主程序下载失败。");
				ShowNetErrMsg();
				return;
			}
			if(!CopyFiles())
			{
				ShowTitle("程序更新失败。");
				ShowNetErrMsg();
				return;
			}
			ShowTitle("本次程序更新完成");
			ShowMsg("更新成功，3秒后程序自动关闭。");
			clsMain.Sleep(3000);
			DialogResult = DialogResult.OK;
			Close();
		}
		private bool CheckRedIni()
		{
			string strValue = "";
			strValue = clsMain.GetKeyData(pRedIni,"RedTrading=","\r\n");
			// The value must be exactly "1"; a missing key gives an empty string and fails.
			if(strValue=="1")
			{
				return true;
			}
			return false;
		}
		#region 下载程序
		private bool RedDll()
		{
			//读取下载URL
			string strDownUrl = clsMain.GetKeyData(pRedIni,"RedDll.DownUrl=","\r\n");
			string strMD5Code;
			string strDownPathName;
			strMD5Code = clsMain.GetKeyData(pRedIni,"RedDll.MD5Code=","\r\n");
			strDownPathName = clsMain.pUpdateDir + "\\RedDll.dll";
			string strCurMD5Code = clsMain.GetFileMD5Code(Application.StartupPath + "\\RedDll.dll");
			//如果数据文件与更新数据的MD5码相同，则无需下载此数据集
			if(strMD5Code == strCurMD5Code)
			{
				return true;
			}
			
			bool blnResult = clsMain.DownFileData(this.Handle,strDownUrl,strDownPathName);
			if(blnResult)
			{
				strCurMD5Code = clsMain.GetFileMD5Code(strDownPathName);
				if(strMD5Code == strCurMD5Code)
				{
					return true;
				}
			}
			return false;
		}
		#endregion

		private bool NPOIDll()
		{
			//读取下载URL
			string strDownUrl = clsMain.GetKeyData(pRedIni,"RedDll.NPOI.DonUrl=","\r\n");
			string strMD5Code;
			string strDownPathName;
			strMD5Code = clsMain.GetKeyData(pRedIni,"RedDll.NPOI.MD5Code=","\r\n");
			strDownPathName = clsMain.pUpdateDir + "\\NPOI.dll";
			string strCurMD5Code = clsMain.GetFileMD5Code(Application.StartupPath + "\\NPOI.dll");
			//如果数据文件与更新数据的MD5码相同，则无需下载此数据集
			if(strMD5Code == strCurMD5Code)
			{
				return true;
			}
			
			bool blnResult = clsMain.DownFileData(this.Handle,strDownUrl,strDownPathName);
			if(blnResult)
			{
				strCurMD5Code = clsMain.GetFileMD5Code(strDownPathName);
				if(strMD5Code == strCurMD5Code)
				{
					return true;
				}
			}
			return false;
		}
		private bool RedTrading()
		{
			string strDownUrl;
			string strDownPathName;
			string strMD5Code = clsMain.GetKeyData(pRedIni,"RedTrading.MD5Code=","\r\n");
			string strCurMD5Code;
			strDownUrl = clsMain.GetKeyData(pRedIni,"RedTrading.DownUrl=","\r\n");
			strDownPathName = clsMain.pUpdateDir + "\\RedTrading.exe";
			strCurMD5Code = clsMain.GetFileMD5Code(Application.StartupPath + "\\RedTrading.exe");
			//如果数据文件与更新数据的MD5码相同，则无需下载此数据集
			if(strMD5Code == strCurMD5Code)
			{
				return true;
			}
			
			bool blnResult = clsMain.DownFileData(this.Handle,strDownUrl,strDownPathName);
			if(blnResult)
			{
				strCurMD5Code = clsMain.GetFileMD5Code(strDownPathName);
				if(strMD5Code == strCurMD5Code)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Installs the staged files in the order RedTrading.exe, RedDll.dll, NPOI.dll, skipping
		/// any file that was not staged. For each, the current file is backed up as .bak in the
		/// Update folder and the staged file is copied over it. Then both the backup and the staged
		/// file are deleted. Any exception returns false at once, leaving later files unprocessed
		/// and the failed file's backup in place.
		/// </summary>
		private bool CopyFiles()
		{
			string strSourceDll = clsMain.pUpdateDir + "\\RedTrading.exe";
			string strTargetDll = Application.StartupPath + "\\RedTrading.exe";
			string strBakDll = clsMain.pUpdateDir + "\\RedTrading.exe.bak";
            if (File.Exists(strSourceDll))
            {
                try
                {
                    if (File.Exists(strTargetDll))
                    {
                        File.Copy(strTargetDll, strBakDll, true);
                    }
                    System.IO.File.Copy(strSourceDll, strTargetDll, true);
                    File.Delete(strBakDll);
                    File.Delete(strSourceDll);
                }
                catch
				{
					return false;
				}
            }
			strSourceDll = clsMain.pUpdateDir + "\\RedDll.dll";
			strTargetDll = Application.StartupPath + "\\RedDll.dll";
			strBakDll = clsMain.pUpdateDir + "\\RedDll.dll.bak";
			if(File.Exists(strSourceDll))
			{
				try
				{
					if(File.Exists(strTargetDll))
					{
						File.Copy(strTargetDll,strBakDll,true);
					}
					System.IO.File.Copy(strSourceDll,strTargetDll,true);
					File.Delete(strBakDll);
					File.Delete(strSourceDll);
				}
				catch
				{
					return false;
				}
			}
			
			strSourceDll = clsMain.pUpdateDir + "\\NPOI.dll";
			strTargetDll = Application.StartupPath + "\\NPOI.dll";
			strBakDll = clsMain.pUpdateDir + "\\NPOI.dll.bak";
			if(File.Exists(strSourceDll))
			{
				try
				{
					if(File.Exists(strTargetDll))
					{
						File.Copy(strTargetDll,strBakDll,true);
					}
					System.IO.File.Copy(strSourceDll,strTargetDll,true);
					File.Delete(strBakDll);
					File.Delete(strSourceDll);
				}
				catch
				{
					return false;
				}
			}
			return true;			
		}
		
		private void ShowTitle(string strTitle)
		{
			labTitle.Text = strTitle;
		}
		private void ShowMsg(string strMsg)
		{
			labMsg.Text = strMsg;
		}
		private void ShowNetErrMsg()
		{
			ShowMsg("请检查您的网络是否正常。");
		}

		private void timer1_Tick(object sender, System.EventArgs e)
		{
			// Disabling the timer on its first tick makes this handler run once per enable.
			timer1.Enabled = false;
		}
	}
}
