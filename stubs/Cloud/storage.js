// The cloud stand-in's storage: npm s3rver (the S3 work), started as node storage.js DATA_FOLDER PORT, on 127.0.0.1 with
// its bucket "projects". Two things S3 does that s3rver 3.7.1 does not, which 002 needs:
// - https: 002 BelbevikProject.getS3PresignedUrl always asks for https addresses. A certificate for 127.0.0.1 is made
//   once in tls/ (openssl) and trusted by Mono for this user, as a development certificate is.
// - aws-chunked bodies: over https the AWS SDK signs an upload's body in chunks (STREAMING-AWS4-HMAC-SHA256-PAYLOAD);
//   S3 keeps the data without their frames and trailer, and so does this.
'use strict';
const { execSync } = require('child_process');
const fs = require('fs');
const os = require('os');
const path = require('path');
const { Transform } = require('stream');
const S3rver = require('s3rver');

const tls = path.join(__dirname, 'tls');
if (!fs.existsSync(path.join(tls, 'cert.pem'))) {
  fs.mkdirSync(tls, { recursive: true });
  execSync('openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1' +
    ' -keyout key.pem -out cert.pem', { cwd: tls, stdio: 'ignore' });
}
// Mono's trust store for this user (its TLS, BTLS, reads it) is an OpenSSL hashed folder: "<subject hash>.<n>" PEM
// files. The certificate is added there once, beside what is already trusted (cert-sync would drop the others).
const pem = fs.readFileSync(path.join(tls, 'cert.pem'), 'utf8').trim();
const trust = path.join(process.env.XDG_CONFIG_HOME || path.join(os.homedir(), '.config'), '.mono', 'new-certs', 'Trust');
const hash = execSync('openssl x509 -hash -noout -in cert.pem', { cwd: tls }).toString().trim();
fs.mkdirSync(trust, { recursive: true });
for (let n = 0; ; n++) {
  const file = path.join(trust, hash + '.' + n);
  if (!fs.existsSync(file)) {
    fs.writeFileSync(file, pem + '\n');
    break;
  }
  if (fs.readFileSync(file, 'utf8').includes(pem)) break;
}

/** The data of an aws-chunked body: each chunk is "size-in-hex;chunk-signature=...\r\n" data "\r\n"; the last one is
 * empty, and the trailer (the checksum's lines) after it is dropped. */
function unchunk() {
  let pending = Buffer.alloc(0);
  let size = -1; // the data bytes of the chunk being read; -1 while its header is, 0 once the last one is read
  return new Transform({
    transform(data, encoding, done) {
      pending = Buffer.concat([pending, data]);
      while (size !== 0) {
        if (size < 0) {
          const end = pending.indexOf('\r\n');
          if (end < 0) break;
          size = parseInt(pending.toString('latin1', 0, end).split(';')[0], 16);
          pending = pending.subarray(end + 2);
        }
        if (size === 0 || pending.length < size + 2) break;
        this.push(pending.subarray(0, size));
        pending = pending.subarray(size + 2);
        size = -1;
      }
      done();
    },
  });
}

const [directory, port] = process.argv.slice(2);
const server = new S3rver({
  directory, port: Number(port), address: '127.0.0.1', silent: true,
  key: fs.readFileSync(path.join(tls, 'key.pem')), cert: pem,
  configureBuckets: [{ name: 'projects', configs: [] }],
});
server.middleware.unshift((ctx, next) => {
  const headers = ctx.req.headers;
  if ((headers['x-amz-content-sha256'] || '').startsWith('STREAMING-')) {
    headers['content-length'] = headers['x-amz-decoded-content-length'];
    headers['content-encoding'] = (headers['content-encoding'] || '').split(',').filter(e => e.trim() !== 'aws-chunked').join(',');
    if (!headers['content-encoding']) delete headers['content-encoding'];
    const body = ctx.req.pipe(unchunk());
    ctx.req.pipe = (destination, options) => body.pipe(destination, options); // how s3rver's put and part read it
  }
  return next();
});
server.run().then(({ address, port }) => console.log('storage listening on https://%s:%d', address, port));
