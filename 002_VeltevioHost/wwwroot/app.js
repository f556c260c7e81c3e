"use strict";
// Veltevio: the local page. Speaks the REST routes under /api/ and the WebSocket /ui-ws of
// LocalUiServer; no framework, no build step.

const token = new URLSearchParams(location.search).get("token") || sessionStorage.getItem("vtoken") || "";
if (token) sessionStorage.setItem("vtoken", token);
const desktop = !!window.__VELTEVIO_DESKTOP__;
const $ = id => document.getElementById(id);
let S = {};

const PERMS = [["allowInput", "Mouse e tastiera"], ["allowClipboard", "Appunti"], ["allowFileTransfer", "Trasferimento file"],
    ["allowChat", "Chat"], ["allowTcpTunnel", "Tunnel TCP"], ["allowAudio", "Audio"], ["allowAnnotations", "Annotazioni"],
    ["allowPrivacyScreen", "Schermo privacy"]];
const QUALITIES = [["fast", "Veloce"], ["balanced", "Bilanciata"], ["best", "Alta"], ["ultra", "Massima"]];
const MODES = [["desktop", "Desktop remoto"], ["files", "Solo file"]];

// ---------- small helpers ----------
function h(tag, attrs, ...kids) {
    const e = document.createElement(tag);
    for (const [k, v] of Object.entries(attrs || {})) {
        if (v == null || v === false) continue;
        if (k.startsWith("on")) e.addEventListener(k.slice(2), v);
        else if (k === "class") e.className = v;
        else if (k === "data-k" || k === "list" || !(k in e)) e.setAttribute(k, v === true ? "" : v);
        else e[k] = v;
    }
    for (const c of kids.flat(9)) if (c != null && c !== false) e.append(c.nodeType ? c : String(c));
    return e;
}
/** Replaces the children of el; inputs marked data-k keep what the user typed, and focus. */
function fill(el, ...kids) {
    if (typeof el === "string") el = $(el);
    const keep = {}; let focus = null;
    el.querySelectorAll("[data-k]").forEach(i => {
        keep[i.dataset.k] = i.type === "checkbox" ? i.checked : i.value;
        if (i === document.activeElement) focus = i.dataset.k;
    });
    el.replaceChildren(...kids.flat(9).filter(k => k != null && k !== false));
    el.querySelectorAll("[data-k]").forEach(i => {
        const v = keep[i.dataset.k];
        if (v !== undefined) { if (i.type === "checkbox") i.checked = v; else i.value = v; }
        if (i.dataset.k === focus) i.focus();
    });
}
const btn = (label, fn, attrs) => h("button", Object.assign({ type: "button", onclick: fn }, attrs), label);
const sel = (opts, value, onchange, attrs) => h("select", Object.assign({ onchange }, attrs),
    opts.map(([v, l]) => h("option", { value: v, selected: String(v) === String(value) }, l)));
const table = (head, rows) => rows.length ? h("table", {}, h("tr", {}, head.map(t => h("th", {}, t))), rows) : h("p", { class: "hint" }, "Nessun elemento.");
const tr = (...cells) => h("tr", {}, cells.map(c => h("td", {}, c)));
const normId = id => String(id || "").replace(/\s+/g, "").toLowerCase();
const fmtId = id => /^\d{9}$/.test(normId(id)) ? normId(id).replace(/(\d{3})(\d{3})(\d{3})/, "$1 $2 $3") : String(id || "");
const when = t => t ? new Date(t).toLocaleString("it-IT") : "—";
const dur = s => { s = Math.round(s || 0); return Math.floor(s / 3600) + ":" + String(Math.floor(s / 60) % 60).padStart(2, "0") + ":" + String(s % 60).padStart(2, "0"); };
const bytes = n => { n = n || 0; const u = ["B", "KB", "MB", "GB"]; let i = 0; while (n >= 1024 && i < 3) { n /= 1024; i++; } return n.toFixed(i ? 1 : 0) + " " + u[i]; };
const clamp = x => Math.min(1, Math.max(0, x));
const modeName = m => m === "files" ? "Solo file" : "Desktop remoto";
const formData = f => Object.fromEntries(new FormData(f));
const num = v => Number(v) || 0;
const list = a => Array.isArray(a) ? a : [];
const sess = sid => list(S.activeSessions).find(s => s.sessionId === sid);
const viewerSessions = () => list(S.activeSessions).filter(s => s.role === "viewer");
const peerName = s => s.peerDisplayName || s.peerAlias || fmtId(s.peerId);

function toast(title, message, err) {
    const t = h("div", { class: "toast" + (err ? " err" : "") }, h("b", {}, title || ""), " ", message || "");
    $("toasts").append(t);
    setTimeout(() => t.remove(), err ? 9000 : 6000);
}

// ---------- REST ----------
async function api(path, body) {
    const opt = { method: body === undefined ? "GET" : "POST", headers: { "X-Veltevio-Token": token } };
    if (body !== undefined) { opt.headers["Content-Type"] = "application/json"; opt.body = JSON.stringify(body); }
    const r = await fetch(path, opt);
    const json = (r.headers.get("content-type") || "").includes("json");
    const data = json ? await r.json().catch(() => null) : await r.text();
    if (!r.ok) throw new Error((data && (data.error || data.message)) || "HTTP " + r.status);
    if (data && data.state) setState(data.state);
    return data;
}
/** Calls a route; shows its error, or on success the toast title/msg (msg may be a function of the reply). Resolves to null on failure. */
async function act(path, body, title, msg) {
    try {
        const r = await api(path, body);
        if (title) toast(title, typeof msg === "function" ? msg(r) : msg);
        return r;
    } catch (e) { toast("Errore", e.message, true); return null; }
}
async function download(path, name) {
    try {
        const r = await fetch(path, { headers: { "X-Veltevio-Token": token } });
        if (!r.ok) throw new Error("HTTP " + r.status);
        const a = h("a", { href: URL.createObjectURL(await r.blob()), download: name });
        document.body.append(a); a.click(); a.remove();
        setTimeout(() => URL.revokeObjectURL(a.href), 10000);
    } catch (e) { toast("Errore", e.message, true); }
}
function onSubmit(id, fn) {
    $(id).addEventListener("submit", e => { e.preventDefault(); fn(e.target, formData(e.target)); });
}
function onClick(id, fn) { $(id).addEventListener("click", fn); }

// ---------- WebSocket ----------
let ws = null;
function connectWs() {
    ws = new WebSocket((location.protocol === "https:" ? "wss://" : "ws://") + location.host + "/ui-ws?token=" + encodeURIComponent(token));
    ws.binaryType = "arraybuffer";
    ws.onopen = () => { $("wsDot").className = "dot on"; $("wsMsg").textContent = "Interfaccia collegata"; };
    ws.onclose = () => {
        $("wsDot").className = "dot off"; $("wsMsg").textContent = "Interfaccia non collegata";
        setTimeout(connectWs, 2000);
    };
    ws.onmessage = ev => {
        if (typeof ev.data !== "string") return onBinary(ev.data);
        let m; try { m = JSON.parse(ev.data); } catch { return; }
        if (m.type === "state") setState(m.data || m.state);
        else if (m.type === "toast" && m.data) toast(m.data.title, m.data.message);
        else if (m.type === "restore_window") { window.focus(); if (list(S.incomingRequests).length) renderIncoming(); }
        else if (m.type === "audio" && m.data) playAudio(m.data.sessionId, m.data.packetBase64);
    };
}
function wsSend(msg) {
    if (ws && ws.readyState === WebSocket.OPEN) ws.send(msg instanceof Uint8Array ? msg : JSON.stringify(msg));
}

// ---------- state and rendering ----------
let renderTimer = 0;
function setState(s) {
    if (!s) return;
    S = s;
    if (!renderTimer) renderTimer = setTimeout(() => { renderTimer = 0; render(); }, 30);
}
function render() {
    const r = [renderHeader, renderConnect, renderBook, renderSessions, renderFiles, renderNet, renderRecordings, renderAudit, renderSettings, renderIncoming];
    for (const f of r) { try { f(); } catch (e) { console.error(e); } }
}

function renderHeader() {
    const id = S.identity || {}, relay = S.relay || {};
    $("myId").textContent = id.formattedId || "—";
    $("myName").textContent = [id.alias, id.displayName].filter(Boolean).join(" · ");
    $("relayDot").className = "dot " + (relay.connected ? "on" : "off");
    $("relayMsg").textContent = relay.statusMessage || (relay.connected ? "connesso" : "non connesso");
    $("tbInfo").textContent = (id.formattedId ? "· " + id.formattedId + " · " : "· ") + (relay.connected ? "Relay connesso" : "Relay non connesso");
    const n = list(S.activeSessions).length;
    $("sessCount").textContent = n ? "(" + n + ")" : "";
}

function chatBox(msgs, targetId) {
    return h("div", { class: "chat" },
        list(msgs).slice(-30).map(m => h("div", {}, h("small", {}, new Date(m.timestampUnixMs).toLocaleTimeString("it-IT") + " "),
            h("b", {}, (m.senderName || fmtId(m.senderId)) + ": "), m.text)),
        h("form", {
            class: "row", onsubmit: e => {
                e.preventDefault();
                const i = e.target.elements[0], text = i.value.trim();
                if (!text) return;
                i.value = "";
                act("/api/sessions/chat", { targetId, text });
            }
        }, h("input", { placeholder: "Messaggio…", "data-k": "chat:" + targetId, size: 40 }), h("button", {}, "Invia")));
}

/** Eight checkboxes; onchange gets the full permission object (every flag is always sent). */
function permsBox(perms, onchange) {
    const box = h("div", { class: "perms" });
    const read = () => Object.fromEntries(PERMS.map(([k]) => [k, box.querySelector("[name=" + k + "]").checked]));
    PERMS.forEach(([k, l]) => box.append(h("label", {}, h("input", { type: "checkbox", name: k, checked: !!(perms && perms[k]), onchange: () => onchange && onchange(read()) }), " " + l)));
    box.read = read;
    return box;
}
/** Fills a permission editor from the state unless the user has changed it and not saved yet. */
function syncPerms(id, perms) {
    const el = $(id);
    if (el.dataset.dirty) return;
    el.replaceChildren(permsBox(perms, () => { el.dataset.dirty = "1"; }));
}
const readPerms = id => Object.fromEntries(PERMS.map(([k]) => [k, $(id).querySelector("[name=" + k + "]").checked]));

async function connectTo(target, mode, extra) {
    const r = await act("/api/sessions/connect", Object.assign({ target, mode: mode || "desktop", rememberPassword: false, skipSavedPassword: false }, extra));
    if (r) toast("Connessione", "Richiesta inviata a " + target + ".");
    return r;
}

function renderConnect() {
    const out = list(S.pendingOutgoing);
    fill("outgoing", out.length ? out.map(o => h("div", { class: "card" },
        h("div", {}, h("b", {}, fmtId(o.target)), " · " + modeName(o.requestedMode) + " · ",
            o.status === "rejected" ? h("span", { class: "bad" }, "Rifiutata" + (o.rejectReason ? ": " + o.rejectReason : ""))
                : "In attesa del consenso…",
            o.usedSavedPassword ? h("small", {}, " (password salvata)") : null),
        o.authFailed ? h("div", { class: "bad" }, "Autenticazione non riuscita: password errata. Inserisci la password e riprova.") : null,
        chatBox(o.messages, o.requestId),
        h("div", { class: "row" },
            h("input", { type: "password", placeholder: "Password", autocomplete: "off", "data-k": "op:" + o.requestId }),
            h("label", {}, h("input", { type: "checkbox", "data-k": "or:" + o.requestId }), " Ricorda"),
            btn("Riprova", e => {
                const row = e.target.parentNode, pw = row.querySelector("input[type=password]").value;
                connectTo(o.target, o.requestedMode, { unattendedPassword: pw || null, rememberPassword: row.querySelector("input[type=checkbox]").checked, replaceRequestId: o.requestId });
            }),
            btn("Annulla", () => act("/api/sessions/cancel-outgoing", { requestId: o.requestId }))))) : h("p", { class: "hint" }, "Nessuna richiesta in corso."));

    fill("invites", table(["Da", "Messaggio", "Modalità", "Ricevuto", ""], list(S.invitations).map(i => tr(
        (i.senderDisplayName || i.senderAlias || "") + " (" + fmtId(i.senderId) + ")", i.message || "", modeName(i.requestedMode), when(i.timestampUnixMs),
        [btn("Accetta", async () => { if (await connectTo(i.senderId, i.requestedMode)) act("/api/invitations/dismiss", { inviteId: i.inviteId }); }),
            btn("Ignora", () => act("/api/invitations/dismiss", { inviteId: i.inviteId }))]))));
}

// ---------- address book ----------
function onlineDot(id) {
    const m = S.remoteOnlineMap || {}, k = normId(id), v = m[k] ?? m[String(id || "").trim()];
    return h("span", { class: "dot " + (v === true ? "on" : v === false ? "off" : ""), title: v === true ? "Online" : v === false ? "Offline" : "Stato sconosciuto" });
}
const isFav = id => list(S.favorites).some(f => normId(f) === normId(id));
const hasPw = id => list(S.savedTargetIds).some(f => normId(f) === normId(id));
function wake(id, mac, broadcastIp) {
    act("/api/wol/wake", { id: id || null, macAddress: mac || null, broadcastIp: broadcastIp || null }, "Wake-on-LAN", r => r.message);
}
function peerActions(id, mac) {
    return [btn("Connetti", () => connectTo(id, "desktop")), btn("File", () => connectTo(id, "files")),
        btn(isFav(id) ? "★" : "☆", () => act("/api/favorites/toggle", { id }), { title: "Preferito" }),
        btn("Accendi", () => wake(id, mac), { title: "Wake-on-LAN" })];
}
function editContact(c) {
    const f = $("fContact");
    f.reset();
    for (const k of ["contactId", "id", "alias", "displayName", "folder", "notes", "macAddress", "lastIpAddress"]) f.elements[k].value = c[k] || "";
    f.elements.tags.value = list(c.tags).join(", ");
    f.scrollIntoView({ behavior: "smooth" });
}
function setOptions(select, opts) {
    const v = select.value;
    select.replaceChildren(...opts.map(([val, l]) => h("option", { value: val }, l)));
    if (opts.some(([val]) => String(val) === v)) select.value = v;
}
function renderBook() {
    const folders = list(S.folders);
    setOptions($("bookFolder"), [["", "Tutte"], ...folders.map(f => [f, f])]);
    fill("folderList", folders.map(f => h("option", { value: f })));
    const ff = $("bookFolder").value;
    const contacts = list(S.contacts).filter(c => !ff || c.folder === ff)
        .sort((a, b) => (a.folder || "").localeCompare(b.folder || "") || (a.alias || "").localeCompare(b.alias || ""));
    fill("contacts", table(["", "ID", "Alias", "Nome", "Cartella", "Etichette", "MAC / IP", ""], contacts.map(c => tr(
        onlineDot(c.id), c.formattedId || fmtId(c.id), c.alias, c.displayName, c.folder, list(c.tags).join(", "),
        [c.macAddress || "", c.lastIpAddress ? " " + c.lastIpAddress : "", hasPw(c.id) ? " (password salvata)" : ""],
        [...peerActions(c.id, c.macAddress), btn("Modifica", () => editContact(c)),
            btn("Elimina", () => confirm("Eliminare il contatto " + (c.alias || c.id) + "?") && act("/api/contacts/delete", { id: c.contactId || c.id }))]))));
    fill("favorites", table(["", "ID", "Nome", ""], list(S.favorites).map(id => {
        const c = list(S.contacts).find(x => normId(x.id) === normId(id)) || list(S.recentSessions).find(x => normId(x.id) === normId(id)) || {};
        return tr(onlineDot(id), fmtId(id), c.alias || c.displayName || "", peerActions(id, c.macAddress));
    })));
    fill("recents", table(["", "ID", "Nome", "Ultima connessione", "Durata", ""], list(S.recentSessions).map(r => tr(
        onlineDot(r.id), r.formattedId || fmtId(r.id), [r.alias, r.displayName].filter(Boolean).join(" · "), when(r.lastConnectedUtc), dur(r.durationSeconds),
        [...peerActions(r.id, r.macAddress), btn("Rimuovi", () => act("/api/recents/remove", { id: r.id }))]))));
    fill("discovered", table(["ID", "Nome", "Sistema", "IP", "MAC", "Visto", ""], list(S.discoveredDevices).map(d => tr(
        d.formattedId || fmtId(d.id), [d.alias, d.displayName].filter(Boolean).join(" · "), d.osDescription, d.ipAddress, d.macAddress || "", when(d.lastSeenUtc),
        [...peerActions(d.id, d.macAddress), btn("In rubrica", () => editContact({ id: d.id, alias: d.alias, displayName: d.displayName, macAddress: d.macAddress, lastIpAddress: d.ipAddress }))]))));
    fill("creds", table(["ID", ""], list(S.savedTargetIds).map(id => tr(fmtId(id), btn("Dimentica", () => act("/api/credentials/forget", { target: id }))))));
}

// ---------- incoming request dialog ----------
function renderIncoming() {
    const reqs = list(S.incomingRequests), box = $("incoming");
    box.hidden = !reqs.length;
    fill(box, reqs.map(r => {
        const rid = r.requestId;
        const perms = permsBox(r.proposedPermissions, p => act("/api/incoming/permissions", { requestId: rid, permissions: p }));
        const respond = async approve => {
            const res = await act("/api/incoming/respond", { requestId: rid, approve, permissions: perms.read() });
            if (res && desktop && window.chrome && window.chrome.webview) window.chrome.webview.postMessage({ action: "consent_completed" });
        };
        return h("div", { class: "dialog" },
            h("h2", {}, "Richiesta di connessione in arrivo"),
            h("p", {}, h("b", {}, r.viewerDisplayName ?? r.fromDisplayName ?? ""), " (" + (r.viewerFormattedId ?? r.fromFormattedId ?? fmtId(r.viewerId ?? r.fromId)) + ")",
                r.viewerAlias ? " · " + r.viewerAlias : "", " chiede: " + modeName(r.requestedMode)),
            h("p", { class: "hint" }, "Impronta: " + (r.viewerFingerprint ?? r.fromFingerprint ?? "—") + " · " + when(r.receivedAtUtc)),
            h("fieldset", {}, h("legend", {}, "Permessi concessi"), perms),
            chatBox(r.messages, rid),
            h("div", { class: "row" }, btn("Accetta", () => respond(true), { class: "primary" }), btn("Rifiuta", () => respond(false))));
    }));
}

// ---------- sessions ----------
const cards = new Map();
const viewers = new Map();
let knownSessions = new Set();

function renderSessions() {
    const all = list(S.activeSessions), ids = new Set(all.map(s => s.sessionId));
    for (const s of all) if (!knownSessions.has(s.sessionId) && s.role === "viewer") showTab(s.mode === "files" ? "files" : "sessions");
    knownSessions = ids;
    for (const [sid, c] of cards) if (!ids.has(sid)) { c.root.remove(); cards.delete(sid); viewers.delete(sid); audioNext.delete(sid); }
    const host = $("sessions");
    all.forEach((s, i) => {
        let c = cards.get(s.sessionId);
        if (!c) {
            c = { top: h("div"), bottom: h("div") };
            c.root = h("div", { class: "card session" }, c.top, s.role === "viewer" ? viewer(s.sessionId).stage : null, c.bottom);
            cards.set(s.sessionId, c);
        }
        // Moving a node that is already in place would take the focus (and the keyboard) away from the viewer.
        if (host.children[i] !== c.root) host.insertBefore(c.root, host.children[i] || null);
        if (s.role === "viewer") renderViewerCard(s, c); else renderHostCard(s, c);
    });
    $("noSessions").hidden = all.length > 0;
}

function renderViewerCard(s, c) {
    const sid = s.sessionId, v = viewer(sid), p = s.permissions || {};
    const mons = list(s.monitors).map(m => [m.index, (m.name || "Monitor " + (m.index + 1)) + " " + m.width + "×" + m.height + (m.isPrimary ? " (principale)" : "")]);
    fill(c.top,
        h("div", { class: "row" }, h("b", {}, peerName(s)), " " + fmtId(s.peerId) + " · " + (s.transportMode || "") + " · " + (s.peerOsDescription || ""),
            s.wasUnattended ? " · non presidiato" : "", v.stat, s.isRecording ? h("span", { class: "bad" }, " ● REC") : "",
            s.privacyShieldActive ? h("span", {}, " · schermo privacy attivo") : ""),
        h("div", { class: "row toolbar" },
            h("label", {}, "Monitor ", sel(mons.length ? mons : [[0, "Monitor 1"]], s.selectedMonitor, e => act("/api/sessions/monitor", { sessionId: sid, monitorIndex: num(e.target.value) }))),
            h("label", {}, "Qualità ", sel(QUALITIES, s.qualityProfile, e => act("/api/sessions/quality", { sessionId: sid, qualityProfile: e.target.value }))),
            h("label", {}, "Modalità ", sel(MODES, s.mode, e => act("/api/sessions/mode", { sessionId: sid, mode: e.target.value }))),
            h("label", {}, h("input", { type: "checkbox", checked: s.audioEnabled !== false, disabled: !p.allowAudio, onchange: e => { resumeAudio(); act("/api/sessions/audio", { sessionId: sid, enabled: e.target.checked }); } }), " Audio"),
            h("label", {}, h("input", { type: "checkbox", checked: !!s.privacyShieldActive, disabled: !p.allowPrivacyScreen, onchange: e => act("/api/sessions/privacy", { sessionId: sid, enabled: e.target.checked }) }), " Schermo privacy"),
            btn("Invia appunti", () => act("/api/sessions/clipboard/push", { sessionId: sid, explicitManual: true }, "Appunti", r => "Appunti inviati al desk remoto" + (r.mimeCount ? " (" + r.mimeCount + " file)." : ".")), { disabled: !p.allowClipboard }),
            btn(s.isRecording ? "Ferma registrazione" : "Registra", () => act("/api/sessions/record", { sessionId: sid })),
            btn("Ctrl+Alt+Canc", () => act("/api/sessions/sas", { sessionId: sid }, "Ctrl+Alt+Canc", "Richiesta inviata al desk remoto.")),
            btn(v.annot ? "Termina annotazioni" : "Annota", () => { v.annot = !v.annot; v.over.classList.toggle("annot", v.annot); renderViewerCard(sess(sid) || s, c); }, { disabled: !p.allowAnnotations }),
            h("input", { type: "color", value: "#f38b00", "data-k": "col:" + sid, title: "Colore", onchange: e => { v.color = e.target.value; } }),
            btn("Cancella annotazioni", () => { v.strokes = []; redrawAnnot(v); act("/api/sessions/annotation", { sessionId: sid, annotation: annotation(v, "clear") }); }, { disabled: !p.allowAnnotations }),
            btn("File", () => { $("fileSess").value = sid; showTab("files"); }),
            btn("Schermo intero", () => v.stage.requestFullscreen && v.stage.requestFullscreen()),
            btn("Chiudi sessione", () => act("/api/sessions/close", { sessionId: sid }), { class: "danger" })),
        s.mode === "files" ? h("p", { class: "hint" }, "Sessione in modalità file: usa la scheda File.") : null,
        !p.allowInput ? h("p", { class: "hint" }, "L'host non consente mouse e tastiera: solo visione.") : null);
    fill(c.bottom,
        h("form", {
            class: "row", onsubmit: e => {
                e.preventDefault(); const i = e.target.elements[0];
                if (i.value) sendInput(v, { kind: "text", unicodeText: i.value });
                i.value = "";
            }
        }, h("input", { placeholder: "Testo da digitare sul desk remoto", size: 40, "data-k": "txt:" + sid }), h("button", {}, "Digita")),
        p.allowChat ? chatBox(s.chatMessages, sid) : null);
}

function renderHostCard(s, c) {
    const sid = s.sessionId;
    fill(c.top,
        h("div", { class: "row" }, h("b", {}, peerName(s)), " (" + fmtId(s.peerId) + ") sta controllando questo desk · " + modeName(s.mode) + " · " + (s.transportMode || ""),
            s.wasUnattended ? " · accesso non presidiato" : "", s.privacyShieldActive ? " · schermo privacy attivo" : ""),
        h("fieldset", {}, h("legend", {}, "Permessi della sessione (modificabili in tempo reale)"),
            permsBox(s.permissions, pm => act("/api/sessions/permissions", { sessionId: sid, permissions: pm }))),
        h("div", { class: "row" }, btn("Chiudi sessione", () => act("/api/sessions/close", { sessionId: sid }), { class: "danger" })));
    fill(c.bottom, s.permissions && s.permissions.allowChat ? chatBox(s.chatMessages, sid) : null);
}

// ---------- viewer canvas ----------
function viewer(sid) {
    let v = viewers.get(sid);
    if (v) return v;
    const canvas = h("canvas", { class: "frame", width: 1280, height: 720 });
    const over = h("canvas", { class: "over", width: 1280, height: 720, tabIndex: 0 });
    const cur = h("div", { class: "cursor", hidden: true });
    v = { sid, canvas, over, cur, ctx: canvas.getContext("2d"), octx: over.getContext("2d"), stage: h("div", { class: "stage" }, canvas, over, cur),
        stat: h("span", { class: "stat" }), chain: Promise.resolve(), W: 0, H: 0, mon: -1, annot: false, color: "#f38b00", strokes: [], stroke: null, move: null, moveTimer: 0 };
    viewers.set(sid, v);
    bindInput(v);
    return v;
}
const monOf = v => v.mon >= 0 ? v.mon : ((sess(v.sid) || {}).selectedMonitor || 0);

const A = (u, o, n) => String.fromCharCode(...u.subarray(o, o + n));
function onBinary(buf) {
    const u = new Uint8Array(buf), d = new DataView(buf);
    if (u.length < 11) return;
    const m = A(u, 0, 3);
    if (m === "UIF" && u[3] === 1) {
        const L = u[4], sid = A(u, 10, L), o = 10 + L;
        if (u.length < o + 34 || A(u, o, 3) !== "TDF" || u[o + 3] !== 2) return;
        const fl = u[o + 4], n = d.getUint16(o + 32), tiles = [];
        let p = o + 34;
        for (let i = 0; i < n && p + 12 <= u.length; i++) {
            const len = d.getInt32(p + 8);
            if (len <= 0 || p + 12 + len > u.length) return;
            tiles.push({ x: d.getUint16(p), y: d.getUint16(p + 2), w: d.getUint16(p + 4), h: d.getUint16(p + 6), jpeg: u.slice(p + 12, p + 12 + len) });
            p += 12 + len;
        }
        drawFrame(viewer(sid), {
            key: !!(fl & 1), curVis: !!(fl & 2), mon: u[o + 5], W: d.getUint16(o + 14), H: d.getUint16(o + 16),
            cx: d.getUint16(o + 26) / 65535, cy: d.getUint16(o + 28) / 65535, fps: d.getUint16(6) / 10, lat: d.getUint16(8), direct: u[5] === 1, tiles
        });
    } else if (m === "UIC" && u[3] === 1) {
        const v = viewer(A(u, 11, u[4]));
        if (u[5] === monOf(v)) setCursor(v, u[6] === 1, d.getUint16(7) / 65535, d.getUint16(9) / 65535);
    }
}
function drawFrame(v, f) {
    v.chain = v.chain.then(async () => {
        const bmps = await Promise.all(f.tiles.map(t => createImageBitmap(new Blob([t.jpeg], { type: "image/jpeg" })).catch(() => null)));
        if (v.W !== f.W || v.H !== f.H) {
            v.canvas.width = v.over.width = v.W = f.W;
            v.canvas.height = v.over.height = v.H = f.H;
            redrawAnnot(v);
        }
        if (f.mon !== 255) v.mon = f.mon;
        f.tiles.forEach((t, i) => { if (bmps[i]) { v.ctx.drawImage(bmps[i], t.x, t.y, t.w, t.h); bmps[i].close(); } });
        setCursor(v, f.curVis, f.cx, f.cy);
        v.stat.textContent = " · " + f.W + "×" + f.H + " · " + f.fps.toFixed(1) + " fps · " + f.lat + " ms" + (f.direct ? " · diretto" : "");
    }).catch(e => console.error(e));
}
function setCursor(v, visible, x, y) {
    v.cur.hidden = !visible;
    v.cur.style.left = (x * 100) + "%";
    v.cur.style.top = (y * 100) + "%";
}

function sendInput(v, input) {
    wsSend({ type: "input", data: { sessionId: v.sid, input: Object.assign({ kind: "", normX: 0, normY: 0, monitorIndex: monOf(v), button: 0, wheelDelta: 0, virtualKey: 0, keyCode: null, unicodeText: null, scanCode: 0 }, input) } });
}
/** UIM binary mouse move (LocalUiServer.ReceiveLoop.cs): "UIM", 1, L, monitor, x:u16 BE, y:u16 BE, session id. */
function uim(sid, mon, x, y) {
    const s = new TextEncoder().encode(sid), b = new Uint8Array(10 + s.length), d = new DataView(b.buffer);
    b.set([0x55, 0x49, 0x4D, 1, s.length, mon & 255]);
    d.setUint16(6, Math.round(clamp(x) * 65535)); d.setUint16(8, Math.round(clamp(y) * 65535));
    b.set(s, 10);
    return b;
}
function annotation(v, action, pts) {
    const a = { action, monitorIndex: monOf(v), colorHex: v.color, width: 3.5, x: 0, y: 0 };
    if (pts) { a.x = pts[0][0]; a.y = pts[0][1]; a.points = pts.map(([x, y]) => ({ x, y })); }
    return a;
}
function drawStroke(v, st) {
    const c = v.octx, W = v.over.width, H = v.over.height;
    c.strokeStyle = st.color; c.lineWidth = Math.max(2, W / 500); c.lineJoin = c.lineCap = "round";
    c.beginPath();
    st.pts.forEach(([x, y], i) => i ? c.lineTo(x * W, y * H) : c.moveTo(x * W, y * H));
    if (st.pts.length === 1) c.lineTo(st.pts[0][0] * W + 0.5, st.pts[0][1] * H);
    c.stroke();
}
function redrawAnnot(v) {
    v.octx.clearRect(0, 0, v.over.width, v.over.height);
    v.strokes.forEach(st => drawStroke(v, st));
}
function bindInput(v) {
    const o = v.over;
    const pos = e => { const r = o.getBoundingClientRect(); return [clamp((e.clientX - r.left) / r.width), clamp((e.clientY - r.top) / r.height)]; };
    const allowed = () => { const s = sess(v.sid); return s && s.permissions && s.permissions.allowInput; };
    const flushMove = () => { clearTimeout(v.moveTimer); v.moveTimer = 0; };
    o.addEventListener("contextmenu", e => e.preventDefault());
    o.addEventListener("pointerdown", e => {
        const [x, y] = pos(e);
        e.preventDefault(); o.focus({ preventScroll: true }); o.setPointerCapture(e.pointerId);
        if (v.annot) { v.stroke = { color: v.color, pts: [[x, y]] }; return; }
        if (!allowed()) return;
        flushMove();
        sendInput(v, { kind: "mousedown", normX: x, normY: y, button: e.button });
    });
    o.addEventListener("pointerup", e => {
        if (v.annot) {
            const st = v.stroke; v.stroke = null;
            if (st) { v.strokes.push(st); drawStroke(v, st); wsSend({ type: "annotation", data: { sessionId: v.sid, annotation: annotation(v, "stroke", st.pts) } }); }
            return;
        }
        if (!allowed()) return;
        flushMove();
        const [x, y] = pos(e);
        sendInput(v, { kind: "mouseup", normX: x, normY: y, button: e.button });
    });
    o.addEventListener("pointermove", e => {
        const p = pos(e);
        if (v.annot) { if (v.stroke) { v.stroke.pts.push(p); redrawAnnot(v); drawStroke(v, v.stroke); } return; }
        if (!allowed()) return;
        v.move = p;
        if (!v.moveTimer) v.moveTimer = setTimeout(() => { v.moveTimer = 0; wsSend(uim(v.sid, monOf(v), v.move[0], v.move[1])); }, 20);
    });
    o.addEventListener("wheel", e => {
        e.preventDefault();
        if (v.annot || !allowed() || !e.deltaY) return;
        const notches = Math.max(1, Math.round(Math.abs(e.deltaY) / (e.deltaMode === 1 ? 3 : e.deltaMode === 2 ? 0.05 : 100)));
        const [x, y] = pos(e);
        sendInput(v, { kind: "wheel", normX: x, normY: y, wheelDelta: -Math.sign(e.deltaY) * notches * 120 });
    }, { passive: false });
    const key = kind => e => {
        if (!allowed()) return;
        e.preventDefault();
        sendInput(v, { kind, virtualKey: e.keyCode, keyCode: e.code || null });
    };
    o.addEventListener("keydown", key("keydown"));
    o.addEventListener("keyup", key("keyup"));
}

// ---------- audio ----------
let actx = null;
const audioNext = new Map();
function resumeAudio() {
    try {
        if (!actx) actx = new AudioContext();
        if (actx.state === "suspended") actx.resume();
    } catch { /* no audio output */ }
}
/** Packet: [seq:8 BE][sampleRate:4 BE][channels:2 BE][bits:2 BE = 16][16-bit LE interleaved samples]. */
function playAudio(sid, b64) {
    const s = sess(sid);
    if (!s || s.audioEnabled === false || !actx || actx.state !== "running" || !b64) return;
    const u = Uint8Array.from(atob(b64), ch => ch.charCodeAt(0));
    if (u.length <= 16) return;
    const d = new DataView(u.buffer), rate = d.getInt32(8), chans = d.getUint16(12), bits = d.getUint16(14);
    const frames = Math.floor((u.length - 16) / 2 / chans);
    if (bits !== 16 || !chans || rate <= 0 || !frames) return;
    try {
        const buf = actx.createBuffer(chans, frames, rate);
        for (let c = 0; c < chans; c++) {
            const out = buf.getChannelData(c);
            for (let i = 0; i < frames; i++) out[i] = d.getInt16(16 + (i * chans + c) * 2, true) / 32768;
        }
        const src = actx.createBufferSource();
        src.buffer = buf; src.connect(actx.destination);
        let t = audioNext.get(sid) || 0;
        const now = actx.currentTime;
        if (t < now || t > now + 1) t = now + 0.08;
        src.start(t);
        audioNext.set(sid, t + buf.duration);
    } catch (e) { console.warn(e); }
}

// ---------- files ----------
const panes = { local: { path: "", listing: null }, remote: { path: "", listing: null, sid: "" } };
function sessOptions() {
    const opts = viewerSessions().map(s => [s.sessionId, peerName(s) + " (" + fmtId(s.peerId) + ")"]);
    document.querySelectorAll(".sessSel").forEach(s => setOptions(s, opts.length ? opts : [["", "Nessuna sessione"]]));
}
async function listPane(which, path) {
    const p = panes[which], sid = $("fileSess").value;
    if (which === "remote" && !sid) { p.listing = null; return drawPanes(); }
    const q = which === "local" ? "/api/files/local?path=" + encodeURIComponent(path || "")
        : "/api/files/remote?sessionId=" + encodeURIComponent(sid) + "&path=" + encodeURIComponent(path || "");
    p.loading = true; drawPanes();
    const r = await act(q);
    p.loading = false;
    if (r) { p.listing = r.listing; p.path = r.listing.currentPath || ""; p.sid = sid; }
    drawPanes();
}
function drawPane(which) {
    const p = panes[which], L = p.listing, sid = $("fileSess").value, remote = which === "remote";
    const entries = L ? list(L.entries).slice().sort((a, b) => (b.isDirectory - a.isDirectory) || a.name.localeCompare(b.name)) : [];
    const mk = h("form", {
        class: "row", onsubmit: async e => {
            e.preventDefault();
            const name = e.target.elements[0].value.trim();
            if (!name) return;
            const r = await act(remote ? "/api/files/remote/mkdir" : "/api/files/local/mkdir", remote ? { sessionId: sid, parentPath: p.path, folderName: name } : { parentPath: p.path, folderName: name });
            if (r) { e.target.reset(); listPane(which, p.path); }
        }
    }, h("input", { placeholder: "Nuova cartella", "data-k": "mk:" + which }), h("button", {}, "Crea"));
    const pathForm = h("form", { class: "row", onsubmit: e => { e.preventDefault(); listPane(which, e.target.elements[0].value); } },
        h("input", { value: p.path, size: 40, placeholder: remote ? "Radice remota" : "Radice locale" }), h("button", {}, "Vai"),
        btn("Su", () => listPane(which, L ? L.parentPath : "")), btn("Aggiorna", () => listPane(which, p.path)));
    const transfer = async e => {
        const r = remote
            ? await act("/api/files/download", { sessionId: sid, sourcePath: e.fullPath, destinationDirectory: panes.local.path, isDirectory: !!e.isDirectory })
            : await act("/api/files/upload", { sessionId: sid, sourcePath: e.fullPath, destinationDirectory: panes.remote.path || "@desktop", isDirectory: !!e.isDirectory });
        if (r) { toast(remote ? "Download" : "Caricamento", (remote ? "Scaricato: " : "Inviato: ") + e.name); listPane(remote ? "local" : "remote", remote ? panes.local.path : panes.remote.path); }
    };
    return [h("h3", {}, remote ? "Desk remoto" : "Questo computer", p.loading ? " …" : ""), pathForm, mk,
        h("div", { class: "files" }, entries.map(e => h("div", { class: "frow" },
            e.isDirectory ? h("a", { href: "#", onclick: ev => { ev.preventDefault(); listPane(which, e.fullPath); } }, (e.isDrive ? "Unità " : "") + e.name + (e.isDrive ? "" : "/")) : h("span", {}, e.name),
            e.isDrive || !sid ? null : btn(remote ? "← Scarica" : "Carica →", () => transfer(e)))))];
}
function drawPanes() {
    fill("paneLocal", drawPane("local"));
    fill("paneRemote", drawPane("remote"));
}
function renderFiles() {
    sessOptions();
    const sid = $("fileSess").value;
    if (panes.remote.sid !== sid) { panes.remote.sid = sid; panes.remote.path = ""; panes.remote.listing = null; if (sid && curTab === "files") listPane("remote", ""); else drawPanes(); }
    const dirName = d => ({ upload: "Invio", download: "Ricezione", upload_receive: "Ricevuto dal remoto", download_serve: "Inviato al remoto" })[d] || d;
    fill("transfers", table(["File", "Direzione", "Avanzamento", "Stato", "Destinazione"], list(S.transfers).slice().reverse().map(t => tr(
        t.fileName, dirName(t.direction),
        [h("progress", { max: t.totalBytes || 1, value: t.totalBytes ? t.transferredBytes : (t.status === "completed" ? 1 : 0) }), " " + bytes(t.transferredBytes) + " / " + bytes(t.totalBytes)],
        t.status === "failed" ? h("span", { class: "bad" }, "Non riuscito: " + (t.error || "")) : t.status === "completed" ? "Completato" : (t.status || ""),
        t.destinationPath || ""))));
}

/** The session a drop is meant for: the card it landed on, else the one chosen in the File tab. */
function dropSession(target) {
    for (const [sid, c] of cards) if (c.root.contains(target) && sess(sid) && sess(sid).role === "viewer") return sid;
    return $("fileSess").value || (viewerSessions()[0] || {}).sessionId || "";
}
function uploadContent(sid, file, dest) {
    return new Promise(resolve => {
        const fd = new FormData();
        fd.append("sessionId", sid); fd.append("destinationDirectory", dest || "@desktop"); fd.append("file", file, file.name);
        const x = new XMLHttpRequest(), line = h("div", {}, file.name + ": 0%");
        $("dropProg").append(line);
        x.open("POST", "/api/files/drop-upload-content");
        x.setRequestHeader("X-Veltevio-Token", token);
        x.upload.onprogress = e => { if (e.lengthComputable) line.textContent = file.name + ": " + Math.round(e.loaded * 100 / e.total) + "%"; };
        x.onloadend = () => {
            let r = null; try { r = JSON.parse(x.responseText); } catch { /* not JSON */ }
            line.remove();
            if (x.status === 200 && r && r.ok) { if (r.state) setState(r.state); toast("Caricamento", r.fileName + " inviato (" + bytes(r.byteCount) + ")."); }
            else toast("Errore", (r && (r.error || r.message)) || "Caricamento di " + file.name + " non riuscito (HTTP " + x.status + ").", true);
            resolve();
        };
        x.send(fd);
    });
}
function pathsFromText(text) {
    return text.split(/\r?\n/).map(s => s.trim()).filter(s => s && !s.startsWith("#"))
        .map(s => s.startsWith("file://") ? decodeURIComponent(s.replace(/^file:\/\/[^/]*/, "")).replace(/^\/([A-Za-z]:)/, "$1") : s);
}
async function uploadPaths(sid, paths) {
    if (!sid) return toast("Errore", "Nessuna sessione attiva per il caricamento.", true);
    const r = await act("/api/files/drop-upload", { sessionId: sid, paths, targetRemotePath: panes.remote.sid === sid && panes.remote.path ? panes.remote.path : "@desktop" });
    if (r) toast("Caricamento", r.uploadedPaths.length + " elementi inviati.");
}
function setupDrop() {
    document.addEventListener("dragover", e => { e.preventDefault(); document.body.classList.add("dragging"); });
    document.addEventListener("dragleave", e => { if (!e.relatedTarget) document.body.classList.remove("dragging"); });
    document.addEventListener("drop", async e => {
        e.preventDefault();
        document.body.classList.remove("dragging");
        const sid = dropSession(e.target);
        if (!sid) return toast("Errore", "Apri una sessione per caricare file sul desk remoto.", true);
        const dest = panes.remote.sid === sid && panes.remote.path ? panes.remote.path : "@desktop";
        const files = [...(e.dataTransfer.files || [])];
        if (files.length) { for (const f of files) await uploadContent(sid, f, dest); return; }
        const text = e.dataTransfer.getData("text/uri-list") || e.dataTransfer.getData("text/plain");
        if (text) uploadPaths(sid, pathsFromText(text));
    });
}

// ---------- network: tunnels, presets, virtual adapter, VPN ----------
const listening = r => "In ascolto su 127.0.0.1:" + r.listener.localPort + ".";
function kv(id, obj, labels) {
    fill(id, obj ? Object.entries(labels).map(([k, l]) => h("div", {}, h("span", {}, l + ": "),
        h("b", {}, typeof obj[k] === "boolean" ? (obj[k] ? "sì" : "no") : Array.isArray(obj[k]) ? obj[k].join(", ") : obj[k] == null || obj[k] === "" ? "—"
            : /^\d{4}-\d\d-\d\dT/.test(obj[k]) ? when(obj[k]) : String(obj[k]))))
        : h("p", { class: "hint" }, "Stato non disponibile."));
}
function renderNet() {
    fill("listeners", table(["Sessione", "Porta locale", "Destinazione", "Connessioni", "Traffico", ""], list(S.listeners).map(l => {
        const s = sess(l.sessionId);
        return tr(s ? peerName(s) : l.sessionId, "127.0.0.1:" + l.localPort, l.targetHost + ":" + l.targetPort, l.activeConnections, bytes(l.bytesTransferred),
            btn("Ferma", () => act("/api/tunnels/stop", { tunnelId: l.tunnelId })));
    })));
    fill("presets", table(["Nome", "Desk", "Porta locale", "Destinazione", "Protocollo", ""], list(S.tunnelPresets).map(p => tr(
        p.name, fmtId(p.targetDeskId), p.localPort, p.remoteHost + ":" + p.remotePort, p.protocolHint,
        [btn("Avvia", () => {
            const s = viewerSessions().find(x => normId(x.peerId) === normId(p.targetDeskId)) || sess($("fTunnel").elements.sessionId.value);
            if (!s) return toast("Errore", "Connettiti prima al desk " + fmtId(p.targetDeskId) + ".", true);
            act("/api/tunnels/start", { sessionId: s.sessionId, localPort: p.localPort, targetHost: p.remoteHost, targetPort: p.remotePort }, "Tunnel", listening);
        }),
            btn("Modifica", () => { const f = $("fPreset"); for (const k of ["presetId", "name", "targetDeskId", "localPort", "remoteHost", "remotePort", "protocolHint"]) f.elements[k].value = p[k] ?? ""; }),
            btn("Elimina", () => act("/api/tunnels/presets/delete", { id: p.presetId }))]))));
    kv("vnic", S.virtualNic, { adapterInstalled: "Adattatore installato", adapterName: "Nome", active: "Attivo", boundSessionId: "Sessione", remoteSubnetCidr: "Sottorete remota",
        assignedLocalIp: "IP locale", activeTcpFlows: "Flussi TCP", receivedBytes: "Byte ricevuti", sentBytes: "Byte inviati", statusMessage: "Stato" });
    kv("vpn", S.vpn, { engineInstalled: "Motore installato", connected: "Connessa", tunnelName: "Tunnel", publicKey: "Chiave pubblica", interfaceAddress: "Indirizzo",
        endpoint: "Endpoint", allowedIPs: "IP consentiti", receivedBytes: "Byte ricevuti", sentBytes: "Byte inviati", statusMessage: "Stato" });
    fill("subnetList", [...new Set(viewerSessions().flatMap(s => list(s.remoteDetectedSubnets)))].map(n => h("option", { value: n })));
}

// ---------- recordings ----------
let playTimer = 0;
async function play(rec) {
    const r = await act("/api/recordings/" + encodeURIComponent(rec.recordingId));
    if (!r) return;
    clearTimeout(playTimer);
    const frames = list(r.frames), hd = r.header || {};
    $("player").hidden = false;
    let i = 0;
    const t0 = performance.now();
    const step = () => {
        const f = frames[i++];
        if (!f) { $("playerInfo").textContent = (hd.peerDisplayName || "") + " · nessun fotogramma"; return; }
        $("playerImg").src = "data:image/jpeg;base64," + f.jpegBase64;
        $("playerInfo").textContent = (hd.peerDisplayName || hd.peerId || "") + " · " + when(hd.startedAtUtc) + " · " + dur(f.offsetMs / 1000)
            + " · fotogramma " + i + "/" + frames.length + (i === frames.length ? " · fine" : "");
        if (i < frames.length) playTimer = setTimeout(step, Math.max(0, frames[i].offsetMs - (performance.now() - t0)));
    };
    step();
}
function renderRecordings() {
    fill("recordings", table(["Inizio", "Desk", "Durata", "Fotogrammi", "Dimensione", ""], list(S.recordings).map(r => tr(
        when(r.startedAtUtc), (r.peerDisplayName || "") + " (" + fmtId(r.peerId) + ")", dur(r.durationMs / 1000), r.frameCount, bytes(r.sizeBytes),
        [btn("Riproduci", () => play(r)),
            btn("Elimina", () => confirm("Eliminare la registrazione?") && act("/api/recordings/delete", { recordingId: r.recordingId }))]))));
}

// ---------- audit log ----------
function renderAudit() {
    const folders = [...new Set([...list(S.folders), ...list(S.auditEntries).map(a => a.folder).filter(Boolean)])];
    setOptions($("auditFolder"), [["Tutti", "Tutte"], ...folders.map(f => [f, f])]);
    const ff = $("auditFolder").value;
    fill("audit", table(["Inizio", "Durata", "Direzione", "Desk remoto", "Operatore", "Cartella", "Note", ""],
        list(S.auditEntries).filter(a => ff === "Tutti" || !ff || a.folder === ff).map(a => tr(
            when(a.startedAtUtc), dur(a.durationSeconds), (a.direction === "incoming" ? "In entrata" : "In uscita") + (a.wasUnattended ? " (non presidiato)" : ""),
            (a.remoteDisplayName || a.remoteAlias || "") + " (" + (a.remoteFormattedId || fmtId(a.remoteId)) + ")", a.operatorName || "",
            h("input", { value: a.folder || "", size: 10, list: "folderList", "data-k": "af:" + a.auditId }),
            h("input", { value: a.notes || "", size: 30, "data-k": "an:" + a.auditId }),
            [btn("Salva", e => {
                const row = e.target.closest("tr");
                act("/api/audit/notes", { auditId: a.auditId, folder: row.querySelector("[data-k^='af:']").value, notes: row.querySelector("[data-k^='an:']").value }, "Registro", "Note salvate.");
            }),
                btn("Elimina", () => confirm("Eliminare questa voce del registro?") && act("/api/audit/delete", { id: a.auditId }))]))));
}

// ---------- settings ----------
function setField(input, value) {
    if (input.dataset.dirty || document.activeElement === input) return;
    input.value = value ?? "";
}
function renderSettings() {
    const id = S.identity || {}, st = S.settings || {};
    kv("identity", id, { formattedId: "ID", alias: "Alias", displayName: "Nome", fingerprint: "Impronta", os: "Sistema" });
    const fi = $("fIdentity").elements, fs = $("fSettings").elements;
    setField(fi.alias, id.alias); setField(fi.displayName, id.displayName);
    if (!fs.defaultQuality.options.length) setOptions(fs.defaultQuality, QUALITIES);
    setField(fs.relayUrl, st.relayUrl); setField(fs.defaultQuality, st.defaultQuality); setField(fs.rosterViewMode, st.rosterViewMode); setField(fs.uiLanguage, st.uiLanguage || "it");
    syncPerms("permDefault", st.defaultInteractivePermissions);
    const un = S.unattended || {};
    $("unattendedState").textContent = un.enabled ? "Accesso non presidiato attivo." : "Accesso non presidiato disattivato.";
    syncPerms("permUnattended", un.permissions || st.defaultInteractivePermissions);
    kv("vault", S.teamVault, { enabled: "Attivo", vaultName: "Nome", vaultId: "ID vault", shareSavedPasswords: "Condivide password", lastRevision: "Revisione", lastSyncedUtc: "Ultima sincronizzazione", lastSyncError: "Ultimo errore" });
    const u = S.update;
    kv("update", u, { currentVersion: "Versione installata", latestVersion: "Ultima versione", updateAvailable: "Aggiornamento disponibile", state: "Stato", statusMessage: "Messaggio", downloadPercent: "Download %", lastCheckedUtc: "Ultima verifica", releaseNotes: "Novità" });
    if (u && u.totalBytes > 0 && u.downloadedBytes < u.totalBytes) $("update").append(h("progress", { max: u.totalBytes, value: u.downloadedBytes }));
    $("btnUpdApply").disabled = !(u && u.updateAvailable);
    kv("service", S.service, { installed: "Installato", running: "In esecuzione", startupType: "Avvio", installedPath: "Percorso", isServiceBacked: "Questa interfaccia è del servizio" });
}
function clearDirty(form) { form.querySelectorAll("[data-dirty]").forEach(e => delete e.dataset.dirty); }

// ---------- tabs and desktop window ----------
let curTab = "connect";
function showTab(name) {
    curTab = name;
    document.querySelectorAll("#tabs button").forEach(b => b.classList.toggle("on", b.dataset.tab === name));
    document.querySelectorAll(".tab").forEach(s => s.classList.toggle("on", s.id === "t-" + name));
    if (name === "files") {
        if (!panes.local.listing) listPane("local", "");
        if ($("fileSess").value && (!panes.remote.listing || panes.remote.sid !== $("fileSess").value)) { panes.remote.sid = $("fileSess").value; listPane("remote", ""); }
    }
}
function hostPost(action, extra) {
    if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(Object.assign({ action }, extra));
}
function setupDesktop() {
    if (!desktop) { $("btnRestore").hidden = false; return; }
    const tb = $("titlebar");
    tb.hidden = false;
    document.body.classList.add("desktop");
    tb.addEventListener("mousedown", e => { if (e.button === 0 && !e.target.closest("button") && e.detail === 1) hostPost("drag", { ratioX: e.clientX / innerWidth }); });
    tb.addEventListener("dblclick", e => { if (!e.target.closest("button")) hostPost("maximize"); });
    tb.querySelectorAll("[data-wa]").forEach(b => b.addEventListener("click", () => hostPost(b.dataset.wa)));
    if (window.chrome && window.chrome.webview) window.chrome.webview.addEventListener("message", e => {
        const m = e.data;
        if (!m || m.type !== "window_state") return;
        $("tbMax").textContent = m.isMaximized ? "❐" : "□";
        $("tbMax").title = m.isMaximized ? "Ripristina" : "Ingrandisci";
        document.body.classList.toggle("fullscreen", !!m.isFullScreen);
    });
    document.addEventListener("keydown", e => { if (e.key === "Escape" && document.body.classList.contains("fullscreen")) hostPost("exit_fullscreen"); });
}

// ---------- static forms ----------
function setupForms() {
    document.querySelectorAll("#tabs button").forEach(b => b.addEventListener("click", () => showTab(b.dataset.tab)));
    document.addEventListener("input", e => { if (e.target.classList.contains("st")) e.target.dataset.dirty = "1"; });
    document.addEventListener("pointerdown", resumeAudio, true);
    onClick("btnRestore", () => act("/api/window/restore", {}));

    onSubmit("fConnect", (f, d) => connectTo(d.target.trim(), d.mode, { unattendedPassword: d.password || null, rememberPassword: !!d.remember, skipSavedPassword: !!d.skip })
        .then(r => { if (r) f.elements.password.value = ""; }));
    onSubmit("fInvite", (f, d) => act("/api/invitations/send", { target: d.target.trim(), message: d.message || "", mode: d.mode }, "Invito", "Invito inviato a " + d.target + ".")
        .then(r => r && f.reset()));

    onClick("btnDiscover", () => act("/api/discovery/refresh", {}));
    onClick("btnExportContacts", () => download("/api/contacts/export-csv", "rubrica-veltevio.csv"));
    $("csvImport").addEventListener("change", async e => {
        const file = e.target.files[0];
        if (!file) return;
        const r = await act("/api/contacts/import-csv", { csv: await file.text() });
        if (r) toast("Rubrica", "Contatti importati: " + r.imported + ".");
        e.target.value = "";
    });
    $("bookFolder").addEventListener("change", renderBook);
    onSubmit("fFolder", (f, d) => act("/api/contacts/folder", { folder: d.folder.trim() }).then(r => r && f.reset()));
    onSubmit("fContact", (f, d) => act("/api/contacts/upsert", {
        contactId: d.contactId || null, id: d.id.trim(), alias: d.alias || null, displayName: d.displayName || null, folder: d.folder || null,
        tags: (d.tags || "").split(",").map(t => t.trim()).filter(Boolean), notes: d.notes || "", macAddress: d.macAddress.trim(), lastIpAddress: d.lastIpAddress || null,
        savedPassword: d.savedPassword || null, forgetSavedPassword: !!d.forgetSavedPassword
    }, "Rubrica", "Contatto salvato.").then(r => r && f.reset()));
    onSubmit("fCred", (f, d) => act("/api/credentials/save", { target: d.target.trim(), alias: d.alias || null, password: d.password }, "Password", "Password memorizzata.")
        .then(r => r && f.reset()));
    onSubmit("fWol", (f, d) => wake(d.id.trim(), d.macAddress.trim(), d.broadcastIp.trim()));

    $("fileSess").addEventListener("change", () => { panes.remote.sid = $("fileSess").value; listPane("remote", ""); });
    onSubmit("fPaths", (f, d) => { const p = pathsFromText(d.paths || ""); if (p.length) uploadPaths($("fileSess").value, p).then(() => f.reset()); });

    onSubmit("fTunnel", (f, d) => act("/api/tunnels/start", { sessionId: d.sessionId, localPort: num(d.localPort), targetHost: d.targetHost || null, targetPort: num(d.targetPort) }, "Tunnel", listening));
    onSubmit("fPreset", (f, d) => act("/api/tunnels/presets/upsert", {
        presetId: d.presetId || null, name: d.name || null, targetDeskId: d.targetDeskId.trim(), localPort: num(d.localPort),
        remoteHost: d.remoteHost || null, remotePort: num(d.remotePort), protocolHint: d.protocolHint || "tcp"
    }).then(r => r && f.reset()));
    const status = (key, path, body) => act(path, body).then(r => { if (r && r.status) { S[key] = r.status; renderNet(); } return r; });
    onClick("btnVnicStatus", () => status("virtualNic", "/api/vnic/status"));
    onClick("btnVnicInstall", () => status("virtualNic", "/api/vnic/install", {}));
    onClick("btnVnicOff", () => status("virtualNic", "/api/vnic/deactivate", {}));
    onSubmit("fVnic", (f, d) => status("virtualNic", "/api/vnic/activate", { sessionId: d.sessionId, remoteSubnet: d.remoteSubnet.trim() }));
    onClick("btnVpnStatus", () => status("vpn", "/api/vpn/status"));
    onClick("btnVpnInstall", () => status("vpn", "/api/vpn/install", {}));
    onClick("btnVpnOff", () => status("vpn", "/api/vpn/disconnect", {}));
    onSubmit("fVpn", (f, d) => status("vpn", "/api/vpn/connect", {
        interfaceAddress: d.interfaceAddress || null, peerPublicKey: d.peerPublicKey || null, endpoint: d.endpoint || null,
        allowedIPs: d.allowedIPs ? d.allowedIPs.split(",").map(s => s.trim()).filter(Boolean) : null, rawConfig: d.rawConfig || null
    }));

    onClick("btnPlayerStop", () => { clearTimeout(playTimer); $("player").hidden = true; $("playerImg").removeAttribute("src"); });
    $("auditFolder").addEventListener("change", renderAudit);
    onClick("btnExportAudit", () => download("/api/audit/export-csv?folder=" + encodeURIComponent($("auditFolder").value), "registro-veltevio.csv"));

    onSubmit("fIdentity", (f, d) => act("/api/identity", { alias: d.alias, displayName: d.displayName }, "Identità", "Identità aggiornata.").then(r => r && clearDirty(f)));
    onSubmit("fSettings", (f, d) => act("/api/settings", {
        relayUrl: d.relayUrl, defaultQuality: d.defaultQuality, rosterViewMode: d.rosterViewMode, uiLanguage: d.uiLanguage, defaultInteractivePermissions: readPerms("permDefault")
    }, "Impostazioni", "Impostazioni salvate.").then(r => { if (r) { clearDirty(f); delete $("permDefault").dataset.dirty; } }));
    const unattended = body => act("/api/unattended", body, "Accesso non presidiato", body.enabled ? "Impostazioni salvate." : "Disattivato.")
        .then(r => { if (r) { $("fUnattended").reset(); delete $("permUnattended").dataset.dirty; } });
    onSubmit("fUnattended", (f, d) => unattended({ enabled: true, password: d.password || null, permissions: readPerms("permUnattended") }));
    onClick("btnUnattendedPerms", () => unattended({ enabled: true, password: null, permissions: readPerms("permUnattended") }));
    onClick("btnUnattendedOff", () => unattended({ enabled: false, password: null, permissions: null }));
    onSubmit("fVault", (f, d) => act("/api/team-vault/configure", { vaultName: d.vaultName || null, passphrase: d.passphrase, shareSavedPasswords: !!d.shareSavedPasswords }, "Team Vault", "Team Vault configurato.")
        .then(r => { if (r) f.elements.passphrase.value = ""; }));
    onClick("btnVaultSync", () => act("/api/team-vault/sync", {}, "Team Vault", "Sincronizzazione completata."));
    onClick("btnVaultOff", () => act("/api/team-vault/disconnect", {}));
    onClick("btnUpdCheck", () => act("/api/updates/check", {}));
    onClick("btnUpdApply", () => act("/api/updates/apply", {}));
    onClick("btnSvcStatus", () => act("/api/service/status").then(r => { if (r) { S.service = r.status; renderSettings(); } }));
    onSubmit("fService", async (f, d) => {
        const r = await act("/api/service/install", { createDesktopShortcut: !!d.createDesktopShortcut, unattendedPassword: d.unattendedPassword || null });
        if (!r) return;
        f.elements.unattendedPassword.value = "";
        toast("Servizio Windows", r.message || "Servizio installato.");
        // In the desktop window the host itself moves the view to the service's bridge.
        if (r.switchUrl && !desktop) location.href = r.switchUrl;
    });
    onClick("btnSvcUninstall", () => confirm("Disinstallare il servizio Windows?") &&
        act("/api/service/uninstall", {}, "Servizio Windows", r => r.message || "Servizio disinstallato."));
}

// ---------- start ----------
setupDesktop();
setupForms();
setupDrop();
if (!token) toast("Errore", "Token mancante: apri l'indirizzo completo stampato dal programma (…/?token=…).", true);
api("/api/state").then(setState).catch(e => toast("Errore", e.message, true));
connectWs();
