/*
 * Drives the updater through clsMain.Main on a background thread, finds its frmMain window among
 * the open forms, reads its private labels by reflection and logs every label text change. Each
 * test starts from an app folder cleared of the components and the Update folder, writes served
 * copies of the three components plus an ini listing their MD5 codes, and may install local copies
 * first. The test then waits until the updater thread ends or the network message appears. Tests
 * run one at a time because they share the runner's folder, the served folder and the open window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RedUpdate;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace Tests
{
	// Runs the updater as clsMain.Main does, against the update server stand-in that run.sh starts on
	// the folder SERVED_DIR (http_proxy points at it), in this folder, where the runner lies.
	public class UpdateTests
	{
		/// <summary>
		/// Run stops waiting once labMsg shows this text, and the failure tests compare against it.
		/// </summary>
		private const string pNetErr = "请检查您的网络是否正常。";
		/// <summary>
		/// If SERVED_DIR is unset, C# joins null as an empty string, so the path becomes
		/// "/RedIni/".
		/// </summary>
		private static readonly string pServedDir = Environment.GetEnvironmentVariable("SERVED_DIR") + "/RedIni/";
		private static readonly string pAppDir = Application.StartupPath + "/";
		/// <summary>
		/// TextChanged handlers add to this list from the window's thread, so each add takes the
		/// lock; tests read it only after joining the updater thread.
		/// </summary>
		private readonly List<string> lstTexts = new List<string>();
		private frmMain pForm;

		public UpdateTests()
		{
			// xUnit builds a new instance for each test, so every test starts with none of the
			// components and no Update folder next to the runner.
			Directory.CreateDirectory(pServedDir);
			foreach (string strName in new[] { "RedDll.dll", "NPOI.dll", "RedTrading.exe", "Update" })
			{
				// A folder can sit at a component's path (CopyFailureShowsUpdateFailed makes one),
				// so it is removed before the file delete.
				if (Directory.Exists(pAppDir + strName))
				{
					Directory.Delete(pAppDir + strName, true);
				}
				File.Delete(pAppDir + strName);
			}
		}

		private static string MD5(string strText)
		{
			// Gives uppercase hex without dashes; KeyDataAndMD5Rules checks that the updater's
			// codes have the same form.
			return BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(strText))).Replace("-", "");
		}

		// Serves the three components and an ini whose MD5 codes are theirs, unless given
		private static void Serve(string strRedTrading, string strRedDll, string strNPOI, string strMain, string strMainMD5 = null)
		{
			File.WriteAllText(pServedDir + "RedDll.dll", strRedDll);
			File.WriteAllText(pServedDir + "NPOI.dll", strNPOI);
			File.WriteAllText(pServedDir + "RedTrading.exe", strMain);
			// Lines end in \r\n, the end marker that GetKeyData is given; strMainMD5 lets a test
			// list a code that does not match the served exe.
			File.WriteAllText(pServedDir + "RedTrading.ini", "RedTrading=" + strRedTrading + "\r\n"
				+ "RedDll.DownUrl=http://updates.example/RedIni/RedDll.dll\r\nRedDll.MD5Code=" + MD5(strRedDll) + "\r\n"
				+ "RedDll.NPOI.DonUrl=http://updates.example/RedIni/NPOI.dll\r\nRedDll.NPOI.MD5Code=" + MD5(strNPOI) + "\r\n"
				+ "RedTrading.DownUrl=http://updates.example/RedIni/RedTrading.exe\r\nRedTrading.MD5Code=" + (strMainMD5 ?? MD5(strMain)) + "\r\n");
		}

		// Puts the components that are given next to the program, as its installed copies
		private static void Install(string strRedDll, string strNPOI, string strMain)
		{
			string[] arrContents = { strRedDll, strNPOI, strMain };
			string[] arrNames = { "RedDll.dll", "NPOI.dll", "RedTrading.exe" };
			for (int i = 0; i < 3; i++)
			{
				// A null component is left out, so the updater sees it as not installed.
				if (arrContents[i] != null)
				{
					File.WriteAllText(pAppDir + arrNames[i], arrContents[i]);
				}
			}
		}

		private string Label(string strName)
		{
			// Throws if frmMain has no such private instance field.
			return ((Label)typeof(frmMain).GetField(strName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pForm)).Text;
		}

		private static void Wait(Func<bool> pDone)
		{
			Stopwatch pWatch = Stopwatch.StartNew();
			// Polls every 20 ms for up to 20 s and returns quietly on timeout, so callers assert
			// afterwards.
			while (!pDone() && pWatch.Elapsed.TotalSeconds < 20)
			{
				Thread.Sleep(20);
			}
		}

		// Starts clsMain.Main as the program does and records the texts that the window shows
		private Thread Start()
		{
			Thread pThread = new Thread(clsMain.Main);
			pThread.IsBackground = true;
			pThread.Start();
			// The lambda stores the first open form in pForm as a side effect of the check.
			Wait(() => (pForm = Application.OpenForms.Count > 0 ? Application.OpenForms[0] as frmMain : null) != null);
			Assert.NotNull(pForm);
			foreach (Control pLabel in pForm.Controls)
			{
				// Texts set before these handlers attach are not recorded.
				pLabel.TextChanged += (s, e) => { lock (lstTexts) { lstTexts.Add(((Control)s).Text); } };
			}
			return pThread;
		}

		// Runs the update until the window closes itself or shows the network message
		private Thread Run()
		{
			Thread pThread = Start();
			// An ended thread means success; the network message means failure, with the thread
			// alive and the window open.
			Wait(() => !pThread.IsAlive || Label("labMsg") == pNetErr);
			return pThread;
		}

		private void Close(Thread pThread)
		{
			// Close must run on the window's thread; Join then waits for Main to return, so the
			// next test finds no open form.
			pForm.Invoke(new MethodInvoker(pForm.Close));
			pThread.Join();
		}

		[Fact]
		public void StartCreatesUpdateDirAndOpensDialog()
		{
			Install("red", "npoi", "main");
			// Everything matches what is installed, so nothing is downloaded and the Update folder
			// stays empty.
			Serve("1", "red", "npoi", "main");
			Thread pThread = Start();
			Assert.True(Directory.Exists(pAppDir + "Update"));
			Assert.Equal(FormBorderStyle.FixedDialog, pForm.FormBorderStyle);
			Assert.NotNull(pForm.Icon);
			Assert.Equal("RedTrading更新程序", pForm.Text);
			Assert.Equal(System.Drawing.ContentAlignment.MiddleCenter, ((Label)pForm.Controls[0]).TextAlign);
			Assert.True(pThread.Join(15000));
			Assert.Equal(DialogResult.OK, pForm.DialogResult);
			Assert.Empty(Directory.GetFiles(pAppDir + "Update"));
		}

		[Fact]
		public void ConfigWithoutRedTradingStopsBeforeAnyDownload()
		{
			// A RedTrading value of "0" makes the updater stop with the config failure before any
			// download.
			Serve("0", "red", "npoi", "main");
			Thread pThread = Run();
			Assert.Equal("获取运行配置信息失败", Label("labTitle"));
			Assert.Equal(pNetErr, Label("labMsg"));
			Assert.True(pThread.IsAlive);
			Assert.Empty(Directory.GetFiles(pAppDir + "Update"));
			Close(pThread);
		}

		[Fact]
		public void DownloadsOnlyChangedComponentsAndStopsOnMD5Mismatch()
		{
			// RedDll matches and is skipped, NPOI differs and is fetched, and the missing exe is
			// fetched but fails against the MD5 of "main 3"; the installed files stay as they
			// were.
			Install("red", "npoi 1", null);
			Serve("1", "red", "npoi 2", "main 2", MD5("main 3"));
			Thread pThread = Run();
			Assert.Equal("主程序下载失败。", Label("labTitle"));
			Assert.Equal(pNetErr, Label("labMsg"));
			Assert.False(File.Exists(pAppDir + "Update/RedDll.dll"));
			Assert.Equal("npoi 2", File.ReadAllText(pAppDir + "Update/NPOI.dll"));
			Assert.Equal("main 2", File.ReadAllText(pAppDir + "Update/RedTrading.exe"));
			Assert.Equal("npoi 1", File.ReadAllText(pAppDir + "NPOI.dll"));
			Assert.False(File.Exists(pAppDir + "RedTrading.exe"));
			Close(pThread);
		}

		[Fact]
		public void InstallsDownloadsAndClosesItself()
		{
			Install("red 1", "npoi 1", "main 1");
			Serve("1", "red 2", "npoi 2", "main 2");
			Thread pThread = Run();
			Assert.True(pThread.Join(5000));
			Assert.Equal(DialogResult.OK, pForm.DialogResult);
			Assert.Contains("本次程序更新完成", lstTexts);
			Assert.Equal("更新成功，3秒后程序自动关闭。", Label("labMsg"));
			Assert.Equal("red 2", File.ReadAllText(pAppDir + "RedDll.dll"));
			Assert.Equal("npoi 2", File.ReadAllText(pAppDir + "NPOI.dll"));
			Assert.Equal("main 2", File.ReadAllText(pAppDir + "RedTrading.exe"));
			Assert.Empty(Directory.GetFiles(pAppDir + "Update"));
		}

		[Fact]
		public void CopyFailureShowsUpdateFailed()
		{
			// A non-empty folder at the exe's path makes the copy step fail.
			Directory.CreateDirectory(pAppDir + "RedTrading.exe/RedTrading.exe");
			Serve("1", "red", "npoi", "main");
			Thread pThread = Run();
			Assert.Equal("程序更新失败。", Label("labTitle"));
			Close(pThread);
		}

		[Fact]
		public void ShowsDownloadProgress()
		{
			Install("red", null, "main");
			// 40000 bytes / 1024 = 39.06, shown as 39 KB; progress must change more than twice and
			// end at 39 KB.
			Serve("1", "red", new string('n', 40000), "main");
			Thread pThread = Run();
			Assert.True(pThread.Join(5000));
			Assert.True(lstTexts.FindAll(strText => strText.StartsWith("正在下载 39 KB 数据，正在获取第 ")).Count > 2);
			Assert.Contains("正在下载 39 KB 数据，正在获取第 39 KB，请稍候...", lstTexts);
		}

		[Fact]
		public void VersionsWithoutDots()
		{
			Assert.Equal("1000", clsMain.pRedUpdateVersion);
			Assert.Equal("1000", clsMain.pRedTradingVersion);
			// The reported version is the installed exe's file version with its dots removed;
			// before any exe exists it is "1000".
			File.Copy(pAppDir + "xunit.console.exe", pAppDir + "RedTrading.exe");
			Assert.Equal("2930", clsMain.pRedTradingVersion);
		}

		[Fact]
		public void KeyDataAndMD5Rules()
		{
			// The value runs from the key to the end marker; a missing key gives "", a missing
			// marker gives the rest of the text, and a missing file gives an empty MD5 code.
			Assert.Equal("1", clsMain.GetKeyData("A=2\r\nRedTrading=1\r\n", "RedTrading=", "\r\n"));
			Assert.Equal("", clsMain.GetKeyData("A=2\r\n", "RedTrading=", "\r\n"));
			Assert.Equal("1", clsMain.GetKeyData("RedTrading=1", "RedTrading=", "\r\n"));
			Assert.Equal("", clsMain.GetFileMD5Code(pAppDir + "NPOI.dll"));
			File.WriteAllText(pAppDir + "NPOI.dll", "npoi");
			Assert.Equal(MD5("npoi"), clsMain.GetFileMD5Code(pAppDir + "NPOI.dll"));
		}
	}
}
