/*
 * Drives a scale over a serial port from one background thread. The constructor opens the port and
 * starts NV622ThreadProc. On each cycle the thread reopens the port if it is closed, polls a
 * reading with getweight, then runs any pending zero, tare or clear request. Callers never touch
 * the port: the public request methods only set flags for the thread to consume, and
 * NV622_GetWeight copies out the shared Balance_Info snapshot. Every write to Balance_Info, and
 * that copy, happens under the enter_timer_flag spin lock. Frm_main is a separate, always-on-top
 * form with net, tare and unit controls for two rows.
 */
using System;
using IOServers.Scaletools;
using System.Configuration;
using System.IO.Ports;
using System.Threading;
using IOServers;
using System.Collections.Generic;
using System.Windows.Forms;

namespace IxteTix.Scaletools
{
    /// <summary>
    /// Owns the SerialPort and the polling thread. Call Dispose to stop the thread and close the
    /// port.
    /// </summary>
    public class NV622Scale
    {
        /// <summary>
        /// Only its server value is read here, as the port name.
        /// </summary>
        public configs _cfg;
        /// <summary>
        /// Latest reading, shared between the polling thread and callers. Weights are held as text;
        /// the byte fields are 0/1 flags.
        /// </summary>
        private NV622_Balance_Info Balance_Info = new NV622_Balance_Info();
        /// <summary>
        /// Counts failures of the pending command. Each public request resets it to 0, and the
        /// polling thread drops a command once it reaches 3. All three command kinds share this one
        /// counter.
        /// </summary>
        int CmdCount = 0;
        /// <summary>
        /// Pending-request flags. Public methods set them; the polling thread clears each one after
        /// a success or after the third failed try.
        /// </summary>
        bool b_cmd_zero = false;
        bool b_cmd_tare = false;
        bool b_cmd_clear = false;
        bool b_cmd_digital = false;
        /// <summary>
        /// Lock word for NV622_MUTEX_Lock and NV622_MUTEX_Unlock: 1 while some thread holds
        /// Balance_Info, 0 when it is free.
        /// </summary>
        int enter_timer_flag = 0;
        Thread pThread = null;

        private bool disposed = false;
        private SerialPort comm = new SerialPort();
        /// <summary>
        /// Stops the polling thread and closes the port.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // The thread is stopped before the port closes. Otherwise its loop would
                    // reopen the port on its next cycle.
                    if (pThread != null)
                        pThread.Abort();
                    if (comm != null && comm.IsOpen == true)
                    {
                        comm.Close();
                    }
                }
                // Set on the finalizer path too, so a later Dispose call does nothing.
                disposed = true;
            }
        }


        ~NV622Scale()
        {
            Dispose(false);
        }

        /// <summary>
        /// The port is opened before the thread starts, so the first poll can run at once. If
        /// opening fails, the thread retries Open on every cycle.
        /// </summary>
        public NV622Scale(configs cfg)
        {
             _cfg = cfg;
            NV622_CommOpen();
            pThread = new Thread(NV622ThreadProc);
            pThread.Priority = ThreadPriority.AboveNormal;
            // As a background thread it does not keep the process alive on exit.
            pThread.IsBackground = true;
            pThread.Start();
        }

        /// <summary>
        /// Opens the port at 9600 baud, no parity, one stop bit; other settings keep SerialPort
        /// defaults. A failure is logged and swallowed, which leaves the port closed for the thread
        /// to retry.
        /// </summary>
        void NV622_CommOpen()
        {
            try
            { 
               comm.PortName = _cfg.server;
                comm.BaudRate = 9600;
                comm.StopBits = StopBits.One;
                comm.Parity = Parity.None;
                comm.WriteBufferSize = 100;

                comm.Open();
                 Log.WriteLog("Conn NV622 Success");
            }
            catch (Exception ex)
            {
                Log.WriteLog("连接秤失败", ex);
            }
        }

        /// <summary>
        /// Spin lock. Interlocked.Exchange stores 1 and returns the old value, so only the caller
        /// that saw 0 gets in; others sleep 5 ms and try again. It is not reentrant: a thread that
        /// already holds it waits forever. It always returns 0.
        /// </summary>
        int NV622_MUTEX_Lock()
        {
            while (Interlocked.Exchange(ref enter_timer_flag, 1) != 0)
                Thread.Sleep(5);
            return 0;
        }

        int NV622_MUTEX_Unlock()
        {

            // Stores 0 and returns the previous value, which is 1 when the lock was held.
            return Interlocked.Exchange(ref enter_timer_flag, 0);
        }

        void NV622_Timeout()
        {
            NV622_MUTEX_Lock();
            // Only the connected flag changes; the weight and the other fields keep their last
            // values.
            Balance_Info.b_connect = 0;

            NV622_MUTEX_Unlock();
        }

        /// <summary>
        /// Waits up to Timeout empty 10 ms checks for a reply line and returns its length, or 0 on
        /// timeout. With Timeout 20, i runs from 0 to 20, giving 21 sleeps (about 210 ms), and the
        /// loop returns at i = 21.
        /// </summary>
        int WaitCmdResponse(int Timeout)
        {
            int i = 0;
            int revlen = 0;

            while (true)
            {
                if (i > Timeout) return 0;

                // A closed port counts toward the timeout the same way as an empty buffer.
                if ((comm.IsOpen == false) || (comm.IsOpen == true && comm.BytesToRead == 0))
                {
                    i++;
                    Thread.Sleep(10);
                }
                else
                {
                    // ReadLine blocks until a whole line arrives, since no read timeout is set
                    // here. Lines shorter than 15 characters are dropped without advancing i, so
                    // they extend the wait.
                    string receData = comm.ReadLine();
                    revlen = receData.Length;
                    if (receData.Length >= 15)
                    {
                        NV622_MUTEX_Lock();

                        Balance_Info.b_connect = 1;
                        // Fields are taken by fixed column: characters 0-9 are the weight and
                        // 11-12 the unit. For example, "     1.250 kg  " (15 characters) gives
                        // weight "1.250" and unit "kg".
                        Balance_Info.s_gross_net = receData.Substring(0, 10).Trim();
                        // These flags are set to fixed values here, not read from the line.
                        Balance_Info.b_static = 1;
                        Balance_Info.b_Nweight = 0;
                        Balance_Info.b_overcap = 0;
                        Balance_Info.b_coz = 0;
                        Balance_Info.s_unit = receData.Substring(11, 2).Trim();
                        // Net mode is inferred from the stored tare text. Exactly "0" means gross
                        // mode; any other text, even "0.0", means net mode.
                        Balance_Info.b_net = (Balance_Info.s_tare == "0") ? (byte)0 : (byte)1;
                        NV622_MUTEX_Unlock();
                        break;
                    }
                }
            }
            return revlen;
        }

        bool getweight()
        {
            // Discarding stale input makes the next line the answer to this "P" request. If the
            // port is closed nothing is sent, and WaitCmdResponse still waits out the full
            // timeout.
            if (comm.IsOpen) { comm.DiscardInBuffer(); comm.Write("P\r\n"); }
            if (WaitCmdResponse(20) == 0)
            {
                NV622_Timeout();
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Sends "T" and stores the last polled reading, plus any tare already held, as tare, then
        /// sets net to "0". No reply from the scale is awaited. Returns false if the port is
        /// closed, or the sum or the write throws. Failures are logged only when the tare_log
        /// setting is "Y".
        /// </summary>
        bool func_tare()
        {
            string tare_log = ConfigurationManager.AppSettings["tare_log"] == null ? "" : ConfigurationManager.AppSettings["tare_log"].ToString();
            try
            {
                // New tare is the old tare plus the current net, so repeated tares add up. For
                // example, tare "0.5" and net "1.2" give "1.7". It is computed before the write,
                // so a parse failure sends nothing to the scale.
                string OldGrossNet = Balance_Info.s_tare == "0" ? Balance_Info.s_gross_net : (double.Parse(Balance_Info.s_tare) + double.Parse(Balance_Info.s_gross_net)).ToString();
                if (comm.IsOpen) comm.Write("T\r\n"); else return false;

                NV622_MUTEX_Lock();
                Balance_Info.s_tare = OldGrossNet;
                Balance_Info.s_gross_net = "0";

                // The flags are set locally, not read back from the scale; the next poll
                // overwrites the weight with the device's line.
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 1;

                NV622_MUTEX_Unlock();
                return true;
            }
            catch (Exception ex)
            {
                if (tare_log == "Y")
                {
                    Logs.WriteLog("去皮失败:", ex);
                }
                return false;
            }

        }

        /// <summary>
        /// Sends "0T" and resets the stored tare to "0", so the next poll reports gross mode. The
        /// stored weight stays as last polled. Returns false if the port is closed or the write
        /// throws.
        /// </summary>
        bool func_clear()
        {

            try
            {
                if (comm.IsOpen) comm.Write("0T\r\n"); else return false;

                NV622_MUTEX_Lock();
                Balance_Info.s_tare = "0";

                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;
                Balance_Info.b_net = 0;
                NV622_MUTEX_Unlock();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends "Z" and shows the weight as "0" until the next poll. Tare and b_net are left
        /// unchanged. Returns false if the port is closed or the write throws.
        /// </summary>
        bool func_zero()
        {

            try
            {
                if (comm.IsOpen) comm.Write("Z\r\n"); else return false;

                NV622_MUTEX_Lock();
                Balance_Info.s_gross_net = "0";
                Balance_Info.b_connect = 1;
                Balance_Info.b_static = 1;
                Balance_Info.b_overcap = 0;
                Balance_Info.b_Nweight = 0;

                NV622_MUTEX_Unlock();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each cycle polls, then handles pending zero, tare and clear in that order, then sleeps
        /// 20 ms. The loop runs until the process ends or Dispose aborts the thread.
        /// </summary>
        void NV622ThreadProc()
        {
            while (true)
            {
                if (!comm.IsOpen)
                {
                    try
                    {
                        comm.Open();
                    }
                    catch
                    { }
                }
                // Exceptions from the poll, such as a ReadLine failure, are swallowed so the loop
                // keeps running.
                try
                {
                    getweight();
                }
                catch
                { }

                // A failed command stays pending and is retried next cycle. For example, after
                // NV622_Zero resets CmdCount to 0, three failed cycles take it to 1, 2 and 3, and
                // the flag clears.
                if (b_cmd_zero)
                {
                    if (func_zero() == false)
                    {
                        if (++CmdCount >= 3)
                            b_cmd_zero = false;
                    }
                    else
                        b_cmd_zero = false; ;
                }

                if (b_cmd_tare)
                {
                    if (func_tare() == false)
                    {
                        if (++CmdCount >= 3)
                            b_cmd_tare = false;
                    }
                    else
                        b_cmd_tare = false; ;
                }

                if (b_cmd_clear)
                {
                    if (func_clear() == false)
                    {
                        if (++CmdCount >= 3)
                            b_cmd_clear = false;
                    }
                    else
                        b_cmd_clear = false; ;
                }

                if (b_cmd_digital)
                {
                    b_cmd_digital = false;
                }

                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Copies every field under the lock, so the caller gets one consistent snapshot. The scale
        /// is not queried: values are those of the last poll or command. Always returns 1.
        /// </summary>
        public int NV622_GetWeight(ref NV622_Balance_Info info)
        {
            NV622_MUTEX_Lock();
            info.b_connect = Balance_Info.b_connect;
            info.b_static = Balance_Info.b_static;
            info.b_overcap = Balance_Info.b_overcap;
            info.b_Nweight = Balance_Info.b_Nweight;
            info.b_coz = Balance_Info.b_coz;
            info.b_net = Balance_Info.b_net;
            info.s_gross_net = Balance_Info.s_gross_net;
            info.s_tare = Balance_Info.s_tare;
            info.s_zero = Balance_Info.s_zero;
            info.s_unit = Balance_Info.s_unit;
            NV622_MUTEX_Unlock();
            return 1;
        }

        /// <summary>
        /// Only queues the request; the command goes out on the thread's next cycle, so a reading
        /// taken right after may not show it yet. Resetting CmdCount gives the new request three
        /// tries.
        /// </summary>
        public void NV622_Zero()
        {
            CmdCount = 0;
            b_cmd_zero = true;
        }

        public void NV622_ClearTare()
        {
            CmdCount = 0;
            b_cmd_clear = true;
        }

        public void NV622_Tare()
        {
            CmdCount = 0;
            b_cmd_tare = true;
        }

        public void NV622_DigitalTare(string weight)
        {
            CmdCount = 0;
            b_cmd_digital = true;
        }
    }

    /// <summary>
    /// Form laid out by the designer, with rows "1#" and "2#", each holding a net box, a tare box
    /// (4 decimals, up to 3000) and a kg/g unit box. The controls are public so other code can read
    /// or set them.
    /// </summary>
    public class Frm_main : System.Windows.Forms.Form
    {
        #region 系统变量
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        public System.Windows.Forms.ComboBox cb_unit_1;
        public System.Windows.Forms.ComboBox cb_unit_2;
        public System.Windows.Forms.NumericUpDown tb_net_1;
        public System.Windows.Forms.NumericUpDown tb_net_2;
        public System.Windows.Forms.NumericUpDown tb_tare_1;
        public System.Windows.Forms.NumericUpDown tb_tare_2;

        [System.Runtime.InteropServices.DllImport("user32", EntryPoint = "SetWindowPos")]
        //改变一个子窗口，弹出式窗口或顶层窗口的尺寸，位置和Z序。
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
        public static extern bool SetWindowPos(System.IntPtr hWnd, 	//最前窗口句柄
            System.IntPtr hWndlnsertAfter, //获得激的窗口句柄
            int X,                    //左定位的像素
            int Y,                    //上定位的像素
            int cx,                   //屏幕的宽度
            int cy,                   //屏幕的高度
            int flags                 //窗口大小的选项, 窗口位置的选项
            );
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        # endregion
        public Frm_main()
        {
            //
            // Windows 窗体设计器支持所必需的
            //
            InitializeComponent();
            // Turns off the WinForms check that reports control access from threads other than the
            // one that created the control.
            Control.CheckForIllegalCrossThreadCalls = false;
            // Places the window at screen point (800, 800), keeping its current width and height.
            SetWindowPos(this.Handle, new IntPtr(-1), 800, 800, this.Width, this.Height, 0);
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码
        /// <summary>
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.cb_unit_1 = new System.Windows.Forms.ComboBox();
            this.cb_unit_2 = new System.Windows.Forms.ComboBox();
            this.tb_net_1 = new System.Windows.Forms.NumericUpDown();
            this.tb_net_2 = new System.Windows.Forms.NumericUpDown();
            this.tb_tare_1 = new System.Windows.Forms.NumericUpDown();
            this.tb_tare_2 = new System.Windows.Forms.NumericUpDown();
            ((System.ComponentModel.ISupportInitialize)(this.tb_net_1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tb_net_2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tb_tare_1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tb_tare_2)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(61, 76);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(23, 15);
            this.label1.TabIndex = 4;
            this.label1.Text = "1#";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(61, 149);
            this.label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(23, 15);
            this.label2.TabIndex = 5;
            this.label2.Text = "2#";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(196, 41);
            this.label3.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(37, 15);
            this.label3.TabIndex = 6;
            this.label3.Text = "净重";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(389, 41);
            this.label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(37, 15);
            this.label4.TabIndex = 7;
            this.label4.Text = "皮重";
            // 
            // cb_unit_1
            // 
            this.cb_unit_1.FormattingEnabled = true;
            this.cb_unit_1.Items.AddRange(new object[] {
            "kg",
            "g"});
            this.cb_unit_1.Location = new System.Drawing.Point(525, 76);
            this.cb_unit_1.Margin = new System.Windows.Forms.Padding(4);
            this.cb_unit_1.Name = "cb_unit_1";
            this.cb_unit_1.Size = new System.Drawing.Size(160, 23);
            this.cb_unit_1.TabIndex = 8;
            this.cb_unit_1.Text = "kg";
            // 
            // cb_unit_2
            // 
            this.cb_unit_2.FormattingEnabled = true;
            this.cb_unit_2.Items.AddRange(new object[] {
            "kg",
            "g"});
            this.cb_unit_2.Location = new System.Drawing.Point(525, 139);
            this.cb_unit_2.Margin = new System.Windows.Forms.Padding(4);
            this.cb_unit_2.Name = "cb_unit_2";
            this.cb_unit_2.Size = new System.Drawing.Size(160, 23);
            this.cb_unit_2.TabIndex = 9;
            this.cb_unit_2.Text = "kg";
            // 
            // tb_net_1
            // 
            this.tb_net_1.DecimalPlaces = 4;
            this.tb_net_1.Increment = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.tb_net_1.Location = new System.Drawing.Point(159, 78);
            this.tb_net_1.Margin = new System.Windows.Forms.Padding(4);
            this.tb_net_1.Maximum = new decimal(new int[] {
            3000,
            0,
            0,
            0});
            this.tb_net_1.Name = "tb_net_1";
            this.tb_net_1.Size = new System.Drawing.Size(160, 25);
            this.tb_net_1.TabIndex = 10;
            // 
            // tb_net_2
            // 
            this.tb_net_2.DecimalPlaces = 4;
            this.tb_net_2.Location = new System.Drawing.Point(159, 146);
            this.tb_net_2.Margin = new System.Windows.Forms.Padding(4);
            this.tb_net_2.Maximum = new decimal(new int[] {
            3000,
            0,
            0,
            0});
            this.tb_net_2.Name = "tb_net_2";
            this.tb_net_2.Size = new System.Drawing.Size(160, 25);
            this.tb_net_2.TabIndex = 11;
            // 
            // tb_tare_1
            // 
            this.tb_tare_1.DecimalPlaces = 4;
            this.tb_tare_1.Location = new System.Drawing.Point(327, 78);
            this.tb_tare_1.Margin = new System.Windows.Forms.Padding(4);
            this.tb_tare_1.Maximum = new decimal(new int[] {
            3000,
            0,
            0,
            0});
            this.tb_tare_1.Name = "tb_tare_1";
            this.tb_tare_1.Size = new System.Drawing.Size(160, 25);
            this.tb_tare_1.TabIndex = 12;
            // 
            // tb_tare_2
            // 
            this.tb_tare_2.DecimalPlaces = 4;
            this.tb_tare_2.Location = new System.Drawing.Point(327, 146);
            this.tb_tare_2.Margin = new System.Windows.Forms.Padding(4);
            this.tb_tare_2.Maximum = new decimal(new int[] {
            3000,
            0,
            0,
            0});
            this.tb_tare_2.Name = "tb_tare_2";
            this.tb_tare_2.Size = new System.Drawing.Size(160, 25);
            this.tb_tare_2.TabIndex = 13;
            // 
            // Frm_main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(767, 234);
            this.Controls.Add(this.tb_tare_2);
            this.Controls.Add(this.tb_tare_1);
            this.Controls.Add(this.tb_net_2);
            this.Controls.Add(this.tb_net_1);
            this.Controls.Add(this.cb_unit_2);
            this.Controls.Add(this.cb_unit_1);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Frm_main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "模拟秤台";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.tb_net_1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tb_net_2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tb_tare_1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tb_tare_2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
