/*
 * Handles the form's exit path, its choice between the web and native interface, and the native
 * dialogs for network, boost, DPI and server settings. Shutdown either keeps a reserve route
 * through NetworkReserve, stops the VPN and hides to the tray with exitTimer running, or cancels
 * lifetime, stops everything and closes. StartInterface races the web startup against a timer and
 * falls back to the native interface. The nested ServerButtonHandler and ServerDialogState reach
 * back into MainForm's preferences, vpn and serverLoadGeneration. A dialog counter is compared
 * with serverLoadGeneration to decide whether that dialog may still change its controls.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelsaFen;
public sealed partial class MainForm : Form
{
 private async Task Shutdown(bool force)
 {
 // && binds tighter than ||, so an exit or stop already running blocks every call, while
 // exitChecking blocks only calls that are not forced.
 if (exiting || stopping || exitChecking && !force)
  return;

 // Forced calls, preview mode and a dead router all skip deferral and go straight to full
 // teardown.
 if (!force && !previewMode && vpn.RouterAlive)
 {
 bool deferExit = true;
 stopping = true;
 visual.Enabled = false;
 try
 {
  // Clones the settings actually applied to the router, falling back to current preferences, so
  // NetworkReserve gets its own copy on a worker thread.
  var settings = (vpn.AppliedPreferences ?? preferences).Clone();
  try
  {
   deferExit = await Task.Run(() => NetworkReserve.Enable(settings, false, lifetime.Token));
  }
  catch
  {
   // If enabling the reserve fails, deferral is still chosen, so the VPN is stopped anyway.
   deferExit = true;
  }
  if (deferExit)
   await vpn.Stop(false);
 }
 catch
 {
 }
 finally
 {
  stopping = false;
  if (!IsDisposed)
   visual.Enabled = true;
 }
 // The awaits above give time for the form to be disposed or a forced exit to begin.
 if (IsDisposed || exiting)
  return;
 // Deferral happens only when the router is still alive after the stop; otherwise control falls
 // through to full teardown.
 if (deferExit && vpn.RouterAlive)
 {
  // exitRevision and emptyGameScans are reset before exitTimer starts.
  exitRevision++;
  emptyGameScans = 0;
  exitPending = true;
  cancelExitItem.Visible = true;
  tray.Text = "VELSAFEN · выход после закрытия игры";
  exitTimer.Start();
  Hide();
  AppLog.Write("Программа", "VPN выключен. Выход отложен до закрытия игры.");
  return;
 }
 }

 CancelDeferredExit();
 exiting = true;
 boostLaunchCycle?.Cancel();
 visual.Enabled = false;
 // lifetime is cancelled before vpn.Stop(true) so pending work tied to it stops first.
 lifetime.Cancel();
 await vpn.Stop(true);
 // The heartbeat is capped at 1500 ms and its errors are ignored, so closing always continues.
 try { using CancellationTokenSource telemetry = new(1500); await ServerClient.Shared.Heartbeat("closed", telemetry.Token); } catch { }
 tray.Visible = false;
 Close();
 }
 private async Task<bool> StartInterface()
 {
 if (forceNativeUi)
 {
  ShowNativeInterface();
  return true;
 }
 bool ready = false;
  try
  {
   Task<bool> start = interfaceStartup == null ? TryShowWebUi() : interfaceStartup();
   // If the timer finishes first, or completes as cancelled because lifetime was cancelled, the
   // startup task is passed to ObserveStartup and the native interface is shown unless the form is
   // closing.
   Task fallback = Task.Delay(interfaceTimeoutMs, lifetime.Token);
   if (await Task.WhenAny(start, fallback) == start)
    ready = await start;
   else
    ObserveStartup(start);
  }
  catch (Exception ex)
  {
   AppLog.Write("Интерфейс", "Запуск WebView2 не завершён: " + ex.GetType().Name);
  }
 if (ready)
  return true;
 if (IsDisposed || lifetime.IsCancellationRequested)
  return false;
 ShowNativeInterface();
 return true;
 }

 /// <summary>
 /// Awaits the abandoned startup only so that a late failure is caught and dropped.
 /// </summary>
 private async void ObserveStartup(Task<bool> start)
 {
 try { await start; }
 catch { }
 }

 private async void BoostClick(object? sender, EventArgs e)
 {
  await Toggle();
 }

 private async void NetworkButtonClick(object? sender, EventArgs e)
 {
  using NetworkSettingsForm form = new(preferences);
  if (form.ShowDialog(this) != DialogResult.OK)
   return;
  // In preview mode the result is kept in memory without SavePreferencesAsync.
  if (previewMode)
  {
   preferences = form.Result;
   return;
  }
  await SavePreferencesAsync(form.Result, false, false);
 }

 private async void BoostSettingsClick(object? sender, EventArgs e)
 {
  try
  {
  await ShowBoostSettings();
  }
  catch (InvalidOperationException ex)
  {
  WebNotice(ex.Message);
  }
 }

 private async Task<bool> LoginAndStart()
 {
 if (nativeReady)
 {
 using LoginForm dialog = new(previewMode);
 return dialog.ShowDialog(this) == DialogResult.OK;
 }
 return await WaitLogin();
 }

 private sealed class ServerButtonHandler
 {
 public ActionButton server=null!;
 public MainForm owner=null!;
 public async void Click(object? sender, EventArgs e)
 {
  server.Enabled = false;
   try
   {
    // In DPI mode, an active DPI or preview runs the HTTPS check; otherwise the DPI settings
    // dialog opens.
    if (owner.preferences.ConnectionMode == "dpi")
    {
     if (owner.vpn.DpiActive || owner.previewMode)
     {
      var checks = (DpiCheck[])await owner.ExecuteWebAction("dpiCheck", null);
      MessageBox.Show(owner, string.Join(Environment.NewLine, checks.Select(c => (c.Success ? "✓ " : "× ") + c.Host + ": " + c.Detail)), "Проверка HTTPS · DPI");
      return;
     }
     using DpiSettingsForm form = new(owner.preferences);
     if (form.ShowDialog(owner) != DialogResult.OK)
      return;
     await owner.SavePreferencesAsync(form.Result, false, false);
     return;
    }
    await owner.ChooseServer();
   }
   catch (InvalidOperationException ex)
   {
    owner.WebNotice(ex.Message);
   }
   catch (OperationCanceledException)
   {
   }
   finally
   {
    if (!server.IsDisposed)
     server.Enabled = true;
   }
 }
 }

 private sealed class ServerDialogHolder
 {
 public Form dialog=null!;
 }

 private sealed partial class ServerDialogState
 {
 public ServerDialogHolder holder=null!;
 public Func<string> summary=null!;
 public Label hint=null!;
 public ComboBox choices=null!;
 public Node[] nodes=null!;
 public ListView table=null!;
 public Button measure=null!;
 public Button refresh=null!;
 public Button apply=null!;
 public Button reserve=null!;
 public int generation;
 public Func<bool,Task> load=null!;
 public MainForm owner = null!;
 public void TableSelectionChanged(object? sender, EventArgs e)
 {
 // Table row n maps to choice n+1, because choice 0 is the automatic entry.
 if (table.SelectedIndices.Count>0)
 choices.SelectedIndex=table.SelectedIndices[0]+1;
 }

 public void ShowMeasurement(object? value)
 {
 if (table.IsDisposed)
 return;
 // Re-reads the value through Json so id and ping can be read whatever its type; a null ping is
 // shown as no answer.
 var row=Json.Read(Json.Write(value!));
 var item=table.Items[Convert.ToString(row["id"])];
 if (item==null)
 return;
 item.SubItems[1].Text = row["ping"]==null ? "Нет ответа" : row["ping"] + " мс";
 }

#if REPEAT
 public async void MeasureClick(object? sender, EventArgs e)
 {
 measure.Enabled=false;
 // Each NodeResult is marshalled to the UI thread, and the handler is removed in finally.
 EventHandler showResult=(a,b)=>NativeUi.Dispatch(owner,(object? _)=>ShowMeasurement(b));
 ServerClient.NodeResult+=showResult;
 try
 {
 ServerClient.ClearMeasurements();
 await ServerClient.Shared.MeasureNodes();
 }
 catch(Exception ex)
 {
 MessageBox.Show(holder.dialog,ex.Message,"Измерение серверов");
 }
 finally
 {
 ServerClient.NodeResult-=showResult;
 if(!holder.dialog.IsDisposed)
 measure.Enabled=!owner.UsingVpnReserve;
 }
 }
#endif

 public void ReserveClick(object? sender, EventArgs e)
 {
 try
 {
 owner.UseVpnReserve();
 holder.dialog.DialogResult = DialogResult.Cancel;
 holder.dialog.Close();
 }
 catch(InvalidOperationException ex)
 {
 reserve.Enabled=false;
 hint.Text=ex.Message;
 }
 }

#if REPEAT
 public async Task Apply(bool force)
 {
 int index=choices.SelectedIndex;
 if (index<0 || nodes==null)
 return;
 // A forced call skips this pending-endpoint prompt; on Yes, the pending endpoint is selected
 // as the automatic entry, as index 0 is below.
 if (!force && index==0 && ServerClient.Shared.PendingEndpoint.Length>=15)
 {
 if (MessageBox.Show(holder.dialog,owner.text.PendingPrompt,"Подключение",MessageBoxButtons.YesNo)!=DialogResult.Yes)
 return;
 generation++;
 measure.Enabled=false;
 refresh.Enabled=false;
 apply.Enabled=false;
 string endpoint=ServerClient.Shared.PendingEndpoint;
 await ServerClient.Shared.Select(true,endpoint,ServerClient.Shared.PendingName);
 if(!holder.dialog.IsDisposed)
 holder.dialog.DialogResult=DialogResult.OK;
 return;
 }
 // This point is reached for the automatic entry, a banned node or a server already on
 // RetryEndpoint; those go to the reserve button.
 if (!force && (index==0 || nodes[index-1].Banned || Convert.ToString(owner.preferences.NetworkServer)==Preferences.RetryEndpoint))
 {
 reserve.PerformClick();
 return;
 }
 measure.Enabled=false;
 refresh.Enabled=false;
 apply.Enabled=false;
 // After the await, the controls are restored only if generation still equals
 // owner.serverLoadGeneration.
 generation++;
 // Example: index 3 selects nodes[2] and the name "Name (Host)"; index 0 uses RetryEndpoint and
 // BestSuffix.
 string selectedEndpoint = index==0 ? Preferences.RetryEndpoint : nodes[index-1].Ep;
 string name = index==0 ? owner.text.BestSuffix : nodes[index-1].Name + " (" + nodes[index-1].Host + ")";
 try
 {
 await ServerClient.Shared.Select(index==0,selectedEndpoint,name);
 if(!holder.dialog.IsDisposed)
 holder.dialog.DialogResult=DialogResult.OK;
 if(!holder.dialog.IsDisposed && generation==owner.serverLoadGeneration)
 {
 summary();
 choices.SelectedIndex=0;
 measure.Enabled=true;
 }
 }
 catch(Exception ex)
 {
 MessageBox.Show(holder.dialog,ex.Message,"Подключение");
 }
 finally
 {
 if(!holder.dialog.IsDisposed)
 refresh.Enabled=true;
 if(!holder.dialog.IsDisposed && generation==owner.serverLoadGeneration && choices.SelectedIndex>=0)
 apply.Enabled=true;
 }
 }
#endif

 public async void RefreshClick(object? sender, EventArgs e)
 {
 await load(true);
 }

#if REPEAT
 public async void ApplyClick(object? sender, EventArgs e)
 {
 await Apply(false);
 }
#endif
 }
}
