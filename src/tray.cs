/*
 * Runs the tray icon, its context menu, the per-action approval popup and the project-folder
 * picker, all on the thread that created the hidden `ui` control. Worker threads call
 * `SetConnected`, `SetBusy`, `Balloon`, `AskLocal` and `PickFolder`, and these reach that thread
 * through `OnUi`. `Refresh` rebuilds the status text, icon colour, folder label and cap checkmarks
 * from the shared fields and `settings`. `AskLocal` uses the `dialogs` semaphore so that only one
 * approval popup is open at a time. Menu actions the tray cannot carry out itself are raised as
 * events for the owner to handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// The tray icon, the approval popup and the folder chooser.
sealed class Tray:IDisposable
{
    readonly Settings settings;
    readonly Uri site;
    /// <summary>
    /// Only ever used to check `InvokeRequired` and to `BeginInvoke`. It never appears on screen.
    /// </summary>
    readonly Control ui=new Control();           // marshals UI + dialog threads
    readonly NotifyIcon icon=new NotifyIcon();
    /// <summary>
    /// Allows one approval popup at a time. Each `AskLocal` call waits here before it shows
    /// anything.
    /// </summary>
    readonly SemaphoreSlim dialogs=new SemaphoreSlim(1);
    readonly ToolStripMenuItem status=new ToolStripMenuItem{Enabled=false};
    readonly ToolStripMenuItem folder=new ToolStripMenuItem();
    /// <summary>
    /// Maps each cap value to its menu item, so `Refresh` can move the checkmark to the item that
    /// matches `settings.Cap`.
    /// </summary>
    readonly Dictionary<LocalCap,ToolStripMenuItem> caps=new Dictionary<LocalCap,ToolStripMenuItem>();
    readonly Icon online,busy,offline;
    bool connected;
    string activity;                              // what Claude is doing right now
    int activeCount;                              // how many jobs, not how fast
    readonly ToolStripMenuItem stop=new ToolStripMenuItem("立即停止当前操作"){Enabled=false};
    readonly ToolStripMenuItem permanent=new ToolStripMenuItem("永久允许的操作");
    public event Action StopRequested;
    public event Action QuitRequested;
    public event Action UnpairRequested;
    public event Action FolderChanged;
    PermanentRules rules;

    public Tray(Settings settings,Uri site)
    {
        this.settings=settings;this.site=site;
        // Touch the handle on the UI thread so later Invokes can never race handle
        // creation. Nothing is ever shown, so no window flashes.
        ui.CreateControl();var handle=ui.Handle;
        // Three fixed colours select the tray state in `Refresh`: offline when not connected, busy
        // while an activity is set, otherwise online.
        online=MakeIcon(Color.FromArgb(0,102,204));
        busy=MakeIcon(Color.FromArgb(230,126,0));
        offline=MakeIcon(Color.FromArgb(130,130,130));

        var menu=new ContextMenuStrip();
        menu.Items.Add(status);
        menu.Items.Add(new ToolStripSeparator());
        folder.Click+=delegate{ ChooseFolderFromMenu(); };
        menu.Items.Add(folder);
        var cap=new ToolStripMenuItem("本机权限上限");
        foreach(LocalCap c in Enum.GetValues(typeof(LocalCap)))
        {
            var item=new ToolStripMenuItem(CapName(c)){Tag=c};
            // Each click handler closes over its own copy of the loop value, so every item sets
            // its own cap.
            LocalCap chosen=c;
            // Saving the cap and then calling `Refresh` moves the checkmark at once.
            item.Click+=delegate{ settings.Cap=chosen; Refresh(); };
            caps[c]=item;
            cap.DropDownItems.Add(item);
        }
        menu.Items.Add(cap);
        // Placeholder entry. The real list is built on each opening by `RebuildRules`, so
        // revocations made elsewhere always show.
        permanent.DropDownItems.Add(new ToolStripMenuItem("（还没有永久允许的操作）"){Enabled=false});
        permanent.DropDownOpening+=delegate{ RebuildRules(); };
        menu.Items.Add(permanent);
        // The event is copied to a local before the null check, so a handler removed in between
        // cannot cause a null call.
        stop.Click+=delegate{ var s=StopRequested;if(s!=null)s(); };
        menu.Items.Add(stop);
        menu.Items.Add(new ToolStripSeparator());
        var openSite=new ToolStripMenuItem("打开 VelteVan 网页");
        openSite.Click+=delegate{ OpenSite(""); };
        menu.Items.Add(openSite);
        var unpair=new ToolStripMenuItem("断开这台电脑与 VelteVan 的连接");
        unpair.Click+=delegate
        {
            // The second button (No) is the default, so pressing Enter does not disconnect.
            if(MessageBox.Show("断开后，Claude 将不能再操作这台电脑，直到你在 VelteVan 网页重新连接。确定断开吗？","VelteVan 助手",
               MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes)
            { var u=UnpairRequested;if(u!=null)u(); }
        };
        menu.Items.Add(unpair);
        var quit=new ToolStripMenuItem("退出（下次开机会自动连接）");
        quit.Click+=delegate{ var q=QuitRequested;if(q!=null)q(); };
        menu.Items.Add(quit);
        var remove=new ToolStripMenuItem("卸载 VelteVan 助手…");
        remove.Click+=delegate
        {
            try
            {
                // Starts this same executable with `--uninstall`. If the start fails, the
                // exception is swallowed and nothing happens.
                var p=Process.Start(new ProcessStartInfo(Application.ExecutablePath,"--uninstall"){UseShellExecute=false});
                if(p!=null)p.Dispose();
            }
            catch(Exception){}
        };
        menu.Items.Add(remove);

        icon.ContextMenuStrip=menu;
        icon.DoubleClick+=delegate{ OpenSite(""); };
        Refresh();
        icon.Visible=true;
    }

    /// <summary>
    /// Any value not listed falls to the default text, which means following the mode chosen on the
    /// website.
    /// </summary>
    public static string CapName(LocalCap cap)
    {
        switch(cap)
        {
            case LocalCap.ConfirmHere: return "每一步都在这台电脑上确认";
            case LocalCap.ReadOnly:    return "只读（不能修改文件或执行操作）";
            case LocalCap.Paused:      return "暂停（禁止一切操作）";
            default:                   return "跟随网页上选择的权限模式";
        }
    }

    /// <summary>
    /// Draws a 32×32 filled circle with a white centred letter, for the three state colours.
    /// </summary>
    static Icon MakeIcon(Color color)
    {
        using(var bitmap=new Bitmap(32,32))
        {
            using(var g=Graphics.FromImage(bitmap))
            using(var brush=new SolidBrush(color))
            using(var font=new Font("Segoe UI",17f,FontStyle.Bold,GraphicsUnit.Pixel))
            {
                g.SmoothingMode=SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                g.FillEllipse(brush,1,1,30,30);
                var format=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center};
                g.DrawString("N",font,Brushes.White,new RectangleF(0f,1f,32f,32f),format);
            }
            return Icon.FromHandle(bitmap.GetHicon());
        }
    }

    // A key the tray can't make sense of is still shown, rather than hidden.
    public static string RuleScope(string key,string label)
    {
        key=key??"";label=label??"";
        int n=label.IndexOf('：');string asked=n<0?label:label.Substring(n+1);
        Func<string,string> scoped=delegate(string folder)
        {
            return asked.StartsWith(folder,StringComparison.OrdinalIgnoreCase)
                ?asked.Substring(0,folder.Length):folder;
        };
        // The numbers 13 and 5 are the lengths of the prefixes being stripped. The project prefix
        // must be tested before the plain `edit:` prefix, because it also starts with `edit:`.
        if(key.StartsWith("edit:project:",StringComparison.Ordinal))return "修改项目文件夹 "+scoped(key.Substring(13))+" 里的所有文件";
        if(key.StartsWith("edit:",StringComparison.Ordinal))return "修改文件夹 "+scoped(key.Substring(5))+" 里的文件（不含子文件夹）";
        if(key.StartsWith("bash:exact:",StringComparison.Ordinal))return "运行命令："+asked;
        if(key.StartsWith("bash:",StringComparison.Ordinal))return "运行以 "+key.Substring(5)+" 开头的所有命令";
        if(key=="computer")return "操作鼠标键盘（所有应用）";
        if(key.StartsWith("mcp:",StringComparison.Ordinal))
        {
            // Splits into at most two parts, so a tool name that itself contains colons stays
            // whole. A key without a colon falls through to the label.
            var x=key.Substring(4).Split(new char[]{':'},2);
            if(x.Length==2)return "使用 MCP 工具："+x[0]+" 的 "+x[1];
        }
        if(key=="mcp-config")return "添加或删除 MCP 工具";
        // When the label is empty the raw key is shown, so an unknown rule is never listed as
        // blank.
        return label.Length>0?label:key;
    }

    void RebuildRules()
    {
        permanent.DropDownItems.Clear();
        // Before `Rules` is set, the menu shows the empty placeholder.
        var list=rules==null?new List<Dictionary<string,object>>():rules.List();
        if(list.Count==0)
            permanent.DropDownItems.Add(new ToolStripMenuItem("（还没有永久允许的操作）"){Enabled=false});
        else
        {
            permanent.DropDownItems.Add(new ToolStripMenuItem("点击一项可以撤销："){Enabled=false});
            foreach(var r in list)
            {
                string key=(string)r["key"];
                var label=RuleScope(key,r["label"] as string);
                // The menu text is shortened with `TextUtil.OneLine` to 80. The tooltip keeps the
                // full raw label, or the key when there is no label.
                var item=new ToolStripMenuItem(TextUtil.OneLine(label,80)){ToolTipText=r["label"] as string??key};
                item.Click+=delegate
                {
                    if(MessageBox.Show("撤销这条永久允许？\n\n"+label+"\n\n撤销后，Claude 再做这类操作时会重新征求你的同意。",
                        "VelteVan 助手",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes
                        && rules!=null)
                        rules.Remove(key);
                };
                permanent.DropDownItems.Add(item);
            }
        }
    }
    public PermanentRules Rules{ set{ rules=value; } }

    void Refresh()
    {
        // Precedence is not connected, then idle, then more than one job, then a single job. For
        // example, connected with `activeCount` 3 and activity "读取文件" gives the count form ending
        // in "3 项：读取文件".
        string text=!connected?"VelteVan 助手：正在连接…"
            :activity==null?"VelteVan 助手：已连接"
            :activeCount>1?"Claude 正在执行 "+activeCount+" 项："+activity
            :"Claude 正在"+activity;
        status.Text=text;
        // Text longer than 63 characters is cut to 62 plus an ellipsis, giving exactly 63.
        icon.Text=text.Length>63?text.Substring(0,62)+"…":text;
        icon.Icon=!connected?offline:activity!=null?busy:online;
        stop.Enabled=activity!=null;
        string chosen=settings.ProjectName;
        folder.Text="项目文件夹："+(chosen??"未选择（点击选择）");
        foreach(var kv in caps)kv.Value.Checked=(settings.Cap==kv.Key);
    }

    // ---------- state changes ----------

    public void OnUi(Action action)
    {
        // Off the UI thread the action is queued and this call returns before it runs. If the
        // control is already disposed, the action is silently dropped.
        try{ if(ui.InvokeRequired)ui.BeginInvoke(action);else action(); }
        catch(ObjectDisposedException){}
        catch(InvalidOperationException){}
    }
    public void SetConnected(bool value)
    {
        // Unchanged values skip the repaint.
        if(connected==value)return;
        connected=value;
        OnUi(Refresh);
    }
    public void SetBusy(int count,string newest)
    {
        activeCount=count;
        // A count of zero clears the activity whatever `newest` holds, so the icon returns to
        // online and Stop is disabled.
        activity=count==0?null:newest;
        OnUi(Refresh);
    }
    public void Balloon(string title,string text)
    {
        OnUi(delegate{ icon.ShowBalloonTip(8000,title,text,ToolTipIcon.Info); });
    }

    public void OpenSite(string fragment)
    {
        try
        {
            // The fragment is appended to the site's absolute URI, and the shell opens the result
            // in the default browser. Failures are ignored.
            var p=Process.Start(new ProcessStartInfo(site.AbsoluteUri+fragment){UseShellExecute=true});
            if(p!=null)p.Dispose();
        }
        catch(Exception){}
    }

    void ChooseFolderFromMenu()
    {
        using(var dialog=new FolderBrowserDialog{Description="选择 Claude 默认工作的项目文件夹",ShowNewFolderButton=true})
        {
            // The dialog starts at the saved folder when there is one. If the user cancels,
            // nothing changes.
            if(settings.ProjectFolder!=null)dialog.SelectedPath=settings.ProjectFolder;
            if(dialog.ShowDialog()==DialogResult.OK)
            {
                // The path is stored in full form before `FolderChanged` fires, so handlers read
                // the normalized value.
                settings.ProjectFolder=Path.GetFullPath(dialog.SelectedPath);
                var changed=FolderChanged;if(changed!=null)changed();
                Refresh();
            }
        }
    }

    // ---------- approval popup ----------

    public async Task<Answer> AskLocal(ActionPlan plan,Func<bool> alreadyAllowed,CancellationToken cancel)
    {
        // A cancellation here ends the wait before any popup is shown.
        await dialogs.WaitAsync(cancel).ConfigureAwait(false);
        bool handedOn=false;
        try
        {
            // Checked only after the semaphore is held, so a permanent or session allowance
            // granted by the previous popup is honoured without asking again.
            if(alreadyAllowed!=null && alreadyAllowed())return Answer.Allow;
            var done=new TaskCompletionSource<Answer>();
            // Cancelling completes the task as cancelled, so the awaiting caller gets a
            // cancellation exception rather than an answer. Meanwhile the popup's own timer closes
            // it.
            using(cancel.Register(delegate{ done.TrySetCanceled(); }))
            {
                // The body runs on the UI thread; any exception becomes Deny, so the awaiting
                // caller is never left waiting on a failed popup. The popup releases the semaphore
                // once it has closed, so a cancelled wait lets the next one in only after that.
                handedOn=true;
                OnUi(delegate{ try{ done.TrySetResult(ShowApproval(plan,cancel)); }catch(Exception){ done.TrySetResult(Answer.Deny); }finally{ dialogs.Release(); } });
                return await done.Task.ConfigureAwait(false);
            }
        }
        finally{ if(!handedOn)dialogs.Release(); }
    }

    // Runs on the UI thread. Closes itself when the wait is cancelled.
    Answer ShowApproval(ActionPlan plan,CancellationToken cancel)
    {
        // A wait that was cancelled before this ran on the UI thread shows no popup.
        if(cancel.IsCancellationRequested)return Answer.Deny;
        // A form does not dispose the font it is given, so the popup's font is disposed here.
        var font=new Font("Microsoft YaHei UI",10f);
        var form=new Form{
            Text="VelteVan · Claude 请求操作这台电脑",TopMost=true,ShowInTaskbar=true,StartPosition=FormStartPosition.CenterScreen,
            FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false,
            ClientSize=new Size(680,260),Font=font};
        using(font)
        using(form)
        using(var timer=new System.Windows.Forms.Timer{Interval=250})
        {
            // Starts as Deny, so closing the window by its title bar also denies.
            Answer answer=Answer.Deny;
            var text=new TextBox{
                Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,
                Text="Claude 想要"+Agent.KindName(plan.Kind)+"：\r\n\r\n"+plan.Label.Replace("\n","\r\n")};
            var why=new Label{Dock=DockStyle.Bottom,Height=26,Padding=new Padding(4,4,0,0),
                Text="  你选择之前，Claude 会一直等待，不会执行这项操作。"};
            // With right-to-left flow the first button added sits rightmost, so the order on
            // screen is allow, session, always, deny.
            var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=46,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(6)};
            var deny=new Button{Text="拒绝",Width=80,Height=32};
            var always=new Button{Text="这台电脑以后都允许",Width=190,Height=32};
            var session=new Button{Text="本次对话都允许",Width=160,Height=32};
            var allow=new Button{Text="允许一次",Width=100,Height=32};
            deny.Click+=delegate{ answer=Answer.Deny;form.Close(); };
            // The names here cross over: the "this computer from now on" button returns `Forever`,
            // and the "whole conversation" button returns `Always`.
            always.Click+=delegate{ answer=Answer.Forever;form.Close(); };
            session.Click+=delegate{ answer=Answer.Always;form.Close(); };
            allow.Click+=delegate{ answer=Answer.Allow;form.Close(); };
            bar.Controls.Add(deny);bar.Controls.Add(always);bar.Controls.Add(session);bar.Controls.Add(allow);
            var body=new Panel{Dock=DockStyle.Fill,Padding=new Padding(12,12,12,0)};
            body.Controls.Add(text);
            form.Controls.Add(body);form.Controls.Add(why);form.Controls.Add(bar);
            // Enter and Esc both choose Deny, and Deny gets focus when the popup is shown, so an
            // accidental keypress never grants anything.
            form.AcceptButton=deny;form.CancelButton=deny;
            form.Shown+=delegate{ form.Activate();deny.Focus(); };
            // Checks for cancellation every 250 ms on the UI thread and closes the popup with
            // Deny.
            timer.Tick+=delegate{ if(cancel.IsCancellationRequested){ answer=Answer.Deny;form.Close(); } };
            timer.Start();
            form.ShowDialog();
            return answer;
        }
    }

    // ---------- folder chooser ----------

    // The dialog runs on the UI thread, and the timeout is enforced on that same thread.
    public Task<string> PickFolder(TimeSpan timeout,CancellationToken cancel)
    {
        // If the picker throws, the result is null, the same as when the user cancels.
        var done=new TaskCompletionSource<string>();
        OnUi(delegate
        {
            try{ done.TrySetResult(ShowFolderPicker(timeout,cancel)); }
            catch(Exception){ done.TrySetResult(null); }
        });
        return done.Task;
    }

    string ShowFolderPicker(TimeSpan timeout,CancellationToken cancel)
    {
        // The topmost placeholder owns the dialog, and the dialog itself is raised to the top once it appears.
        var placeholder=new Form{Text="VelteVan · 选择项目文件夹",TopMost=true,ShowInTaskbar=true,StartPosition=FormStartPosition.CenterScreen,
            FormBorderStyle=FormBorderStyle.FixedDialog,ClientSize=new Size(380,90),MinimizeBox=false,MaximizeBox=false};
        using(placeholder)
        using(var dialog=new FolderBrowserDialog{Description="选择 Claude 默认工作的项目文件夹",ShowNewFolderButton=true})
        using(var timer=new System.Windows.Forms.Timer{Interval=200})
        {
            placeholder.Controls.Add(new Label{Text="请在弹出的窗口中选择文件夹。",Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleCenter});
            placeholder.Show();placeholder.Activate();
            if(settings.ProjectFolder!=null)dialog.SelectedPath=settings.ProjectFolder;
            // The folder dialog belongs to this thread, so its window is found by enumerating this
            // thread's windows on each tick.
            uint thread=Native.GetCurrentThreadId();
            var watch=Stopwatch.StartNew();
            bool expired=false;IntPtr raised=IntPtr.Zero;
            timer.Tick+=delegate
            {
                // Recomputed on every 200 ms tick. Once it is true, every later tick keeps trying
                // to close the dialog until it is gone.
                expired=watch.Elapsed>=timeout||cancel.IsCancellationRequested;
                Native.EnumThreadWindows(thread,delegate(IntPtr window,IntPtr state)
                {
                    var cls=new System.Text.StringBuilder(16);
                    Native.GetClassName(window,cls,cls.Capacity);
                    // Only the first window with this class is handled. Returning false stops the
                    // enumeration there.
                    if(cls.ToString()=="#32770")
                    {
                        if(expired)
                            Native.PostMessage(window,0x0010,IntPtr.Zero,IntPtr.Zero);      // WM_CLOSE → IDCANCEL
                        else if(raised!=window)
                        {
                            // Remembering the handle means each new dialog window is raised to the
                            // top only once, so the user can still move focus elsewhere.
                            raised=window;                                                  // once per dialog, never a fight
                            Native.SetWindowPos(window,new IntPtr(-1),0,0,0,0,0x0001|0x0002); // SWP_NOSIZE|SWP_NOMOVE
                            Native.SetForegroundWindow(window);
                        }
                        return false;
                    }
                    return true;
                },IntPtr.Zero);
            };
            timer.Start();
            // Blocks on the UI thread while keeping its message loop running, so the timer keeps
            // ticking.
            var result=dialog.ShowDialog(placeholder);
            timer.Stop();
            // A timeout or cancellation returns null even if the user had pressed OK on the same
            // tick.
            if(expired || result!=DialogResult.OK || string.IsNullOrEmpty(dialog.SelectedPath))return null;
            string chosen=Path.GetFullPath(dialog.SelectedPath);
            // This path does not write to `settings`, and the chosen path is only returned.
            // `Refresh` redraws the menu from the current settings.
            Refresh();
            return chosen;
        }
    }

    public void Dispose()
    {
        // The icon is hidden before it is disposed so that it is taken out of the notification
        // area.
        icon.Visible=false;icon.Dispose();ui.Dispose();
    }
}
