/*
 * Runs an updater window that, on its first activation, downloads an update list into the working
 * directory and compares it line by line with the local AutoUpdate.ini. It then downloads each
 * entry that differs and closes. Form1_Activated drives the run through Update, which calls
 * DownTheFile once for the list and once per listed file. Differing lines are held in the hidden
 * lBFiles list box between the comparison and the download loop. When at least one line differs
 * and every download succeeds, the downloaded list replaces AutoUpdate.ini.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net.NetworkInformation;



using System.IO;
using System.Net.Sockets;

namespace UpdateHlp
{
	/// <summary>
	/// Form1 的摘要说明。
	/// </summary>
	public partial class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lbFileName;
		private System.Windows.Forms.ListBox lBFiles;

		/// <summary>
		/// DownTheFile appends the file name directly to this value, so the trailing slash is
		/// needed to form a valid address.
		/// </summary>
		private static string remoteUri = "http://downloads.example/SoftWare/xl2/";//更新文件所在目录；

		private static string myStringWebResource = null;		

		/// <summary>
		/// Activated fires again whenever the window regains focus, so this flag keeps the update
		/// to a single run.
		/// </summary>
		static bool first=true;//第一次下载

		/// <summary>
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.Container components = null;

		private static ValueType filetime;

		private System.Windows.Forms.Label label1;

		private static ValueType time;

		public Form1()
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
			this.lbFileName = new System.Windows.Forms.Label();
			this.lBFiles = new System.Windows.Forms.ListBox();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// lbFileName
			// 
			this.lbFileName.AutoSize = true;
			this.lbFileName.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(134)));
			this.lbFileName.ForeColor = System.Drawing.Color.Black;
			this.lbFileName.Location = new System.Drawing.Point(105, 15);
			this.lbFileName.Name = "lbFileName";
			this.lbFileName.Size = new System.Drawing.Size(61, 12);
			this.lbFileName.TabIndex = 1;
			this.lbFileName.Text = "FileName";
			// 
			// lBFiles
			// 
			this.lBFiles.Enabled = false;
			this.lBFiles.FormattingEnabled = true;
			this.lBFiles.ItemHeight = 12;
			this.lBFiles.Location = new System.Drawing.Point(12, 30);
			this.lBFiles.Name = "lBFiles";
			this.lBFiles.Size = new System.Drawing.Size(213, 16);
			this.lBFiles.TabIndex = 2;
			this.lBFiles.Visible = false;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 15);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(89, 12);
			this.label1.TabIndex = 4;
			this.label1.Text = "正在更新......";
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(354, 49);
			this.ControlBox = false;
			this.Controls.Add(this.label1);
			this.Controls.Add(this.lBFiles);
			this.Controls.Add(this.lbFileName);
			this.Cursor = System.Windows.Forms.Cursors.Arrow;
			this.ForeColor = System.Drawing.Color.Black;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Form1";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Load += new System.EventHandler(this.Form1_Load);
			this.Activated += new System.EventHandler(this.Form1_Activated);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// 应用程序的主入口点。
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new Form1());
		}

		//窗体第一次激活时更新，完成后关闭；
		private void Form1_Activated(object sender, System.EventArgs e)
		{
			if(first)
			{
				first=false;
				// Lets the form paint its labels before Update blocks the UI thread with
				// synchronous downloads.
				Application.DoEvents();
				Update();
				Close();
			}
		}

		//下载一个文件到当前目录，失败返回0；
		private int DownTheFile(string fileName)
		{
			myStringWebResource=remoteUri+fileName;
			lbFileName.Text=fileName;
			lbFileName.Refresh();
			using(System.Net.WebClient myWebClient=new System.Net.WebClient())
			{
				try
				{
					// The relative name saves the file in the process's current directory,
					// replacing any existing copy of the same name.
					myWebClient.DownloadFile(myStringWebResource,fileName);
				}
				catch(System.Net.WebException)
				{
					// Only a WebException becomes a 0 result; any other exception propagates to
					// the caller.
					return 0;
				}
			}
			return 1;
		}

		//下载文件;
		private bool Update()
		{
			lBFiles.Items.Clear();
			if(DownTheFile("WebUpdate.txt")==0)
			{
				return false;
			}
		
			if(System.IO.File.Exists("WebUpdate.txt")&&System.IO.File.Exists("AutoUpdate.ini"))//如果当前文件和新闻文件都存在则进行下列操作
			{
				System.IO.StreamReader newRead = System.IO.File.OpenText("WebUpdate.txt");
				System.IO.StreamReader currentRead=System.IO.File.OpenText("AutoUpdate.ini");
				string sNewString;
				string sCurrentString;

				string autoUp="GalmeTix-XL2-Update";

				//比较文件首位
				if((!currentRead.EndOfStream)&&(!newRead.EndOfStream))
				{
					// The first lines of both files must equal the fixed header, and the new list
					// must continue past it; otherwise the update is abandoned. If either file is
					// empty, this check is skipped.
					sNewString = newRead.ReadLine();
					sCurrentString = currentRead.ReadLine();

					//比较文件列表文件首位
					if(!sCurrentString.Equals(autoUp)||!sCurrentString.Equals(sNewString)||newRead.EndOfStream)
					{
						newRead.Close();
						currentRead.Close();
						MessageBox.Show("更新列表错误，更新失败！");
						return false;
					}
				}
			
				while(!newRead.EndOfStream)
				{
					sNewString = newRead.ReadLine();//更新文件
					if(!currentRead.EndOfStream)
					{
						sCurrentString = currentRead.ReadLine();//当前文件
						if(sNewString.Equals(sCurrentString))//如果更新文件和当前文件相同则比较其他文件，否则继续；
						{
							continue;
						}
					}
					lBFiles.Items.Add(sNewString);//记录需要下载启动器的文件列表；
				}
			
				newRead.Close();
				currentRead.Close();
				if(lBFiles.Items.Count>0)
				{
					for(int i=0;i<lBFiles.Items.Count;i++)
					{
						lBFiles.SelectedIndex=i;
						string sFileLine=lBFiles.SelectedItem.ToString();
						if(sFileLine.IndexOf(" ")<0)//没有空格的行（如本地列表为空时的首行）不是文件
						{
							continue;
						}
						// Keeps the text before the first space as the file name; "a.dll 1.2"
						// yields "a.dll".
						string sFileName=sFileLine.Substring(0,sFileLine.IndexOf(" "));

						// The updater's own executable is never downloaded here, even if its line
						// differs.
						if(sFileName.ToLower()!="updatehlp.exe")
						{
						   if(DownTheFile(sFileName)==0)
						   {
							  MessageBox.Show("文件传输过程出错，更新失败！");
							  return false;
						   }
						}					
					}
				
					//更改当前配置文件并删除更新配置文件
				
					System.IO.File.Delete("AutoUpdate.ini");//删除原配置文件
					// Renaming the downloaded list makes it the local baseline for the next
					// comparison.
					System.IO.File.Move("WebUpdate.txt","AutoUpdate.ini");//重新命名更新文件为配置文件；
                
					lbFileName.Text=("下载成功，文件保存于"+System.Windows.Forms.Application.StartupPath)+"\n";

				}
				else
				{
					   lbFileName.Text="没有发现需要更新的文件。";
				}
			}
			else
			{
				MessageBox.Show("找不到配置文件，无法更新！","帮你玩更新",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                
				return false;
			}
			return true;
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
         
		}
	}
}
