/*
 * Simulates two scales in a WinForms window. The weights live in Frm_main's numeric boxes, so
 * tare, zero and read operations move text between the net and tare boxes of scale 1, or of scale
 * 2 for any other number. GetScaleAll builds a semicolon-separated record from the boxes' text and
 * the first or second config entry. Most queries a real scale would answer throw
 * NotSupportedException.
 */
using IOServers;
using IOServers.Scaletools;
using System;
using System.Windows.Forms;
using IxteTix.Scaletools;

namespace WelveTo.Scaletools
{
    public class ScalesTest : ScalesInf
    {
      

        public Frm_main _frm;
        private configs _cfg;

        public ScalesTest(Frm_main frm,configs cfg)
        {
            _frm = frm;
            _cfg = cfg;
        }
        /// <summary>
        /// Tare replaces net rather than adding to it: net 2.00 and tare 0.50 end as net 0.50 and
        /// tare 0.00. DoEvents lets the form repaint before the method returns.
        /// </summary>
        public bool DoScaleClearTare(int scalno, bool errorPromptFlag)
        {
            if (scalno == 1)
            {
                _frm.tb_net_1.Text = _frm.tb_tare_1.Text;
                _frm.tb_tare_1.Text = "0.00";
            }
            else
            {
                _frm.tb_net_2.Text = _frm.tb_tare_2.Text;
                _frm.tb_tare_2.Text = "0.00";
            }
            System.Windows.Forms.Application.DoEvents();
            return true;
        }

        public bool DoScaleDisplayBlankSwitch(int scalno, bool blankDisplayFlag)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The tare text is written to the box without being parsed here.
        /// </summary>
        public bool DoScaleKeyboardTare(int scalno, string tare, bool errorPromptFlag)
        {
            if (scalno == 1)
            {
                _frm.tb_tare_1.Text = tare;
            }
            else
            {
                _frm.tb_tare_2.Text = tare;
            }
            return true;
        }
        delegate void label_msg(string msg, NumericUpDown lb);
        /// <summary>
        /// When called from another thread, marshals the write onto the control's UI thread with
        /// Invoke. Any exception is swallowed, so a failed write goes unreported.
        /// </summary>
        private void setlabel(string text, NumericUpDown lb)
        {
            try
            {
                if (lb.InvokeRequired)
                {
                    label_msg d = new label_msg(setlabel);
                    lb.Invoke(d, new object[] { text, lb });
                }
                else
                {
                    lb.Text = text;
                }
            }
            catch (Exception)
            {


            }

        }
        public bool DoScalePushButtonTare(int scalno, bool errorPromptFlag)
        {
            if (scalno == 1)
            {
                // Scale 1 returns early when net parses to zero; scale 2 has no such check.
                // float.Parse throws on non-numeric text. Net replaces tare rather than adding to
                // it, so net 1.20 with tare 0.30 becomes tare 1.20 and net 0.00.
                if (float.Parse(_frm.tb_net_1.Text) == 0) return true;
                setlabel(_frm.tb_net_1.Text, _frm.tb_tare_1);
                setlabel("0.00", _frm.tb_net_1);
                System.Windows.Forms.Application.DoEvents();
            }
            else
            {
              
                setlabel(_frm.tb_net_2.Text, _frm.tb_tare_2);
                setlabel("0.00", _frm.tb_net_2);
                System.Windows.Forms.Application.DoEvents();

            }
            return true;
        }

        /// <summary>
        /// These writes bypass setlabel's Invoke, so they expect to run on the UI thread.
        /// </summary>
        public bool DoScaleZeroCmd(int scalno, bool errorPromptFlag)
        {
            if (scalno == 1)
            {
                _frm.tb_tare_1.Text = "0.00";
                _frm.tb_net_1.Text = "0.00";
            }
            else
            {
                _frm.tb_tare_2.Text = "0.00";
                _frm.tb_net_2.Text = "0.00";
            }
            return true;
        }

        public string GetScaleAll(int scalno)
        {
           
            string ss = "";
            if (scalno == 1)
            {
                // Gross is summed from parsed text, while tare and net are copied as displayed.
                // For example, net "2.50" and tare "0.50" give
                // "3;0.50;2.50;<unit>;1;0;0;<increment>;<digital>;1;1". The last two fields are
                // literals, 1 or 2 matching the branch, then 1.
                ss = (double.Parse(_frm.tb_net_1.Text)+double.Parse(_frm.tb_tare_1.Text)).ToString() + ";" + _frm.tb_tare_1.Text + ";" + _frm.tb_net_1.Text + ";" + _frm.cb_unit_1.Text + ";1;0;0;" + _cfg.lists[0].increament + ";" + _cfg.lists[0].digital + ";1;"+"1";

            }
            else
            {
                ss = (double.Parse(_frm.tb_net_2.Text) + double.Parse(_frm.tb_tare_2.Text)).ToString() + ";" + _frm.tb_tare_2.Text + ";" + _frm.tb_net_2.Text + ";" + _frm.cb_unit_2.Text + ";1;0;0;" + _cfg.lists[1].increament + ";" + _cfg.lists[1].digital + ";2;" + "1";
            }
          

            return ss;
        }

        public string[] GetScaleDisplayGNTUTSinfo(int scalno)
        {
            throw new NotSupportedException();
        }

        public string GetScaleDisplayGross(int scalno)
        {
            throw new NotSupportedException();
        }

        public string GetScaleDisplayNet(int scalno)
        {
            throw new NotSupportedException();
        }

        public string GetScaleDisplayTare(int scalno)
        {
            throw new NotSupportedException();
        }

        public string GetScaleDisplayUint(int scalno)
        {
            throw new NotSupportedException();
        }

        public double GetScaleIncrement(int scalno)
        {
            throw new NotSupportedException();
        }

        public void init(configs cfg)
        {
        }

        public bool IsScaleMotion(int scalno)
        {
            throw new NotSupportedException();
        }

        public bool IsScaleNetMode(int scalno)
        {
            throw new NotSupportedException();
        }

        public bool IsScaleOverCapacity(int scalno)
        {
            throw new NotSupportedException();
        }

        public bool IsScaleUnderZero(int scalno)
        {
            throw new NotSupportedException();
        }

        public bool SetScaleStd(int scaleNo, stdData stddata)
        {
            return true;
        }

        public stdData GetScaleStd(int scale)
        {
            return new stdData();
        }

        public bool DoScaleWeightStdCmd(int scaleNo, float weight)
        {
            return true;
        }

        public bool DoScaleZeroStdCmd(int scaleNo)
        {
            return true;
        }

        public void setWarning(string led)
        {

        }
    }
}
