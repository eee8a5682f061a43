/*
 * Hosts the trainer's main window, which attaches to a running game process, lists every feature
 * with a toggle, a hotkey and sometimes a settings dialog, and writes changes through a
 * ScriptRuntime. A 100 ms timer polls runtime keys and periodically calls ConnectTick, which
 * either checks the health of the live connection or searches for and attaches to a new process on
 * a worker thread. Toggles, hotkeys and the restore button all go through SetFeature or Restore,
 * which raise a busy flag so that no other operation starts meanwhile. Refresh redraws every
 * toggle from the shared Feature objects after each change. Closing first restores all patches and
 * cancels the close if any restore fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Linq;
using System.IO;

namespace PBZ {
/// <summary>
/// The window owns the GameMemory and ScriptRuntime for the current connection and replaces both on
/// each successful attach.
/// </summary>
public sealed class MainWindow : Window {
    /// <summary>
    /// Also shown again by ConnectTick once every retry backoff has expired and no game is found.
    /// </summary>
    const string WaitingDetails="直接打开游戏即可，修改器会自动识别并连接。";
    /// <summary>
    /// These ids are only compared with Feature.Id, to decide which rows get a settings button and
    /// which dialog that button opens.
    /// </summary>
    const long FeatureDamage=1337142250L,FeatureRunSpeed=1337142257L,FeatureCombatSpeed=1337142258L,FeaturePerfectGuardFrames=1337142260L,FeaturePerfectDodge=1337142261L,FeatureExecutionThreshold=1337142262L,FeatureAccessory=1337142264L;
    /// <summary>
    /// Holds the single open accessory picker, so a second request activates it instead of opening
    /// another one.
    /// </summary>
    AccessorySelectionWindow accessoryWindow;
    /// <summary>
    /// The field is cleared before Dispose, so any re-entrant check made while the window tears
    /// down already sees no open picker.
    /// </summary>
    void CloseAccessorySettings()
    {AccessorySelectionWindow window=accessoryWindow;accessoryWindow=null;if(window!=null)window.Dispose();}
    /// <summary>
    /// Opens the accessory picker only when connected and the accessory feature is active with no
    /// pending recovery.
    /// </summary>
    void AccessorySettings(){
        if(OperationBusy)return;
        // First throws if Feature.All() has no entry with this id.
        Feature accessory=features.First(x=>x.Id==FeatureAccessory);
        if(runtime==null||!accessory.Active||accessory.RecoveryRequired){MessageBox.Show("请先开启饰品多选并完成恢复操作。","饰品多选");return;}
        if(accessoryWindow!=null){accessoryWindow.Activate();return;}
        try{
            // The catalog is read once up front; a failure here lands in the catch below and no
            // window is opened.
            var choices=AccessoryCatalog.Read(runtime);
            // The picker can outlive the checks above, so each apply re-checks the state at click
            // time and throws, letting the picker report the error. The chosen ids are sent as one
            // newline-joined string.
            Action<string[]> apply=ids=>{
                if(OperationBusy||runtime==null||!accessory.Active||accessory.RecoveryRequired)throw new Exception("饰品功能未就绪");
                runtime.Call("SelectAccessoryIDs",string.Join("\n",ids));
            };
            // These callbacks read the runtime field each time they run, so they always use the
            // current connection. pending also reports true while busy, disconnected or inactive.
            Func<string> message=()=>(string)runtime.Call("AccessoryUIMessage");
            Func<bool> pending=()=>OperationBusy||runtime==null||!accessory.Active||(bool)runtime.Call("AccessoryPending");
            Func<IEnumerable<AccessoryChoice>> refresh=()=>AccessoryCatalog.Read(runtime);
            var window=new AccessorySelectionWindow(choices,apply,message,pending,false,refresh);
            accessoryWindow=window;
            window.Owner=this;
            // Clears the field only if it still points at this picker, so an older picker closing
            // late cannot drop the reference to a newer one.
            window.Closed+=(sender,e)=>{if(ReferenceEquals(accessoryWindow,window))accessoryWindow=null;};
            window.Show();
        }catch(Exception error){MessageBox.Show(error.Message,"无法读取饰品",MessageBoxButton.OK,MessageBoxImage.Exclamation);}
    }
    /// <summary>
    /// Shared settings dialog for guard frames and execution thresholds; perfect dodge is passed on
    /// to its own single-value dialog.
    /// </summary>
    void CombatSettings(Feature feature)
    {
        if(OperationBusy)return;
        if(runtime==null||!feature.Active||feature.RecoveryRequired){MessageBox.Show("请先开启对应功能，并完成待恢复操作。",feature.Name);return;}
        if(feature.Id==FeaturePerfectDodge){PerfectDodgeSettings(feature);return;}
        // guard picks the runtime calls, labels, help text and validation range used by the rest
        // of this method.
        bool guard=feature.Id==FeaturePerfectGuardFrames;
        string[] values;
        // The runtime returns comma-separated values, and the loop below reads entries 0 and 1 as
        // the normal and broken-guard values.
        try{values=((string)runtime.Call(guard?"PerfectGuardFrameValues":"ExecutionThresholdValues")).Split(',');}catch(Exception error){MessageBox.Show(error.Message,"暂不能读取参数");return;}
        // Shown with Show, not ShowDialog, so the main window and its timer keep running while the
        // dialog is open.
        var window=new System.Windows.Window{Title=feature.Name,Owner=this,Width=510,Height=430,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Theme.Background,Foreground=Theme.Text,FontFamily=FontFamily};
        var panel=new System.Windows.Controls.StackPanel{Margin=new Thickness(24)};
        window.Content=panel;
        panel.Children.Add(Theme.Label(feature.Name,20,Theme.Text));
        panel.Children.Add(new System.Windows.Controls.TextBlock{Text=guard?"设置当前难度的窗口帧数。配置为共享资源，对敌方判定的影响仍待实战核对；不要与其他修改器同时修改这项。":"增加玩家作为处决者的生命阈值加成。例如原本按 20% 判断时，额外 10 个百分点会按 30% 参与判断；目标类型、破防、标签与动作等条件仍由游戏判断。",TextWrapping=TextWrapping.Wrap,Foreground=Theme.Muted,Margin=new Thickness(0,10,0,12)});
        var inputs=new System.Windows.Controls.TextBox[2];
        var labels=guard?new[]{"普通状态窗口（1–120 帧）","破防状态窗口（1–120 帧）"}:new[]{"普通处决：额外百分点（0–100）","破防处决：额外百分点（0–100）"};
        for(int index=0;index<2;index++){panel.Children.Add(Theme.Label(labels[index],12,Theme.Text));inputs[index]=new System.Windows.Controls.TextBox{Text=values[index],Padding=new Thickness(9),Margin=new Thickness(0,6,0,12),Background=Theme.Panel,Foreground=Theme.Text,BorderBrush=Theme.Line,CaretBrush=Theme.Accent};panel.Children.Add(inputs[index]);}
        panel.Children.Add(new System.Windows.Controls.TextBlock{Text=guard?"开启时沿用当前帧数，点击应用后才改变窗口；关闭功能时恢复原值。":"开启时加成为 0；只修改玩家当前属性，关闭功能时恢复。游戏内实际处决效果待验证。",TextWrapping=TextWrapping.Wrap,Foreground=Theme.Muted,FontSize=11});
        var apply=Theme.Button("应用参数");apply.Margin=new Thickness(0,18,0,0);panel.Children.Add(apply);
        apply.Click+=(sender,e)=>{
            if(OperationBusy)return;
            double first=0,second=0;
            // Guard frames must be whole numbers from 1 to 120; execution bonuses are any finite
            // value from 0 to 100. For example, "12.5" fails for guard because 12.5%1 is 0.5, and
            // "30" passes for both. Parsing uses the invariant culture, so "12,5" is rejected.
            bool valid=double.TryParse(inputs[0].Text,NumberStyles.Float,CultureInfo.InvariantCulture,out first)&&
                double.TryParse(inputs[1].Text,NumberStyles.Float,CultureInfo.InvariantCulture,out second)&&
                !double.IsNaN(first)&&!double.IsNaN(second)&&!double.IsInfinity(first)&&!double.IsInfinity(second)&&
                first>=(guard?1:0)&&second>=(guard?1:0)&&first<=(guard?120:100)&&second<=(guard?120:100)&&(!guard||(first%1==0&&second%1==0));
            if(!valid){MessageBox.Show(guard?"请输入 1 到 120 之间的整数帧数。":"请输入 0 到 100 之间的有限数值，小数使用英文句点。");return;}
            try{
                // The game may have exited, or the feature may have been toggled, while the dialog
                // was open, so the state is checked again before writing.
                if(runtime==null||!memory.Alive||!feature.Active||feature.RecoveryRequired)throw new Exception("功能已停用或当前有待恢复操作。");
                runtime.Call(guard?"SetPerfectGuardFrames":"SetExecutionThresholds",first,second);
                // The dialog closes only after a successful call; on failure it stays open so the
                // user can retry.
                notice.Text=feature.Name+"参数已应用；关闭功能可恢复。";window.Close();
            }catch(Exception error){MessageBox.Show(error.Message,"参数应用未完成",MessageBoxButton.OK,MessageBoxImage.Exclamation);}
        };window.Show();
    }
    /// <summary>
    /// Reached only through CombatSettings, which has already checked the connection and the
    /// feature state.
    /// </summary>
    void PerfectDodgeSettings(Feature feature)
    {
        string current;
        // The returned string goes into the text box unparsed.
        try{current=(string)runtime.Call("PerfectDodgeMilliseconds");}catch(Exception error){MessageBox.Show(error.Message,"暂不能读取窗口");return;}
        var window=new System.Windows.Window{Title=feature.Name,Owner=this,Width=510,Height=380,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Theme.Background,Foreground=Theme.Text,FontFamily=FontFamily};
        var panel=new System.Windows.Controls.StackPanel{Margin=new Thickness(24)};window.Content=panel;
        panel.Children.Add(Theme.Label(feature.Name,20,Theme.Text));
        panel.Children.Add(new System.Windows.Controls.TextBlock{Text="调整普通闪避起手时的完美判定效果时长，使用共享效果配置。该效果带有闪避免伤标签，延长窗口可能同时延长免伤；动作结束也可能提前终止。特殊闪避未纳入。",TextWrapping=TextWrapping.Wrap,Foreground=Theme.Muted,Margin=new Thickness(0,10,0,14)});
        panel.Children.Add(Theme.Label("完美闪避窗口（50–1000 毫秒）",12,Theme.Text));
        var input=new System.Windows.Controls.TextBox{Text=current,Padding=new Thickness(9),Margin=new Thickness(0,7,0,14),Background=Theme.Panel,Foreground=Theme.Text,BorderBrush=Theme.Line,CaretBrush=Theme.Accent};panel.Children.Add(input);
        panel.Children.Add(new System.Windows.Controls.TextBlock{Text="当前版本原始值为 150 毫秒。开启时沿用当前值，点击应用后才改变窗口；关闭时恢复开启前的值。",TextWrapping=TextWrapping.Wrap,Foreground=Theme.Muted,FontSize=11});
        var apply=Theme.Button("应用窗口时长");apply.Margin=new Thickness(0,18,0,0);panel.Children.Add(apply);
        apply.Click+=(sender,e)=>{
            if(OperationBusy)return;
            double value;
            // Accepts fractional milliseconds from 50 to 1000 in invariant format; for example,
            // "150" passes and "49.9" is rejected.
            if(!double.TryParse(input.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out value)||double.IsNaN(value)||double.IsInfinity(value)||value<50||value>1000){MessageBox.Show("请输入 50 到 1000 之间的毫秒数，小数使用英文句点。");return;}
            try{
                if(runtime==null||!memory.Alive||!feature.Active||feature.RecoveryRequired)throw new Exception("功能已停用或当前有待恢复操作。");
                runtime.Call("SetPerfectDodgeMilliseconds",value);
                // "0.##" keeps up to two decimals, so 150.456 is shown as 150.46.
                notice.Text="完美闪避窗口已设为 "+value.ToString("0.##",CultureInfo.InvariantCulture)+" 毫秒。";window.Close();
            }catch(Exception error){MessageBox.Show(error.Message,"闪避窗口应用未完成",MessageBoxButton.OK,MessageBoxImage.Exclamation);}
        };window.Show();
    }
    /// <summary>
    /// The order of features fixes each hotkey id (index + 1). memory is replaced by the attached
    /// instance on every successful connect.
    /// </summary>
    readonly List<Feature> features=Feature.All();GameMemory memory=new GameMemory();
    /// <summary>
    /// Both maps get one entry per feature in the constructor, and Refresh and ApplyFilter index
    /// them without a lookup check.
    /// </summary>
    readonly Dictionary<long,Button> toggles=new Dictionary<long,Button>();
    readonly Dictionary<long,Border> rows=new Dictionary<long,Border>();
    /// <summary>
    /// Holds only the hotkey ids that registered successfully; only these are unregistered on
    /// close.
    /// </summary>
    readonly List<int> registered=new List<int>();
    readonly DispatcherTimer timer=new DispatcherTimer();readonly TextBlock status,details,notice,activeCount;
    /// <summary>
    /// busy marks a synchronous operation of this window, connecting blocks re-entry into the async
    /// ConnectTick, and closing stops further connection work once shutdown has begun.
    /// </summary>
    ScriptRuntime runtime;IntPtr hwnd;string group="全部功能";bool closing,busy,connecting;readonly bool preview;
    /// <summary>
    /// Maps a process id to the UTC time before which ConnectTick will not try that process again.
    /// </summary>
    readonly Dictionary<int,DateTime> retryAfter=new Dictionary<int,DateTime>();
    /// <summary>
    /// The finder receives a predicate that rejects pids still in backoff, and the attach delegate
    /// runs on a worker thread; both can be swapped through the internal constructor.
    /// </summary>
    readonly Func<Predicate<int>,Process> findGame;
    readonly Action<GameMemory,Process> attachGame;
    /// <summary>
    /// Production path: uses GameMemory.FindGame and attaches with false as the second argument.
    /// </summary>
    public MainWindow(bool previewMode):this(previewMode,GameMemory.FindGame,(game,process)=>game.Attach(process,false)){}
    internal MainWindow(bool previewMode,Func<Predicate<int>,Process> findGame,Action<GameMemory,Process> attachGame){
        this.findGame=findGame;this.attachGame=attachGame;preview=previewMode;
        Title="影之刃零 · 独立修改器";Width=1080;Height=790;MinWidth=940;MinHeight=650;Background=Theme.Background;Foreground=Theme.Text;
        FontFamily=new FontFamily("Microsoft YaHei UI");FontSize=13;WindowStartupLocation=WindowStartupLocation.CenterScreen;
        // A fixed 206-pixel sidebar on the left and the feature area filling the rest.
        var root=new Grid();root.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(206)});root.ColumnDefinitions.Add(new ColumnDefinition());Content=root;
        var side=new Grid{Background=Theme.Panel};side.RowDefinitions.Add(new RowDefinition{Height=new GridLength(148)});side.RowDefinitions.Add(new RowDefinition());side.RowDefinitions.Add(new RowDefinition{Height=new GridLength(148)});root.Children.Add(side);
        var brand=new System.Windows.Controls.StackPanel{Margin=new Thickness(25,28,20,0)};brand.Children.Add(Theme.Label("影之刃零",27,Theme.Text));brand.Children.Add(new System.Windows.Controls.TextBlock{Text="独立单机修改器",FontSize=12,Foreground=Theme.Accent,Margin=new Thickness(1,9,0,0)});brand.Children.Add(new Border{Height=2,Width=38,Background=Theme.Accent,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,20,0,0)});side.Children.Add(brand);
        var groups=new System.Windows.Controls.StackPanel{Margin=new Thickness(12,12,12,0)};Grid.SetRow(groups,1);side.Children.Add(groups);
        // Each group button stores its group name in Tag; "全部功能" shows every row, and any other
        // name shows only features whose Group matches.
        foreach(string value in new[]{"全部功能","战斗","资源","探索","工具"}){var button=Theme.Button(value);button.HorizontalContentAlignment=HorizontalAlignment.Left;button.Margin=new Thickness(0,0,0,9);button.Padding=new Thickness(16,12,10,12);button.BorderThickness=new Thickness(0);button.Tag=value;button.Click+=delegate(object sender,RoutedEventArgs e){group=(string)((Button)sender).Tag;ApplyFilter();};groups.Children.Add(button);}
        // activeCount is rewritten by Refresh with the number of healthy active features.
        var bottom=new System.Windows.Controls.StackPanel{Margin=new Thickness(25,0,18,22),VerticalAlignment=VerticalAlignment.Bottom};Grid.SetRow(bottom,2);side.Children.Add(bottom);activeCount=Theme.Label("0 项功能已开启",14,Theme.Accent);bottom.Children.Add(activeCount);bottom.Children.Add(new System.Windows.Controls.TextBlock{Text="核心逻辑来源：Send CT\n独立运行，无需启动 CE\n仅用于离线单机",Foreground=Theme.Muted,FontSize=11,Margin=new Thickness(0,14,0,0),LineHeight=21});
        var content=new Grid{Margin=new Thickness(28,24,28,18)};Grid.SetColumn(content,1);root.Children.Add(content);
        content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});content.RowDefinitions.Add(new RowDefinition());content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var header=new Grid{Margin=new Thickness(0,0,0,20)};header.ColumnDefinitions.Add(new ColumnDefinition());header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});content.Children.Add(header);
        var texts=new System.Windows.Controls.StackPanel();texts.Children.Add(Theme.Label("掌控这一场交锋",23,Theme.Text));texts.Children.Add(new System.Windows.Controls.TextBlock{Text="功能按需开启，停用时恢复对应补丁。",FontSize=12,Foreground=Theme.Muted,Margin=new Thickness(0,7,0,0)});header.Children.Add(texts);var restore=Theme.Button("全部关闭并恢复");restore.Click+=delegate{Restore();};Grid.SetColumn(restore,1);header.Children.Add(restore);
        var statusCard=new Border{Background=Theme.Panel,BorderBrush=Theme.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Padding=new Thickness(17,13,17,13),Margin=new Thickness(0,0,0,16)};Grid.SetRow(statusCard,1);content.Children.Add(statusCard);var statusPanel=new System.Windows.Controls.StackPanel();status=Theme.Label("等待游戏运行",16,Theme.Accent);details=Theme.Label(WaitingDetails,11,Theme.Muted);details.Margin=new Thickness(0,7,0,0);statusPanel.Children.Add(status);statusPanel.Children.Add(details);statusCard.Child=statusPanel;
        var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};Grid.SetRow(scroll,2);content.Children.Add(scroll);var list=new System.Windows.Controls.StackPanel();scroll.Content=list;
        // One bordered row per feature, with info, hotkey text and toggle columns; rows is filled
        // here so ApplyFilter can hide rows by group.
        foreach(Feature f in features){var row=new Border{Padding=new Thickness(13,12,13,12),BorderBrush=Theme.Line,BorderThickness=new Thickness(0,0,0,1),MinHeight=74};rows[f.Id]=row;list.Children.Add(row);var grid=new Grid();row.Child=grid;grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(132)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            var info=new System.Windows.Controls.StackPanel{VerticalAlignment=VerticalAlignment.Center};
            var titleLine=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
            titleLine.Children.Add(Theme.Label(f.Name,15,Theme.Text));
            // Only the seven features with these ids get a settings button. Run speed and combat
            // speed fall through to SpeedSettings; the three combat ids go to CombatSettings.
            if(f.Id==FeatureAccessory||f.Id==FeatureDamage||f.Id==FeatureRunSpeed||f.Id==FeatureCombatSpeed||f.Id==FeaturePerfectGuardFrames||f.Id==FeaturePerfectDodge||f.Id==FeatureExecutionThreshold){var setting=Theme.Button(f.Id==FeatureAccessory?"选择饰品":f.Id==FeatureDamage?"设置倍率":(f.Id==FeaturePerfectGuardFrames||f.Id==FeaturePerfectDodge||f.Id==FeatureExecutionThreshold)?"设置参数":"设置速度");setting.FontSize=11;setting.Padding=new Thickness(9,3,9,3);setting.MinHeight=24;setting.Margin=new Thickness(12,0,0,0);setting.Click+=delegate{if(f.Id==FeatureAccessory)AccessorySettings();else if(f.Id==FeatureDamage)DamageSettings();else if(f.Id==FeaturePerfectGuardFrames||f.Id==FeaturePerfectDodge||f.Id==FeatureExecutionThreshold)CombatSettings(f);else SpeedSettings(f);};titleLine.Children.Add(setting);}
            info.Children.Add(titleLine);
            info.Children.Add(new System.Windows.Controls.TextBlock{Text=f.Hint,Foreground=Theme.Muted,FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,8,0)});
            grid.Children.Add(info);
            var key=Theme.Label(f.Key,11,Theme.Muted);key.HorizontalAlignment=HorizontalAlignment.Right;key.Margin=new Thickness(4,0,15,0);Grid.SetColumn(key,1);grid.Children.Add(key);
            // Toggles start disabled and are enabled by Refresh only once a live connection
            // exists; Tag carries the Feature, so a click flips its current Active value.
            var button=Theme.Button("OFF");button.MinWidth=64;button.IsEnabled=false;button.Foreground=Theme.Muted;button.Tag=f;button.Click+=delegate(object sender,RoutedEventArgs e){var feature=(Feature)((Button)sender).Tag;SetFeature(feature,!feature.Active);};Grid.SetColumn(button,2);grid.Children.Add(button);toggles[f.Id]=button;}
        var noticeCard=new System.Windows.Controls.StackPanel{Margin=new Thickness(0,17,0,0)};Grid.SetRow(noticeCard,3);content.Children.Add(noticeCard);
        // notice is the shared status line, overwritten by every operation and dialog.
        notice=Theme.Label("独立版的游戏内兼容性需要逐项联调。不会自动开启任何功能。",11,Theme.Muted);
        noticeCard.Children.Add(notice);
        var log=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new Thickness(0,12,0,0)};
        var copy=Theme.Button("复制诊断报告");copy.Click+=delegate{CopyReport();};log.Children.Add(copy);
        // The log folder is created first, so Explorer always opens an existing path.
        var folder=Theme.Button("打开日志目录");folder.Margin=new Thickness(8,0,0,0);folder.Click+=delegate{Directory.CreateDirectory(AppPaths.Logs);Process.Start("explorer.exe",AppPaths.Logs);};log.Children.Add(folder);
        var admin=Theme.Button("以管理员身份重启");admin.Margin=new Thickness(8,0,0,0);admin.Click+=delegate{RestartAdmin();};log.Children.Add(admin);
        noticeCard.Children.Add(log);
        // The window handle exists only from SourceInitialized on, so the message hook and hotkey
        // registration happen here. A failing DWM call is ignored, and preview mode registers no
        // hotkeys.
        SourceInitialized+=delegate{hwnd=new WindowInteropHelper(this).Handle;HwndSource.FromHwnd(hwnd).AddHook(WindowMessage);try{int dark=1;Native.DwmSetWindowAttribute(hwnd,20,ref dark,4);}catch{}if(!preview)RegisterKeys();};
        Closing+=OnClosing;
        // tick is captured by the handler below and counts timer ticks for the whole life of the
        // window.
        timer.Interval=TimeSpan.FromMilliseconds(100);int tick=0;
        // Nothing runs while an operation is busy; otherwise runtime keys are polled on every 100
        // ms tick while connected.
        timer.Tick+=delegate{if(OperationBusy)return;if(runtime!=null)runtime.PollKeys();
            // ConnectTick runs every 10 ticks (1 s) while disconnected and every 20 ticks (2 s)
            // while connected, so a new game is found sooner than health is rechecked.
            if(++tick%(runtime==null?10:20)==0)ConnectTick();
        };
        // Preview mode never starts the timer or connects, so the window shows only its static
        // layout.
        if(!preview){timer.Start();Loaded+=delegate{ConnectTick();};}
    }
    /// <summary>
    /// Combines the window's own busy flag with the runtime's; almost every entry point returns
    /// early when this is true.
    /// </summary>
    bool OperationBusy{get{return busy||(runtime!=null&&runtime.IsBusy);}}
    /// <summary>
    /// ids start at 1 and advance for every feature even when registration fails, so a hotkey id
    /// minus 1 is always that feature's index.
    /// </summary>
    void RegisterKeys(){
        int id=1;
        foreach(Feature feature in features){
            // The feature's own modifiers are OR-ed with the fixed 0x4000u flag; a failed
            // registration is only logged.
            if(Native.RegisterHotKey(hwnd,id,0x4000u|feature.Modifiers,feature.KeyCode))registered.Add(id);
            else AppPaths.Log("[WARN] 快捷键被其他程序占用："+feature.Key);
            id++;
        }
    }
    /// <summary>
    /// The message checked here carries the registered id in w, which maps back to a feature index
    /// as RegisterKeys numbered them. Presses are ignored while busy or disconnected, and handled
    /// is set only when a feature is toggled.
    /// </summary>
    IntPtr WindowMessage(IntPtr h,int msg,IntPtr w,IntPtr l,ref bool handled){
        if(msg==0x0312){
            int index=w.ToInt32()-1;
            if(index>=0&&index<features.Count&&!OperationBusy&&runtime!=null){SetFeature(features[index],!features[index].Active);handled=true;}
        }return IntPtr.Zero;
    }
    /// <summary>
    /// Only changes row visibility; toggles and feature state are untouched.
    /// </summary>
    void ApplyFilter(){foreach(Feature f in features)rows[f.Id].Visibility=group=="全部功能"||f.Group==group?Visibility.Visible:Visibility.Collapsed;}
    /// <summary>
    /// async void driven by the timer and by Loaded; the guards keep a second call from running
    /// while an attach is still awaited.
    /// </summary>
    internal async void ConnectTick(){
        if(preview||closing||OperationBusy||connecting)return;
        if(runtime!=null){
            if(memory.Alive){
                // Lets the runtime fill in each feature's HealthError before the buttons are
                // redrawn.
                runtime.PollFeatureHealth();
                Refresh();
                // Only the first damaged feature is named in the notice; all errors appear in the
                // diagnostic report.
                var damaged=features.FirstOrDefault(f=>!string.IsNullOrEmpty(f.HealthError));
                if(damaged!=null)notice.Text=$"{damaged.Name}出现运行异常，请关闭后重新开启；详情见诊断报告。";
            }else{
                // The game has exited, so every feature is reset to off and clean, which keeps
                // anything from being re-enabled on the next connection.
                Disconnect();
                foreach(Feature feature in features){feature.Active=false;feature.RecoveryRequired=false;feature.HealthError=null;}
                Refresh();
                status.Text="游戏已退出，等待下次启动";
                details.Text="所有功能已清为关闭；下次连接后不会自动重新启用。";
            }
            // After a disconnect runtime is null, so the same tick goes straight on to look for a
            // new process.
            if(runtime!=null)return;
        }
        // Recorded before pruning, so the waiting status can be restored on the tick that removes
        // the last backoff.
        bool hadBackoff=retryAfter.Count>0;
        DateTime now=DateTime.UtcNow;
        // ToArray copies the expired keys first, since removing entries while enumerating the
        // dictionary would throw.
        if(hadBackoff)foreach(int pid in retryAfter.Where(pair=>pair.Value<=now).Select(pair=>pair.Key).ToArray())retryAfter.Remove(pid);
        var process=findGame(pid=>!retryAfter.ContainsKey(pid));
        // If no game is found, the status resets only when the backoff list has just emptied;
        // otherwise the last error text stays visible.
        if(process==null){if(hadBackoff&&retryAfter.Count==0){status.Text="等待游戏运行";details.Text=WaitingDetails;}return;}
        // connecting is set before the await, so timer ticks during the attach return early.
        int pidToTry=process.Id;connecting=true;status.Text="已检测到游戏，正在核验版本…";details.Text="PID "+pidToTry+"，核验完成后会自动连接。";
        // A separate instance keeps a failed attach from touching the current memory.
        var candidate=new GameMemory();
        try{
            // The attach runs on the thread pool to keep the window responsive; the continuation
            // resumes on the UI thread, where the controls below are safe to touch.
            await Task.Run(()=>attachGame(candidate,process));
            // If the window began closing during the attach, nothing is wired up, and the finally
            // block disposes the candidate and its process.
            if(closing)return;
            if(!candidate.Alive)throw new InvalidOperationException("游戏进程已退出，正在等待重新启动。");
            // Setting candidate to null hands ownership to memory, so the finally block does not
            // dispose the now-live connection. The runtime's Changed event drives Refresh.
            runtime=new ScriptRuntime(candidate,features);runtime.UI=new UIBridge(runtime);runtime.Changed+=Refresh;memory=candidate;candidate=null;status.Text="游戏已连接";details.Text="PID "+pidToTry+"   /   "+memory.Version+"\n"+memory.PathName;notice.Text="进入可操作的单机场景后按需开启功能；F7 用于已开启的随地保存。";AppPaths.Log("[INFO] Connected "+pidToTry+" "+memory.Version);
        }catch(Exception error){
            if(closing)return;
            // An unsupported game or process is retried after 15 s and any other failure after 2
            // s; for example, a NotSupportedException at time t keeps that pid out of FindGame
            // until t+15 s.
            Disconnect();retryAfter[pidToTry]=DateTime.UtcNow.AddSeconds(error is NotSupportedException?15:2);status.Text=error is NotSupportedException?"游戏版本或进程不受支持":"连接未完成，正在自动重试";
            // Windows error 5 gets its own access-denied status instead of the generic retry text.
            var win32=error as Win32Exception;if(win32!=null&&win32.NativeErrorCode==5)status.Text="已找到游戏，访问被拒绝";
            details.Text="PID "+pidToTry+(win32==null?"":" · Windows 错误 "+win32.NativeErrorCode)+"\n"+error.Message;AppPaths.Log("[ERROR] Connect PID "+pidToTry+(win32==null?"":" Win32 "+win32.NativeErrorCode)+": "+error.Message);
        }finally{
            // candidate is still set only on failure paths, so both it and the Process it was
            // given are disposed here. On success the Process belongs to memory.
            if(candidate!=null){candidate.Dispose();process.Dispose();}
            // The toggles are re-evaluated so they become enabled once connected.
            connecting=false;if(!closing)Refresh();
        }
    }
    /// <summary>
    /// The Process is read from memory before memory.Dispose, then disposed too; memory stays a
    /// disposed object until the next connect replaces it.
    /// </summary>
    void Disconnect(){if(runtime!=null){runtime.Dispose();runtime=null;}Process p=memory.Process;memory.Dispose();if(p!=null)p.Dispose();}
    /// <summary>
    /// Runs the toggle synchronously on the UI thread, under the busy flag.
    /// </summary>
    void SetFeature(Feature f,bool enabled){
        if(OperationBusy||runtime==null)return;
        try{
            // busy is set before Refresh, so every toggle is drawn disabled for the whole
            // operation.
            busy=true;notice.Text="正在"+(enabled?"开启：":"恢复：")+f.Name;Cursor=Cursors.Wait;Refresh();
            // Give WPF one frame to paint the operation notice before synchronous memory work blocks the UI thread.
            Dispatcher.Invoke(DispatcherPriority.Render,new Action(delegate{}));
            runtime.Toggle(f.Id,enabled);
            notice.Text=f.Name+(enabled?"已开启。":"已关闭并恢复。");
            // Called while busy is still true; this works because DamageSettings checks only the
            // runtime's busy state.
            if(enabled&&f.Id==FeatureDamage)DamageSettings();
        }catch(Exception error){notice.Text="操作失败，状态保留："+f.Name;MessageBox.Show(error.Message,"无法"+(enabled?"开启":"关闭")+f.Name,MessageBoxButton.OK,MessageBoxImage.Exclamation);}
        finally{busy=false;Cursor=Cursors.Arrow;Refresh();}
        // These dialogs run after the finally block because they return early while OperationBusy
        // is true. The accessory picker is closed once the feature is no longer active.
        if(f.Id==FeatureAccessory){if(enabled&&f.Active&&!f.RecoveryRequired)AccessorySettings();else if(!f.Active)CloseAccessorySettings();}
        if(enabled&&f.Active&&!f.RecoveryRequired&&(f.Id==FeatureRunSpeed||f.Id==FeatureCombatSpeed))SpeedSettings(f);
        if(enabled&&f.Active&&!f.RecoveryRequired&&(f.Id==FeaturePerfectGuardFrames||f.Id==FeaturePerfectDodge||f.Id==FeatureExecutionThreshold))CombatSettings(f);
    }
    /// <summary>
    /// Called by the timer, the runtime's Changed event and every operation; it only redraws state
    /// and never writes to the game.
    /// </summary>
    void Refresh()
    {
        // The picker is closed when there is no connection or the accessory feature is no longer
        // active.
        if(accessoryWindow!=null&&(runtime==null||!features.Any(f=>f.Id==FeatureAccessory&&f.Active)))CloseAccessorySettings();
        // The label precedence is pending recovery, then health error, then ON/OFF, and both
        // recovery and error use the danger color. Buttons are enabled only while connected, alive
        // and not busy.
        foreach(Feature f in features){Button b=toggles[f.Id];bool bad=!string.IsNullOrEmpty(f.HealthError);b.Content=f.RecoveryRequired?"待恢复":(bad?"异常":(f.Active?"ON":"OFF"));b.ToolTip=bad?f.HealthError:f.Hint;b.Foreground=f.Active?Theme.Background:Theme.Muted;b.Background=f.RecoveryRequired||bad?Theme.Danger:(f.Active?Theme.Accent:Theme.Panel);b.IsEnabled=runtime!=null&&memory.Alive&&!OperationBusy;}
        // Counts only features that are active, not awaiting recovery and free of health errors.
        activeCount.Text=features.Count(x=>x.Active&&!x.RecoveryRequired&&string.IsNullOrEmpty(x.HealthError))+" 项功能已开启";
    }
    /// <summary>
    /// RestoreAll returns one message per failure; an empty list means every patch was restored.
    /// </summary>
    void Restore(){
        if(OperationBusy||runtime==null)return;
        try{
            busy=true;List<string> failures=runtime.RestoreAll();Refresh();
            notice.Text=failures.Count==0?"所有已开启功能均已关闭并恢复。":"部分功能未能恢复，请保留游戏与修改器并查看错误。";
            if(failures.Count>0)MessageBox.Show(string.Join("\n\n",failures),"恢复未完成",MessageBoxButton.OK,MessageBoxImage.Exclamation);
        }finally{busy=false;Refresh();}
    }
    /// <summary>
    /// Builds a plain-text snapshot of the game path, version, pending recovery count and each
    /// feature's state; memory.Version is read even when disconnected.
    /// </summary>
    void CopyReport(){
        string report="影之刃零独立修改器\r\n程序目录："+AppPaths.Root+"\r\n游戏："+(memory.Alive?memory.PathName:"未连接")+"\r\n版本："+memory.Version+"\r\n待恢复事务："+(runtime==null?0:runtime.PendingRecoveryCount)+"\r\n"+
            string.Join("\r\n",features.Select(x=>x.Name+"："+(x.RecoveryRequired?"待恢复":(!string.IsNullOrEmpty(x.HealthError)?"异常 "+x.HealthError:(x.Active?"ON":"OFF")))));
        Clipboard.SetText(report);notice.Text="诊断报告已复制到剪贴板。";
    }
    /// <summary>
    /// Checks only the runtime's busy state, not OperationBusy, because SetFeature calls this while
    /// its own busy flag is still set.
    /// </summary>
    void DamageSettings()
    {
        if(runtime!=null&&runtime.IsBusy)return;
        Feature damage=features.First(x=>x.Id==FeatureDamage);
        if(runtime==null||!damage.Active){MessageBox.Show("请先开启伤害倍率功能。","伤害倍率");return;}
        var window=new System.Windows.Window{Title="伤害倍率",Owner=this,Width=420,Height=295,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Theme.Background,Foreground=Theme.Text,FontFamily=FontFamily};
        var panel=new System.Windows.Controls.StackPanel{Margin=new Thickness(24)};window.Content=panel;
        panel.Children.Add(Theme.Label("分别调整双方造成的伤害",18,Theme.Text));
        panel.Children.Add(Theme.Label("1 = 原始伤害；0 = 不造成伤害；范围 0–100。",11,Theme.Muted));
        panel.Children.Add(new System.Windows.Controls.TextBlock{Text="玩家造成伤害的倍率",Margin=new Thickness(0,16,0,5),Foreground=Theme.Text});
        // Pre-filled with the value currently in game memory, or "1" if it cannot be read.
        var player=new System.Windows.Controls.TextBox{Text=ReadFactor("PBZ_DM_FromPlayer"),Padding=new Thickness(8)};panel.Children.Add(player);
        panel.Children.Add(new System.Windows.Controls.TextBlock{Text="敌人造成伤害的倍率",Margin=new Thickness(0,10,0,5),Foreground=Theme.Text});
        var enemy=new System.Windows.Controls.TextBox{Text=ReadFactor("PBZ_DM_FromEnemy"),Padding=new Thickness(8)};panel.Children.Add(enemy);
        var apply=Theme.Button("应用倍率");apply.Margin=new Thickness(0,15,0,0);panel.Children.Add(apply);
        apply.Click+=delegate{if(OperationBusy)return;float playerValue=0,enemyValue=0;
            // Both factors must parse as invariant floats from 0 to 100; an infinite value fails
            // the range check.
            bool valid=float.TryParse(player.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out playerValue)&&float.TryParse(enemy.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out enemyValue)&&!float.IsNaN(playerValue)&&!float.IsNaN(enemyValue)&&playerValue>=0&&playerValue<=100&&enemyValue>=0&&enemyValue<=100;
            if(!valid){MessageBox.Show("请输入 0 到 100 之间的有限数值，小数使用英文句点。");return;}
            try{
                // The two factor addresses are resolved by symbol name through the runtime on
                // every apply.
                if(runtime==null||!damage.Active)throw new Exception("功能已经停用");long playerAddress=Convert.ToInt64(runtime.Call("getAddress","PBZ_DM_FromPlayer"));long enemyAddress=Convert.ToInt64(runtime.Call("getAddress","PBZ_DM_FromEnemy"));
                // The old player value is read first so it can be written back if the enemy write
                // fails; if the read fails, nothing is written.
                byte[] previous=memory.Read(playerAddress,4);if(previous==null||!memory.Write(playerAddress,BitConverter.GetBytes(playerValue),false))throw new Exception("玩家倍率写入失败");
                // A failed enemy write restores the previous player value, so the two factors are
                // not left half-updated.
                if(!memory.Write(enemyAddress,BitConverter.GetBytes(enemyValue),false)){memory.Write(playerAddress,previous,false);throw new Exception("敌人倍率写入失败，已尝试恢复玩家倍率");}
                notice.Text="伤害倍率已更新：玩家 "+playerValue+"，敌人 "+enemyValue;window.Close();
            }catch(Exception error){MessageBox.Show(error.Message,"倍率设置失败");}
        };window.Show();
    }
    /// <summary>
    /// Interprets 4 bytes at the symbol's address as a float; for example, the bytes of 1.5f give
    /// "1.5". Any failure or null read yields "1".
    /// </summary>
    string ReadFactor(string name)
    {
        try{long address=Convert.ToInt64(runtime.Call("getAddress",name));byte[] bytes=memory.Read(address,4);return bytes==null?"1":BitConverter.ToSingle(bytes,0).ToString(CultureInfo.InvariantCulture);}catch{return "1";}
    }
    /// <summary>
    /// Starts a second copy of this executable with the runas verb and closes this window only if
    /// that start succeeded.
    /// </summary>
    void RestartAdmin()
    {
        if(OperationBusy)return;
        // Active features must be restored first, since the new instance starts with every feature
        // off.
        if(features.Any(f=>f.Active)){MessageBox.Show("请先全部关闭并恢复，再重新启动。");return;}
        // If the elevation prompt is refused, Process.Start throws and the window stays open with
        // the error in the notice.
        try{Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName){UseShellExecute=true,Verb="runas",WorkingDirectory=AppPaths.Root});Close();}catch(Exception error){notice.Text="重启未完成："+error.Message;}
    }
    /// <summary>
    /// A second Closing after teardown is a no-op, and a close during a busy operation is
    /// cancelled.
    /// </summary>
    void OnClosing(object sender,CancelEventArgs e)
    {
        if(closing)return;
        if(OperationBusy){e.Cancel=true;return;}
        if(runtime!=null&&memory.Alive)
        {
            // While the game is alive every patch is restored first; any failure cancels the close
            // so the modifications are not left behind.
            var failures=runtime.RestoreAll();
            if(failures.Count>0)
            {
                e.Cancel=true;Refresh();
                MessageBox.Show("以下功能尚未恢复，修改器会保持打开：\n\n"+string.Join("\n\n",failures),"暂不能退出",MessageBoxButton.OK,MessageBoxImage.Exclamation);
                return;
            }
        }
        // closing is set before Disconnect, so a ConnectTick still awaiting an attach gives up
        // instead of wiring a runtime.
        closing=true;timer.Stop();foreach(int id in registered)Native.UnregisterHotKey(hwnd,id);Disconnect();AppPaths.Log("[INFO] Closed");
    }
    /// <summary>
    /// Shared by run speed and combat speed; feature.Id selects which factor the runtime reads and
    /// writes.
    /// </summary>
    void SpeedSettings(Feature feature)
    {
        if(OperationBusy)return;
        if(runtime==null||!feature.Active||feature.RecoveryRequired){MessageBox.Show("请先确保对应速度功能已开启且没有待恢复操作。",feature.Name);return;}
        // The runtime returns the factor as an invariant-culture string; a failure to read or
        // parse it opens no dialog.
        double current;try{current=double.Parse((string)runtime.Call("PlayerSpeedFactor",feature.Id),CultureInfo.InvariantCulture);}catch(Exception error){MessageBox.Show(error.Message,"暂不能读取倍率");return;}
        var window=new System.Windows.Window{Title=feature.Name,Owner=this,Width=465,Height=360,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Theme.Background,Foreground=Theme.Text,FontFamily=FontFamily};
        var panel=new System.Windows.Controls.StackPanel{Margin=new Thickness(24)};window.Content=panel;
        panel.Children.Add(Theme.Label(feature.Name,20,Theme.Text));
        panel.Children.Add(new System.Windows.Controls.TextBlock{Text=feature.Id==FeatureCombatSpeed?"仅调整行走动画播放倍率；实机未实现攻击、闪避加速。":"调整当前玩家的步行、跑步、冲刺与蹲行；跑步效果待实机验证。",TextWrapping=TextWrapping.Wrap,Foreground=Theme.Muted,Margin=new Thickness(0,10,0,14)});
        panel.Children.Add(Theme.Label("速度倍率（1–5 倍）",12,Theme.Text));
        var input=new System.Windows.Controls.TextBox{Text=current.ToString("0.0",CultureInfo.InvariantCulture),Padding=new Thickness(9),Margin=new Thickness(0,7,0,8),Background=Theme.Panel,Foreground=Theme.Text,BorderBrush=Theme.Line,CaretBrush=Theme.Accent};panel.Children.Add(input);
        // The slider snaps to 0.1 steps from 1 to 5 and writes its value into the text box, for
        // example 2.46 becomes "2.5"; typing in the box does not move the slider.
        var slider=new Slider{Minimum=1,Maximum=5,Value=current,TickFrequency=0.1,IsSnapToTickEnabled=true,Margin=new Thickness(0,5,0,12),Foreground=Theme.Accent};slider.ValueChanged+=delegate{input.Text=slider.Value.ToString("0.0",CultureInfo.InvariantCulture);};panel.Children.Add(slider);
        panel.Children.Add(Theme.Label("1 倍为正常速度；关闭功能时恢复原值。",11,Theme.Muted));
        // Shared by the confirm and reset buttons; it re-checks the connection and feature state
        // at click time and closes the dialog only on success.
        Action<double> apply=value=>{
            if(OperationBusy)return;
            try{
                if(runtime==null||!memory.Alive||!feature.Active||feature.RecoveryRequired)throw new Exception("对应速度功能未开启或当前需要恢复。");
                runtime.Call("SetPlayerSpeedFactor",feature.Id,value);
                notice.Text=feature.Name+"已设置为 "+value.ToString("0.0",CultureInfo.InvariantCulture)+" 倍。";window.Close();
            }catch(Exception error){MessageBox.Show(error.Message,"速度设置未完成",MessageBoxButton.OK,MessageBoxImage.Exclamation);}
        };
        var buttons=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new Thickness(0,18,0,0)};panel.Children.Add(buttons);
        // Only the typed text is validated: a finite invariant number from 1 to 5.
        var confirm=Theme.Button("应用倍率");confirm.Click+=delegate{double value;if(!double.TryParse(input.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out value)||double.IsNaN(value)||double.IsInfinity(value)||value<1||value>5){MessageBox.Show("请输入 1 到 5 之间的倍率，小数使用英文句点。");return;}apply(value);};buttons.Children.Add(confirm);
        // Applies exactly 1 without reading the text box.
        var reset=Theme.Button("恢复 1 倍");reset.Margin=new Thickness(10,0,0,0);reset.Click+=delegate{apply(1);};buttons.Children.Add(reset);
        window.Show();
    }
}
}
