/*
 * Shows a dialog that starts a diagnostic run supplied by the caller, streams its result lines
 * into a read-only box, and offers stop, resend and copy. Run passes a resend flag to the run
 * delegate, and the running flag blocks overlapping runs. Receive appends each line or decides
 * whether resend appears.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VelsaFen
{
    /// <summary>
    /// Both "ok" and "nxdomain" count as a response; any other Code, including null, does not.
    /// </summary>
    internal sealed class DnsAnswer { internal string Code; internal IPAddress[] Addresses = new IPAddress[0]; internal bool Responded { get { return Code == "ok" || Code == "nxdomain"; } } }

    internal sealed class NativeDiagnosticForm : Form
    {
        private readonly TextBox output; private readonly Button start; private readonly Button retry; private readonly Button cancel; private readonly Func<bool,Task> run; private readonly Action stop; private bool running;
        internal string ReportText { get { return output.Text; } }
        internal NativeDiagnosticForm(Func<bool,Task> action, Action cancelAction)
        {
            run=action; stop=cancelAction; Text="Диагностика · VELSAFEN"; ClientSize=new Size(740,550); MinimumSize=new Size(550,400); StartPosition=FormStartPosition.CenterParent; Font=new Font("Segoe UI",10); BackColor=Theme.Background; ForeColor=Theme.Text;
            var intro=new Label{Text="Проверим сеть и VPN и сразу отправим отчёт в поддержку. В отчёт войдут состояние подключения, результаты проверок и адреса серверов. Пароли, ключи и содержимое страниц не отправляются.",Dock=DockStyle.Top,Height=96,Padding=new Padding(16)};
            output=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BackColor=Theme.Surface,ForeColor=Theme.Text,BorderStyle=BorderStyle.None};
            var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=104,Padding=new Padding(10),AutoScroll=true};
            start=new Button{Text="Проверить и отправить",AutoSize=true,Height=35}; retry=new Button{Text="Повторить отправку",AutoSize=true,Height=35,Visible=false}; cancel=new Button{Text="Остановить",AutoSize=true,Height=35,Enabled=false};
            var copy=new Button{Text="Скопировать",AutoSize=true,Height=35};
            // Clipboard errors are swallowed, and an empty report is not copied.
            start.Click+=async (s,e)=>await Run(false); retry.Click+=async (s,e)=>await Run(true); cancel.Click+=(s,e)=>stop(); copy.Click+=(s,e)=>{ try { if(output.TextLength>0) Clipboard.SetText(output.Text); } catch {} };
            // Because output is added first, the Fill box takes the space that intro and bottom
            // leave.
            bottom.Controls.AddRange(new Control[]{start,retry,cancel,copy}); Controls.Add(output); Controls.Add(intro); Controls.Add(bottom);
            // Closing mid-run only asks the run to stop; it does not wait.
            FormClosing+=(s,e)=>{ if(running) stop(); };
        }
        internal async Task Run(bool resend)
        {
            // A click during a run does nothing, and clearing output keeps each run's lines
            // separate.
            if(running) return; running=true; start.Enabled=false; retry.Visible=false; cancel.Enabled=true; output.Clear();
            // Any failure becomes one short message; controls are touched only if the form still
            // exists after the await.
            try { await run(resend); } catch { if(!IsDisposed) output.AppendText("Не удалось завершить диагностику. Повторите попытку.\r\n"); } finally { running=false; if(!IsDisposed){start.Enabled=true; cancel.Enabled=false;} }
        }
        internal void Receive(string type,object value)
        {
            if(IsDisposed) return; var data=Json.Read(Json.Write(value));
            // CRLF is folded to LF first, so converting LF to NewLine cannot turn CRLF into CR CR
            // LF.
            if(type=="diagnosticLine") output.AppendText(Convert.ToString(data["text"]).Replace("\r\n","\n").Replace("\n",Environment.NewLine)+Environment.NewLine);
            // Retry stays hidden unless the done message carries a true retry value.
            if(type=="diagnosticDone") retry.Visible=data.ContainsKey("retry") && Convert.ToBoolean(data["retry"]);
        }
    }
}
