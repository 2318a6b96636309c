#!/usr/bin/env python3
"""Stand-in for the two Google pages that GTrends reads, the trends page and the custom search
page, which can't be reached here. It is an HTTP proxy on 127.0.0.1, so the program's URLs stay
as they are: run the program with http_proxy=http://127.0.0.1:PORT. Its answers are computed
from two data files, read at every request:
  searches file: one search a line; the trends page draws a bar for each of the two terms, its
                 width the term's count of equal lines (case-insensitive) against the larger one.
  pages file:    one web page a line; the search page counts the lines holding the keyword.
With --limit N, every request after the first N gets the 403 page of a blocked client.

    python3 stubs/google.py [--port 8089] [--searches FILE] [--pages FILE] [--limit N]
"""
import argparse
import html
import os
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))


def read_lines(path):
    with open(path, encoding="utf-8") as f:
        return [line.strip().lower() for line in f]


def trends_page(query, searches):
    terms = [t.strip().strip('"') for t in query.split(",", 1)]
    lines = read_lines(searches)
    counts = [lines.count(t.lower()) for t in terms]
    body = ["<html><head><title>Google Trends</title></head><body>"]
    top = max(counts)
    if top > 0:
        body.append("<b>English</b>")
        for term, count in zip(terms, counts):
            width = int(count * 100.0 / top + 0.5)
            body.append("<td>%s</td>" % html.escape(term))
            body.append("<td><table class=bar width=%d height=10><tr><td></td></tr></table></td>" % width)
    return body + ["</body></html>"]


def search_page(query, pages):
    keyword = query.strip('"')
    n = sum(1 for line in read_lines(pages) if keyword.lower() in line)
    body = ["<html><head><title>Google Custom Search</title></head><body>"]
    if n > 0:
        about = "of" if n <= 10 else "of about"
        body.append("Results <b>1</b> - <b>%d</b> %s <b>%s</b> for <b>%s</b>"
                    % (min(10, n), about, "{:,}".format(n), html.escape(keyword)))
    return body + ["</body></html>"]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.server.requests += 1
        url = urlsplit(self.path)
        query = parse_qs(url.query).get("q", [""])[0]
        args = self.server.args
        if args.limit is not None and self.server.requests > args.limit:
            body = ["<html><head>", "<title>403 Forbidden</title>", "</head><body>Forbidden</body></html>"]
        elif url.path == "/trends":
            body = trends_page(query, args.searches)
        elif url.path == "/custom":
            body = search_page(query, args.pages)
        else:
            self.send_error(404)
            return
        data = "\n".join(body).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the trends and search pages.")
    parser.add_argument("--port", type=int, default=8089)
    parser.add_argument("--searches", default=os.path.join(HERE, "searches.txt"))
    parser.add_argument("--pages", default=os.path.join(HERE, "pages.txt"))
    parser.add_argument("--limit", type=int)
    args = parser.parse_args()
    server = HTTPServer(("127.0.0.1", args.port), Handler)
    server.requests = 0
    server.args = args
    server.serve_forever()


if __name__ == "__main__":
    main()
