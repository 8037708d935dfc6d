/*
 * Runs the form's long-running asynchronous flows: QR sign-in polling, network checks with
 * optional support-report sending, and game region selection. Each flow owns a
 * CancellationTokenSource linked to lifetime, so closing the form cancels it, and each reports
 * progress to the page through named WebSend events. Sign-in completion passes through the shared
 * loginResult completion source, and region choice waits on a completion source published in
 * boostRegionChoice.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;
namespace VelsaFen {
public sealed partial class MainForm:Form{
 /// <summary>
 /// Concurrent callers share one pending sign-in: a second call awaits the existing task instead of
 /// starting another QR cycle, and only the creating call clears the field.
 /// </summary>
 private async Task<bool> WaitLogin(){
  if(loginResult!=null)return await loginResult.Task;
  loginResult=new System.Threading.Tasks.TaskCompletionSource<bool>();
  RunWebLogin();
  try{return await loginResult.Task;}
  finally{loginResult=null;}
 }
 private async void RunWebLogin(){
  // The cycle is kept in loginCycle so the ReferenceEquals checks below can tell whether a newer
  // attempt has replaced this one; only the current cycle reports errors or clears the field.
  var cycle=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);loginCycle=cycle;loginUrl=null;string loginCode=null;bool complete=false;string note="Ждём подтверждения в Telegram";WebSend("login",new{message="Готовим код входа…",computer=Environment.MachineName});
  try{
   var first=await BotAccess.Shared.Begin(cycle.Token);cycle.Token.ThrowIfCancellationRequested();
   // remaining is expires minus BotAccess.Now in the same units; for example, 1000 − 880 sends
   // 120.
   loginCode=Convert.ToString(first["code"]);loginUrl=Convert.ToString(first["url"]);long exp=Convert.ToInt64(first["expires"]);WebSend("login",new{qr="data:image/png;base64,"+first["qr_png"],remaining=exp-BotAccess.Now,message=note,computer=Environment.MachineName});
   // Expiry is checked before each poll, and an expired code stops the loop; the finally block
   // then cancels it because complete is still false.
   while(!cycle.IsCancellationRequested){long left=exp-BotAccess.Now;if(left<=0){WebSend("loginTick",new{remaining=0,message="Код устарел. Получите новый QR-код."});break;}
    // Waiting 2000 ms between polls; cancellation makes the delay throw
    // OperationCanceledException, which is caught silently.
    WebSend("loginTick",new{remaining=left,message=note});await Task.Delay(2000,cycle.Token);var p=await BotAccess.Shared.Poll(loginCode,cycle.Token);cycle.Token.ThrowIfCancellationRequested();
    // "unavailable" keeps polling with a reconnecting note, "complete" refreshes the session and
    // resolves the login, and any state other than "pending" ends with an error.
    if((string)p["state"]=="unavailable")note="Восстанавливаем связь с сервисом входа…";
    else{note="Ждём подтверждения в Telegram";if((string)p["state"]=="complete"){if(!await BotAccess.Shared.Refresh(true,cycle.Token))throw new InvalidOperationException(BotAccess.Shared.Message);
      // complete is set before break so the finally block does not cancel a code that was already
      // confirmed.
      complete=true;WebSend("loginClose",new{});if(loginResult!=null)loginResult.TrySetResult(true);break;}
     else if((string)p["state"]!="pending")throw new InvalidOperationException("Получите новый код для входа.");}
   }
  }catch(OperationCanceledException){}
  catch(Exception ex){if(ReferenceEquals(loginCycle,cycle))WebSend("loginTick",new{remaining=0,message=ex is InvalidOperationException ? ex.Message : "Не удалось подготовить вход. Попробуйте ещё раз."});}
  finally{
   // Closing always abandons an unfinished code.
   if(loginCode!=null && !complete)CancelLoginCode(loginCode);if(ReferenceEquals(loginCycle,cycle))loginCycle=null;cycle.Dispose();}
 }
 /// <summary>
 /// Fire-and-forget; every exception is swallowed so a failed cancel never reaches the caller.
 /// </summary>
 private async void CancelLoginCode(string code){
  try{await BotAccess.Shared.Cancel(code);}catch{}
 }
 private async Task RunSupportDiagnosticsAsync(bool retry){
  // Only one diagnostic run may be active; this throws before the try, so no diagnosticDone event
  // is sent.
  if(diagnosticCycle!=null)throw new InvalidOperationException("Диагностика уже выполняется.");
  diagnosticCycle=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);diagnosticText="";bool canRetry=false;WebSend("diagnosticStart",new{support=true});Action<string> report=RecordDiagnostic;
  try{
   if(WebPreview){report("✓ DNS отвечает.\n✓ Порты серверов доступны.\n✓ VPN-туннель отвечает.\nДемонстрация: отчёт не отправлялся.");return;}
   if(retry){
    // A retry reuses the in-memory report, or else loads the saved copy only if it is at most
    // 65536 bytes.
    if(pendingSupportReport==null && File.Exists(SupportDiagnostics.SavedPath) && new FileInfo(SupportDiagnostics.SavedPath).Length<=65536) pendingSupportReport=new JavaScriptSerializer().Deserialize<SupportReport>(File.ReadAllText(SupportDiagnostics.SavedPath));
    if(pendingSupportReport==null)throw new InvalidOperationException("Сохранённого отчёта нет. Запустите диагностику.");
   }else{
    // failedStep, failedCode and phase are captured before awaiting, so they describe the failure
    // that preceded this check.
    pendingSupportReport=null;var ctx=vpn.ReportStatus;var fs=failedStep;var fc=failedCode;var ph=phase;
    pendingSupportReport=await SupportDiagnostics.Collect(ctx,ctx.Router=="running"?new Func<CancellationToken,Task<int?>>(vpn.DiagnoseLivePath):null,report,diagnosticCycle.Token);
    diagnosticCycle.Token.ThrowIfCancellationRequested();
    // The earlier connection failure is inserted first only while there are fewer than 100 checks;
    // for example, step "account" becomes category "subscription" named "connection.account".
    if(fs!=null && fc!=null && pendingSupportReport.checks.Count<100){pendingSupportReport.checks.Insert(0,SupportDiagnostics.Result(fs=="account"||fs=="subscription"?"subscription":"service","connection."+fs,fc,0,null));pendingSupportReport.context["vpn_phase"]=ph;}
   }
   // Saving happens before sending so a failed send leaves a copy for retry; a failed save does
   // not stop the send.
   try{SupportDiagnostics.Save(pendingSupportReport);report("Копия отчёта сохранена: %LOCALAPPDATA%\\VELSAFEN\\diagnostic-report.json");}catch{report("Не удалось сохранить копию на ПК. Пробуем отправить отчёт.");}
   report("Номер отчёта: "+pendingSupportReport.report_id);report("Отправляем отчёт в поддержку…");
   try{await SupportDiagnostics.Send(pendingSupportReport,diagnosticCycle.Token);report("✓ Отчёт получен сервером. Сообщите поддержке его номер.");AppLog.Write("Диагностика","Отчёт отправлен: "+pendingSupportReport.report_id);}
   catch(OperationCanceledException){throw;}
   catch{canRetry=true;report("Отправка не подтверждена. Нажмите «Повторить отправку» — повторная проверка сети не нужна.");}
  }catch(OperationCanceledException){
   // After cancellation, retry is offered only if a report exists to resend.
   canRetry=(pendingSupportReport!=null);
   report("Проверка или отправка остановлена. Получение отчёта сервером не подтверждено.");
  }catch{report("Не удалось завершить диагностику. Повторите проверку.");}
  finally{diagnosticCycle.Dispose();diagnosticCycle=null;WebSend("diagnosticDone",new{retry=canRetry});}
 }
 private async Task RunDiagnosticsAsync(){
  if(diagnosticCycle!=null)return;
  diagnosticCycle=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);diagnosticText="";WebSend("diagnosticStart",new{});
  try{
   if(WebPreview){diagnosticText="✓ Интернет отвечает.\n✓ VPN отвечает: 42 мс.\nДемонстрационные результаты.";WebSend("diagnosticLine",new{text=diagnosticText});return;}
   // A clone is used so settings changed during the run do not affect it.
   await Diagnostics.Run(preferences.Clone(),AddDiagnostic,diagnosticCycle.Token);
  }catch(OperationCanceledException){WebSend("diagnosticLine",new{text="Проверка остановлена."});}
  catch(Exception ex){WebSend("diagnosticLine",new{text=(ex is InvalidOperationException ? ex.Message : "Не удалось завершить проверку.")});}
  finally{diagnosticCycle.Dispose();diagnosticCycle=null;WebSend("diagnosticDone",new{});}
 }
 /// <summary>
 /// Publishes the options and a pending source, then waits up to 180000 ms; CancelAfter cancels the
 /// caller's whole cycle, and the registration turns that into a canceled task, so the await
 /// throws. Continuations run asynchronously, so completing the choice does not run the rest of the
 /// caller inline.
 /// </summary>
 private async Task<AutoRouteChoice> ChooseRegion(AutoRouteChoice[] options,Action<object> report,CancellationTokenSource cycle){
  boostRegionOptions=options;var pending=new System.Threading.Tasks.TaskCompletionSource<AutoRouteChoice>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);boostRegionChoice=pending;
  try{
   cycle.CancelAfter(180000);
   using(cycle.Token.Register(delegate(){pending.TrySetCanceled();})){
    // Null options stay as null entries, keeping page positions aligned with the options array.
    report(new{phase="chooseRegion",regions=options.Select<AutoRouteChoice,object>(delegate(AutoRouteChoice c){return c!=null?c.PublicView():null;}).ToArray(),message="Выберите регион для игры"});
    return await pending.Task;
   }
  }finally{boostRegionChoice=null;boostRegionOptions=null;}
 }
}
}
