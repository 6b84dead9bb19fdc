/*
 * Holds the entire parent management page as one constant HTML string, with its styles and script
 * inline, so the page needs no other files. The script calls same-origin JSON endpoints through
 * one helper that attaches a bearer token kept in sessionStorage and hands each callback an error
 * text, the parsed body and the HTTP status. Signing in posts the password to /auth, stores the
 * returned token and reveals the app panel, which polls /status, /week and /sync every five
 * seconds. A 401 from /status clears the token and shows the login card again. Schedule edits,
 * quick actions and sync buttons post or put to their endpoint and then reload the panel they
 * change.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace KidsPCGuard.Core
{
    /// <summary>
    /// Local parent console: a single-file HTML/JS page embedded as <see cref="Html"/>.
    /// </summary>
    internal static class WebConsole
    {
        /// <summary>
        /// Inside the script, parseClock accepts hours 0–24 and minutes 0–59 and caps the result at
        /// 1440, so '24:30' becomes 1440. textToRanges splits on ASCII or full-width commas and
        /// semicolons and returns null for any malformed piece, so saveDay refuses the whole form;
        /// blank text yields an empty list. Ranges go out as [start,end] pairs but are read back as
        /// Start/End objects. The chart scales to the largest day total or limit in seconds, at
        /// least 1: with a 60-minute limit and 1800 s used, max is 3600, the bar is 110*1800/3600 =
        /// 55 px and the red line sits at the top of the 110 px area.
        /// </summary>
        public const string Html = @"<!DOCTYPE html>
<html lang='zh-CN'>
<head>
<meta charset='UTF-8'>
<meta name='viewport' content='width=device-width, initial-scale=1'>
<title>KidsPCGuard 家长管理端</title>
<style>
*{box-sizing:border-box}
body{margin:0;background:#f5f6f8;color:#1f2937;font:14px/1.6 'Microsoft YaHei UI','PingFang SC',sans-serif}
header{background:#1a2234;color:#fff;padding:14px 20px;display:flex;align-items:center;gap:10px}
#dot{width:10px;height:10px;border-radius:50%;background:#aeb8cc}
header .dev{margin-left:auto;font-size:12px;color:#aeb8cc}
main{max-width:980px;margin:18px auto;padding:0 16px 30px}
.card{background:#fff;border:1px solid #e3e7ee;border-radius:10px;padding:16px 18px;margin-bottom:16px}
.grid{display:grid;grid-template-columns:1.15fr 1fr;gap:16px}
@media (max-width:820px){.grid{grid-template-columns:1fr}}
h2{font-size:15px;margin:0 0 10px}
.big{font-size:26px;font-weight:700;letter-spacing:.5px}
.muted{color:#6b7280}
.small{font-size:12px}
.row{display:flex;gap:8px;align-items:center;flex-wrap:wrap}
input,select{font:inherit;padding:7px 9px;border:1px solid #cfd6e1;border-radius:6px;background:#fff}
input[type=number]{width:88px}
button{font:inherit;padding:8px 14px;border-radius:6px;border:1px solid #cfd6e1;background:#fff;color:#374151;cursor:pointer}
button.primary{background:#3b6ef6;border-color:#3b6ef6;color:#fff}
button.danger{background:#e03e3e;border-color:#e03e3e;color:#fff}
button:disabled{opacity:.5;cursor:default}
.badge{display:inline-block;padding:2px 10px;border-radius:10px}
.ok{background:#e7f6ee;color:#0f7a3d}
.warn{background:#fdf3e3;color:#9a6200}
.bad{background:#fdecec;color:#a52626}
table{width:100%;border-collapse:collapse;font-size:13px}
th{width:92px;text-align:left;font-weight:400;color:#8a93a5;padding:5px 0}
td{padding:5px 0;border-bottom:1px solid #f1f4f8}
#topApps th{width:auto;font-weight:600;color:#6b7280;border-bottom:1px solid #e3e7ee}
#msg{display:none;padding:9px 13px;border-radius:6px;margin-bottom:14px;font-size:13px}
canvas{width:100%;height:150px}
footer{text-align:center;color:#8a93a5;font-size:12px;padding:6px 16px 30px}
.hide{display:none}
</style>
</head>
<body>
<header><span id='dot'></span><b>KidsPCGuard 家长管理端</b><span class='dev' id='dev'></span></header>
<main>
<div id='msg'></div>

<div class='card' id='login'>
  <h2>家长登录</h2>
  <p class='small muted'>请输入家长密码。密码连续输错会触发指数冻结；本页面只监听本机回环地址，别的设备访问不到。</p>
  <div class='row'>
    <input type='password' id='pwd' placeholder='家长密码' style='min-width:240px'>
    <button class='primary' id='btnLogin'>登录</button>
  </div>
</div>

<div id='app' class='hide'>
  <div class='grid'>
    <div class='card'>
      <h2>实时状态</h2>
      <div class='big' id='used'>--</div>
      <div class='small muted' style='margin:4px 0 12px'><span class='badge' id='statusLine'>--</span></div>
      <table>
        <tr><th>当前应用</th><td id='curApp'>--</td></tr>
        <tr><th>允许时段</th><td id='period'>--</td></tr>
        <tr><th>禁用时段</th><td id='forbidden'>--</td></tr>
        <tr><th>网站拦截</th><td id='hosts'>--</td></tr>
        <tr><th>刷新时间</th><td id='updated'>--</td></tr>
      </table>
    </div>
    <div class='card'>
      <h2>快捷操作</h2>
      <div class='row'>
        <button class='danger' id='btnLock'>立即锁屏</button>
        <button id='btnRelease'>解除今天限制</button>
        <button id='btnAdd'>加时 30 分钟</button>
      </div>
      <p class='small muted'>操作立即生效，孩子端不会弹窗提示；刷新周期 5 秒。</p>
      <h2 style='margin-top:16px'>计划一览</h2>
      <table id='weekTable'></table>
    </div>
  </div>

  <div class='card'>
    <h2>本周概览</h2>
    <canvas id='chart' width='920' height='150'></canvas>
    <div class='small muted' id='weekSum' style='margin:6px 0 10px'>--</div>
    <table id='topApps'></table>
  </div>

  <div class='card'>
    <h2>时间计划</h2>
    <div class='row'>
      <select id='day'></select>
      <label class='small'><input type='checkbox' id='enabled'> 当天管控生效</label>
      <label class='small'>每日上限 <input type='number' id='limit' min='0' max='1440'> 分钟（0 = 不限）</label>
    </div>
    <div class='row' style='margin-top:10px'>
      <label class='small'>允许时段 <input type='text' id='periods' placeholder='16:00-21:00' style='min-width:240px'></label>
      <label class='small'>禁用时段 <input type='text' id='forbidden2' placeholder='21:00-07:00' style='min-width:240px'></label>
      <button class='primary' id='btnSave'>保存这一天的计划</button>
    </div>
    <p class='small muted'>时段格式 时:分-时:分，支持跨零点（如 21:00-07:00），多个时段用逗号分隔，留空表示不限制；保存后立即生效。</p>
  </div>

  <div class='card'>
    <h2>云同步（数据上云）</h2>
    <p class='small muted'>默认关闭。开启后只上报聚合统计：每日总时长、会话次数、当日上限、应用分类排行 —— 窗口标题、网址、浏览内容永不出本机。断网时自动在本机排队，联网后补传，管控全程不受影响。</p>
    <table>
      <tr><th>状态</th><td id='syncState'>--</td></tr>
      <tr><th>云端地址</th><td id='syncUrl'>--</td></tr>
      <tr><th>最近上报</th><td id='syncLast'>--</td></tr>
      <tr><th>待补传</th><td id='syncQueue'>--</td></tr>
      <tr><th>配对码</th><td id='syncPair'>--</td></tr>
    </table>
    <div class='row' style='margin-top:10px'>
      <button id='btnPair'>生成配对码</button>
      <button class='primary' id='btnSyncOn'>开启上报</button>
      <button id='btnSyncOff'>关闭上报</button>
      <button id='btnSyncNow'>立即上报</button>
    </div>
    <p class='small muted'>小程序端绑定流程：点「生成配对码」，在家长微信小程序里输入这 6 位码即可完成绑定（5 分钟内有效、用一次即失效）。绑定后小程序可以查看概览、远程加时 / 解除今天 / 锁屏。</p>
  </div>

  <div class='row'>
    <button id='btnOut'>退出登录</button>
    <span class='small muted' id='ver'></span>
  </div>
</div>
<footer>仅监听本机回环 127.0.0.1 · 数据不出本机 · 关闭管控与卸载只能在本机程序里完成</footer>
</main>
<script>
var token = sessionStorage.getItem('kg_token') || '';
var timer = null;
var days = [];
var WEEK = ['周日','周一','周二','周三','周四','周五','周六'];

function $(id){ return document.getElementById(id); }
function esc(s){
  return String(s == null ? '' : s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;')
    .replace(/\x22/g, '&quot;').replace(/'/g, '&#39;');
}
function msg(text, cls){
  var m = $('msg');
  if(!text){ m.style.display = 'none'; return; }
  m.textContent = text;
  m.className = cls || '';
  m.style.display = 'block';
}
function clock(m){
  m = Math.max(0, Math.min(1440, m));
  var h = Math.floor(m / 60), x = m % 60;
  return (h < 10 ? '0' : '') + h + ':' + (x < 10 ? '0' : '') + x;
}
function parseClock(s){
  var p = String(s).trim().split(':');
  if(p.length != 2) return null;
  var h = parseInt(p[0], 10), m = parseInt(p[1], 10);
  if(isNaN(h) || isNaN(m) || h < 0 || h > 24 || m < 0 || m > 59) return null;
  var v = h * 60 + m;
  return v > 1440 ? 1440 : v;
}
function rangesToText(list){
  if(!list || !list.length) return '';
  var out = [];
  for(var i = 0; i < list.length; i++) out.push(clock(list[i].Start) + '-' + clock(list[i].End));
  return out.join(', ');
}
function textToRanges(s){
  s = String(s || '').trim();
  if(!s) return [];
  var parts = s.split(/[,，;；]/), out = [];
  for(var i = 0; i < parts.length; i++){
    var t = parts[i].trim();
    if(!t) continue;
    var seg = t.split('-');
    if(seg.length != 2) return null;
    var a = parseClock(seg[0]), b = parseClock(seg[1]);
    if(a === null || b === null) return null;
    out.push([a, b]);
  }
  return out;
}
function api(method, path, body, cb){
  var h = {};
  if(token) h.Authorization = 'Bearer ' + token;
  var opt = { method: method, headers: h };
  if(body){ h['Content-Type'] = 'application/json'; opt.body = JSON.stringify(body); }
  fetch(path, opt).then(function(r){
    return r.text().then(function(t){
      var data = null;
      try { data = t ? JSON.parse(t) : null; } catch(e) { data = null; }
      if(!r.ok){ cb((data && data.Error) ? data.Error : ('HTTP ' + r.status), null, r.status); return; }
      cb(null, data, r.status);
    });
  }).catch(function(e){ cb('连不上本机管控程序：' + e.message, null, 0); });
}

function login(){
  api('POST', '/auth', { Password: $('pwd').value }, function(err, data){
    if(err){ msg('登录失败：' + err, 'bad'); return; }
    token = data.Token;
    sessionStorage.setItem('kg_token', token);
    $('pwd').value = '';
    msg('', '');
    show();
  });
}
function logout(){
  token = '';
  sessionStorage.removeItem('kg_token');
  if(timer){ clearInterval(timer); timer = null; }
  $('app').classList.add('hide');
  $('login').classList.remove('hide');
}
function show(){
  $('login').classList.add('hide');
  $('app').classList.remove('hide');
  refresh();
  loadSchedule();
  loadSync();
  if(timer) clearInterval(timer);
  timer = setInterval(refresh, 5000);
}
function refresh(){
  api('GET', '/status', null, renderStatus);
  api('GET', '/week', null, renderWeek);
  loadSync();
}
function setRow(id, text){ var e = $(id); if(e) e.textContent = text; }

function renderStatus(err, s, code){
  if(err){
    if(code === 401){ msg('会话已过期，请重新登录。', 'warn'); logout(); }
    return;
  }
  var used = Math.round(s.UsedSeconds / 60);
  $('used').textContent = s.Unlimited ? (used + ' 分钟 · 今日不限时') : (used + ' / ' + s.LimitMinutes + ' 分钟');
  var left = s.Unlimited ? '不限' : (Math.max(0, Math.round(s.RemainingSeconds / 60)) + ' 分钟');
  var line = $('statusLine');
  line.textContent = '● ' + s.ReasonText + ' · 剩余 ' + left;
  line.className = 'badge ' + (s.Counting ? 'ok' : 'warn');
  $('dot').style.background = s.Counting ? '#12a150' : '#e08700';
  setRow('curApp', (s.CurrentAppText || '未知') +
    (s.ContinuousSeconds > 60 ? '（连续 ' + Math.round(s.ContinuousSeconds / 60) + ' 分钟）' : ''));
  setRow('period', s.PeriodText || '未限制');
  setRow('forbidden', s.ForbiddenText ?
    (s.ForbiddenText + (s.ForbiddenLeftMinutes > 0 ? '，还有 ' + Math.round(s.ForbiddenLeftMinutes) + ' 分钟结束' : ''))
    : '未设置');
  setRow('hosts', s.HostsActive ? ('生效中，' + s.HostsEntryCount + ' 条规则') : '未生效');
  setRow('updated', new Date().toLocaleTimeString());
}

function renderWeek(err, r){
  if(err) return;
  var max = 1;
  for(var i = 0; i < r.Daily.length; i++){
    var d = r.Daily[i];
    var v = Math.max(d.TotalSeconds, d.LimitMinutes > 0 ? d.LimitMinutes * 60 : 0);
    if(v > max) max = v;
  }
  drawChart(r.Daily, max);
  $('weekSum').textContent = '合计 ' + Math.round(r.TotalSeconds / 60) + ' 分钟 · 日均 ' +
    Math.round(r.AvgSeconds / 60) + ' 分钟 · 红线为当天上限';
  var html = '<tr><th>应用</th><th>总时长</th><th>占比</th></tr>';
  for(var j = 0; j < r.Top.length; j++){
    var a = r.Top[j];
    var pct = r.TotalSeconds > 0 ? Math.round(a.Seconds * 100 / r.TotalSeconds) : 0;
    html += '<tr><td>' + esc(a.Label) + '</td><td>' + Math.round(a.Seconds / 60) + ' 分钟</td><td>' + pct + '%</td></tr>';
  }
  if(!r.Top.length) html += '<tr><td colspan=3 class=muted>本周还没有有效使用记录</td></tr>';
  $('topApps').innerHTML = html;
}

function drawChart(daily, max){
  var cv = $('chart'), ctx = cv.getContext('2d');
  var W = cv.width, H = cv.height, n = daily.length ? daily.length : 1, gap = 12;
  ctx.clearRect(0, 0, W, H);
  var bw = (W - gap * (n + 1)) / n;
  ctx.font = '12px sans-serif';
  for(var i = 0; i < n; i++){
    var d = daily[i], x = gap + i * (bw + gap);
    var h = Math.max(2, Math.round((H - 40) * d.TotalSeconds / max));
    ctx.fillStyle = d.TotalSeconds > 0 ? '#3b6ef6' : '#e3e7ee';
    ctx.fillRect(x, H - 26 - h, bw, h);
    if(d.LimitMinutes > 0){
      var ly = H - 26 - Math.round((H - 40) * d.LimitMinutes * 60 / max);
      ctx.strokeStyle = '#e03e3e';
      ctx.beginPath();
      ctx.moveTo(x, ly);
      ctx.lineTo(x + bw, ly);
      ctx.stroke();
    }
    ctx.fillStyle = '#6b7280';
    ctx.fillText(d.Week + ' ' + Math.round(d.TotalSeconds / 60) + '分', x + 2, H - 9);
  }
}

function findDay(n){ for(var i = 0; i < days.length; i++) if(days[i].Day === n) return days[i]; return null; }
function fillDay(){
  var d = findDay(parseInt($('day').value, 10));
  if(!d) return;
  $('enabled').checked = !!d.Enabled;
  $('limit').value = d.LimitMinutes;
  $('periods').value = rangesToText(d.Periods);
  $('forbidden2').value = rangesToText(d.ForbiddenPeriods);
}
function loadSchedule(){
  api('GET', '/schedule', null, function(err, list){
    if(err) return;
    days = list || [];
    var sel = $('day');
    if(!sel.options.length){
      for(var i = 0; i < 7; i++){
        var o = document.createElement('option');
        o.value = i;
        o.textContent = WEEK[i];
        sel.appendChild(o);
      }
      sel.value = new Date().getDay();
    }
    fillDay();
    var rows = '<tr><th>星期</th><td>上限 / 允许 / 禁用</td></tr>';
    for(var k = 0; k < 7; k++){
      var d = findDay(k);
      if(!d) continue;
      var lim = d.Enabled ? (d.LimitMinutes > 0 ? d.LimitMinutes + ' 分钟' : '不限') : '不管控';
      rows += '<tr><th>' + WEEK[k] + '</th><td>' + lim + ' · ' +
        (rangesToText(d.Periods) || '不限时段') + ' · ' + (rangesToText(d.ForbiddenPeriods) || '无禁用') + '</td></tr>';
    }
    $('weekTable').innerHTML = rows;
  });
}
function saveDay(){
  var p = textToRanges($('periods').value), f = textToRanges($('forbidden2').value);
  if(p === null || f === null){
    msg('时段格式不对。示例：16:00-21:00 或 21:00-07:00，多个用逗号分隔', 'bad');
    return;
  }
  var day = parseInt($('day').value, 10);
  var body = {
    Day: day,
    Enabled: $('enabled').checked ? 1 : 0,
    LimitMinutes: parseInt($('limit').value, 10) || 0,
    Periods: p,
    ForbiddenPeriods: f
  };
  api('PUT', '/schedule', body, function(err){
    if(err){ msg('保存失败：' + err, 'bad'); return; }
    msg('已保存 ' + WEEK[day] + ' 的计划，立即生效。', 'ok');
    loadSchedule();
  });
}
function act(path, body, okText){
  api('POST', path, body, function(err){
    if(err){ msg('操作失败：' + err, 'bad'); return; }
    msg(okText, 'ok');
    refresh();
  });
}

// ---------- 云同步 ----------
function fmtTime(sec){
  if(!sec) return '从未';
  try { return new Date(sec * 1000).toLocaleString(); } catch(e) { return '--'; }
}
function loadSync(){
  api('GET', '/sync', null, function(err, s){
    if(err){ setRow('syncState', err); return; }
    var st = !s.Enabled ? '已关闭（不上传任何内容）'
      : (!s.Configured ? '已开启 · 未配置云端地址'
      : (s.Paired ? '已开启 · 已绑定设备 · 每 ' + s.IntervalMinutes + ' 分钟上报' : '已开启 · 等待小程序绑定'));
    setRow('syncState', st);
    setRow('syncUrl', s.Url ? s.Url : '（未配置，数据只在本机排队）');
    setRow('syncLast', fmtTime(s.LastSyncAt) + (s.LastError ? '　最近错误：' + s.LastError : ''));
    setRow('syncQueue', s.QueueLength > 0 ? (s.QueueLength + ' 份（联网后自动补传）') : '无');
    setRow('syncPair', s.PairCode ? (s.PairCode + '　（' + s.PairCodeExpiresIn + ' 秒内有效）') : '（点下面的按钮生成）');
  });
}
function actSync(path, okText){
  api('POST', path, null, function(err){
    if(err){ msg('操作失败：' + err, 'bad'); return; }
    msg(okText, 'ok');
    loadSync();
    refresh();
  });
}
function pairNow(){
  api('POST', '/pairing', null, function(err, d){
    if(err){ msg('配对码生成失败：' + err, 'bad'); return; }
    msg('配对码 ' + d.Code + '，5 分钟内有效，请在家长微信小程序里输入完成绑定。', 'ok');
    loadSync();
  });
}
function uploadNow(){
  api('POST', '/sync/upload', null, function(err, d){
    if(err){ msg('上报失败：' + err, 'bad'); return; }
    if(d && d.Ok){ msg('上报完成。', 'ok'); }
    else { msg('暂时上报不了，数据已在本机排队，联网后自动补传：' + ((d && d.Error) ? d.Error : '未知原因'), 'warn'); }
    loadSync();
  });
}

$('btnLogin').onclick = login;
$('pwd').addEventListener('keydown', function(e){ if(e.key === 'Enter') login(); });
$('btnOut').onclick = logout;
$('day').onchange = fillDay;
$('btnSave').onclick = saveDay;
$('btnLock').onclick = function(){ act('/lock', null, '已发送锁屏指令，电脑将立即锁定。'); };
$('btnRelease').onclick = function(){ act('/release', null, '已解除今天的限制，明天自动恢复。'); };
$('btnAdd').onclick = function(){ act('/addtime', { Minutes: 30, Scope: 'today' }, '已为今天加时 30 分钟。'); };
$('btnPair').onclick = pairNow;
$('btnSyncOn').onclick = function(){ actSync('/sync/enable', '已开启数据上报（只传聚合统计）。'); };
$('btnSyncOff').onclick = function(){ actSync('/sync/disable', '已关闭数据上报，本机不再向云端发送任何内容。'); };
$('btnSyncNow').onclick = uploadNow;

api('GET', '/hello', null, function(err, h){
  if(err || !h) return;
  $('dev').textContent = '设备 ' + h.Machine + ' · ' + String(h.Device || '').substring(0, 8);
  $('ver').textContent = '程序版本 ' + h.Version;
});
if(token) show(); else $('login').classList.remove('hide');
</script>
</body>
</html>";
    }
}
