#!/usr/bin/env python3
"""List the localization keys the C# sources pass to Loc/LocText, and check the resx files.

  python3 tests/Cyvobex.Tests/Localization/list_keys.py            # every key, one JSON string a line
  python3 tests/Cyvobex.Tests/Localization/list_keys.py --missing  # keys without an en / zh-Hant entry (exit 1 if any)
  python3 tests/Cyvobex.Tests/Localization/list_keys.py --add new.json
      # new.json = {"source key": "English text", ...}: writes the English entries and, for English
      # keys it lacks, the Traditional Chinese ones (opencc s2twp of the key + TW_FIXES) into the two resx
      # files, sorted; entries for keys no source uses any more are dropped.

The key is the runtime string: escapes (\\n, \\", \\uXXXX) and verbatim @"..." strings are decoded.
"""
import json, os, re, subprocess, sys
import xml.etree.ElementTree as ET

ROOT = os.path.abspath(os.path.join(os.path.dirname(__file__), '..', '..', '..'))
SOURCES = ['001_CyvobexCore', '002_CyvobexApp']
RESX_DIR = os.path.join(ROOT, '001_CyvobexCore', 'src', 'Cyvobex.Core', 'Localization')
LANGS = ['en', 'zh-Hant']
SIMPLE = {'n': '\n', 't': '\t', 'r': '\r', '0': '\0', 'a': '\a', 'b': '\b', 'f': '\f', 'v': '\v',
          '"': '"', "'": "'", '\\': '\\', 'e': '\x1b'}


def tokens(src):
    """Yields (kind, value): 'id' identifiers, 'str' plain/verbatim literals (decoded), 'p' punctuation,
    'x' interpolated or raw literals (not keys). Comments and char literals are skipped."""
    i, n = 0, len(src)
    while i < n:
        c = src[i]
        if c.isspace():
            i += 1
        elif src.startswith('//', i):
            j = src.find('\n', i)
            i = n if j < 0 else j
        elif src.startswith('/*', i):
            i = src.find('*/', i + 2) + 2 if src.find('*/', i + 2) >= 0 else n
        elif src.startswith('"""', i) or re.match(r'\$+"""', src[i:i + 8]):
            q = re.match(r'\$*("{3,})', src[i:]).group(1)
            i = src.find(q, i + src[i:].index('"') + len(q)) + len(q)
            yield 'x', None
        elif re.match(r'(\$@|@\$|@|\$)?"', src[i:i + 3]):
            prefix = re.match(r'(\$@|@\$|@|\$)?', src[i:]).group(0)
            verbatim, interp = '@' in prefix, '$' in prefix
            i += len(prefix) + 1
            out, depth = [], 0
            while True:
                ch = src[i]
                if interp and ch == '{' and src[i:i + 2] != '{{' or depth and ch == '{':
                    depth += 1
                elif depth and ch == '}':
                    depth -= 1
                elif interp and src[i:i + 2] in ('{{', '}}') and not depth:
                    out.append(ch); i += 2; continue
                elif depth:
                    pass
                elif verbatim and ch == '"':
                    if src[i:i + 2] == '""':
                        out.append('"'); i += 2; continue
                    i += 1; break
                elif not verbatim and ch == '"':
                    i += 1; break
                elif not verbatim and ch == '\\':
                    e = src[i + 1]
                    if e == 'u':
                        out.append(chr(int(src[i + 2:i + 6], 16))); i += 6; continue
                    if e == 'U':
                        out.append(chr(int(src[i + 2:i + 10], 16))); i += 10; continue
                    if e == 'x':
                        m = re.match(r'[0-9a-fA-F]{1,4}', src[i + 2:])
                        out.append(chr(int(m.group(0), 16))); i += 2 + len(m.group(0)); continue
                    out.append(SIMPLE[e]); i += 2; continue
                else:
                    out.append(ch)
                i += 1
            yield ('x', None) if interp else ('str', ''.join(out))
        elif c == "'":
            m = re.match(r"'(\\.[^']*|[^'\\])'", src[i:])
            i += len(m.group(0)) if m else 1
            yield 'p', "'"
        elif c.isalnum() or c == '_' or c == '@':
            m = re.match(r'@?\w+', src[i:])
            i += len(m.group(0))
            yield 'id', m.group(0)
        else:
            i += 1
            yield 'p', c


def calls(path):
    """The key of each L/Lf call whose first argument is a literal or a sum of literals;
    a call with another first argument is reported on stderr."""
    with open(path, encoding='utf-8-sig') as f:
        toks = list(tokens(f.read()))
    for k in range(len(toks) - 2):
        kind, val = toks[k]
        if kind != 'id' or val not in ('L', 'Lf') or toks[k + 1] != ('p', '('):
            continue
        if k and toks[k - 1] == ('p', '.') and toks[k - 2][1] not in ('Loc', 'LocText'):
            continue
        if k and toks[k - 1][0] == 'id' and toks[k - 1][1] not in ('return', 'await', 'new', 'else', 'in'):
            continue  # a declaration: string L(string key)
        j, parts = k + 2, []
        while toks[j][0] == 'str':
            parts.append(toks[j][1])
            if toks[j + 1] != ('p', '+') or toks[j + 2][0] != 'str':
                break
            j += 2
        if parts and toks[j + 1] in (('p', ','), ('p', ')')):
            yield ''.join(parts)
        elif os.path.dirname(path) != RESX_DIR:
            print(f'{os.path.relpath(path, ROOT)}: {val}( with a non-literal key', file=sys.stderr)


def source_keys():
    keys = {'、'}  # Loc.LList joins with L("、")
    for top in SOURCES:
        for d, dirs, files in os.walk(os.path.join(ROOT, top)):
            dirs[:] = [x for x in dirs if x not in ('bin', 'obj', 'artifacts')]
            for name in files:
                if name.endswith('.cs'):
                    keys.update(calls(os.path.join(d, name)))
    return sorted(keys)


def resx_path(lang):
    return os.path.join(RESX_DIR, f'Strings.{lang}.resx' if lang else 'Strings.resx')


def read_resx(lang):
    if not os.path.exists(resx_path(lang)):
        return {}
    return {d.get('name'): d.findtext('value') or '' for d in ET.parse(resx_path(lang)).getroot().iter('data')}


HEADER = '''<?xml version="1.0" encoding="utf-8"?>
<root>
  <resheader name="resmimetype"><value>text/microsoft-resx</value></resheader>
  <resheader name="version"><value>2.0</value></resheader>
  <resheader name="reader"><value>System.Resources.ResXResourceReader, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</value></resheader>
  <resheader name="writer"><value>System.Resources.ResXResourceWriter, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</value></resheader>
'''


def esc(text, attr=False):
    text = text.replace('&', '&amp;').replace('<', '&lt;').replace('>', '&gt;')
    return text.replace('"', '&quot;').replace('\n', '&#10;').replace('\r', '&#13;') if attr else text


def write_resx(lang, entries):
    with open(resx_path(lang), 'w', encoding='utf-8', newline='\n') as f:
        f.write(HEADER)
        for key in sorted(entries):
            f.write(f'  <data name="{esc(key, True)}" xml:space="preserve"><value>{esc(entries[key])}</value></data>\n')
        f.write('</root>\n')


# Taiwan UI wording opencc's s2twp does not give (Windows zh-TW terms), applied after it.
TW_FIXES = [('專案', '項目'), ('程序號', '處理程序 ID'), ('影象', '影像'), ('影片擴充套件', '視訊延伸模組'),
            ('擴充套件', '延伸模組'), ('引數', '參數'), ('訪問許可權', '存取權限'), ('許可權', '權限'), ('映象', '鏡像'),
            ('響應', '回應'), ('反饋', '回饋'), ('回收站', '資源回收筒'), ('資源管理器', '檔案總管'),
            ('任務管理器', '工作管理員'), ('任務', '工作'), ('幫助', '說明'), ('桌面桌布', '桌面背景'), ('當前', '目前'),
            ('幻燈片', '投影片'), ('全屏', '全螢幕'), ('U 盤', '隨身碟'), ('網盤', '網路硬碟'), ('雲盤', '雲端硬碟'),
            ('網路盤', '網路磁碟機'), ('網路驅動器', '網路磁碟機'), ('本地磁碟', '本機磁碟'), ('訪問', '存取'),
            ('新建', '新增'), ('撤銷', '復原'), ('不復制', '不複製'), ('快捷方式式的聯接', '捷徑式的連接'),
            ('批處理', '批次處理'), ('回車', '按 Enter '), ('搜索', '搜尋'), ('在微軟商店中', '在 Microsoft Store 中'), ('從微軟商店', '從 Microsoft Store '),
            ('後臺', '背景'), ('更新源', '更新來源'), ('複用', '重複使用'), ('支付資訊', '付款資訊'), ('訂單號', '訂單編號'),
            ('個性化', '個人化'), ('始終使用', '一律使用'), ('截幀', '擷取畫面'), ('超時', '逾時'), ('探測', '偵測'),
            ('選中', '選取'), ('簽名校驗', '簽章驗證'), ('安裝包', '安裝程式'), ('自帶', '內建'),
            ('其他應用', '其他應用程式'), ('此應用', '此應用程式'), ('預設應用', '預設應用程式'), ('應用模式', '應用程式模式'), ('應用調整', '套用調整'), ('▸ 應用 ▸', '▸ 應用程式 ▸'),
            ('質量', '品質'), ('“查詢”', '“尋找”'), ('畫素', '像素'), ('正則表示式', '規則運算式'), ('示例', '範例'),
            ('單詞', '單字'), ('檢測', '偵測')]
TW_WHOLE = {'应用': '套用', '查找': '尋找', '列表(_L)': '清單(_L)', '升序': '遞增', '降序': '遞減', '此电脑': '本機', '字号': '字型大小'}


def to_traditional(texts):
    out = subprocess.run(['opencc', '-c', 's2twp'], input='\x1e'.join(texts), capture_output=True,
                         text=True, check=True).stdout.split('\x1e')
    assert len(out) == len(texts)
    for i, text in enumerate(out):
        for a, b in TW_FIXES:
            text = text.replace(a, b)
        out[i] = TW_WHOLE.get(texts[i], text)
    return out


def main(args):
    keys = source_keys()
    if not os.path.exists(resx_path(None)):
        write_resx(None, {})  # the neutral file stays empty: an unknown key falls back to the key itself
    if args[:1] == ['--missing']:
        missing = 0
        for lang in LANGS:
            have = read_resx(lang)
            for key in keys:
                if key not in have:
                    missing += 1
                    print(lang, json.dumps(key, ensure_ascii=False))
            for key in sorted(set(have) - set(keys)):
                print(lang, 'unused', json.dumps(key, ensure_ascii=False))
        print(f'{len(keys)} keys, {missing} missing', file=sys.stderr)
        return 1 if missing else 0
    if args[:1] == ['--add']:
        with open(args[1], encoding='utf-8') as f:
            new = json.load(f)
        en, hant = read_resx('en'), read_resx('zh-Hant')
        en.update(new)
        en, hant = ({k: v for k, v in d.items() if k in keys} for d in (en, hant))  # drop keys no source uses
        todo = [k for k in en if k not in hant]
        hant.update(zip(todo, to_traditional(todo)) if todo else [])
        write_resx('en', en)
        write_resx('zh-Hant', hant)
        return 0
    for key in keys:
        print(json.dumps(key, ensure_ascii=False))
    return 0


if __name__ == '__main__':
    sys.exit(main(sys.argv[1:]))
