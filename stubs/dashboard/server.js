// Stand-in for the Synapse dashboard service that the VxAgent (021 console agent, 013 service)
// connects to; the real service can't be had. It runs the socket.io 4 server (Engine.IO 4) at
// /dashboard-service/socket.io with the namespaces "/in" and "/passive", keeps the system model
// the agents report on "/in", sends pending commands to an agent on "/passive", records the
// agents' status updates for them, and stores the collectLogs uploads in a folder.
//
//   node server.js [port] [uploadDir]        (defaults: 8080 and ./uploads; listens on 127.0.0.1)
//
// HTTP, all under /dashboard-service:
//   GET  /systemModel                          the system model as JSON
//   POST /commands/<vxClientId>                body {"name":"…","parameters":{…}} -> {"id":"…"};
//                                              a collectLogs without parameters gets a fresh
//                                              folderName and token
//   POST /logupload/<folderName>               multipart upload from the agent (Bearer token)
//   GET  /logupload/<folderName>               {"files":[…],"complete":bool}
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const busboy = require('busboy');
const { Server } = require('socket.io');

const BASE = '/dashboard-service';
const METRIC = 'com.dravonor.synapse.systemModel';
const port = Number(process.argv[2] || process.env.PORT || 8080);
const uploadDir = path.resolve(process.argv[3] || process.env.UPLOAD_DIR || path.join(__dirname, 'uploads'));

const systemModel = { system: { vxclients: {} } };
const uploadFolders = {}; // folderName -> { token, files: [], complete }

// Objects merge key by key, anything else replaces; {"@update":"delete"} removes the key.
function merge(dest, src) {
  for (const [key, value] of Object.entries(src)) {
    if (value && typeof value === 'object' && value['@update'] === 'delete') delete dest[key];
    else if (value && typeof value === 'object' && !Array.isArray(value)) {
      if (!dest[key] || typeof dest[key] !== 'object' || Array.isArray(dest[key])) dest[key] = {};
      merge(dest[key], value);
    } else dest[key] = value;
  }
}

function vxClient(id) {
  return (systemModel.system.vxclients[id] = systemModel.system.vxclients[id] || {});
}

function commandMessage(vxClientId, commands) {
  return {
    version: 1,
    data: [{ metric: METRIC, timestamp: new Date().toISOString(), value: { system: { vxclients: { [vxClientId]: { commands } } } } }],
  };
}

function pendingCommands(vxClientId) {
  const commands = vxClient(vxClientId).commands || {};
  return Object.fromEntries(Object.entries(commands).filter(([, c]) => c.status === 'pending'));
}

function addCommand(vxClientId, name, parameters) {
  const id = crypto.randomUUID();
  if (name === 'collectLogs' && !parameters) {
    parameters = { folderName: `${vxClientId}_${Date.now()}`, token: crypto.randomBytes(16).toString('hex') };
  }
  parameters = parameters || {};
  if (name === 'collectLogs' && parameters.folderName && parameters.token) {
    uploadFolders[parameters.folderName] = { token: parameters.token, files: [], complete: false };
  }
  const command = { status: 'pending', name, parameters, created: new Date().toISOString() };
  merge(vxClient(vxClientId), { commands: { [id]: command } });
  io.of('/passive').to(vxClientId).emit('message', commandMessage(vxClientId, { [id]: command }));
  console.log(`command ${id} ${name} queued for ${vxClientId}`);
  return id;
}

// A relative upload path (either slash) kept inside the upload folder.
function safeRelativePath(name) {
  return name.split(/[\\/]+/).filter((p) => p && p !== '.' && p !== '..').join(path.sep);
}

function receiveUpload(req, res, folderName) {
  const folder = uploadFolders[folderName];
  if (!folder) return send(res, 404, { error: 'unknown upload folder' });
  if (req.headers.authorization !== `Bearer ${folder.token}`) return send(res, 401, { error: 'invalid token' });
  const folderPath = path.join(uploadDir, safeRelativePath(folderName));
  const writes = [];
  const received = [];
  let metadata = {};
  let isComplete = false;
  const bb = busboy({ headers: req.headers, preservePath: true });
  bb.on('file', (field, stream, info) => {
    const relative = safeRelativePath(info.filename || '');
    if (field !== 'uploadfiles' || !relative) return stream.resume();
    const target = path.join(folderPath, relative);
    fs.mkdirSync(path.dirname(target), { recursive: true });
    writes.push(new Promise((resolve, reject) => stream.pipe(fs.createWriteStream(target)).on('finish', resolve).on('error', reject)));
    received.push({ name: info.filename, target });
  });
  bb.on('field', (field, value) => {
    if (field === 'isComplete') isComplete = value === 'true';
    if (field === 'filesMetadata') metadata = JSON.parse(value);
  });
  bb.on('close', async () => {
    try {
      await Promise.all(writes);
      for (const file of received) {
        const modified = metadata[file.name] && Date.parse(metadata[file.name].modified);
        if (modified) fs.utimesSync(file.target, new Date(modified), new Date(modified));
        if (!folder.files.includes(file.name)) folder.files.push(file.name);
      }
      folder.complete = folder.complete || isComplete;
      console.log(`upload ${folderName}: ${received.map((f) => f.name).join(', ')}${isComplete ? ' (complete)' : ''}`);
      send(res, 200, { ok: true });
    } catch (e) {
      send(res, 500, { error: e.message });
    }
  });
  bb.on('error', (e) => send(res, 400, { error: e.message }));
  req.pipe(bb);
}

function send(res, status, body) {
  if (res.headersSent) return;
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

function readJson(req) {
  return new Promise((resolve, reject) => {
    let body = '';
    req.on('data', (chunk) => (body += chunk));
    req.on('end', () => { try { resolve(body ? JSON.parse(body) : {}); } catch (e) { reject(e); } });
  });
}

const httpServer = http.createServer(async (req, res) => {
  const url = new URL(req.url, 'http://localhost');
  const parts = url.pathname.startsWith(BASE + '/') ? url.pathname.slice(BASE.length + 1).split('/').map(decodeURIComponent) : [];
  try {
    if (req.method === 'GET' && parts[0] === 'systemModel') return send(res, 200, systemModel);
    if (req.method === 'POST' && parts[0] === 'commands' && parts[1]) {
      const body = await readJson(req);
      if (typeof body.name !== 'string') return send(res, 400, { error: 'name required' });
      return send(res, 200, { id: addCommand(parts[1], body.name, body.parameters) });
    }
    if (parts[0] === 'logupload' && parts[1]) {
      if (req.method === 'POST') return receiveUpload(req, res, parts[1]);
      const folder = uploadFolders[parts[1]];
      if (req.method === 'GET' && folder) return send(res, 200, { files: folder.files, complete: folder.complete });
    }
    send(res, 404, { error: 'not found' });
  } catch (e) {
    send(res, 400, { error: e.message });
  }
});

const io = new Server(httpServer, { path: BASE + '/socket.io' });

for (const ns of ['/in', '/passive']) {
  io.of(ns).use((socket, next) => {
    const { access, vxclientid } = socket.handshake.query;
    if (access !== 'vxagent' || !vxclientid) return next(new Error('access=vxagent and vxclientid required'));
    next();
  });
}

io.of('/in').on('connection', (socket) => {
  const id = socket.handshake.query.vxclientid;
  console.log(`vxclient ${id} connected on /in`);
  socket.on('message', (message) => {
    for (const item of (message && message.data) || []) {
      if (item.metric === METRIC && item.value) merge(systemModel, item.value);
    }
  });
  socket.on('disconnect', (reason) => console.log(`vxclient ${id} disconnected from /in: ${reason}`));
});

io.of('/passive').on('connection', (socket) => {
  const id = socket.handshake.query.vxclientid;
  socket.join(id);
  console.log(`vxclient ${id} connected on /passive`);
  const pending = pendingCommands(id);
  if (Object.keys(pending).length) socket.emit('message', commandMessage(id, pending));
});

httpServer.listen(port, '127.0.0.1', () => {
  console.log(`dashboard stand-in listening on http://127.0.0.1:${port}${BASE} (uploads in ${uploadDir})`);
});
