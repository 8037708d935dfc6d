/*
 * The page of the main window. It sends {id, action, payload} to the host through
 * chrome.webview.postMessage; the host answers {type:"reply", data:{id, result|error}} and pushes
 * events {type, data} ("state" every second, login, diagnostics, progress). Each action of the
 * host's dispatcher has a form below with the payload fields it reads.
 */
"use strict";
var host = window.chrome && window.chrome.webview;
var pending = {}, counter = 0;
var $ = function (id) { return document.getElementById(id); };

// Calls one host action; the promise settles with the host's reply.
function rpc(action, payload) {
  var id = String(++counter);
  return new Promise(function (resolve, reject) {
    pending[id] = { resolve: resolve, reject: reject };
    host.postMessage({ id: id, action: action, payload: payload === undefined ? null : payload });
  });
}

// Field forms: "name" text, "name:num", "name:bool", "name:list" (comma separated), "@json" whole payload.
var groups = [
  ["Подключение", [["state", "Состояние"], ["preferences", "Загрузить настройки"], ["save", "Сохранить настройки", "@json"], ["dpiCheck", "Проверить доступность"]]],
  ["Аккаунт", [["accountRefresh", "Обновить доступ"], ["login", "Войти"], ["logout", "Выйти"], ["devices", "Устройства"], ["renew", "Продлить"]]],
  ["Подписка", [["subscriptionStatus", "Статус"], ["refreshSubscription", "Обновить"], ["cancelSubscriptionRefresh", "Отменить обновление"]]],
  ["Серверы и резерв", [["servers", "Серверы"], ["refreshServers", "Обновить список"], ["extraServers", "Дополнительные"], ["selectServer", "Выбрать сервер", "id"],
    ["pingServers", "Измерить задержку"], ["checkVpnReserve", "Проверить резерв"], ["useVpnReserve", "Перейти на резерв"], ["cancelServerPing", "Остановить"]]],
  ["BOOST: маршруты", [["boost", "Маршруты"], ["refreshBoost", "Обновить"], ["checkBoost", "Проверить", "route"], ["probeBoostRoute", "Замерить", "route"],
    ["saveBoostRoute", "Сохранить маршрут", "route", "remove:bool"], ["saveBoostRoutePreference", "Предпочтения", "entryPreference", "exitPreference"],
    ["discoverBoostRoute", "Подобрать", "id", "route", "exit", "entryPreference", "exitPreference", "auto:bool", "multipath:bool"], ["cancelBoostDiscovery", "Остановить подбор", "id"],
    ["applyBoostDiscovery", "Применить найденный", "id", "route"], ["boostReadiness", "Готовность", "id", "route"]]],
  ["BOOST: защита", [["boostQuality", "Текущая защита"], ["saveBoostQuality", "Сохранить защиту", "mode", "limit:num", "adapter"]]],
  ["Игры Steam", [["steamGames", "Библиотека"], ["refreshSteamGames", "Обновить"], ["steamFavorite", "Избранное", "id", "favorite:bool"], ["steamCovers", "Обложки", "ids:list"],
    ["launchBoostGame", "Запустить с BOOST", "id", "route", "request", "exit", "entryPreference", "exitPreference", "auto:bool", "multipath:bool"],
    ["chooseBoostLaunchRegion", "Выбрать регион", "id", "route"], ["cancelBoostLaunch", "Отменить запуск", "id"], ["stopBoostGame", "Остановить игру", "id"]]],
  ["Диагностика маршрута", [["targetDiagnose", "Проверить", "kind", "target", "udp:bool"], ["cancelTargetDiagnostics", "Остановить"],
    ["applyDiagnosticRoute", "Применить маршрут", "route"], ["exportTargetDiagnostics", "Экспорт"]]],
  ["Диагностика", [["diagnose", "Проверить"], ["supportDiagnose", "Отчёт в поддержку"], ["retryDiagnosticReport", "Повторить отчёт"], ["cancelDiagnostics", "Остановить"], ["copyDiagnostics", "Копировать"]]],
  ["Журнал", [["logs", "Показать"], ["copyLogs", "Копировать"], ["clearLogs", "Очистить"]]],
  ["Инструменты", [["developer", "Загрузить прокси"], ["saveDeveloper", "Сохранить прокси", "@json"], ["discordRepairInfo", "Discord: проверить", "channel"],
    ["discordRepair", "Discord: восстановить", "channel"], ["pickRunningApp", "Запущенное приложение"], ["pickApp", "Выбрать приложение"], ["catalog", "Списки адресов"], ["catalogUpdate", "Обновить списки"]]],
  ["Обновления", [["checkUpdate", "Проверить"], ["downloadInstaller", "Скачать установщик"], ["installUpdate", "Установить"], ["news", "Новости"]]]
];
// Loading a settings object fills the editor of the action that saves it.
var editors = { preferences: "save", developer: "saveDeveloper" };

function show(action, reply) {
  var out = $("out");
  out.className = reply.error ? "error" : "";
  out.textContent = action + ": " + (reply.error || JSON.stringify(reply.result, null, 1));
  if (!reply.error && editors[action]) $("json-" + editors[action]).value = JSON.stringify(reply.result, null, 1);
}

function call(action, payload) {
  return rpc(action, payload).then(function (result) { show(action, { result: result }); },
    function (error) { show(action, { error: error }); });
}

function buildForms() {
  groups.forEach(function (group) {
    var card = document.createElement("section"), title = document.createElement("h2");
    card.className = "card"; title.textContent = group[0]; card.appendChild(title);
    group[1].forEach(function (item) {
      var form = document.createElement("form"), fields = item.slice(2);
      fields.forEach(function (field) {
        var parts = field.split(":"), input = document.createElement(field === "@json" ? "textarea" : "input");
        if (field === "@json") { input.id = "json-" + item[0]; form.appendChild(input); return; }
        var label = document.createElement("label");
        input.name = parts[0]; input.dataset.kind = parts[1] || "";
        if (parts[1] === "bool") input.type = "checkbox";
        if (parts[1] === "num") input.type = "number";
        label.appendChild(document.createTextNode(parts[0] + " ")); label.appendChild(input); form.appendChild(label);
      });
      if (!fields.length) form.className = "inline";
      var button = document.createElement("button");
      button.textContent = item[1]; form.appendChild(button);
      form.addEventListener("submit", function (e) {
        e.preventDefault();
        var payload = null;
        try {
          if (fields[0] === "@json") payload = JSON.parse(form.querySelector("textarea").value || "{}");
          else if (fields.length) {
            payload = {};
            Array.prototype.forEach.call(form.querySelectorAll("input"), function (input) {
              var kind = input.dataset.kind;
              payload[input.name] = kind === "bool" ? input.checked : kind === "num" ? Number(input.value) :
                kind === "list" ? input.value.split(",").map(function (x) { return x.trim(); }).filter(Boolean) : input.value;
            });
          }
        } catch (x) { show(item[0], { error: "Неверный JSON." }); return; }
        call(item[0], payload);
      });
      card.appendChild(form);
    });
    $("actions").appendChild(card);
  });
}

var phases = { off: "Отключено", busy: "Подключение…", connected: "Подключено", error: "Ошибка" };
function showState(s) {
  $("phase").textContent = phases[s.phase] || s.phase;
  $("phase").className = s.phase === "error" ? "error" : "";
  $("detail").textContent = s.detail || "";
  var a = s.access || {};
  $("account").textContent = a.loginRequired ? "Требуется вход" : [a.title, a.expiry, a.devices, a.message].filter(Boolean).join(" · ");
  var sv = s.server || {};
  $("server").textContent = (sv.current || sv.name || "автоматически") + (sv.onReserve ? " · резерв" : "");
  $("exit").textContent = s.exitAddress || s.exitAddressStatus || "—";
  $("ping").textContent = s.tcpPing ? s.tcpPing + " мс · " + s.duration : "—";
  $("toggle").textContent = s.active || s.phase === "busy" ? "Отключить" : "Подключить";
  $("version").textContent = " " + s.version + (s.update ? " · доступно обновление " + s.update : "");
}

function logEvent(type, data) {
  var events = $("events");
  events.textContent = (new Date().toLocaleTimeString("ru-RU") + " " + type + " " + JSON.stringify(data) + "\n" + events.textContent).slice(0, 8000);
}

host.addEventListener("message", function (e) {
  var m = e.data || {}, d = m.data || {};
  switch (m.type) {
    case "reply":
      var p = pending[d.id]; delete pending[d.id];
      if (p) { if (d.error) p.reject(d.error); else p.resolve(d.result); }
      return;
    case "state": showState(d); return;
    case "login":
      $("login").hidden = false; $("qr").src = d.qr || ""; $("qr").hidden = !d.qr; // falls through to the message
    case "loginTick":
      $("loginMessage").textContent = (d.message || "") + (d.remaining > 0 ? " · " + d.remaining + " с" : "") + (d.computer ? " · " + d.computer : "");
      return;
    case "loginClose": $("login").hidden = true; return;
    case "diagnosticStart": $("diag").textContent = ""; break;
    case "diagnosticLine": $("diag").textContent += d.text + "\n"; return;
    case "notice": case "limit": $("notice").textContent = d.text || d.message; return;
  }
  logEvent(m.type, d);
});

document.addEventListener("click", function (e) {
  var act = e.target.dataset && e.target.dataset.act;
  if (act) call(act, null);
});
$("bar").addEventListener("mousedown", function (e) { if (e.target === this || e.target.tagName === "B") rpc("windowDrag"); });
$("grip").addEventListener("mousedown", function () { rpc("windowResize", { edge: "se" }); });

// Route discovery reports its progress by calling this object (MainForm.15.cs).
window.MeltenorUi = { boostBest: function (status) { logEvent("boostBest", status); } };

buildForms();
rpc("uiReady").then(function () { return rpc("state"); }).then(showState);
