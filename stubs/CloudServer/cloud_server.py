#!/usr/bin/env python3
"""Stand-in for the cloud services that can't be had here: the Dropbox API (OAuth 1), the Telekom
media center (discovery, OAuth 2), OneDrive, Google Drive, their sign-in and token pages, and the
relay pages that keep a sign-in code for the program to poll. It serves, on 127.0.0.1 only, the
endpoints that src/Util/CloudDropbox.cs, CloudTelekom.cs, CloudMicrosoft.cs and CloudGoogle.cs
call, each under its original host as the first path segment (stubs/CloudRedirect sends
https://HOST/PATH to http://127.0.0.1:PORT/HOST/PATH).

Files pushed are stored in DIR, one folder per service, and listed with their size and time on
disk. A visit to an authorize page counts as the user's approval. Access tokens are checked by the
file endpoints and expire after LIFETIME seconds; refresh tokens don't expire.

usage: cloud_server.py PORT [DIR [LIFETIME]]
  PORT 0 takes any free port; the first line printed is the port taken.
  DIR defaults to a new temporary folder, LIFETIME to 3600.
"""
import hashlib
import json
import os
import re
import secrets
import sys
import tempfile
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote

LOCK = threading.Lock()
TOKENS = {}     # token -> dict(service, kind, client, secret, expires, approved, consumer, redirect)
RELAY = {}      # (relay page, service name, guid) -> code
ROOT = ''
LIFETIME = 3600

TELEKOM = 'https://gateway.plone.telekom.com/plone/dlsn/rest'
TELEKOM_REALM = 'dlsnplone'
ONEDRIVE = 'https://api.onedrive.com/v1.0'
DRIVE = 'https://www.googleapis.com/drive/v2'


class Reply(Exception):
    def __init__(self, status, body=b'', ctype='application/json', headers=None):
        super().__init__(status)
        if isinstance(body, (dict, list)):
            body = json.dumps(body)
        if isinstance(body, str):
            body = body.encode('utf-8')
        self.status, self.body, self.ctype, self.headers = status, body, ctype, headers or {}


def fail(status, message):
    raise Reply(status, {'error': message})


def new_token(**values):
    token = secrets.token_hex(16)
    with LOCK:
        TOKENS[token] = values
    return token


def service_dir(service):
    path = os.path.join(ROOT, service)
    os.makedirs(path, exist_ok=True)
    return path


def item_id(service, relpath):
    return hashlib.sha1((service + ':' + relpath).encode('utf-8')).hexdigest()[:16]


def file_path(service, name):
    if not name or '/' in name or name in ('.', '..'):
        fail(400, 'bad file name')
    return os.path.join(service_dir(service), name)


def write_file(path, data):
    tmp = path + '.part'
    with open(tmp, 'wb') as f:
        f.write(data)
    os.replace(tmp, path)


def read_file(path):
    if not os.path.isfile(path):
        fail(404, 'file not found')
    with open(path, 'rb') as f:
        raise Reply(200, f.read(), 'application/octet-stream')


def utc(path, fmt):
    return time.strftime(fmt, time.gmtime(os.path.getmtime(path)))


def iso_ms(path):
    mtime = os.path.getmtime(path)
    return time.strftime('%Y-%m-%dT%H:%M:%S', time.gmtime(mtime)) + '.%03dZ' % (int(mtime * 1000) % 1000)


def multipart(ctype, body):
    """Parts of a multipart body as (headers text, content) pairs."""
    m = re.search(r'boundary="?([^";]+)"?', ctype or '')
    if not m:
        fail(400, 'multipart body expected')
    delimiter = b'--' + m.group(1).encode('latin-1')
    parts = []
    for chunk in (b'\r\n' + body).split(b'\r\n' + delimiter)[1:]:
        if chunk.startswith(b'--'):
            break
        head, _, content = chunk[2:].partition(b'\r\n\r\n')
        parts.append((head.decode('utf-8', 'replace'), content))
    return parts


# ---- OAuth 2: authorize page, token endpoint, bearer check (Telekom, Microsoft, Google) ----

def oauth2_authorize(service, q):
    client, redirect = q.get('client_id'), q.get('redirect_uri')
    if client is None or not redirect or q.get('response_type') != 'code':
        fail(400, 'invalid_request')
    code = new_token(service=service, kind='code', client=client, redirect=redirect)
    location = redirect + ('&' if '?' in redirect else '?') + 'code=' + code
    if 'state' in q:
        location += '&state=' + quote(q['state'], safe='')
    raise Reply(302, 'approved', 'text/plain', {'Location': location})


def oauth2_tokens(service, form):
    grant, client = form.get('grant_type'), form.get('client_id')
    with LOCK:
        if grant == 'authorization_code':
            entry = TOKENS.pop(form.get('code', ''), None)
            ok = entry and entry['kind'] == 'code' and entry['redirect'] == form.get('redirect_uri')
            refresh = secrets.token_hex(16)
        elif grant == 'refresh_token':
            refresh = form.get('refresh_token', '')
            entry = TOKENS.get(refresh)
            ok = entry and entry['kind'] == 'refresh'
        else:
            fail(400, 'unsupported_grant_type')
        if not ok or entry['service'] != service or entry['client'] != client:
            fail(400, 'invalid_grant')
        access = secrets.token_hex(16)
        TOKENS[access] = dict(service=service, kind='access', expires=time.time() + LIFETIME)
        TOKENS[refresh] = dict(service=service, kind='refresh', client=client)
    raise Reply(200, {'access_token': access, 'refresh_token': refresh, 'expires_in': LIFETIME,
                      'token_type': 'bearer', 'scope': form.get('scope', '')})


def check_access(service, token):
    with LOCK:
        entry = TOKENS.get(token or '')
        if not entry or entry['kind'] != 'access' or entry['service'] != service:
            fail(401, 'invalid_token')
        if entry['expires'] <= time.time():
            fail(401, 'expired_token')


def check_bearer(service, headers):
    m = re.match(r'(?i)bearer\s+(\S+)$', headers.get('Authorization', ''))
    check_access(service, m and m.group(1))


# ---- Relay pages: keep the code that the authorize page passed on, for the program to poll ----

def relay(page, q):
    service, guid = q.get('servicename', ''), q.get('guid')
    if guid is None and 'state' in q:
        guid = parse_qs(q['state']).get('guid', [None])[0]
    key = (page, service, guid or '')
    action = q.get('action')
    with LOCK:
        if action == 'save' and q.get('code'):
            RELAY[key] = q['code']
            raise Reply(200, 'The sign-in is done; this page can be closed.', 'text/plain')
        if action == 'get':
            code = RELAY.get(key)
            raise Reply(200, {'status': 'ok', 'result': {'code': code} if code else None})
        if action == 'reset':
            RELAY.pop(key, None)
            raise Reply(200, {'status': 'ok'})
    fail(400, 'unknown action')


# ---- Dropbox (OAuth 1, PLAINTEXT signature) ----

def dropbox_signed(q, kinds):
    """The token entry of a signed request, or with kinds None its consumer secret; the signature
    is consumer secret & token secret."""
    consumer, _, secret = q.get('oauth_signature', '').partition('&')
    if q.get('oauth_signature_method') != 'PLAINTEXT' or not q.get('oauth_consumer_key'):
        fail(401, 'bad signature')
    if kinds is None:
        return consumer
    with LOCK:
        entry = TOKENS.get(q.get('oauth_token', ''))
    if (not entry or entry['service'] != 'dropbox' or entry['kind'] not in kinds
            or entry['client'] != q['oauth_consumer_key'] or entry['consumer'] != consumer
            or unquote(secret) != entry['secret']):
        fail(401, 'invalid token')
    return entry


def dropbox_token_reply(kind, client, consumer, approved=False):
    secret = secrets.token_hex(8)
    token = new_token(service='dropbox', kind=kind, client=client, consumer=consumer,
                      secret=secret, approved=approved)
    raise Reply(200, 'oauth_token_secret=%s&oauth_token=%s' % (secret, token), 'text/plain')


def dropbox_meta(path, name):
    return {'path': '/' + name, 'is_dir': False, 'bytes': os.path.getsize(path),
            'size': '%d bytes' % os.path.getsize(path), 'root': 'app_folder',
            'modified': utc(path, '%a, %d %b %Y %H:%M:%S +0000'),
            'rev': '%x' % int(os.path.getmtime(path) * 1000)}


def dropbox(host, method, path, q, body, headers):
    if host == 'api.dropbox.com' and path == '/1/oauth/request_token':
        dropbox_token_reply('request', q.get('oauth_consumer_key'), dropbox_signed(q, None))
    if host == 'www.dropbox.com' and path == '/1/oauth/authorize':
        with LOCK:
            entry = TOKENS.get(q.get('oauth_token', ''))
            if not entry or entry['kind'] != 'request':
                fail(400, 'unknown request token')
            entry['approved'] = True
        raise Reply(200, 'The application is now allowed to use its Dropbox folder.', 'text/plain')
    if host == 'api.dropbox.com' and path == '/1/oauth/access_token':
        entry = dropbox_signed(q, ('request',))
        if not entry['approved']:
            fail(401, 'request token not authorized')
        with LOCK:
            TOKENS.pop(q['oauth_token'], None)
        dropbox_token_reply('access', entry['client'], entry['consumer'], True)
    dropbox_signed(q, ('access',))
    if host == 'api.dropbox.com' and path == '/1/metadata/sandbox/':
        folder = service_dir('dropbox')
        contents = [dropbox_meta(os.path.join(folder, n), n) for n in sorted(os.listdir(folder))
                    if not n.endswith('.part')]
        raise Reply(200, {'path': '/', 'is_dir': True, 'root': 'app_folder', 'contents': contents})
    m = re.match(r'/1/(files_put|files)/sandbox/([^/]+)$', path)
    if host == 'api-content.dropbox.com' and m:
        name = unquote(m.group(2))
        target = file_path('dropbox', name)
        if m.group(1) == 'files':
            read_file(target)
        if method not in ('PUT', 'POST'):
            fail(405, 'method not allowed')
        write_file(target, body)
        raise Reply(200, dropbox_meta(target, name))
    fail(404, 'not found')


# ---- Telekom media center ----

def telekom_folders():
    """Folder id -> folder path below the Telekom root; "0" is the root."""
    root = service_dir('telekom')
    folders = {'0': root}
    for name in os.listdir(root):
        if os.path.isdir(os.path.join(root, name)):
            folders[item_id('telekom', name + '/')] = os.path.join(root, name)
    return folders


def telekom_item(folder_id, folder, name):
    path = os.path.join(folder, name)
    rel = os.path.relpath(path, service_dir('telekom'))
    if os.path.isdir(path):
        fid = item_id('telekom', rel + '/')
        return {'type': 'folder', 'name': name, 'id': fid, 'uri': TELEKOM + '/folder/' + fid,
                'parentUri': TELEKOM + '/folder/' + folder_id}
    fid = item_id('telekom', rel)
    return {'type': 'file', 'name': name, 'id': fid, 'size': os.path.getsize(path),
            'lastModifiedAt': utc(path, '%Y-%m-%dT%H:%M:%S+00:00'),
            'uri': TELEKOM + '/file/' + fid, 'downloadUri': TELEKOM + '/file/' + fid,
            'parentUri': TELEKOM + '/folder/' + folder_id}


def telekom(method, path, query, q, body, headers):
    path = path[len('/plone/dlsn/rest'):] if path.startswith('/plone/dlsn/rest/') else ''
    if path == '/discovery':
        raise Reply(200, {'links': {
            'authnz.oauth2.authorize': TELEKOM + '/oauth2/authorize',
            'authnz.oauth2.tokens': TELEKOM + '/oauth2/tokens',
            'authnz.realm': TELEKOM_REALM,
            'res.folder': TELEKOM + '/folder',
            'res.upload': TELEKOM + '/upload'}})
    if path == '/oauth2/authorize':
        oauth2_authorize('telekom', q)
    if path == '/oauth2/tokens' and method == 'POST':
        oauth2_tokens('telekom', form_of(body))
    m = re.match(r'TAuth realm=([^,]*),tauth_token=(\S+)$', headers.get('Authorization', ''))
    if not m or m.group(1) != TELEKOM_REALM:
        fail(401, 'invalid_token')
    check_access('telekom', m.group(2))
    folders = telekom_folders()
    m = re.match(r'/folder/?([0-9a-f]*)$', path)
    if m and method == 'GET':
        fid = m.group(1) or (query[len('folder/'):] if query.startswith('folder/') else '')
        if fid not in folders:
            fail(404, 'folder not found')
        raise Reply(200, {'list': [telekom_item(fid, folders[fid], n)
                                   for n in sorted(os.listdir(folders[fid])) if not n.endswith('.part')]})
    if path == '/folder/' and method == 'POST':
        name = json.loads(body.decode('utf-8'))['name']
        os.makedirs(os.path.join(folders['0'], name.replace('/', '_')), exist_ok=True)
        raise Reply(201, telekom_item('0', folders['0'], name.replace('/', '_')))
    m = re.match(r'/upload/folder/([0-9a-f]+)$', path)
    if m and method == 'POST':
        if m.group(1) not in folders:
            fail(404, 'folder not found')
        for head, content in multipart(headers.get('Content-Type'), body):
            f = re.search(r'name="file";\s*filename="([^"]+)"', head)
            if f:
                *subfolders, name = f.group(1).split('/')
                folder = os.path.join(folders[m.group(1)], *subfolders)
                os.makedirs(folder, exist_ok=True)
                target = os.path.join(folder, name)
                write_file(target, content)
                fid = m.group(1) if not subfolders else item_id('telekom', '/'.join(subfolders) + '/')
                raise Reply(201, telekom_item(fid, folder, name))
        fail(400, 'no file part')
    m = re.match(r'/file/([0-9a-f]+)$', path)
    if m and method == 'GET':
        for folder in folders.values():
            for name in os.listdir(folder):
                if item_id('telekom', os.path.relpath(os.path.join(folder, name), folders['0'])) == m.group(1):
                    read_file(os.path.join(folder, name))
        fail(404, 'file not found')
    fail(404, 'not found')


# ---- OneDrive ----

def onedrive_item(path, name):
    fid = item_id('microsoft', name)
    return {'id': fid, 'name': name, 'size': os.path.getsize(path), 'file': {},
            'lastModifiedDateTime': iso_ms(path),
            '@content.downloadUrl': ONEDRIVE + '/drive/items/' + fid + '/content'}


def onedrive(method, path, headers, body):
    check_bearer('microsoft', headers)
    folder = service_dir('microsoft')
    if path == '/v1.0/drive/special/approot/children' and method == 'GET':
        raise Reply(200, {'value': [onedrive_item(os.path.join(folder, n), n)
                                    for n in sorted(os.listdir(folder)) if not n.endswith('.part')]})
    m = re.match(r'/v1\.0/drive/special/approot:/([^/:]+)(:/content)?$', path)
    if m:
        name = unquote(m.group(1))
        target = file_path('microsoft', name)
        if m.group(2) and method == 'PUT':
            write_file(target, body)
            raise Reply(200, onedrive_item(target, name))
        if not m.group(2) and method == 'GET':
            if not os.path.isfile(target):
                raise Reply(404, {'error': {'code': 'itemNotFound', 'message': 'Item does not exist'}})
            raise Reply(200, onedrive_item(target, name))
    m = re.match(r'/v1\.0/drive/items/([0-9a-f]+)/content$', path)
    if m and method == 'GET':
        for name in os.listdir(folder):
            if item_id('microsoft', name) == m.group(1):
                read_file(os.path.join(folder, name))
        fail(404, 'itemNotFound')
    fail(404, 'not found')


# ---- Google Drive ----

def drive_item(path, name):
    fid = item_id('google', name)
    return {'kind': 'drive#file', 'id': fid, 'title': name,
            'fileExtension': name.rpartition('.')[2] if '.' in name else '',
            'fileSize': str(os.path.getsize(path)), 'modifiedDate': iso_ms(path),
            'webContentLink': DRIVE + '/files/' + fid + '?alt=media'}


def drive(method, path, q, headers, body):
    check_bearer('google', headers)
    folder = service_dir('google')
    names = {item_id('google', n): n for n in os.listdir(folder) if not n.endswith('.part')}
    if path == '/drive/v2/files' and method == 'GET':
        raise Reply(200, {'kind': 'drive#fileList',
                          'items': [drive_item(os.path.join(folder, n), n) for n in sorted(names.values())]})
    m = re.match(r'/drive/v2/files/([0-9a-f]+)$', path)
    if m and method == 'GET' and q.get('alt') == 'media':
        if m.group(1) not in names:
            fail(404, 'file not found')
        read_file(os.path.join(folder, names[m.group(1)]))
    m = re.match(r'/upload/drive/v2/files(?:/([0-9a-f]+))?$', path)
    if m and q.get('uploadType') == 'multipart' and method == ('PUT' if m.group(1) else 'POST'):
        parts = multipart(headers.get('Content-Type'), body)
        if len(parts) != 2:
            fail(400, 'metadata and content expected')
        if m.group(1):
            if m.group(1) not in names:
                fail(404, 'file not found')
            name = names[m.group(1)]
        else:
            name = json.loads(parts[0][1].decode('utf-8'))['title']
        target = file_path('google', name)
        write_file(target, parts[1][1])
        raise Reply(200, drive_item(target, name))
    fail(404, 'not found')


# ---- HTTP ----

def form_of(body):
    return {k: v[0] for k, v in parse_qs(body.decode('utf-8'), keep_blank_values=True).items()}


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def handle(self):
        try:
            super().handle()
        except ConnectionError:
            pass

    def do_GET(self):
        self.serve('GET')

    def do_POST(self):
        self.serve('POST')

    def do_PUT(self):
        self.serve('PUT')

    def read_body(self):
        if self.headers.get('Transfer-Encoding', '').lower() == 'chunked':
            data = b''
            while True:
                size = int(self.rfile.readline().split(b';')[0], 16)
                data += self.rfile.read(size)
                self.rfile.readline()
                if size == 0:
                    return data
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def serve(self, method):
        body = self.read_body()
        host, _, rest = self.path.lstrip('/').partition('/')
        path, _, query = ('/' + rest).partition('?')
        q = form_of(query.encode('utf-8'))
        try:
            if host in ('api.dropbox.com', 'www.dropbox.com', 'api-content.dropbox.com'):
                dropbox(host, method, path, q, body, self.headers)
            elif host == 'gateway.plone.telekom.com':
                telekom(method, path, query, q, body, self.headers)
            elif host in ('extauth.example', 'auth-relay.example') and method == 'GET':
                relay(host + path, q)
            elif host == 'login.live.com' and path == '/oauth20_authorize.srf':
                oauth2_authorize('microsoft', q)
            elif host == 'login.live.com' and path == '/oauth20_token.srf' and method == 'POST':
                oauth2_tokens('microsoft', form_of(body))
            elif host == 'api.onedrive.com':
                onedrive(method, path, self.headers, body)
            elif host == 'accounts.google.com' and path == '/o/oauth2/auth':
                oauth2_authorize('google', q)
            elif host == 'accounts.google.com' and path == '/o/oauth2/token' and method == 'POST':
                oauth2_tokens('google', form_of(body))
            elif host == 'www.googleapis.com':
                drive(method, path, q, self.headers, body)
            fail(404, 'not found')
        except Reply as reply:
            r = reply
        except (ValueError, KeyError, IndexError) as e:
            r = Reply(400, {'error': 'bad request: %r' % e})
        self.send_response(r.status)
        self.send_header('Content-Type', r.ctype)
        self.send_header('Content-Length', str(len(r.body)))
        for k, v in r.headers.items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(r.body)


def main():
    global ROOT, LIFETIME
    args = sys.argv[1:]
    if not 1 <= len(args) <= 3:
        sys.exit(__doc__)
    ROOT = os.path.abspath(args[1]) if len(args) > 1 else tempfile.mkdtemp(prefix='cloud-standin-')
    LIFETIME = int(args[2]) if len(args) > 2 else 3600
    os.makedirs(ROOT, exist_ok=True)
    server = ThreadingHTTPServer(('127.0.0.1', int(args[0])), Handler)
    server.daemon_threads = True
    print(server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
