#!/usr/bin/env python3
"""Stand-in for a Steam installation: lays out a small Steam library for the five games.

Usage: steam_library.py <folder>
Makes <folder>/Steam with steamapps/libraryfolders.vdf, common/<game>/Bin[/x64]/ with the game's
exe and editor (shell scripts that log their arguments and SteamAppId to $SMO_STUB_LOG and exit;
Siberian Mayhem has no editor), and workshop/content/<appid>/<id>/ items with zz<id>.txt
("<code>#<title>#<dep>,<dep>"), zz<id>.gro and zz<id>.jpg. Then points Mono's registry under
$HOME (HKCU\\Software\\Valve\\Steam SteamPath) at it. Prints the Steam folder.
"""
import os, struct, sys, zlib

GAMES = [  # folder, bin, exe, editor, app id, items: (id, title, deps)
    ('Serious Sam Fusion 2017', 'Bin/x64', 'Sam2017_Unrestricted.exe', 'Sam2017_SeriousEditor.exe', '564310',
     [('1001', 'Big Arena', ['1002', '1999']), ('1002', 'Weapon Pack', []), ('1003', '日本の城', [])]),
    ('Siberian Mayhem', 'Bin/x64', 'SamSM_Unrestricted.exe', None, '1792250',
     [('2001', 'Siberian Outpost', ['2002']), ('2002', 'Snow Weapons', [])]),
    ('Serious Sam 4', 'Bin/x64', 'Sam4_Unrestricted.exe', 'Sam4_SeriousEditor.exe', '257420',
     [('3001', 'Vatican Run', ['3002']), ('3002', 'Gun Set', [])]),
    ('Serious Sam 3', 'Bin', 'Sam3_Unrestricted.exe', 'Sam3_SeriousEditor.exe', '41070',
     [('4001', 'Egypt Remix', ['4002']), ('4002', 'Desert Skins', [])]),
    ('Serious Sam HD The Second Encounter', 'Bin', 'SamHD_TSE_Unrestricted.exe', 'SamHD_TSE_SeriousEditor.exe', '41010',
     [('5001', 'Sierra de Chiapas', ['5002']), ('5002', 'Jungle Sounds', [])]),
]

EXE = '#!/bin/sh\necho "$(basename "$0") SteamAppId=$SteamAppId $*" >> "${SMO_STUB_LOG:-/tmp/smo-stubs.log}"\n'


def jpg_stand_in(seed):
    """A small solid-colour PNG (the preview loader reads any image format behind a .jpg name)."""
    w = h = 64
    colour = bytes([(seed * 70) % 256, (seed * 130) % 256, 200])
    raw = b''.join(b'\0' + colour * w for _ in range(h))
    chunk = lambda t, d: struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d))
    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', w, h, 8, 2, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(raw)) + chunk(b'IEND', b''))


def write(path, data, mode=0o644):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, 'wb') as f:
        f.write(data.encode('utf-8') if isinstance(data, str) else data)
    os.chmod(path, mode)


def main(root):
    steam = os.path.join(os.path.abspath(root), 'Steam')
    apps = os.path.join(steam, 'steamapps')
    write(os.path.join(apps, 'libraryfolders.vdf'), '"libraryfolders"\n{\n\t"0"\n\t{\n\t\t"path"\t\t"%s"\n\t}\n}\n' % steam)
    for folder, bindir, exe, editor, appid, items in GAMES:
        bin_path = os.path.join(apps, 'common', folder, bindir)
        for name in filter(None, (exe, editor)):
            write(os.path.join(bin_path, name), EXE, 0o755)
        for n, (item, title, deps) in enumerate(items):
            base = os.path.join(apps, 'workshop', 'content', appid, item, 'zz' + item)
            write(base + '.txt', 'zz%s#%s#%s' % (item, title, ','.join(deps)))
            write(base + '.gro', 'archive of ' + title)
            write(base + '.jpg', jpg_stand_in(int(item) + n))
    reg = os.path.join(os.path.expanduser('~'), '.mono', 'registry', 'CurrentUser', 'software', 'valve', 'steam', 'values.xml')
    write(reg, '<values>\n<value name="SteamPath" type="string">%s</value>\n</values>\n' % steam)
    print(steam)


if __name__ == '__main__':
    main(sys.argv[1])
