#!/usr/bin/env python3
"""Stand-in for the Steam Workshop web pages and the program's release server.

Serves, from workshop.json beside this file:
  /sharedfiles/filedetails/?id=N   an item page (title and "Required items" links) or a
                                   collection page, in the markup the program's parsers read
  /releases/<name>                 a release as JSON (tag_name, body, assets with browser_download_url)
  /download/<release>/<file>       a release asset
Usage: workshop_server.py [port]   (0 or none picks a free port; the port is printed first)
"""
import html, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'workshop.json'), encoding='utf-8'))
LINK = '/sharedfiles/filedetails/?id='


def item_page(item_id, item):
    required = ''.join(
        f'<a href="{LINK}{rid}" data-publishedfileid="{rid}"><div class="requiredItem">'
        f'{html.escape(DATA["items"].get(rid, {}).get("title", rid))}</div></a>' for rid in item['required'])
    section = f'<div class="requiredItemsContainer"><h2>Required items</h2>{required}</div>' if required else ''
    return (f'<html><head><title>Steam Workshop::{html.escape(item["title"])}</title></head><body>'
            f'<div class="workshopItemTitle">{html.escape(item["title"])}</div>{section}</body></html>')


def collection_page(coll):
    rows = ''.join(
        f'<div class="collectionItem"><a href="{LINK}{iid}"><div class="workshopItemTitle">'
        f'{html.escape(DATA["items"][iid]["title"])}</div></a></div>' for iid in coll['items'])
    return (f'<html><body><div class="collectionHeader"><div class="workshopItemTitle">'
            f'{html.escape(coll["title"])}</div></div>{rows}</body></html>')


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        parts = url.path.strip('/').split('/')
        if url.path == '/sharedfiles/filedetails/':
            item_id = parse_qs(url.query).get('id', [''])[0]
            if item_id in DATA['items']:
                return self.send(200, item_page(item_id, DATA['items'][item_id]), 'text/html')
            if item_id in DATA['collections']:
                return self.send(200, collection_page(DATA['collections'][item_id]), 'text/html')
        elif parts[0] == 'releases' and len(parts) == 2 and parts[1] in DATA['releases']:
            rel = DATA['releases'][parts[1]]
            host = self.headers.get('Host')
            assets = [{'name': n, 'browser_download_url': f'http://{host}/download/{parts[1]}/{n}'} for n in rel['assets']]
            body = {'tag_name': rel['tag_name'], 'body': rel['body'], 'assets': assets}
            return self.send(200, json.dumps(body), 'application/json')
        elif parts[0] == 'download' and len(parts) == 3 and parts[2] in DATA['releases'].get(parts[1], {}).get('assets', {}):
            return self.send(200, DATA['releases'][parts[1]]['assets'][parts[2]], 'application/octet-stream')
        self.send(404, 'not found', 'text/plain')

    def send(self, code, text, ctype):
        data = text.encode('utf-8')
        self.send_response(code)
        self.send_header('Content-Type', ctype + '; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
