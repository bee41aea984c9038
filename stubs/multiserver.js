// Stand-in for the SmartScripting Bridge local server (multiserver.js), used off Windows only.
// It listens over HTTPS on 127.0.0.1 on the first free pair of a WaSeco and a SecoWa port and
// answers the two calls the connection helper makes, through the authorization checker beside it.
'use strict';
const fs = require('fs');
const path = require('path');
const https = require('https');
const { execFile, execFileSync } = require('child_process');

const config = Object.assign({ WaSecoStartingPort: 20000, SecoWaStartingPort: 21000, MaxAttempts: 500 },
    fs.existsSync(path.join(__dirname, 'multiserver.conf.json')) ? JSON.parse(fs.readFileSync(path.join(__dirname, 'multiserver.conf.json'), 'utf8')) : {});

const certDir = path.join(__dirname, 'cert');
if (!fs.existsSync(path.join(certDir, 'cert.pem'))) {
    fs.mkdirSync(certDir, { recursive: true });
    execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '365', '-subj', '/CN=localhost',
        '-keyout', path.join(certDir, 'key.pem'), '-out', path.join(certDir, 'cert.pem')], { stdio: 'ignore' });
    // Every user's bridge runs from this one folder and reads the same certificate.
    fs.chmodSync(path.join(certDir, 'key.pem'), 0o644);
}
const tls = { key: fs.readFileSync(path.join(certDir, 'key.pem')), cert: fs.readFileSync(path.join(certDir, 'cert.pem')) };

function runChecker(args, callback) {
    const checker = path.join(__dirname, 'Syrotec.Smartscripting.Customization.Sdk.AuthorizationChecker.exe');
    const [file, fileArgs] = process.platform === 'win32' ? [checker, args] : ['mono', [checker].concat(args)];
    execFile(file, fileArgs, { cwd: __dirname, env: Object.assign({}, process.env, { MONO_IOMAP: 'all' }) },
        (error, stdout) => callback(error ? JSON.stringify({ status: false, message: error.message }) : stdout));
}

function handle(request, response) {
    let body = '';
    request.on('data', chunk => body += chunk);
    request.on('end', () => {
        const reply = text => response.writeHead(200, { 'Content-Type': 'application/json' }).end(text);
        if (request.method === 'GET' && request.url === '/checkservice') {
            runChecker(['USEROWNER'], output => {
                let user = '';
                try { user = JSON.parse(output).userOwnerEncrypted; } catch (e) { }
                reply(JSON.stringify({ service: 'smartscripting', user: user }));
            });
        } else if (request.method === 'POST' && request.url === '/checkprocessid') {
            const processId = new URLSearchParams(body).get('processId');
            if (!/^\d+$/.test(processId || '')) {
                reply(JSON.stringify({ status: false, message: 'processId is missing' }));
            } else {
                runChecker(['PROCESSOWNER', processId], reply);
            }
        } else {
            response.writeHead(404).end();
        }
    });
}

function listen(port) {
    return new Promise((resolve, reject) => {
        const server = https.createServer(tls, handle);
        server.once('error', reject);
        server.listen(port, '127.0.0.1', () => resolve(server));
    });
}

async function start() {
    for (let i = 0; i <= config.MaxAttempts; i++) {
        const servers = await Promise.allSettled([listen(config.WaSecoStartingPort + i), listen(config.SecoWaStartingPort + i)]);
        if (servers.every(s => s.status === 'fulfilled')) {
            return;
        }
        servers.filter(s => s.status === 'fulfilled').forEach(s => s.value.close());
    }
    console.error('No free port pair found');
    process.exit(1);
}

start();
