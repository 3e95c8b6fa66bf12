// The main page: licence state and actions, login, and a summary of the state after login.
var currentUser = null, sessionToken = "";

function $(id) { return document.getElementById(id); }

function api(method, path, body) {
  var opt = { method: method, headers: { "Content-Type": "application/json" } };
  if (sessionToken) opt.headers["X-Belrevex-Session"] = sessionToken;
  if (body !== undefined) opt.body = JSON.stringify(body);
  return fetch(path, opt).then(function (r) { return r.json(); });
}

function showLicense(res) {
  var lic = res.license || {};
  $("licState").textContent = lic.valid ? ("Lisans geçerli" + (lic.customer ? " · " + lic.customer : "")) : (lic.message || res.error || "Lisans geçerli değil.");
  if (res.machineCode) $("machineCode").textContent = res.machineCode;
  $("licActions").classList.toggle("hidden", !!lic.valid);
  $("login").classList.toggle("hidden", !lic.valid || !!currentUser);
  if (lic.valid && !currentUser) loadUsers();
}

function loadLicense() { return api("GET", "/api/license/status").then(showLicense); }

function licenseAction(path, body) {
  $("licMsg").textContent = "";
  api("POST", path, body).then(function (res) {
    if (!res.ok) { $("licMsg").textContent = res.error || "İşlem yapılamadı."; return; }
    if (res.queued) $("licMsg").textContent = "Başvuru kaydedildi; lisans merkezine ulaşılınca gönderilecek.";
    loadLicense();
  });
}
function licenseTrial() { licenseAction("/api/license/trial", { sector: $("trialSector").value }); }
function licenseActivate() { licenseAction("/api/license/activate", { code: $("licCode").value }); }
function licenseRequest() {
  licenseAction("/api/license/request", { firma: $("rqFirma").value, sahip: $("rqSahip").value, telefon: $("rqTelefon").value, vergi: $("rqVergi").value, tc: $("rqTc").value });
}

function loadUsers() {
  api("GET", "/api/auth/bootstrap").then(function (res) {
    var sel = $("username"); sel.innerHTML = "";
    (res.users || []).forEach(function (u) { var o = document.createElement("option"); o.value = u.username; o.textContent = u.displayName || u.username; sel.appendChild(o); });
  });
}

function login() {
  $("loginMsg").textContent = "";
  api("POST", "/api/auth/login", { username: $("username").value, password: $("password").value }).then(function (res) {
    if (!res.ok) { $("loginMsg").textContent = res.error || "Giriş yapılamadı."; return; }
    sessionToken = res.token; currentUser = res.user;
    $("login").classList.add("hidden");
    loadState();
  });
}

function loadState() {
  api("GET", "/api/state?lite=1").then(function (res) {
    if (!res.ok) { currentUser = null; sessionToken = ""; $("summary").classList.add("hidden"); loadLicense(); return; }
    var st = res.state || {}, rows = "";
    $("who").textContent = (currentUser.displayName || currentUser.username) + " · " + (currentUser.role || "");
    Object.keys(st).forEach(function (k) { if (Array.isArray(st[k])) rows += "<tr><td>" + k + "</td><td>" + st[k].length + "</td></tr>"; });
    $("counts").innerHTML = rows;
    $("summary").classList.remove("hidden");
  });
}

function logout() {
  return api("POST", "/api/auth/logout", {}).then(function () {
    currentUser = null; sessionToken = "";
    $("summary").classList.add("hidden"); loadLicense();
  });
}

// Called by the host window when it is closed while a user is logged in.
function closeProgram30() { api("POST", "/api/shutdown", {}).then(logout); }

// The desktop window's own actions (Host.cs), offered only inside it; its replies show in one line.
function host(msg) { chrome.webview.postMessage(msg); }
if (window.chrome && chrome.webview) {
  $("host").classList.remove("hidden");
  chrome.webview.addEventListener("message", function (e) {
    var d = e.data || {};
    $("hostMsg").textContent = d.type + ": " + (d.ok ? "tamam" : "olmadı") + (d.message ? " · " + d.message : "");
  });
}

loadLicense();
